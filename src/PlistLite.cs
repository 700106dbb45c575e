using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PresenterWin;

/// <summary>
/// mux とのやりとりに使う XML plist 1.0 の最小限の読み書き。
/// 書く: string / int・long（integer）/ bool / 入れ子の dict。
/// 読む: dict / string / integer（long）/ true・false / array（List）/ data（byte[]）。
/// </summary>
public static class PlistLite
{
    public static byte[] Write(IReadOnlyDictionary<string, object> dict)
    {
        var doc = new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"), DictElement(dict)));
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            doc.Save(w);
        return ms.ToArray();
    }

    private static XElement DictElement(IReadOnlyDictionary<string, object> dict)
        => new("dict", dict.SelectMany(kv => new[] { new XElement("key", kv.Key), ValueElement(kv.Value) }));

    private static XElement ValueElement(object v) => v switch
    {
        string s => new XElement("string", s),
        int or long => new XElement("integer", Convert.ToString(v, CultureInfo.InvariantCulture)),
        bool b => new XElement(b ? "true" : "false"),
        IReadOnlyDictionary<string, object> d => DictElement(d),
        _ => throw new ArgumentException(v.GetType().Name)
    };

    /// <summary>plist を読む。壊れていれば null。</summary>
    public static Dictionary<string, object>? Read(byte[] data)
    {
        try
        {
            var rs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var r = XmlReader.Create(new MemoryStream(data), rs);
            var root = XDocument.Load(r).Root?.Elements().FirstOrDefault();
            return root?.Name.LocalName == "dict" ? ReadDict(root) : null;
        }
        catch { return null; }
    }

    private static Dictionary<string, object> ReadDict(XElement e)
    {
        var d = new Dictionary<string, object>();
        var els = e.Elements().ToList();
        for (int i = 0; i + 1 < els.Count; i += 2)
        {
            if (els[i].Name.LocalName != "key") throw new FormatException();
            if (ReadValue(els[i + 1]) is { } v) d[els[i].Value] = v;
        }
        return d;
    }

    // 知らない型（real・date 等）は null（その項目は飛ばす）
    private static object? ReadValue(XElement e) => e.Name.LocalName switch
    {
        "dict" => ReadDict(e),
        "string" => e.Value,
        "integer" => long.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
        "true" => true,
        "false" => false,
        "array" => e.Elements().Select(ReadValue).OfType<object>().ToList(),
        "data" => Convert.FromBase64String(string.Concat(e.Value.Where(c => !char.IsWhiteSpace(c)))),
        _ => null
    };

    public static string? Str(IReadOnlyDictionary<string, object> d, string key)
        => d.TryGetValue(key, out var v) ? v as string : null;

    public static int Int(IReadOnlyDictionary<string, object> d, string key, int dflt)
        => d.TryGetValue(key, out var v) && v is long n ? (int)n : dflt;

    public static Dictionary<string, object>? Dict(IReadOnlyDictionary<string, object> d, string key)
        => d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
}

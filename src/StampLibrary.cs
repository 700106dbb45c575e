// 追加スタンプ収蔵庫：設定フォルダ下の Stamps にある画像ファイル（名前＝拡張子を除くファイル名）。
using System.Drawing.Imaging;
using System.IO;

namespace PresenterWin;

/// <summary>受信者が置いたスタンプ画像の一覧・見本・読み込み</summary>
public sealed class StampLibrary
{
    private static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    /// <summary>収蔵フォルダ（設定フォルダと同じ規則。環境変数は毎回読む）</summary>
    public static string Folder => Path.Combine(
        Environment.GetEnvironmentVariable("PREGURU_SETTINGS_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PreGuru"),
        "Stamps");

    private Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>フォルダを読み直し、名前を並べて返す</summary>
    public List<string> Reload()
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Directory.CreateDirectory(Folder);
            foreach (string f in Directory.GetFiles(Folder))
                if (Exts.Contains(Path.GetExtension(f).ToLowerInvariant()) && !files.ContainsKey(Path.GetFileNameWithoutExtension(f)))
                    files[Path.GetFileNameWithoutExtension(f)] = f;
        }
        catch { }
        _files = files;
        List<string> names = files.Keys.ToList();
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>スタンプ画像（ファイルを掴まないようメモリへ読む）。無ければ null</summary>
    public Image? Load(string name)
    {
        try { return _files.TryGetValue(name, out string? f) ? Image.FromStream(new MemoryStream(File.ReadAllBytes(f))) : null; }
        catch { return null; }
    }

    /// <summary>96×96 に収めた PNG の base64。無ければ null</summary>
    public string? ThumbnailBase64(string name)
    {
        using Image? img = Load(name);
        if (img is null) return null;
        double k = Math.Min(96.0 / img.Width, 96.0 / img.Height);
        using var bmp = new Bitmap(Math.Max(1, (int)Math.Round(img.Width * k)), Math.Max(1, (int)Math.Round(img.Height * k)));
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }
}

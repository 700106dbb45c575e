// ポインター系メッセージ（ptr 行の JSON）。名前は小文字、null の項目は書き出さない。
//   pointer / clear-pointer / listStamps / stamps / cursor
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PresenterWin;

/// <summary>ptr 行の JSON と同形の値オブジェクト</summary>
public sealed class PointerMsg
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string? T { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public string? Color { get; set; }
    public double? Size { get; set; }
    public string? Stamp { get; set; }
    public List<string>? Names { get; set; }
    public Dictionary<string, string>? Thumbs { get; set; }
    // cursor：形状・スタンプ名・画像（PNG base64）・ホットスポット（0..1）
    public string? Style { get; set; }
    public string? Name { get; set; }
    public string? Img { get; set; }
    public double? Hx { get; set; }
    public double? Hy { get; set; }

    public string Encode() => JsonSerializer.Serialize(this, Options);

    /// <summary>JSON を読む。壊れていれば null</summary>
    public static PointerMsg? Decode(string json)
    {
        try { return JsonSerializer.Deserialize<PointerMsg>(json, Options); }
        catch { return null; }
    }
}

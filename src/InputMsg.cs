// リモート入力のメッセージ（mouse / key 行の JSON と、PC → iPhone の inp 行）。名前は小文字、null の項目は書き出さない。
//   mouse: move / down / up / click / scroll　key: key / text / zoom　state: 受け付けの有無とズーム方式
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PresenterWin;

/// <summary>mouse / key / inp 行の JSON と同形の値オブジェクト</summary>
public sealed class InputMsg
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string? T { get; set; }
    public double? Dx { get; set; }          // move：ピクセル、scroll：ノッチ数
    public double? Dy { get; set; }
    public string? B { get; set; }           // left / right / middle
    public string? K { get; set; }           // キー名（enter 等）か 1 文字
    public List<string>? Mods { get; set; }  // ctrl / shift / alt / win
    public string? S { get; set; }           // text の文字列
    public int? Dir { get; set; }            // zoom：1 拡大、-1 縮小、0 等倍へ
    public bool? On { get; set; }            // state：リモート入力を受け付けるか
    public string? Zoom { get; set; }        // state：ズーム方式（magnifier / ctrl）

    public string Encode() => JsonSerializer.Serialize(this, Options);

    /// <summary>JSON を読む。壊れていれば null</summary>
    public static InputMsg? Decode(string json)
    {
        try { return JsonSerializer.Deserialize<InputMsg>(json, Options); }
        catch { return null; }
    }
}

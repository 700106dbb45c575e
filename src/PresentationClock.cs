// 配信側から届く「時計の描画情報」の解釈役。
//
// 【受信できる項目（JSON のトップレベルのキー）】
//   lr/lt/el/lrun/lover/lvl/lact/showRem/ot / wr/wt/wrun / font/eColor/rColor/wColor / blink
//   無い項目・型の違う項目は既定値になる。
// 【色パレット】
//   色名が既知の名前と一致しない場合は「白」（明るい背景用では濃い灰色）。
using System.Text.Json;

namespace PresenterWin;

/// <summary>配信側から来た「時計の見せ方」を持っておくふくろ（値オブジェクト）。</summary>
public sealed class PresentationClock
{
    /// <summary>描画スレッドへ渡すための、ある瞬間の時計状態の写し。</summary>
    public readonly record struct Snap(
        bool HasData,
        double Lr, double Lt, double El, bool Lrun, double Lover, int Level, bool Lact, bool ShowRem, bool Ot,
        double Wr, double Wt, bool Wrun,
        string Font, string EColor, string RColor, string WColor, bool Blink,
        DateTime RxAt);

    /// <summary>
    /// The single instance used by both the receive and the draw side; the private constructor
    /// prevents others.
    /// </summary>
    public static readonly PresentationClock Shared = new();

    /// <summary>
    /// One lock guards every field so Read never sees a partly applied Update.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Stays false until the first successful Update, letting the drawer tell "no data yet" from a
    /// clock at zero.
    /// </summary>
    private bool _hasData;
    private double _lr, _lt, _el, _lover, _wr, _wt;
    private bool _lrun, _lact = false, _wrun;
    private bool _blink;
    private bool _showRem = true, _ot = true;
    private int _level;
    private string _font = "gothic", _eColor = "white", _rColor = "white", _wColor = "orange";
    /// <summary>
    /// MinValue until the first packet arrives; afterwards it is the UTC receipt time.
    /// </summary>
    private DateTime _rxAt = DateTime.MinValue;

    private PresentationClock() { }

    /// <summary>描画スレッドから呼ばれる（ロックで守る）。</summary>
    public Snap Read()
    {
        // The snapshot copies all fields in one locked step, so its values come from a single
        // packet.
        lock (_lock) { return new Snap(_hasData, _lr, _lt, _el, _lrun, _lover, _level, _lact, _showRem, _ot, _wr, _wt, _wrun, _font, _eColor, _rColor, _wColor, _blink, _rxAt); }
    }

    /// <summary>受信スレッドから呼ばれる（ロックで守る）。</summary>
    public void Update(string json)
    {
        try
        {
            // Parsing runs outside the lock; malformed JSON throws here and leaves every field as
            // it was.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Every field is overwritten on each packet, so a key absent from one packet returns
            // to its default, e.g. a packet without "wColor" turns that color back to orange.
            lock (_lock)
            {
                _lr = GetNumber("lr", root);
                _lt = GetNumber("lt", root);
                _el = GetNumber("el", root);
                _lrun = GetBool("lrun", false, root);
                _lover = GetNumber("lover", root);
                // lvl is read as a double and truncated toward zero, e.g. 2.9 becomes 2.
                _level = (int)GetNumber("lvl", root);
                _lact = GetBool("lact", false, root);
                // showRem and ot default to true, unlike the other flags.
                _showRem = GetBool("showRem", true, root);
                _ot = GetBool("ot", true, root);
                _wr = GetNumber("wr", root);
                _wt = GetNumber("wt", root);
                _wrun = GetBool("wrun", false, root);
                _font = GetString("font", "gothic", root);
                _eColor = GetString("eColor", "white", root);
                _rColor = GetString("rColor", "white", root);
                _wColor = GetString("wColor", "orange", root);
                _blink = GetBool("blink", false, root);
                _rxAt = DateTime.UtcNow;
                _hasData = true;
            }
        }
        catch { /* 受信側で読み飛ばす。次のパケットで追いつく */ }
    }

    /// <summary>色の名前を実際の色へ変える（知らない色名は白、明るい背景用では濃い灰色）。</summary>
    public static System.Drawing.Color Palette(string name, bool light = false)
    {
        // The light palette overrides only four names; any other name falls through to
        // PaletteDark, whose default still honors light.
        if (light)
            switch (name)
            {
                case "yellow": return Rgb(0xC79500);
                case "lime":   return Rgb(0x6FA321);
                case "cyan":   return Rgb(0x0E93A6);
                case "white":  return Rgb(0x111114);
            }
        return PaletteDark(name, light);
    }

    private static System.Drawing.Color PaletteDark(string name, bool light)
    {
        switch (name)
        {
            case "blue":   return Rgb(0x4A90FF);
            case "cyan":   return Rgb(0x30D5E8);
            case "green":  return Rgb(0x27C46A);
            case "lime":   return Rgb(0xA8E05F);
            case "yellow": return Rgb(0xFFD60A);
            case "orange": return Rgb(0xFF9500);
            case "red":    return Rgb(0xFF3B30);
            case "pink":   return Rgb(0xFF6482);
            case "purple": return Rgb(0xBF5AF2);
            // Unknown names, including case variants such as "Red", end up here.
            default:       return light ? Rgb(0x111114) : System.Drawing.Color.White;
        }
    }

    /// <summary>16 進数の色（0xRRGGBB）。色の名前に合う実際の色を作る。</summary>
    private static System.Drawing.Color Rgb(uint v) => System.Drawing.Color.FromArgb(
        (int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF));

    // JSON から数値／真偽／文字列を取り出す（無い・型違いは既定値）
    private static double GetNumber(string k, JsonElement root)
    {
        // A number sent as a string, such as "12", counts as the wrong type and yields 0.
        if (!root.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number) return 0.0;
        return v.GetDouble();
    }
    private static bool GetBool(string k, bool dflt, JsonElement root)
    {
        if (!root.TryGetProperty(k, out var v)) return dflt;
        // Only JSON true and false are accepted; 1 or "true" fall back to the default.
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return dflt;
    }
    private static string GetString(string k, string dflt, JsonElement root)
    {
        if (!root.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return dflt;
        return v.GetString() ?? dflt;
    }
}

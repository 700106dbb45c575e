// 画面の文言の英訳。
//
// コードには日本語の文言をそのまま書き、Loc.T を通す。UI の言語が日本語ならそのまま、
// それ以外は下の表の英語を返す（表に無い文言はそのまま）。

using System.Globalization;

namespace PresenterWin;

internal static class Loc
{
    /// <summary>日本語の文言を、UI の言語に合わせて返す</summary>
    public static string T(string ja)
    {
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja") return ja;
        return En.TryGetValue(ja, out string? en) ? en : ja;
    }

    private static readonly Dictionary<string, string> En = new()
    {
    };
}

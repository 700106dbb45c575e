// 使用許諾（EULA）への同意の記録。
//
// 同意した版は設定（EulaAcceptedVersion）に残す。文面を改めたら Version を上げ、もう一度同意を求める。

namespace PresenterWin;

internal static class Eula
{
    /// <summary>今の使用許諾の版</summary>
    public const string Version = "1.0";

    /// <summary>今の版に同意済みか</summary>
    public static bool IsAccepted(AppSettings settings) => settings.EulaAcceptedVersion == Version;

    /// <summary>今の版への同意を設定に保存する（同意ボタンを押したときだけ呼ぶ）</summary>
    public static void MarkAccepted(AppSettings settings)
    {
        settings.EulaAcceptedVersion = Version;
        settings.Save();
    }
}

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
        ["PreGuru Receiver はすでに起動しています。画面はタスクトレイのアイコンをダブルクリックすると開きます。"] = "PreGuru Receiver is already running. Double-click its tray icon to open the window.",
        ["PreGuru Receiver 使用許諾契約"] = "PreGuru Receiver Licence Agreement",
        ["この使用許諾契約（以下「本契約」）は、PreGuru Receiver（以下「本ソフトウェア」）の使用条件を定めます。"] = "This licence agreement (the \"Agreement\") sets out the terms of use of PreGuru Receiver (the \"Software\").",
        ["1. 本ソフトウェアは、iPhone の PreGuru からこの PC のプレゼンテーションを操作するためにだけ使用できます。"] = "1. The Software may be used only to control presentations on this PC from PreGuru on an iPhone.",
        ["2. 本ソフトウェアの複製・改変・再配布・逆コンパイル・リバースエンジニアリングを禁じます。"] = "2. Copying, modifying, redistributing, decompiling or reverse engineering the Software is prohibited.",
        ["3. 本ソフトウェアは現状のまま提供され、いかなる保証もありません。使用によって生じた損害について、作者は責任を負いません。"] = "3. The Software is provided as is, without warranty of any kind. The author is not liable for any damage arising from its use.",
        ["「同意する」を押すと、本契約に同意したものとみなします。同意しない場合は本ソフトウェアを使用できません。"] = "By pressing \"Accept\" you agree to this Agreement. If you do not agree, you may not use the Software.",
        ["同意する"] = "Accept",
        ["同意しない"] = "Decline",
        ["画面を開く"] = "Open window",
        ["時計を開く"] = "Open clock",
        ["終了"] = "Quit",
        ["接続"] = "Connection",
        ["ペアリングコードを求める"] = "Require pairing code",
        ["コード"] = "Code",
        ["USB 接続"] = "USB connection",
        ["iTunes（Apple Mobile Device Service）が必要です。"] = "Needs iTunes (Apple Mobile Device Service).",
        ["Bluetooth 接続"] = "Bluetooth connection",
        ["iPhone の PreGuru で、同じ Wi-Fi につながったこの PC を選んでください。"] = "In PreGuru on the iPhone, choose this PC on the same Wi-Fi.",
        ["聴衆向け時計"] = "Audience clock",
        ["時間表示"] = "Show time",
        ["タイマー表示"] = "Show timer",
        ["時計 明"] = "Light clock",
        ["明るい背景で表示します。"] = "Shows the clock on a light background.",
        ["最前面に浮かせる"] = "Float on top",
        ["オフにすると普通の窓になり、ダブルクリックで全画面になります。"] = "When off, the clock is a normal window; double-click it for full screen.",
        ["ポインター"] = "Pointer",
        ["ポインターを表示"] = "Show pointer",
        ["表示する画面"] = "Screen",
        ["ポインターとスタンプを出す画面です。"] = "The screen that shows the pointer and stamps.",
        ["スタンプのフォルダーを開く"] = "Open stamps folder",
        ["PNG などの画像をこのフォルダーに入れると、iPhone からスタンプとして使えます。"] = "Put PNG or other images into this folder to use them as stamps from the iPhone.",
        ["リモート入力"] = "Remote input",
        ["マウス・キー入力を受け付ける"] = "Accept mouse and keys",
        ["ズームの方法"] = "Zoom method",
        ["iPhone のズーム操作で使う方法です。"] = "How the iPhone's zoom is carried out.",
        ["拡大鏡"] = "Magnifier",
        ["Ctrl + ホイール"] = "Ctrl + wheel",
        ["最後の操作"] = "Last command",
        ["iPhone との接続"] = "iPhone connection",
        ["接続中"] = "Connected",
        ["iPhone を待っています"] = "Waiting for the iPhone",
        ["サービスなし"] = "Service missing",
        ["ケーブルなし"] = "No cable",
        ["アプリ待ち"] = "App not ready",
        ["オフ"] = "Off",
        ["Wi-Fi/USB を優先"] = "Wi-Fi/USB first",
        ["検索中"] = "Searching",
        ["接続処理中"] = "Connecting",
        ["使用不可"] = "Unavailable",
        ["ファイアウォール：許可済み"] = "Firewall: allowed",
        ["Wi-Fi の接続を受け付けます。"] = "Wi-Fi connections are accepted.",
        ["ファイアウォール：未設定"] = "Firewall: not set up",
        ["Wi-Fi で接続するには受信の許可が必要です。"] = "Wi-Fi connections need an inbound rule.",
        ["設定する"] = "Set up",
        ["パブリック ネットワーク"] = "Public network",
        ["Wi-Fi で接続するには、このネットワークをプライベートにしてください。"] = "Make this network private to connect over Wi-Fi.",
        ["管理されたネットワーク"] = "Managed network",
        ["ファイアウォールは管理者が設定します。"] = "The firewall is set by your administrator.",
        ["ファイアウォールを確認できません"] = "Cannot check the firewall",
        ["→ 次"] = "→ Next",
        ["← 前"] = "← Previous",
        ["キー入力"] = "Key input",
        ["閉じる"] = "Close",
        ["iPhoneと接続すると表示します"] = "Shown once the iPhone connects",
        ["「時間表示」か「タイマー表示」をオンにしてください"] = "Turn on \"Show time\" or \"Show timer\"",
        ["超過"] = "Over",
        ["残り時間"] = "Remaining",
        ["予定時間"] = "Planned",
        ["経過時間"] = "Elapsed",
        ["残り"] = "Left",
        ["経過"] = "Elapsed",
        ["タイマー"] = "Timer",
    };
}

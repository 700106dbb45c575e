// アプリケーションの開始と、二重起動禁止の見張り。
//
// 【なぜ Mutex なのか】
//   Mutex（ミューテックス）は OS が持つ「同時に 1 つだけ」の印で、2 つ目の起動を検出できる。

namespace PresenterWin;

internal static class Program
{
    // この Mutex は収まり全体で 1 つ。固有の識別子にする。
    private const string SingleInstanceName = "Local\\PreGuruReceiver.SingleInstance";

    [STAThread]
    private static int Main(string[] args)
    {
        // ---- 受信ポートのファイアウォール設定（コマンドライン引数で起動されたとき） ----
        if (args.Length == 1 && args[0].Equals("--configure-firewall", StringComparison.OrdinalIgnoreCase))
        {
            return FirewallManager.Configure(null) ? 0 : 1;
        }
        if (args.Length == 1 && args[0].Equals("--remove-firewall", StringComparison.OrdinalIgnoreCase))
        {
            return FirewallManager.Remove(null) ? 0 : 1;
        }

        ApplicationConfiguration.Initialize(); // 新型の Windows の見た目・テキスト描画の約束

        using var launch = new Mutex(true, SingleInstanceName, out bool isNew);
        if (!isNew)
        {
            MessageBox.Show(
                Loc.T("PreGuru Receiver はすでに起動しています。画面はタスクトレイのアイコンをダブルクリックすると開きます。"),
                "PreGuru Receiver",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }

        AppSettings settings = AppSettings.Load();

        // ---- 使用許諾の確認 ----
        if (!Eula.IsAccepted(settings))
        {
            using var eula = new EulaForm();
            if (eula.ShowDialog() != DialogResult.OK)
            {
                return 0; // 不同意＝終了
            }
            Eula.MarkAccepted(settings);
        }

        SystemCursorHider.Restore(); // 前回 ON のまま落ちた時の後始末
        Application.Run(new MainForm());
        return 0;
    }
}

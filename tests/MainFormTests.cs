using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PresenterWin.Tests;

public class MainFormTests
{
    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void StartBuildsTheWindowStartsTheLinksAndAppliesToggles()
    {
        string dir = PointerOverlayTests.FreshSettingsDir();
        var form = new MainForm();
        try
        {
            var rows = All(form).ToList();
            Assert.Equal(9, rows.OfType<ToggleRow>().Count());
            Assert.Equal(2, rows.OfType<ChoiceRow>().Count());
            Assert.Single(rows.OfType<StatusActionRow>());

            // Wi-Fi は待ち受け中、Bluetooth は探索を始めている
            using (var client = new TcpClient("127.0.0.1", 53251))
            using (var reader = new StreamReader(client.GetStream()))
            {
                client.ReceiveTimeout = 5000;
                new StreamWriter(client.GetStream()) { AutoFlush = true }.Write("hello\n");
                Assert.StartsWith("welcome ", reader.ReadLine());
            }
            Assert.Contains("start", File.ReadAllText(Path.Combine(dir, "ble.log")));

            // リモート入力の行を切ると、設定ファイルと RemoteInputManager の両方が変わる
            ToggleRow input = rows.OfType<ToggleRow>().Single(r => r.Controls.OfType<GlyphIcon>().Single().Kind == "mouse");
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(input.Toggle, new object[] { EventArgs.Empty });
            Assert.False(RemoteInputManager.Enabled);
            Assert.Contains("\"RemoteInputEnabled\": false", File.ReadAllText(Path.Combine(dir, "settings.json")));
        }
        finally
        {
            form.Quit();
            form.Dispose();
        }
        // 終了で Wi-Fi の待ち受けも閉じる
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 53251));
    }

    [Fact]
    public void LicenceGatePassesOnlyTheCurrentVersionOnceAcceptIsSaved()
    {
        PointerOverlayTests.FreshSettingsDir();
        var settings = AppSettings.Load();
        Assert.False(Eula.IsAccepted(settings));
        settings.EulaAcceptedVersion = "0.9";
        Assert.False(Eula.IsAccepted(settings));
        Eula.MarkAccepted(settings);
        Assert.True(Eula.IsAccepted(AppSettings.Load()));
    }

    [Fact]
    public void LocGivesEnglishForEveryStringTheCodeUsesAndFallsBackToTheText()
    {
        CultureInfo before = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal("終了", Loc.T("終了"));
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("表にない文言", Loc.T("表にない文言"));

            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "src"))) root = Path.GetDirectoryName(root)!;
            var missing = Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "Loc\\.T\\(\"([^\"]*)\"\\)").Cast<Match>())
                .Select(m => m.Groups[1].Value)
                .Where(s => s.Any(ch => ch > 127) && Loc.T(s) == s)
                .Distinct().ToList();
            Assert.Empty(missing);
        }
        finally { Thread.CurrentThread.CurrentUICulture = before; }
    }
}

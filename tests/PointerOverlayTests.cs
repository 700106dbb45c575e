using System.Diagnostics;
using System.Reflection;

namespace PresenterWin.Tests;

public class PointerOverlayTests
{
    internal static string FreshSettingsDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "preguru-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("PREGURU_SETTINGS_DIR", dir);
        return dir;
    }

    // UI コンテキストへ流した処理をこのスレッドで回す（条件が立つか時間切れまで）
    private static void Pump(Func<bool> until, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private static PointerOverlayForm? Form() => (PointerOverlayForm?)typeof(PointerOverlayManager)
        .GetField("_form", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    // フォームが描く絵を画面大のビットマップへ
    private static Bitmap Render(PointerOverlayForm f)
    {
        var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        using Graphics g = Graphics.FromImage(bmp);
        typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, bmp.Size)) });
        return bmp;
    }

    private static void Start()
    {
        FreshSettingsDir();
        PointerOverlayManager.Ui = new WindowsFormsSynchronizationContext();
        PointerOverlayManager.Settings = AppSettings.Load();
    }

    private static void Stop()
    {
        PointerOverlayManager.TearDown();
        Application.DoEvents();
        PointerOverlayManager.Ui = null;
        PointerOverlayManager.Settings = null;
    }

    [Fact]
    public void PointerShowsTheDotAndOffClosesTheOverlay()
    {
        Start();
        try
        {
            PointerOverlayManager.Handle(PointerMsg.Decode("{\"t\":\"pointer\",\"x\":0.25,\"y\":0.5,\"color\":\"blue\",\"size\":40}")!);
            Pump(() => Form() is not null);
            PointerOverlayForm f = Form()!;
            Assert.Equal(Screen.PrimaryScreen!.Bounds, f.Bounds);
            using (Bitmap bmp = Render(f))
                Assert.Equal(PresentationClock.Palette("blue").ToArgb(), bmp.GetPixel(bmp.Width / 4, bmp.Height / 2).ToArgb());

            PointerOverlayManager.Handle(new PointerMsg { T = "clear-pointer" });
            Pump(() => false, 300);
            using (Bitmap bmp = Render(f))
                Assert.NotEqual(PresentationClock.Palette("blue").ToArgb(), bmp.GetPixel(bmp.Width / 4, bmp.Height / 2).ToArgb());

            // 無効化でフォームごと閉じ、その後の pointer は何も出さない
            PointerOverlayManager.Enabled = false;
            Pump(() => f.IsDisposed);
            Assert.True(f.IsDisposed);
            PointerOverlayManager.Handle(new PointerMsg { T = "pointer", X = 0.5, Y = 0.5 });
            Pump(() => false, 300);
            Assert.Null(Form());
        }
        finally { Stop(); }
    }

    [Fact]
    public void CatalogueListsImageFilesSortedWithFittedThumbs()
    {
        FreshSettingsDir();
        Directory.CreateDirectory(StampLibrary.Folder);
        using (var b = new Bitmap(200, 100)) b.Save(Path.Combine(StampLibrary.Folder, "Logo.png"));
        using (var b = new Bitmap(10, 30)) b.Save(Path.Combine(StampLibrary.Folder, "arrow.bmp"));
        File.WriteAllText(Path.Combine(StampLibrary.Folder, "notes.txt"), "x");

        PointerMsg m = PointerMsg.Decode(PointerOverlayManager.StampCatalogue().Encode())!;
        Assert.Equal("stamps", m.T);
        Assert.Equal(new[] { "arrow", "Logo" }, m.Names);
        using var thumb = Image.FromStream(new MemoryStream(Convert.FromBase64String(m.Thumbs!["Logo"])));
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, thumb.RawFormat.Guid);
        Assert.Equal(new Size(96, 48), thumb.Size);
        Assert.Null(new StampLibrary().ThumbnailBase64("missing"));
    }

    [Fact]
    public void CursorMessageHidesTheSystemCursorEvenWithTheOverlayOffAndNoneRestoresIt()
    {
        Start();
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("USER32_LOG", log);
        try
        {
            PointerOverlayManager.Settings!.PointerEnabled = false;
            PointerOverlayManager.Handle(PointerMsg.Decode("{\"t\":\"cursor\",\"style\":\"dot\",\"size\":30}")!);
            Assert.Contains("SetSystemCursor", File.ReadAllText(log));

            // カーソルはマウス位置に描かれる
            Pump(() => Form() is not null);
            Pump(() => false, 300);
            Point p = Cursor.Position;
            using (Bitmap bmp = Render(Form()!))
                Assert.Equal(PresentationClock.Palette("red").ToArgb(), bmp.GetPixel(p.X, p.Y).ToArgb());

            PointerOverlayManager.Handle(new PointerMsg { T = "cursor", Style = "none" });
            Assert.Contains("SystemParametersInfo", File.ReadAllText(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("USER32_LOG", null);
            File.Delete(log);
            Stop();
        }
    }

    [Fact]
    public void BadJsonDecodesToNullAndNullsAreLeftOut()
    {
        Assert.Null(PointerMsg.Decode("{\"t\":\"pointer\",\"x\":"));
        Assert.Null(PointerMsg.Decode("not json"));
        Assert.Equal("{\"t\":\"clear-pointer\"}", new PointerMsg { T = "clear-pointer" }.Encode());
    }
}

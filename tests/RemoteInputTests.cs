namespace PresenterWin.Tests;

// スライドキーとリモート入力：user32 の代役が書く SendInput の記録で確かめる
public class RemoteInputTests : IDisposable
{
    private readonly string _log = Path.GetTempFileName();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "preguru-" + Guid.NewGuid().ToString("N"));

    public RemoteInputTests()
    {
        File.Delete(_log);
        Environment.SetEnvironmentVariable("USER32_LOG", _log);
        Environment.SetEnvironmentVariable("PREGURU_SETTINGS_DIR", _dir);
        RemoteInputManager.Settings = AppSettings.Load();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("USER32_LOG", null);
        File.Delete(_log);
        try { Directory.Delete(_dir, true); } catch { }
    }

    // 記録を読んで空にする
    private string[] Taken()
    {
        Assert.True(File.Exists(_log), "the user32 stand-in did not write to USER32_LOG");
        string[] lines = File.ReadAllLines(_log);
        File.Delete(_log);
        return lines;
    }

    private static string[] Key(int vk) => new[] { $"SendInput key vk=0x{vk:X2} down", $"SendInput key vk=0x{vk:X2} up" };

    private static string[] Press(int vk, params int[] mods) =>
        mods.Select(m => $"SendInput key vk=0x{m:X2} down").Concat(Key(vk))
            .Concat(mods.Reverse().Select(m => $"SendInput key vk=0x{m:X2} up")).ToArray();

    [Fact]
    public void SlideKeysPressRightAndLeftArrow()
    {
        KeyInjector.Next();
        Assert.Equal(Key(0x27), Taken());
        KeyInjector.Prev();
        Assert.Equal(Key(0x25), Taken());
    }

    [Fact]
    public void MouseMessagesMoveClickAndScroll()
    {
        foreach (string json in new[] { "{\"t\":\"move\",\"dx\":12,\"dy\":-4}", "{\"t\":\"click\",\"b\":\"right\"}", "{\"t\":\"scroll\",\"dx\":1,\"dy\":-2}" })
            RemoteInputManager.HandleMouse(InputMsg.Decode(json)!);
        Assert.Equal(new[]
        {
            "SendInput mouse move 12 -4",
            "SendInput mouse rightdown", "SendInput mouse rightup",
            "SendInput mouse wheel -240", "SendInput mouse hwheel 120",
        }, Taken());
        Assert.Null(InputMsg.Decode("{\"t\":\"move\",\"dx\":"));
    }

    [Fact]
    public void KeyWithModifiersAndText()
    {
        RemoteInputManager.HandleKey(InputMsg.Decode("{\"t\":\"key\",\"k\":\"c\",\"mods\":[\"ctrl\",\"shift\"]}")!);
        Assert.Equal(Press('C', 0x11, 0x10), Taken());
        RemoteInputManager.HandleKey(InputMsg.Decode("{\"t\":\"key\",\"k\":\"pagedown\"}")!);
        Assert.Equal(Key(0x22), Taken());

        RemoteInputManager.HandleKey(new InputMsg { T = "text", S = "Hé" });
        Assert.Equal(new[]
        {
            "SendInput key unicode=0x48 down", "SendInput key unicode=0x48 up",
            "SendInput key unicode=0xE9 down", "SendInput key unicode=0xE9 up",
        }, Taken());
    }

    [Fact]
    public void ZoomFollowsTheZoomMode()
    {
        // 拡大鏡：Win + ＋、0 は Win + Esc
        RemoteInputManager.HandleKey(new InputMsg { T = "zoom", Dir = 1 });
        Assert.Equal(Press(0xBB, 0x5B), Taken());
        RemoteInputManager.HandleKey(new InputMsg { T = "zoom", Dir = 0 });
        Assert.Equal(Press(0x1B, 0x5B), Taken());

        // Ctrl：Ctrl + ホイール、0 は Ctrl + 0
        RemoteInputManager.Settings!.ZoomMode = "ctrl";
        RemoteInputManager.HandleKey(new InputMsg { T = "zoom", Dir = -1 });
        Assert.Equal(new[] { "SendInput key vk=0x11 down", "SendInput mouse wheel -120", "SendInput key vk=0x11 up" }, Taken());
        RemoteInputManager.HandleKey(new InputMsg { T = "zoom", Dir = 0 });
        Assert.Equal(Press(0x30, 0x11), Taken());
    }

    [Fact]
    public void TurningOffReleasesHeldButtonsAndIsReported()
    {
        RemoteInputManager.HandleMouse(new InputMsg { T = "down", B = "left" });
        Assert.Equal(new[] { "SendInput mouse leftdown" }, Taken());

        RemoteInputManager.Enabled = false;
        Assert.Equal(new[] { "SendInput mouse leftup" }, Taken());
        Assert.Equal("{\"t\":\"state\",\"on\":false,\"zoom\":\"magnifier\"}", RemoteInputManager.StateMessage().Encode());
        Assert.False(AppSettings.Load().RemoteInputEnabled);

        // 離したボタンは二度は離さない
        MouseInjector.ReleaseAll();
        Assert.False(File.Exists(_log));
    }
}

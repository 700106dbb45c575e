using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PresenterWin.Tests;

public class UsbMuxLinkTests
{
    // mux の代役（stubs/usbmuxd.py）を立て、27015 が受け付けるまで待つ
    private static Process StartMux()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "usbmuxd.py"))) dir = dir.Parent!;
        var p = Process.Start(new ProcessStartInfo("python3", "stubs/usbmuxd.py") { WorkingDirectory = dir.FullName, UseShellExecute = false })!;
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, 27015); return p; }
            catch (SocketException) when (sw.ElapsedMilliseconds < 10000) { Thread.Sleep(100); }
            catch { StopMux(p); throw; }
        }
    }

    private static void StopMux(Process? p)
    {
        if (p == null) return;
        try { p.Kill(); } catch { }
        p.WaitForExit(5000);
    }

    private static bool WaitFor(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
        return true;
    }

    // 読みの境目で割れた文字（é = C3 A9）も 1 文字として打たれる（BLE の通知でも同じ）
    internal static void TypesACharacterSplitAcrossReads(Stream phone)
    {
        var log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("USER32_LOG", log);
        RemoteInputManager.Settings = new AppSettings();
        var line = Encoding.UTF8.GetBytes("key {\"t\":\"text\",\"s\":\"é\"}\n");
        int cut = Array.IndexOf(line, (byte)0xC3) + 1;
        phone.Write(line, 0, cut);
        Thread.Sleep(300);
        phone.Write(line, cut, line.Length - cut);
        try { Assert.True(WaitFor(() => File.ReadAllText(log).Contains("unicode=0xE9"), 5000)); }
        finally { Environment.SetEnvironmentVariable("USER32_LOG", null); }
    }

    private static SlideServer NewServer()
    {
        Environment.SetEnvironmentVariable("PREGURU_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        return new SlideServer(new AppSettings());
    }

    [Fact]
    public void UsbTunnelCarriesTheLineProtocol()
    {
        var server = NewServer();
        var app = new TcpListener(IPAddress.Loopback, UsbMuxLink.IPhonePort); // iPhone 側アプリの役
        app.Start();
        Process? mux = null;
        var link = new UsbMuxLink(server);
        try
        {
            mux = StartMux();
            link.Start();
            TcpClient? c = null; StreamWriter? w = null;
            // 同じ機械で別に走るリンクのトンネルが先に来ることがある → 自分のリンクが Connected になるまで受け直す
            for (int i = 0; i < 3 && link.State != UsbMuxLink.LinkState.Connected; i++)
            {
                c?.Close();
                var accept = app.AcceptTcpClientAsync();
                Assert.True(accept.Wait(15000), "トンネルが来ない");
                c = accept.Result;
                c.ReceiveTimeout = 10000;
                var r = new StreamReader(c.GetStream());
                w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\n" };
                w.WriteLine("hello");
                Assert.Equal("welcome " + server.ServiceName, r.ReadLine());
                Assert.Equal("platform win", r.ReadLine());
                Assert.StartsWith("caps ", r.ReadLine());
                Assert.StartsWith("inp {", r.ReadLine());
                Assert.StartsWith("ptr {", r.ReadLine());
                WaitFor(() => link.State == UsbMuxLink.LinkState.Connected, 3000);
            }
            Assert.Equal(UsbMuxLink.LinkState.Connected, link.State);
            w!.WriteLine("next");
            Assert.True(WaitFor(() => server.LastCommand == Loc.T("→ 次"), 5000));
            TypesACharacterSplitAcrossReads(c!.GetStream());

            // トンネルを張ったままでも、Stop の後は Off のまま
            link.Stop();
            Assert.False(WaitFor(() => link.State != UsbMuxLink.LinkState.Off, 1000));
            c.Close();
        }
        finally { link.Stop(); app.Stop(); StopMux(mux); }
    }

    [Fact]
    public void MissingServiceThenRefusedConnect()
    {
        Process? mux = null;
        TcpListener? app = null;
        var link = new UsbMuxLink(NewServer());
        try
        {
            link.Start();
            Assert.True(WaitFor(() => link.State == UsbMuxLink.LinkState.ServiceMissing, 5000));
            // mux が現れても 53252 で誰も待っていない → Connect は拒まれ AppNotReady
            mux = StartMux();
            Assert.True(WaitFor(() => link.State == UsbMuxLink.LinkState.AppNotReady, 15000));

            // mux が止まって戻る。アプリはトンネルを受けてすぐ閉じる → サービスなしのままにしない
            StopMux(mux);
            Assert.True(WaitFor(() => link.State == UsbMuxLink.LinkState.ServiceMissing, 10000));
            app = new TcpListener(IPAddress.Loopback, UsbMuxLink.IPhonePort);
            app.Start();
            _ = Task.Run(() => { try { while (true) app.AcceptTcpClient().Close(); } catch { } });
            mux = StartMux();
            Assert.True(WaitFor(() => link.State == UsbMuxLink.LinkState.AppNotReady, 15000));
        }
        finally { link.Stop(); app?.Stop(); StopMux(mux); }
    }

    [Fact]
    public void PlistReadsNestedDictsArraysAndData()
    {
        var props = new Dictionary<string, object> { ["ConnectionType"] = "USB", ["LocationID"] = 336592896L };
        var back = PlistLite.Read(PlistLite.Write(new Dictionary<string, object>
        {
            ["MessageType"] = "Attached", ["DeviceID"] = 7, ["Busy"] = true, ["Properties"] = props
        }))!;
        Assert.Equal("Attached", PlistLite.Str(back, "MessageType"));
        Assert.Equal(7, PlistLite.Int(back, "DeviceID", -1));
        Assert.Equal(true, back["Busy"]);
        Assert.Equal("USB", PlistLite.Str(PlistLite.Dict(back, "Properties")!, "ConnectionType"));
        Assert.Equal(336592896, PlistLite.Int(PlistLite.Dict(back, "Properties")!, "LocationID", -1));

        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
            <plist version="1.0"><dict>
              <key>DeviceList</key><array><dict><key>DeviceID</key><integer>3</integer></dict><string>x</string></array>
              <key>Blob</key><data>
                AQID
              </data>
              <key>Odd</key><real>1.5</real>
              <key>Number</key><integer>-2</integer>
              <key>Done</key><false/>
            </dict></plist>
            """;
        var d = PlistLite.Read(Encoding.UTF8.GetBytes(xml))!;
        var list = (List<object>)d["DeviceList"];
        Assert.Equal(3, PlistLite.Int((Dictionary<string, object>)list[0], "DeviceID", -1));
        Assert.Equal("x", list[1]);
        Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])d["Blob"]);
        Assert.Equal(-2, PlistLite.Int(d, "Number", 0));
        Assert.Equal(false, d["Done"]);
        Assert.Equal(9, PlistLite.Int(d, "Odd", 9));
        Assert.Null(PlistLite.Dict(d, "Number"));

        Assert.Null(PlistLite.Read(Encoding.UTF8.GetBytes("<plist><array/></plist>")));
        Assert.Null(PlistLite.Read(Encoding.UTF8.GetBytes("not a plist")));
    }
}

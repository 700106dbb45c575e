using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PresenterWin.Tests;

public class SlideServerTests
{
    // ペアリング必須の設定で Wi-Fi の受け口を立てる
    static SlideServer StartServer()
    {
        Environment.SetEnvironmentVariable("PREGURU_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N")));
        var settings = AppSettings.Load();
        settings.RequirePairing = true;
        RemoteInputManager.Settings = settings;
        PointerOverlayManager.Settings = settings;
        var server = new SlideServer(settings);
        server.Start();
        return server;
    }

    static (TcpClient, StreamReader, StreamWriter) Connect()
    {
        var c = new TcpClient { ReceiveTimeout = 5000 };
        c.Connect(IPAddress.Loopback, SlideServer.Port);
        var s = c.GetStream();
        return (c, new StreamReader(s), new StreamWriter(s) { AutoFlush = true, NewLine = "\n" });
    }

    [Fact]
    public void WifiSessionWelcomesAndTurnsTheSlide()
    {
        var log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("USER32_LOG", log);
        var server = StartServer();
        server.Stop();
        var busy = new TcpListener(IPAddress.Any, SlideServer.Port);
        busy.Start();
        Assert.Throws<SocketException>(() => server.Start()); // 53251 がふさがっている
        busy.Stop();
        server.Start(); // 空いた後の Start では待ち受ける
        try
        {
            var (c, r, w) = Connect();
            using (c)
            {
                w.WriteLine("hello " + server.PairingCode);
                Assert.Equal("welcome " + Environment.MachineName, r.ReadLine());
                Assert.Equal("platform win", r.ReadLine());
                Assert.Equal("caps pointer,stamps,mouse,keys,zoom,cursor", r.ReadLine());
                Assert.StartsWith("inp {", r.ReadLine());
                Assert.StartsWith("ptr {", r.ReadLine());
                Assert.Equal(1, server.ActiveClientCount);
                w.WriteLine("next");
                Assert.True(SpinWait.SpinUntil(() => server.LastCommand != "", 5000));
                Assert.Equal(Loc.T("→ 次"), server.LastCommand);
                Assert.Contains("vk=0x27", File.ReadAllText(log));
            }
            // 切れた接続は数えない
            Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 0 && server.ActiveClientCount == 0, 5000));
        }
        finally
        {
            server.Stop();
            Environment.SetEnvironmentVariable("USER32_LOG", null);
        }
    }

    [Fact]
    public void PairingIgnoresCommandsBeforeHelloAndDeniesAWrongCode()
    {
        var server = StartServer();
        try
        {
            var (c, r, w) = Connect();
            using (c)
            {
                w.WriteLine("next");
                w.WriteLine("ping");
                Assert.Equal("pong", r.ReadLine());
                w.WriteLine("hello nope");
                Assert.Equal("denied", r.ReadLine());
                Assert.Null(r.ReadLine()); // 切られた
                Assert.Equal("", server.LastCommand);
                Assert.Equal(0, server.ActiveClientCount);
            }
        }
        finally { server.Stop(); }
    }

    static byte[] Query(byte id, string name) =>
        new byte[] { 0, id, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }
            .Concat(name.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))))
            .Concat(new byte[] { 0, 0, 12, 0, 1 }).ToArray();

    [Fact]
    public void MdnsAnswersOnlyThePreguruQueryWithTheSrvPort()
    {
        var server = StartServer();
        try
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            u.Client.ReceiveTimeout = 5000;
            var to = new IPEndPoint(IPAddress.Loopback, 5353);
            var other = Query(9, "_other._tcp.local");
            u.Send(other, other.Length, to);
            // 圧縮ポインタが自分の名前へ戻る問い合わせ：捨てて、次の問い合わせに答え続ける
            var loop = new byte[] { 0, 5, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, (byte)'a', 0xC0, 12, 0, 12, 0, 1 };
            u.Send(loop, loop.Length, to);
            var q = Query(7, "_PreGuru._tcp.local");
            u.Send(q, q.Length, to);
            IPEndPoint? from = null;
            var a = u.Receive(ref from);
            Assert.Equal(7, a[1]); // 他のサービスへの問い合わせには答えない

            // 質問の後のレコード：名前・型・クラス・TTL・長さ・データ
            int p = q.Length, n = (a[6] << 8 | a[7]) + (a[10] << 8 | a[11]), port = 0;
            for (int i = 0; i < n; i++)
            {
                while (a[p] != 0) p += a[p] + 1;
                int type = a[p + 1] << 8 | a[p + 2], len = a[p + 9] << 8 | a[p + 10];
                if (type == 33) port = a[p + 15] << 8 | a[p + 16];
                p += 11 + len;
            }
            Assert.Equal(53251, port);
        }
        finally { server.Stop(); }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PresenterWin.Tests;

public class BleLinkTests
{
    // 127.0.0.1 の TCP 相手が iPhone を演じ、BleLink がそこへ「BLE 接続」したら行を交わす。
    private static void WithPhone(AppSettings settings, Action<BleLink, SlideServer, StreamReader, StreamWriter> talk)
    {
        Environment.SetEnvironmentVariable("PREGURU_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "preguru-" + Guid.NewGuid().ToString("N")));
        var phone = new TcpListener(IPAddress.Loopback, 0);
        phone.Start();
        Environment.SetEnvironmentVariable("PREGURU_BLE_PEER", "127.0.0.1:" + ((IPEndPoint)phone.LocalEndpoint).Port);
        var server = new SlideServer(settings);
        var link = new BleLink(server, () => false);
        try
        {
            link.Start();
            var accept = phone.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "BleLink did not connect");
            using var peer = accept.Result;
            peer.ReceiveTimeout = 5000;
            var stream = peer.GetStream();
            talk(link, server, new StreamReader(stream, Encoding.UTF8), new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" });
        }
        finally
        {
            link.Stop();
            phone.Stop();
            Environment.SetEnvironmentVariable("PREGURU_BLE_PEER", null);
        }
    }

    [Fact]
    public void HelloGetsWelcomeNextIsNotedAndHangUpEndsSession()
    {
        WithPhone(new AppSettings(), (link, server, r, w) =>
        {
            w.WriteLine("hello");
            Assert.StartsWith("welcome ", r.ReadLine());
            Assert.Equal("platform win", r.ReadLine());
            Assert.Equal("caps pointer,stamps,mouse,keys,zoom,cursor", r.ReadLine());
            Assert.StartsWith("inp {", r.ReadLine());
            Assert.StartsWith("ptr {", r.ReadLine());
            w.WriteLine("next");
            Assert.True(SpinWait.SpinUntil(() => server.LastCommand != "", 5000));
            Assert.Equal(BleLink.LinkState.Connected, link.State);
            UsbMuxLinkTests.TypesACharacterSplitAcrossReads(w.BaseStream);

            // iPhone が切ると、無通信の上限（12 秒）を待たずに探索へ戻る。
            w.Dispose();
            Assert.True(SpinWait.SpinUntil(() => link.State == BleLink.LinkState.Searching, 5000));
        });
    }

    [Fact]
    public void PairingIgnoresCommandsBeforeHelloAndDeniesWrongCode()
    {
        WithPhone(new AppSettings { RequirePairing = true, PairingCode = "1234" }, (link, server, r, w) =>
        {
            w.WriteLine("next");
            w.WriteLine("hello 9999");
            Assert.Equal("denied", r.ReadLine());
            Assert.Equal("", server.LastCommand);
            Assert.Null(r.ReadLine());   // 拒んだら切る
        });
    }
}

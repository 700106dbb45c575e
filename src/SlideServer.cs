using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PresenterWin;

/// <summary>
/// iPhone と Wi-Fi（同じ LAN）でつなぐための受け口。
/// TCP 53251 で待ち受け、接続ごとに行プロトコルを喋る（UsbMuxLink と同じ）。
/// iPhone が見つけられるよう mDNS（_preguru._tcp）にも答える。
/// </summary>
public sealed class SlideServer
{
    public const int Port = 53251;

    private readonly AppSettings _settings;
    private readonly object _lock = new();
    private readonly HashSet<TcpClient> _clients = new();   // 開いている接続
    private int _active;                                     // hello を通った接続の数
    private TcpListener? _listener;
    private MdnsResponder? _mdns;

    public SlideServer(AppSettings settings) { _settings = settings; }

    // ペアリング設定は画面側で変わるので、その都度読む
    public bool RequirePairing => _settings.RequirePairing;
    public string PairingCode => _settings.PairingCode;
    public string ServiceName => Environment.MachineName;

    public int ClientCount { get { lock (_lock) return _clients.Count; } }
    public int ActiveClientCount { get { lock (_lock) return _active; } }

    /// <summary>最後に受けたコマンド（画面に出す）。</summary>
    public string LastCommand { get; private set; } = "";

    /// <summary>接続数か LastCommand が変わるたびに通知する。</summary>
    public event Action? Changed;

    public void NoteCommand(string what)
    {
        LastCommand = what;
        Changed?.Invoke();
    }

    // ─── 起動 / 停止 ───

    public void Start()
    {
        TcpListener l; MdnsResponder m;
        lock (_lock)
        {
            if (_listener != null) return;
            _listener = l = new TcpListener(IPAddress.Any, Port);
            _mdns = m = new MdnsResponder(ServiceName, Port);
        }
        try { l.Start(); }
        catch (SocketException) { lock (_lock) { _listener = null; _mdns = null; } throw; } // 次の Start で結び直せるように
        try { m.Start(); } catch (SocketException) { /* 5353 が使えない。直接つなぐ分は受ける */ }
        _ = Task.Run(() => AcceptLoopAsync(l));
    }

    public void Stop()
    {
        TcpListener? l; MdnsResponder? m; TcpClient[] cs;
        lock (_lock) { l = _listener; _listener = null; m = _mdns; _mdns = null; cs = _clients.ToArray(); }
        try { l?.Stop(); } catch { }
        m?.Stop();
        foreach (var c in cs) { try { c.Close(); } catch { } } // 各接続のタスクが後片付けする
    }

    private async Task AcceptLoopAsync(TcpListener l)
    {
        while (true)
        {
            TcpClient c;
            try { c = await l.AcceptTcpClientAsync(); }
            catch { return; } // Stop で閉じた
            lock (_lock) _clients.Add(c);
            Changed?.Invoke();
            _ = Task.Run(() => ServeAsync(c));
        }
    }

    // ─── 接続ごとの行プロトコル（UsbMuxLink.PumpLinesAsync と同じ） ───
    private async Task ServeAsync(TcpClient client)
    {
        bool authed = false;
        long? lastInpNotice = null;
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            Task Send(string line)
            {
                var b = Encoding.UTF8.GetBytes(line + "\n");
                return stream.WriteAsync(b, 0, b.Length);
            }
            bool Authed() => authed || !RequirePairing;

            string? raw;
            while ((raw = await reader.ReadLineAsync()) != null)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] kv = line.Split(' ', 2);
                switch (kv[0])
                {
                    case "hello":
                        {
                            string code = kv.Length > 1 ? kv[1] : "";
                            if (RequirePairing && code != PairingCode)
                            {
                                await Send("denied");
                                return; // ペアリングコード不一致 → 切る
                            }
                            if (!authed)
                            {
                                authed = true;
                                lock (_lock) _active++;
                                Changed?.Invoke();
                            }
                            await Send("welcome " + ServiceName);
                            await Send("platform win");
                            await Send("caps pointer,stamps,mouse,keys,zoom,cursor");
                            await Send("inp " + RemoteInputManager.StateMessage().Encode());
                            await Send("ptr " + PointerOverlayManager.StampCatalogue().Encode());
                            break;
                        }
                    case "ping":
                        await Send("pong");
                        break;
                    case "time":
                        if (Authed() && kv.Length > 1) PresentationClock.Shared.Update(kv[1]);
                        break;
                    case "next":
                        if (!Authed()) break;
                        KeyInjector.Next();
                        NoteCommand(Loc.T("→ 次"));
                        break;
                    case "prev":
                        if (!Authed()) break;
                        KeyInjector.Prev();
                        NoteCommand(Loc.T("← 前"));
                        break;
                    case "ptr":
                        if (Authed() && kv.Length > 1 && PointerMsg.Decode(kv[1]) is { } p)
                        {
                            if (p.T == "listStamps") await Send("ptr " + PointerOverlayManager.StampCatalogue().Encode());
                            else PointerOverlayManager.Handle(p);
                        }
                        break;
                    case "mouse":
                    case "key":
                        if (!Authed() || kv.Length < 2) break;
                        if (!RemoteInputManager.Enabled)
                        {
                            // リモート入力が無効：その状態を 2 秒に 1 回まで知らせる
                            long now = Environment.TickCount64;
                            if (lastInpNotice == null || now - lastInpNotice.Value >= 2000)
                            {
                                lastInpNotice = now;
                                await Send("inp " + RemoteInputManager.StateMessage().Encode());
                            }
                            break;
                        }
                        if (InputMsg.Decode(kv[1]) is { } m)
                        {
                            if (kv[0] == "mouse") RemoteInputManager.HandleMouse(m);
                            else { RemoteInputManager.HandleKey(m); NoteCommand(Loc.T("キー入力")); }
                        }
                        break;
                }
            }
        }
        catch { /* 線が切れた / Stop で閉じた */ }
        finally
        {
            try { client.Close(); } catch { }
            lock (_lock) { _clients.Remove(client); if (authed) _active--; }
            Changed?.Invoke();
        }
    }
}

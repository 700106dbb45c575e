/*
 * Keeps a USB-only link to an iPhone through the local usbmux service by running two background
 * loops that share one lock. The control loop stays subscribed to the mux's device events and
 * keeps the set of attached USB device IDs. The supervise loop starts a tunnel task whenever a
 * device is present, no tunnel is active, and the backoff wait has passed. Each tunnel opens its
 * own mux connection, sends Connect, and on success reads newline-delimited commands from the
 * phone and answers on the same socket. Every transition is reported through State, which raises
 * Changed only when the value actually differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PresenterWin;

/// <summary>
/// iPhone と USB ケーブル経由でつなぐための受け口。
///
/// Bonjour も Wi-Fi も要らない。Windows 用 Apple Mobile Device Service
/// (127.0.0.1:27015 で待ち受ける mux) を通じて、機械（DeviceID）ごとに
/// iPhone 側の TCP 53252 へのトンネルを結ぶ。この型は
/// <list type="bullet">
///   <item><description>mux に Listen し、機械一覧を持つ（トンネルは同時に 1 本だけ張る）</description></item>
///   <item><description>トンネル上で行プロトコルを喋る（双方向）</description></item>
///   <item><description>接続を拒まれたら間隔を広げて再試行する</description></item>
/// </list>
/// </summary>
public sealed class UsbMuxLink : IDisposable
{
    public const int IPhonePort = 53252;                 // iPhone 側の待ち受けポート

    /// <summary>
    /// Off only follows Stop; ServiceMissing means the mux socket could not be opened; NoCable
    /// means no USB device is attached; AppNotReady means a device is attached but there is no
    /// tunnel or the phone refused it.
    /// </summary>
    public enum LinkState { Off, ServiceMissing, NoCable, AppNotReady, Connected }

    public LinkState State
    {
        get { lock (_lock) return _state; }
        // Changed is raised outside the lock, so a handler that reads State does not run while the
        // lock is held.
        private set
        {
            bool changed;
            lock (_lock) { changed = _state != value; _state = value; }
            if (changed) Changed?.Invoke();
        }
    }

    public bool Connected => State == LinkState.Connected;

    /// <summary>State が変わるたびに通知する。</summary>
    public event Action? Changed;

    private const int MuxPort = 27015;
    /// <summary>
    /// The limit is counted in decoded characters, not bytes, and applies to buffered text that has
    /// not yet been cut into lines.
    /// </summary>
    private const int MaxLineBuffer = 65536;
    /// <summary>
    /// Either character ends a line, so a CRLF pair also produces an empty line, which the reader
    /// skips.
    /// </summary>
    private static readonly char[] LineSeps = { '\n', '\r' };
    private readonly SlideServer _server;
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private readonly HashSet<int> _devices = new();      // 繋がれている USB 機械（DeviceID）
    private int _tag;                                    // mux パケットの tag
    /// <summary>
    /// This is true from the moment supervise claims a tunnel slot until that tunnel's task
    /// finishes. _dataClient is set only after Connect succeeds, so it is still null while the
    /// handshake is in progress.
    /// </summary>
    private bool _dataActive;
    private TcpClient? _dataClient;                      // 今張られているトンネル
    private LinkState _state;
    // 接続を拒まれるたびに試行間隔を倍にする（2 秒から 30 秒まで）
    private TimeSpan _retryDelay = TimeSpan.FromSeconds(2);
    private DateTime _nextAttemptAt = DateTime.MinValue;

    public UsbMuxLink(SlideServer server) { _server = server; }

    // ─── 起動 / 停止 ───

    public void Start()
    {
        lock (_lock)
        {
            // Start does nothing while a token source exists; only Stop clears it.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
        }
        var ct = _cts.Token;
        // Both loops share this token, so a single Cancel in Stop ends the control, supervise and
        // tunnel tasks together.
        _ = Task.Run(() => ControlLoopAsync(ct), ct);
        _ = Task.Run(() => SuperviseAsync(ct), ct);
    }

    public void Stop()
    {
        CancellationTokenSource? c; TcpClient? d;
        // Everything is detached under the lock and torn down outside it. State is set to Off last
        // so the UI sees the final state after the sockets are closed.
        lock (_lock) { c = _cts; _cts = null; d = _dataClient; _dataClient = null; _dataActive = false; _devices.Clear(); }
        try { c?.Cancel(); } catch { /* すでに */ }
        try { d?.Close(); } catch { }
        c?.Dispose();
        State = LinkState.Off;
    }

    public void Dispose() => Stop();

    // ─── mux に Listen し、機械（DeviceID）を受け取る ───
    // Attached / Detached で USB 機械の一覧を保つ。mux との線が切れたら張り直す。
    private async Task ControlLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await OpenMuxAsync(ct);
                if (client == null)
                {
                    // Cancellation during the connect attempt also lands here, because
                    // OpenMuxAsync swallows every exception and returns null.
                    State = LinkState.ServiceMissing; // mux に繋がらない（サービスが入っていない等）
                    try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch { break; }
                    continue;
                }
                var s = client.GetStream();
                var listen = new Dictionary<string, object>
                {
                    ["MessageType"] = "Listen",
                    ["ClientVersionString"] = "PreGuru",
                    ["ProgName"] = "PreGuru",
                    ["kLibUSBMuxVersion"] = 3
                };
                if (!await SendPlistAsync(s, listen, ct))
                { try { await Task.Delay(2000, ct); } catch { break; } continue; }

                // Only a successful Listen send clears ServiceMissing; later calls without
                // serviceFound leave it in place.
                UpdateIdleState(serviceFound: true);
                while (!ct.IsCancellationRequested)
                {
                    var m = await RecvPlistAsync(s, ct);
                    if (m == null) break; // mux との線が切れた → 張り直し
                    switch (PlistLite.Str(m, "MessageType"))
                    {
                        case "Attached":
                            int id = PlistLite.Int(m, "DeviceID", -1);
                            var pr = PlistLite.Dict(m, "Properties");
                            string conn = pr != null ? PlistLite.Str(pr, "ConnectionType") ?? "" : "";
                            // Devices whose ConnectionType is anything other than "USB" are
                            // ignored, as are messages without a DeviceID (-1).
                            if (id >= 0 && conn == "USB")
                            {
                                lock (_lock) _devices.Add(id);
                                // A newly attached device cancels any pending refusal wait, so the
                                // tunnel is attempted on the next supervise tick.
                                ResetBackoff();
                                UpdateIdleState();
                            }
                            break;
                        case "Detached":
                            int did = PlistLite.Int(m, "DeviceID", -1);
                            // The tunnel is dropped only when the removed ID was in the set and a
                            // tunnel slot is active. Remove returning false short-circuits the
                            // check.
                            bool dropTunnel; lock (_lock) dropTunnel = _devices.Remove(did) && _dataActive;
                            if (dropTunnel) CloseData(); // トンネルを捨てる（supervise に拾い直させる）
                            UpdateIdleState();
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* 一時的な不調 → 張り直し */ }
            finally { try { client?.Close(); } catch { } }
            if (ct.IsCancellationRequested) break;
            // A one-second pause before reopening the mux prevents a tight reconnect loop when the
            // service keeps dropping the connection.
            try { await Task.Delay(1000, ct); } catch { break; }
        }
    }

    /// <summary>supervise ループ — 機械が 1 つ以上つながれていて、まだトンネルが無く、
    /// 再試行の待ち時間も過ぎていればトンネルを結び出す。</summary>
    private async Task SuperviseAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            int id;
            try { await Task.Delay(2000, ct); } catch { break; }
            lock (_lock)
            {
                // The check and the claim of _dataActive happen under one lock, so at most one
                // tunnel task runs at a time.
                if (_dataActive || _devices.Count == 0 || DateTime.UtcNow < _nextAttemptAt) continue;
                _dataActive = true;
                // HashSet order is unspecified, so with several devices attached, which one is
                // chosen is arbitrary.
                id = _devices.First();
            }
            _ = Task.Run(() => DataLoopAsync(id, ct), ct); // トンネルは切れるまで続くので別タスクで回す
        }
    }

    /// <summary>機械（DeviceID）の iPhone 側ポートへトンネルを結び、切れるまで繋いだままにする。</summary>
    private async Task DataLoopAsync(int deviceId, CancellationToken ct)
    {
        TcpClient? client = null;
        bool tunnelActive = false;
        try
        {
            // A tunnel needs its own mux connection: after Connect succeeds, that socket carries
            // only raw bytes to the phone's port.
            client = await OpenMuxAsync(ct);
            if (client == null) { State = LinkState.ServiceMissing; return; }
            var s = client.GetStream();
            var connect = new Dictionary<string, object>
            {
                ["MessageType"] = "Connect",
                ["DeviceID"] = deviceId,
                ["PortNumber"] = PortBigEndian(IPhonePort), // mux が要求するネットワーク順（ビッグエンディアン）
                ["ClientVersionString"] = "PreGuru",
                ["ProgName"] = "PreGuru",
                ["kLibUSBMuxVersion"] = 3
            };
            if (!await SendPlistAsync(s, connect, ct)) return;
            var res = await RecvPlistAsync(s, ct);
            int num = res != null ? PlistLite.Int(res, "Number", -1) : -1;
            if (num != 0)
            {
                // 0 = 成功。それ以外は接続を拒まれた
                NoteConnectRefused();
                State = LinkState.AppNotReady; // iPhone 側で待ち受けていない 等
                return;
            }
            // After a success, the next refusal waits 2 s again instead of continuing the earlier
            // doubled delay.
            ResetBackoff();
            lock (_lock) _dataClient = client;
            tunnelActive = true;
            await PumpLinesAsync(s, ct); // これ以降は普通の TCP の線として喋る
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            if (tunnelActive)
            {
                // CloseData or Stop may already have cleared or replaced _dataClient, so it is
                // cleared only if it still holds this client.
                lock (_lock) { if (_dataClient == client) _dataClient = null; }
            }
            try { client?.Close(); } catch { }
            // Clearing the flag lets supervise start a new tunnel on its next 2-second tick.
            lock (_lock) _dataActive = false;
            if (!ct.IsCancellationRequested) UpdateIdleState(); // Stop の後は Off のまま
        }
    }

    // ─── トンネル上の行プロトコル ───
    private async Task PumpLinesAsync(NetworkStream stream, CancellationToken ct)
    {
        // Authentication is per tunnel; a reconnect must send hello again.
        bool authed = false;
        long? lastInpNotice = null;
        var buf = new byte[1024];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        var utf8 = Encoding.UTF8.GetDecoder();             // 読みの境目で割れた文字を次の読みへ持ち越す
        var acc = new StringBuilder();
        while (!ct.IsCancellationRequested)
        {
            int n = await stream.ReadAsync(buf, ct);
            if (n <= 0) break;
            acc.Append(chars, 0, utf8.GetChars(buf, 0, n, chars, 0));
            // Returning ends DataLoopAsync normally, and its finally block closes the socket and
            // frees the tunnel slot.
            if (acc.Length > MaxLineBuffer) return; // 改行の無いまま溜まりすぎた。この線だけ切る
            while (true)
            {
                string all = acc.ToString();
                int i = all.IndexOfAny(LineSeps);
                if (i < 0) break;
                string line = all[..i].Trim();
                acc.Remove(0, i + 1);
                if (line.Length == 0) continue;
                // The split yields the command word and, at most, one remainder string with any
                // further spaces kept.
                string[] kv = line.Split(' ', 2);
                switch (kv[0])
                {
                    case "hello":
                        {
                            string code = kv.Length > 1 ? kv[1] : "";
                            // When pairing is not required, any hello (even without a code)
                            // succeeds.
                            if (!_server.RequirePairing || code == _server.PairingCode)
                            {
                                authed = true;
                                await SendLineAsync(stream, "welcome " + _server.ServiceName, ct);
                                await SendLineAsync(stream, "platform win", ct);
                                await SendLineAsync(stream, "caps pointer,stamps,mouse,keys,zoom,cursor", ct);
                                // The initial snapshot tells the phone whether remote input is
                                // enabled and which stamps are available, before it sends any
                                // commands.
                                await SendLineAsync(stream, "inp " + RemoteInputManager.StateMessage().Encode(), ct);
                                await SendLineAsync(stream, "ptr " + PointerOverlayManager.StampCatalogue().Encode(), ct);
                                State = LinkState.Connected;
                            }
                            else
                            {
                                await SendLineAsync(stream, "denied", ct);
                                return; // ペアリングコード不一致 → 切る
                            }
                            break;
                        }
                    // ping is answered even before authentication.
                    case "ping":
                        await SendLineAsync(stream, "pong", ct);
                        break;
                    case "time":
                        // Without required pairing, commands are accepted even if hello was never
                        // sent.
                        if (!authed && _server.RequirePairing) break;
                        if (kv.Length > 1) PresentationClock.Shared.Update(kv[1]);
                        break;
                    case "next":
                        if (!authed && _server.RequirePairing) break;
                        KeyInjector.Next();
                        _server.NoteCommand(Loc.T("→ 次"));
                        break;
                    case "prev":
                        if (!authed && _server.RequirePairing) break;
                        KeyInjector.Prev();
                        _server.NoteCommand(Loc.T("← 前"));
                        break;
                    case "ptr":
                        if (!authed && _server.RequirePairing) break;
                        if (kv.Length > 1 && PointerMsg.Decode(kv[1]) is { } p)
                        {
                            if (p.T == "listStamps") await SendLineAsync(stream, "ptr " + PointerOverlayManager.StampCatalogue().Encode(), ct);
                            else PointerOverlayManager.Handle(p);
                        }
                        break;
                    case "mouse":
                    case "key":
                        if (!authed && _server.RequirePairing) break;
                        if (kv.Length > 1)
                        {
                            // While remote input is disabled, mouse and key commands are dropped.
                            // The phone is reminded of the state at most once every 2000 ms of
                            // TickCount64 time; for example, drops at t=0, 1500 and 2100 send
                            // notices at 0 and 2100.
                            if (!RemoteInputManager.Enabled)
                            {
                                long now = Environment.TickCount64;
                                if (lastInpNotice == null || now - lastInpNotice.Value >= 2000)
                                {
                                    lastInpNotice = now;
                                    await SendLineAsync(stream, "inp " + RemoteInputManager.StateMessage().Encode(), ct);
                                }
                                break;
                            }
                            if (InputMsg.Decode(kv[1]) is { } m)
                            {
                                if (kv[0] == "mouse") RemoteInputManager.HandleMouse(m);
                                else { RemoteInputManager.HandleKey(m); _server.NoteCommand(Loc.T("キー入力")); }
                            }
                        }
                        break;
                }
            }
        }
    }

    /// <summary>張っているトンネルを捨てる（supervise が張り直す）。</summary>
    private void CloseData()
    {
        // This only closes the socket; the blocked read in PumpLinesAsync then fails, and
        // DataLoopAsync's finally block does the rest of the cleanup.
        TcpClient? c;
        lock (_lock) { c = _dataClient; _dataClient = null; }
        try { c?.Close(); } catch { }
    }

    /// <summary>トンネルを結んでいないときの状態＝繋がれている機械の有無で決める。
    /// serviceFound = mux に Listen できた（ServiceMissing を解く）。</summary>
    private void UpdateIdleState(bool serviceFound = false)
    {
        bool any, tunneling;
        lock (_lock) { any = _devices.Count > 0; tunneling = _dataClient != null; }
        if (tunneling) return; // トンネルがあるあいだは今の状態のまま
        // Device-event updates cannot turn ServiceMissing into NoCable; only a successful Listen
        // can leave that state.
        if (!serviceFound && State == LinkState.ServiceMissing) return; // サービスが見当たらない ≠ ケーブルが挿されていない
        State = any ? LinkState.AppNotReady : LinkState.NoCable;
    }

    // ─── 接続失敗時の指数バックオフ ───
    private void NoteConnectRefused()
    {
        lock (_lock)
        {
            // The current delay is used first and then doubled, giving waits of 2, 4, 8, 16, 30,
            // 30 s… Supervise only checks every 2 s, so real gaps round up to that tick.
            _nextAttemptAt = DateTime.UtcNow + _retryDelay;
            var next = _retryDelay + _retryDelay;
            _retryDelay = next > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : next;
        }
    }

    private void ResetBackoff()
    {
        lock (_lock) { _retryDelay = TimeSpan.FromSeconds(2); _nextAttemptAt = DateTime.MinValue; }
    }

    // ─── mux との通信 ───

    private static async Task<TcpClient?> OpenMuxAsync(CancellationToken ct)
    {
        var c = new TcpClient();
        try
        {
            // NoDelay sends the small header-plus-plist packets immediately instead of letting
            // Nagle's algorithm hold them back.
            await c.ConnectAsync(IPAddress.Loopback, MuxPort, ct);
            c.NoDelay = true;
            return c;
        }
        catch { c.Dispose(); return null; }
    }

    /// <summary>mux が要求する PortNumber の形式：16 ビット値の 2 バイトを入れ替えたもの
    /// （ネットワーク順）。</summary>
    public static int PortBigEndian(int port) => ((port & 0xFF) << 8) | ((port >> 8) & 0xFF);

    /// <summary>
    /// Tags increase across all mux connections. Replies are read in order, not matched by tag.
    /// </summary>
    private int NextTag() { lock (_lock) return ++_tag; }

    /// <summary>mux パケット (16 バイトヘッダー + plist) の送信。</summary>
    private async Task<bool> SendPlistAsync(NetworkStream s, IReadOnlyDictionary<string, object> dict, CancellationToken ct)
    {
        try
        {
            byte[] body = PlistLite.Write(dict);
            var pkt = new byte[16 + body.Length];
            // The length field covers the 16-byte header plus the body. BitConverter writes each
            // field in the machine's byte order.
            BitConverter.TryWriteBytes(pkt.AsSpan(0, 4), (uint)pkt.Length);
            BitConverter.TryWriteBytes(pkt.AsSpan(4, 4), 1u);   // version = 1
            BitConverter.TryWriteBytes(pkt.AsSpan(8, 4), 8u);   // type = 8 (plist)
            BitConverter.TryWriteBytes(pkt.AsSpan(12, 4), (uint)NextTag()); // tag
            body.CopyTo(pkt, 16);
            await s.WriteAsync(pkt, ct);
            return true;
        }
        catch { return false; }
    }

    private static async Task<Dictionary<string, object>?> RecvPlistAsync(NetworkStream s, CancellationToken ct)
    {
        var head = await ReadExactAsync(s, 16, ct);
        if (head == null) return null;
        uint len = BitConverter.ToUInt32(head, 0);
        // A length of 16 or less would mean an empty body. Returning null makes the control loop
        // reconnect or the tunnel attempt count as refused.
        if (len <= 16 || len > 8 * 1024 * 1024) return null; // 異常な長さ → 線を張り直す
        var body = await ReadExactAsync(s, (int)len - 16, ct);
        return body == null ? null : PlistLite.Read(body);
    }

    private static async Task<byte[]?> ReadExactAsync(NetworkStream s, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            // ReadAsync can return fewer bytes than requested, so reads repeat until count bytes
            // arrive. A 0-byte read means the peer closed the connection.
            int n = await s.ReadAsync(buf.AsMemory(got, count - got), ct);
            if (n <= 0) return null;
            got += n;
        }
        return buf;
    }

    /// <summary>
    /// Each reply is one UTF-8 line ending in '\n', the same framing that PumpLinesAsync expects
    /// from the phone.
    /// </summary>
    private static async Task SendLineAsync(NetworkStream s, string line, CancellationToken ct)
        => await s.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
}

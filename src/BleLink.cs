/*
 * Finds a phone advertising ServiceUuid over Bluetooth LE, connects to it, subscribes to
 * notifications on one characteristic and writes replies to another. Newline-terminated UTF-8 text
 * from the phone becomes slide, pointer, stamp and remote-input actions. Start launches RunAsync
 * on the thread pool, which repeats scan, connect and serve until Stop cancels the shared token,
 * and sits idle while the server has clients or the other link reports active.
 * ConnectAndServeAsync owns one session: the notification callback reassembles lines into a
 * channel, and the session loop reads them one at a time alongside a 1-second pace timer and a
 * disconnect signal. The state and detail pair is guarded by a lock, and Changed fires only when
 * either of them actually changes.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace PresenterWin;

/// <summary>iPhone からの BLE 入力経路。GATT で行単位のコマンドを受け、
/// スライド送り・ポインタ／スタンプ・リモート入力を処理する。</summary>
public sealed class BleLink : IDisposable
{
    public static readonly Guid ServiceUuid = Guid.Parse("7D2A0001-1B3C-4E5F-9A6B-5072650C0001");
    /// <summary>
    /// Lines from the phone arrive as notifications here; the CCCD of this characteristic is
    /// written to subscribe, to re-subscribe when nudging, and to unsubscribe during cleanup.
    /// </summary>
    private static readonly Guid TxUuid = Guid.Parse("7D2A0002-1B3C-4E5F-9A6B-5072650C0001");   // Notify: iPhone→PC
    /// <summary>
    /// Replies are written here without response, split into chunks by Send.
    /// </summary>
    private static readonly Guid RxUuid = Guid.Parse("7D2A0003-1B3C-4E5F-9A6B-5072650C0001");   // Write: PC→iPhone

    /// <summary>BLE リンクの接続状態。</summary>
    public enum LinkState { Off, Searching, Connecting, Connected, Unavailable }

    /// <summary>
    /// Raised outside the lock, on whichever thread called Set; exceptions thrown by handlers are
    /// swallowed.
    /// </summary>
    public event Action? Changed;
    private readonly SlideServer _server;
    /// <summary>
    /// Checked before scanning, again right after scanning, and on each idle pace tick once the
    /// session is authenticated.
    /// </summary>
    private readonly Func<bool> _otherLinkActive;   // Wi-Fi/USB 経路が有効なら BLE は従（接続しない）
    private readonly object _lock = new();
    /// <summary>
    /// Non-null only while the loop is meant to run; Start uses it to refuse a second loop, and
    /// Stop swaps it to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private LinkState _state = LinkState.Off;
    private string _detail = "";

    public BleLink(SlideServer server, Func<bool> otherLinkActive)
    {
        _server = server;
        _otherLinkActive = otherLinkActive;
    }

    public LinkState State { get { lock (_lock) return _state; } }
    public string Detail { get { lock (_lock) return _detail; } }

    /// <summary>
    /// Compares and stores under the lock, then raises Changed after releasing it, so a handler
    /// never runs while the lock is held.
    /// </summary>
    private void Set(LinkState s, string detail = "")
    {
        bool changed;
        lock (_lock) { changed = _state != s || _detail != detail; _state = s; _detail = detail; }
        if (changed) { try { Changed?.Invoke(); } catch { } }
    }

    public void Start()
    {
        // A second Start while running returns here without side effects.
        lock (_lock) { if (_cts is not null) return; _cts = new CancellationTokenSource(); }
        BleLog.Write($"start (app {typeof(BleLink).Assembly.GetName().Version?.ToString(3)})");
        var ct = _cts.Token;
        Set(LinkState.Searching);
        // Fire-and-forget: RunAsync catches its own errors and reports them through Set.
        _ = Task.Run(() => RunAsync(ct));
    }

    public void Stop()
    {
        CancellationTokenSource? c;
        // Taking and nulling the source under the lock means concurrent Stop calls cancel it at
        // most once, and a later Start creates a fresh one.
        lock (_lock) { c = _cts; _cts = null; }
        try { c?.Cancel(); c?.Dispose(); } catch { }
        Set(LinkState.Off);
    }

    public void Dispose() => Stop();

    // ---------------------------------------------------------------- loop

    private async Task RunAsync(CancellationToken ct)
    {
        // When no phone is advertising, each pass scans for 5 s and then waits 2 s, so a scan
        // starts roughly every 7 s.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_server.ClientCount > 0 || _otherLinkActive())
                {
                    // Wi-Fi/USB 接続中はそちらが主経路。バッテリーを使わないよう待機。
                    Set(LinkState.Searching, "other");
                    await Task.Delay(2000, ct);
                    continue;
                }
                await ConnectAndServeAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                BleLog.Write($"loop error: {ex.Message}");
                Set(LinkState.Unavailable, ex.Message);
            }
            // A cancelled delay also ends the loop.
            try { await Task.Delay(2000, ct); } catch { break; }
        }
    }

    private async Task ConnectAndServeAsync(CancellationToken ct)
    {
        // サービス UUID をアドバタイズしている iPhone を探し、そのアドレスへ直接 LE 接続する。
        var found = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Active scanning also asks advertisers for scan responses.
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(ServiceUuid);
        // Received can fire many times; TrySetResult keeps only the first address.
        watcher.Received += (_, e) => found.TrySetResult(e.BluetoothAddress);
        // A stop caused by an error faults the scan wait, so the exception surfaces from await
        // found.Task and RunAsync marks the link Unavailable.
        watcher.Stopped += (_, e) =>
        {
            if (e.Error != BluetoothError.Success)
                found.TrySetException(new InvalidOperationException("Bluetooth: " + e.Error));
        };
        Set(LinkState.Searching);
        try { watcher.Start(); } catch (Exception ex) { Set(LinkState.Unavailable, ex.Message); throw; }

        ulong addr;
        try
        {
            // If ct is cancelled, the delay completes first and the method returns normally; the
            // loop's next delay then ends the loop.
            var first = await Task.WhenAny(found.Task, Task.Delay(5000, ct));
            if (first != found.Task) { BleLog.Write("scan: no iPhone advertising within 5s"); return; }   // iPhone がアドバタイズしていない
            addr = await found.Task;
        }
        finally { try { watcher.Stop(); } catch { } }

        // Checked again because Wi-Fi or USB may have connected during the scan of up to 5 s.
        if (_server.ClientCount > 0 || _otherLinkActive()) return;

        // X12 prints the 48-bit address as 12 hex digits.
        BleLog.Write($"found {addr:X12} -> connecting");
        Set(LinkState.Connecting);
        BluetoothLEDevice? dev = await BluetoothLEDevice.FromBluetoothAddressAsync(addr);
        // A null device returns quietly, and RunAsync retries after its delay.
        if (dev is null) return;

        // GATT セッションを確立し、接続を維持させる。
        var session = await GattSession.FromDeviceIdAsync(dev.BluetoothDeviceId);
        // Cleared again in CleanupSession before the session is disposed.
        session.MaintainConnection = true;
        GattDeviceService? svc = null;
        GattCharacteristic? tx = null, rx = null;
        // Best effort; a failure here does not stop the session.
        try { dev.RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters.ThroughputOptimized); } catch { }
        // Lets cleanup write None to the CCCD only after Notify was written successfully.
        bool subscribed = false;
        // Assigned later; because the local function captures it, cleanup removes the handler only
        // if it was registered.
        TypedEventHandler<BluetoothLEDevice, object>? statusHandler = null;

        /// 接続状態イベントの解除・Notify 購読の解除・サービス/セッション/デバイスの破棄。
        void CleanupSession()
        {
            try { if (statusHandler is not null) dev.ConnectionStatusChanged -= statusHandler; } catch { }
            try
            {
                // The unsubscribe write is waited on synchronously for at most 1.5 s; a timeout is
                // ignored so teardown cannot hang.
                if (tx is not null && subscribed)
                    tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None).AsTask().Wait(1500);
            }
            catch { }
            try { svc?.Dispose(); } catch { }
            // MaintainConnection is cleared before disposal so the OS no longer holds the link
            // open for this session.
            try { session.MaintainConnection = false; session.Dispose(); } catch { }
            try { dev.Dispose(); } catch { }
        }

        try
        {
            // Uncached reads the services from the device instead of from the OS cache.
            var svcs = await dev.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached);
            if (svcs.Status != GattCommunicationStatus.Success || svcs.Services.Count == 0)
            {
                BleLog.Write($"service lookup failed: {svcs.Status}");
                CleanupSession();
                return;
            }
            // Only the first matching service is used.
            svc = svcs.Services[0];

            var txr = await svc.GetCharacteristicsForUuidAsync(TxUuid, BluetoothCacheMode.Uncached);
            tx = txr.Characteristics.FirstOrDefault();
            var rxr = await svc.GetCharacteristicsForUuidAsync(RxUuid, BluetoothCacheMode.Uncached);
            rx = rxr.Characteristics.FirstOrDefault();
            if (tx is null || rx is null) { BleLog.Write("characteristics missing"); CleanupSession(); return; }

            // The notification callback is the only writer and the session loop the only reader;
            // because the channel is unbounded, TryWrite never fails for lack of space.
            var lines = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
            var buf = new StringBuilder();
            // The decoder keeps state between calls and is used only under lock(buf), so a split
            // multi-byte character completes correctly on the next notification.
            var utf8 = Encoding.UTF8.GetDecoder();   // 通知の境目で割れた文字を次の通知へ持ち越す
            // Updated with Interlocked because the callback thread writes it and the session loop
            // reads it for the nudge and silence checks.
            long lastRx = Environment.TickCount64;
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> onValue = (_, e) =>
            {
                // Copies the bytes out of the WinRT buffer.
                var data = new byte[e.CharacteristicValue.Length];
                DataReader.FromBuffer(e.CharacteristicValue).ReadBytes(data);
                Interlocked.Exchange(ref lastRx, Environment.TickCount64);
                lock (buf)
                {
                    // GetMaxCharCount sizes the array for the worst case, including characters the
                    // decoder carried over from the previous notification.
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(data.Length)];
                    buf.Append(chars, 0, utf8.GetChars(data, 0, data.Length, chars, 0));
                    // The limit is checked after appending and before splitting. If 999,990
                    // characters are waiting without a newline and 20 more arrive, everything is
                    // dropped, including any newline among the new characters.
                    if (buf.Length > MaxLineChars) { buf.Clear(); return; }   // 改行を送らない相手への上限
                    while (true)
                    {
                        int nl = -1;
                        for (int i = 0; i < buf.Length; i++) if (buf[i] == '\n') { nl = i; break; }
                        if (nl < 0) break;
                        // Trim also strips a trailing '\r', so CRLF-terminated lines give the same
                        // command text.
                        var line = buf.ToString(0, nl).Trim();
                        buf.Remove(0, nl + 1);
                        // Lines that are empty after trimming are dropped.
                        if (line.Length > 0) lines.Writer.TryWrite(line);
                    }
                }
            };
            // Attached before Notify is written so the first notification is not missed.
            tx.ValueChanged += onValue;

            var status = await tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success)
            {
                BleLog.Write($"subscribe failed: {status}");
                tx.ValueChanged -= onValue;
                CleanupSession();
                return;
            }
            subscribed = true;
            BleLog.Write($"subscribed (maxPdu={session.MaxPduSize})");

            // Completes only on Disconnected; other status changes are only logged.
            var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            statusHandler = (d, _) =>
            {
                BleLog.Write($"connection status -> {d.ConnectionStatus}");
                if (d.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    disconnected.TrySetResult();
            };
            dev.ConnectionStatusChanged += statusHandler;

            // 書き込みは MaxPduSize-3 で分割し順番に送る。
            int chunk = Math.Clamp(session.MaxPduSize - 3, 20, 512);
            // 書き込みの直列化と、破棄済みオブジェクトへの書き込みの検出
            var writeGate = new SemaphoreSlim(1, 1);
            // Set when a chunk write hits a disposed object; the command error handler checks it
            // to end the session instead of moving on to the next line.
            bool writeInvalid = false;

            // Without this, each pace timeout would leave an abandoned ReadAsync behind that could
            // take a line nobody handles.
            Task<string>? pendingLine = null;   // 未消化の受信 Read（次のラウンドへ持ち越す）
            bool authed = false;
            string reason = "cancelled/other";
            int nudges = 0;
            long? lastInpStateSent = null;   // 入力状態を送った時刻（2 秒に 1 回まで）

            // Appends a newline, encodes to UTF-8 and writes the slices in order under writeGate,
            // so two replies never interleave. With MaxPduSize 23, chunk is 20 and a 45-byte line
            // goes out as 20, 20 and 5 bytes; with 517 the size is clamped to 512.
            async Task Send(string line)
            {
                var data = Encoding.UTF8.GetBytes(line + "\n");
                await writeGate.WaitAsync(ct);
                try
                {
                    for (int off = 0; off < data.Length; off += chunk)
                    {
                        var slice = data.AsSpan(off, Math.Min(chunk, data.Length - off)).ToArray();
                        var writer = new DataWriter();
                        writer.WriteBytes(slice);
                        try { await rx.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse); }
                        catch (ObjectDisposedException) { writeInvalid = true; throw; }
                    }
                }
                finally { writeGate.Release(); }
            }

            // 認証前は時刻/コマンドを無視する
            bool Authed() => authed || !_server.RequirePairing;

            try
            {
                // The connected state is set only after the service, both characteristics, the
                // subscription and the disconnect handler are in place.
                Set(LinkState.Connected);

                while (!ct.IsCancellationRequested)
                {
                    pendingLine ??= lines.Reader.ReadAsync(ct).AsTask();
                    var pace = Task.Delay(1000, ct);
                    // Each round wakes after at most 1 s, so the nudge, silence and yield checks
                    // run even when no data arrives.
                    var done = await Task.WhenAny(pendingLine, disconnected.Task, pace);

                    if (done == disconnected.Task) { reason = "link disconnected (OS)"; break; }
                    if (done == pace)
                    {
                        // 購読後 4 秒以上 iPhone から何も届かなければ、CCCD を外して再購読する（最大 3 回）。
                        if (!authed && Environment.TickCount64 - Interlocked.Read(ref lastRx) > 4000 && nudges < 3)
                        {
                            // The 3-nudge limit applies only before hello succeeds; after that,
                            // silence alone decides whether the session ends.
                            nudges++;
                            BleLog.Write($"no hello after subscribe -> re-subscribe (nudge {nudges})");
                            Interlocked.Exchange(ref lastRx, Environment.TickCount64);   // 無限ループ防止
                            try
                            {
                                await tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.None);
                                await Task.Delay(300, ct);
                                await tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                            }
                            catch { }
                            continue;
                        }
                        // With SilenceLimitMs at 12,000, a session whose last notification came
                        // 12.5 s ago ends at the next tick.
                        var silence = Environment.TickCount64 - Interlocked.Read(ref lastRx);
                        // Before hello this path is reached only after the 3 nudges are used up.
                        // The yield check that follows uses ActiveClientCount, not the ClientCount
                        // used before scanning.
                        if (silence > SilenceLimitMs) { reason = $"silence {SilenceLimitMs / 1000}s (no data from iPhone)"; break; }
                        // 認証済みで Wi-Fi/USB 経路が有効になったら BLE は譲る。
                        if (authed && (_server.ActiveClientCount > 0 || _otherLinkActive())) { reason = "Wi-Fi/USB became active (yielding)"; break; }
                        continue;
                    }

                    // Already complete at this point, so the await returns the line without
                    // waiting.
                    var line = await pendingLine;
                    // Each command line is handled fully, including its awaited replies, before
                    // the next line is read.
                    pendingLine = null;   // 受信に成功したので次ラウンドで新規 Read にする

                    // Splits off only the command word, so the argument may itself contain spaces.
                    var p = line.Split(' ', 2);
                    try
                    {
                        switch (p[0])
                        {
                            case "hello":
                                {
                                    var claim = p.Length > 1 ? p[1] : "";   // ペアリングコード
                                    // When pairing is not required, any hello succeeds, with or
                                    // without a code.
                                    if (_server.RequirePairing && claim != _server.PairingCode)
                                    {
                                        BleLog.Write("hello denied (pairing code mismatch)");
                                        reason = "denied";
                                        await Send("denied");
                                        // The return passes through the finally block, so teardown
                                        // is the same as for any other session end.
                                        return;
                                    }
                                    // After welcome, platform, caps, the input state and the stamp
                                    // catalogue follow, in that order, each as a separate awaited
                                    // line.
                                    authed = true;
                                    BleLog.Write("hello ok -> welcome");
                                    await Send($"welcome {_server.ServiceName}");
                                    await Send("platform win");
                                    await Send("caps pointer,stamps,mouse,keys,zoom,cursor");
                                    await Send($"inp {RemoteInputManager.StateMessage().Encode()}");
                                    await Send($"ptr {StampCatalogueForBle().Encode()}");
                                    break;
                                }
                            // Answered even before authentication.
                            case "ping":
                                await Send("pong");
                                break;
                            case "time":
                                // Authed() is also true whenever pairing is not required.
                                if (!Authed() || p.Length <= 1) break;
                                PresentationClock.Shared.Update(p[1]);
                                break;
                            case "next": if (!Authed()) break; KeyInjector.Next(); _server.NoteCommand(Loc.T("→ 次")); break;
                            case "prev": if (!Authed()) break; KeyInjector.Prev(); _server.NoteCommand(Loc.T("← 前")); break;
                            case "mouse":   // iPhone のタッチパッド → マウス
                            case "key":     // 修飾キー/テキスト
                                if (!Authed() || p.Length <= 1) break;
                                {
                                    // リモート入力が無効なら、その状態を iPhone へ知らせる。
                                    if (!RemoteInputManager.Enabled)
                                    {
                                        long now = Environment.TickCount64;
                                        // Mouse messages arriving every 10 ms while input is
                                        // disabled get one inp reply, then the next only 2 s
                                        // later; the message itself is dropped.
                                        if (lastInpStateSent.HasValue && now - lastInpStateSent.Value < 2000) break;
                                        lastInpStateSent = now;
                                        await Send($"inp {RemoteInputManager.StateMessage().Encode()}");
                                        break;
                                    }
                                    // A message that fails to decode is ignored.
                                    var m = InputMsg.Decode(p[1]);
                                    if (m is not null)
                                    {
                                        if (p[0] == "mouse") RemoteInputManager.HandleMouse(m);
                                        else { RemoteInputManager.HandleKey(m); _server.NoteCommand(Loc.T("キー入力")); }
                                    }
                                    break;
                                }
                            case "ptr":     // リモートポインタ／スタンプ
                                if (!Authed() || p.Length <= 1) break;
                                {
                                    var msg = PointerMsg.Decode(p[1]);
                                    if (msg is null) break;
                                    // A listStamps request is answered with the catalogue and is
                                    // not passed to the overlay.
                                    if (msg.T == "listStamps")
                                    {
                                        await Send($"ptr {StampCatalogueForBle().Encode()}");
                                        break;
                                    }
                                    PointerOverlayManager.Handle(msg);
                                    break;
                                }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // 書き込み途中で破棄された場合はログして切断側へ落とす。
                        BleLog.Write($"line handler error ({p[0]}): {ex.GetType().Name}: {ex.Message}");
                        // Any other handler error is only logged, and the loop goes on to the next
                        // line.
                        if (writeInvalid) { reason = "GATT write invalid (ObjectDisposed)"; break; }
                    }
                }
            }
            finally
            {
                // Detached first so no more lines are queued during teardown.
                tx.ValueChanged -= onValue;
                BleLog.Write($"session end: {reason} (authed={authed}, silent {(Environment.TickCount64 - Interlocked.Read(ref lastRx)) / 1000}s)");
                // Runs on every session end, including after errors, and a failure here does not
                // block cleanup.
                try { MouseInjector.ReleaseAll(); } catch { }
                CleanupSession();
                // RunAsync's 2 s delay follows before the next scan.
                Set(LinkState.Searching);
            }
        }
        catch
        {
            // Covers failures in the service or characteristic lookup or in subscribing;
            // everything is released before the exception goes back to RunAsync.
            CleanupSession();
            throw;
        }
    }

    // ------------------------------------------------------------------ constants / helpers

    private const int SilenceLimitMs = 12_000;   // iPhone からこの時間何も来なければ切断
    /// <summary>
    /// Caps how much text may build up without a newline before the receive buffer is dropped.
    /// </summary>
    private const int MaxLineChars = 1_000_000;

    /// <summary>
    /// Sent both after hello and on a listStamps request. When the encoded catalogue is over
    /// 120,000 characters, the thumbnails are removed before sending; the check and the caller each
    /// call Encode.
    /// </summary>
    private static PointerMsg StampCatalogueForBle()
    {
        var m = PointerOverlayManager.StampCatalogue();
        // 大きすぎるカタログはサムネイルを省く。
        if (m.Encode().Length > 120_000) m.Thumbs = null;
        return m;
    }
}

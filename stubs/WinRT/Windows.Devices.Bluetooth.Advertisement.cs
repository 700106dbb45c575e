// Windows の BLE API（Windows.Devices.Bluetooth.Advertisement）の代役。PREGURU_BLE_PEER の TCP 相手へつながれば、それを見つけた iPhone とする。
using System.Net;
using System.Net.Sockets;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Passive, Active }

/// <summary>アドバタイズの中身（絞り込み条件）。</summary>
public sealed class BluetoothLEAdvertisement
{
    public IList<Guid> ServiceUuids { get; } = new List<Guid>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; } = new();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress)
{
    public ulong BluetoothAddress { get; } = bluetoothAddress;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
{
    public BluetoothError Error { get; } = error;
}

/// <summary>アドバタイズの監視。相手が未設定なら何も見つからない。</summary>
public sealed class BluetoothLEAdvertisementWatcher
{
    private CancellationTokenSource? _scan;

    public BluetoothLEScanningMode ScanningMode { get; set; }
    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new();
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        var peer = Environment.GetEnvironmentVariable("PREGURU_BLE_PEER");
        if (string.IsNullOrEmpty(peer)) return;   // 電波の届く所に iPhone はいない
        int colon = peer.LastIndexOf(':');
        var host = IPAddress.Parse(peer.Substring(0, colon));
        int port = int.Parse(peer.Substring(colon + 1));
        var scan = _scan = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // つながるまで試し、つながったらアドバタイズを受けたことにする。
            while (!scan.IsCancellationRequested)
            {
                var c = new TcpClient();
                try { await c.ConnectAsync(host, port); }
                catch
                {
                    c.Close();
                    try { await Task.Delay(500, scan.Token); } catch { }
                    continue;
                }
                if (scan.IsCancellationRequested) { c.Close(); return; }
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEDevice.Advertise(c)));
                return;
            }
        });
    }

    public void Stop()
    {
        _scan?.Cancel();
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
    }
}

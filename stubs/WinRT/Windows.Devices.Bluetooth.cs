// Windows の BLE API（Windows.Devices.Bluetooth）の代役。iPhone は PREGURU_BLE_PEER の TCP 相手が演じる。
using System.Net.Sockets;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothError { Success }

public enum BluetoothConnectionStatus { Disconnected, Connected }

public enum BluetoothCacheMode { Cached, Uncached }

/// <summary>機器の識別子（GATT セッションを開くのに渡す）。</summary>
public sealed class BluetoothDeviceId { }

/// <summary>接続パラメータの希望。</summary>
public sealed class BluetoothLEPreferredConnectionParameters
{
    public static BluetoothLEPreferredConnectionParameters ThroughputOptimized { get; } = new();
}

/// <summary>LE 機器。中身はアドバタイズを見つけたときにつないだ TCP 接続。</summary>
public sealed class BluetoothLEDevice : IDisposable
{
    private static readonly object Gate = new();
    private static TcpClient? _advertised;   // 見つかったがまだ機器として開かれていない相手
    private static ulong _address = 0x5C0000000000;

    private readonly TcpClient _peer;

    private BluetoothLEDevice(TcpClient peer) => _peer = peer;

    /// <summary>見つけた相手を預かり、そのアドレスを返す（前に預かって開かれなかった相手は閉じる）。</summary>
    internal static ulong Advertise(TcpClient peer)
    {
        lock (Gate) { _advertised?.Close(); _advertised = peer; return ++_address; }
    }

    public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        TcpClient? peer = null;
        lock (Gate) if (bluetoothAddress == _address) { peer = _advertised; _advertised = null; }
        return Task.FromResult(peer is null ? null! : new BluetoothLEDevice(peer)).AsAsyncOperation();
    }

    internal NetworkStream Stream => _peer.GetStream();

    public BluetoothDeviceId BluetoothDeviceId { get; } = new();
    public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;
    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    public void RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters parameters) { }   // TCP には無い

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        => Task.FromResult(new GattDeviceServicesResult(new GattDeviceService(this))).AsAsyncOperation();

    /// <summary>相手が閉じた（または破棄した）。</summary>
    internal void Lost()
    {
        ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        ConnectionStatusChanged?.Invoke(this, null!);
    }

    public void Dispose() => _peer.Close();
}

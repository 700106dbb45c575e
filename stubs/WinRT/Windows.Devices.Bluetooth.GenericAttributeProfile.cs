// Windows の BLE API（Windows.Devices.Bluetooth.GenericAttributeProfile）の代役。通知は TCP 相手から届いたバイト、書き込みは相手へ送るバイト。
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus { Success }

public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

/// <summary>GATT セッション。PDU は iPhone とよく取り決まる大きさに固定。</summary>
public sealed class GattSession : IDisposable
{
    internal const ushort PduSize = 185;

    public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        => Task.FromResult(new GattSession()).AsAsyncOperation();

    public bool MaintainConnection { get; set; }
    public ushort MaxPduSize => PduSize;

    public void Dispose() { }
}

public sealed class GattDeviceServicesResult(GattDeviceService service)
{
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;
    public IReadOnlyList<GattDeviceService> Services { get; } = new[] { service };
}

/// <summary>相手のサービス（問い合わせた UUID のものが 1 つある）。</summary>
public sealed class GattDeviceService(BluetoothLEDevice device) : IDisposable
{
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        => Task.FromResult(new GattCharacteristicsResult(new GattCharacteristic(device))).AsAsyncOperation();

    public void Dispose() { }
}

public sealed class GattCharacteristicsResult(GattCharacteristic characteristic)
{
    public IReadOnlyList<GattCharacteristic> Characteristics { get; } = new[] { characteristic };
}

public sealed class GattValueChangedEventArgs(IBuffer characteristicValue)
{
    public IBuffer CharacteristicValue { get; } = characteristicValue;
}

/// <summary>キャラクタリスティック。Notify を購読すると相手のバイトが届き、書いた値は相手へ送られる。</summary>
public sealed class GattCharacteristic(BluetoothLEDevice device)
{
    private volatile bool _notify;
    private Task? _pump;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        _notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
        if (_notify) _pump ??= Task.Run(PumpAsync);
        return Task.FromResult(GattCommunicationStatus.Success).AsAsyncOperation();
    }

    // 相手から届いたバイトを MaxPduSize - 3 以下ずつ通知する（購読していない間は捨てる）。相手が閉じたら切断。
    private async Task PumpAsync()
    {
        var data = new byte[GattSession.PduSize - 3];
        try
        {
            int n;
            while ((n = await device.Stream.ReadAsync(data, 0, data.Length)) > 0)
            {
                if (!_notify) continue;
                var w = new DataWriter();
                w.WriteBytes(data.Take(n).ToArray());
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(w.DetachBuffer()));
            }
        }
        catch { }
        device.Lost();
    }

    public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
    {
        var bytes = new byte[value.Length];
        DataReader.FromBuffer(value).ReadBytes(bytes);
        return SendAsync(bytes).AsAsyncOperation();
    }

    private async Task<GattCommunicationStatus> SendAsync(byte[] bytes)
    {
        await device.Stream.WriteAsync(bytes, 0, bytes.Length);
        return GattCommunicationStatus.Success;
    }
}

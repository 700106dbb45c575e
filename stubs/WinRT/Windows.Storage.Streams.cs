// Windows の BLE API が値を受け渡すバッファと読み書き（Windows.Storage.Streams）の代役。
namespace Windows.Storage.Streams;

/// <summary>バイト列。</summary>
public interface IBuffer
{
    uint Length { get; }
}

internal sealed class Buffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
    public uint Length => (uint)Bytes.Length;
}

/// <summary>バッファを先頭から読む。</summary>
public sealed class DataReader
{
    private readonly byte[] _bytes;
    private int _pos;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) => new(((Buffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        Array.Copy(_bytes, _pos, value, 0, value.Length);
        _pos += value.Length;
    }
}

/// <summary>書いたバイトをバッファにまとめる。</summary>
public sealed class DataWriter
{
    private readonly MemoryStream _bytes = new();

    public void WriteBytes(byte[] value) => _bytes.Write(value, 0, value.Length);

    public IBuffer DetachBuffer()
    {
        var b = new Buffer(_bytes.ToArray());
        _bytes.SetLength(0);
        return b;
    }
}

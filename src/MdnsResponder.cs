using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace PresenterWin;

/// <summary>
/// iPhone が Wi-Fi の受け口を見つけるための小さな mDNS 応答器。
/// PTR _preguru._tcp.local の問い合わせにだけ、PTR / SRV / TXT / A で答える。
/// </summary>
public sealed class MdnsResponder
{
    private const string ServiceType = "_preguru._tcp.local";
    internal const int MdnsPort = 5353;
    private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, ClassIn = 1;
    private const uint Ttl = 120;
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");

    private readonly string _serviceName;
    private readonly int _port;
    private UdpClient? _udp;

    public MdnsResponder(string serviceName, int port) { _serviceName = serviceName; _port = port; }

    public void Start()
    {
        var u = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // 他の mDNS と共有
            u.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
            u.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255); // RFC 6762 11 章
        }
        catch { u.Close(); throw; }
        // 各インターフェースでグループに入る（入れないものは飛ばす）
        foreach (var a in LocalIPv4())
        {
            try { u.JoinMulticastGroup(Group, a); } catch (SocketException) { }
        }
        _udp = u;
        _ = Task.Run(() => ReceiveLoopAsync(u));
    }

    public void Stop()
    {
        var u = _udp;
        _udp = null;
        try { u?.Close(); } catch { }
    }

    private async Task ReceiveLoopAsync(UdpClient u)
    {
        while (_udp == u)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(); }
            catch { continue; } // Stop で閉じたならループを抜ける
            byte[]? reply;
            try { reply = Answer(r.Buffer, r.RemoteEndPoint.Port != MdnsPort); }
            catch { continue; } // 壊れたパケット
            if (reply == null) continue;
            var to = r.RemoteEndPoint.Port != MdnsPort ? r.RemoteEndPoint : new IPEndPoint(Group, MdnsPort);
            try { u.Send(reply, reply.Length, to); } catch { }
        }
    }

    /// <summary>問い合わせに _preguru._tcp の PTR があれば応答を組み立てる。それ以外は null。</summary>
    private byte[]? Answer(byte[] q, bool unicast)
    {
        if ((q[2] & 0x80) != 0) return null; // QR=1 は応答
        int qd = q[4] << 8 | q[5];
        int pos = 12;
        bool asked = false;
        for (int i = 0; i < qd; i++)
        {
            string name = ReadName(q, ref pos);
            int type = q[pos] << 8 | q[pos + 1];
            pos += 4;
            if (type == TypePtr && string.Equals(name, ServiceType, StringComparison.OrdinalIgnoreCase)) asked = true;
        }
        if (!asked) return null;

        string instance = _serviceName + "." + ServiceType;
        string host = Environment.MachineName + ".local";
        var addrs = LocalIPv4().Where(a => !IPAddress.IsLoopback(a)).ToList();
        if (addrs.Count == 0) addrs.Add(IPAddress.Loopback);

        var w = new List<byte>();
        void U16(int v) { w.Add((byte)(v >> 8)); w.Add((byte)v); }
        void U32(uint v) { U16((int)(v >> 16)); U16((int)v); }
        void Name(string n)
        {
            foreach (var label in n.Split('.'))
            {
                var b = Encoding.UTF8.GetBytes(label);
                w.Add((byte)b.Length);
                w.AddRange(b);
            }
            w.Add(0);
        }
        // レコード：名前・型・クラス・TTL・長さ付きのデータ
        void Record(string n, ushort type, Action data)
        {
            Name(n); U16(type); U16(ClassIn); U32(Ttl);
            int at = w.Count;
            U16(0);
            data();
            int len = w.Count - at - 2;
            w[at] = (byte)(len >> 8); w[at + 1] = (byte)len;
        }

        // ヘッダー：ユニキャストなら問い合わせの ID と質問を返す（RFC 6762 6.7）
        U16(unicast ? q[0] << 8 | q[1] : 0);
        U16(0x8400);                      // 応答 + 権威あり
        U16(unicast ? 1 : 0);
        U16(1);                           // 回答：PTR
        U16(0);
        U16(2 + addrs.Count);             // 追加：SRV, TXT, A
        if (unicast) { Name(ServiceType); U16(TypePtr); U16(ClassIn); }
        Record(ServiceType, TypePtr, () => Name(instance));
        Record(instance, TypeSrv, () => { U16(0); U16(0); U16(_port); Name(host); });
        Record(instance, TypeTxt, () => w.Add(0)); // 空の TXT（長さ 0 の文字列 1 つ）
        foreach (var a in addrs) Record(host, TypeA, () => w.AddRange(a.GetAddressBytes()));
        return w.ToArray();
    }

    /// <summary>名前を読む。圧縮ポインタは手前にある名前への参照だけたどる。</summary>
    private static string ReadName(byte[] b, ref int pos)
    {
        var labels = new List<string>();
        int p = pos, start = pos;
        bool jumped = false;
        while (b[p] != 0)
        {
            if ((b[p] & 0xC0) == 0xC0)
            {
                int target = (b[p] & 0x3F) << 8 | b[p + 1];
                if (target >= start) throw new FormatException(); // 今の名前より手前だけ：輪にならない
                if (!jumped) pos = p + 2;
                jumped = true;
                p = start = target;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(b, p + 1, b[p]));
            p += 1 + b[p];
        }
        if (!jumped) pos = p + 1;
        return string.Join(".", labels);
    }

    /// <summary>動いているインターフェースの IPv4 アドレス。</summary>
    private static List<IPAddress> LocalIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToList();
}

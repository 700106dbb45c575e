// キー入力の注入（SendInput）：スライド送り（→ / ←）、修飾キー付きのキー、Unicode の文字。
// INPUT は Windows x64 の並び（type + MOUSEINPUT / KEYBDINPUT の共用体、64 ビットで 40 バイト）。MouseInjector と共用する。
using System.Runtime.InteropServices;

namespace PresenterWin;

public static class KeyInjector
{
    internal const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_LEFT = 0x25, VK_RIGHT = 0x27;

    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    internal static void Send(params INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    /// <summary>次のスライド（→ を押して離す）</summary>
    public static void Next() => Press(VK_RIGHT);

    /// <summary>前のスライド（← を押して離す）</summary>
    public static void Prev() => Press(VK_LEFT);

    /// <summary>修飾キーを順に押し、キーを押して離し、修飾キーを逆順に離す</summary>
    public static void Press(ushort vk, params ushort[] mods)
    {
        var list = new List<INPUT>();
        foreach (ushort m in mods) list.Add(Key(m, 0, 0));
        list.Add(Key(vk, 0, 0));
        list.Add(Key(vk, 0, KEYEVENTF_KEYUP));
        for (int i = mods.Length - 1; i >= 0; i--) list.Add(Key(mods[i], 0, KEYEVENTF_KEYUP));
        Send(list.ToArray());
    }

    /// <summary>キーを押したままにする（Up で離す）</summary>
    public static void Down(ushort vk) => Send(Key(vk, 0, 0));

    public static void Up(ushort vk) => Send(Key(vk, 0, KEYEVENTF_KEYUP));

    /// <summary>文字列を UTF-16 の単位ごとに Unicode 入力として押して離す</summary>
    public static void Text(string s)
    {
        var list = new List<INPUT>();
        foreach (char c in s)
        {
            list.Add(Key(0, c, KEYEVENTF_UNICODE));
            list.Add(Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
        }
        Send(list.ToArray());
    }

    private static INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { type = INPUT_KEYBOARD, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags } } };
}

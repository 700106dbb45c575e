// マウス入力の注入（SendInput）：相対移動、ボタン、縦横のホイール。押したままのボタンは覚えておき ReleaseAll で離す。
// INPUT の宣言は KeyInjector のものを使う。

namespace PresenterWin;

public static class MouseInjector
{
    private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000;
    private const int WHEEL_DELTA = 120;
    private static readonly HashSet<MouseButtons> Held = new();

    /// <summary>相対移動（ピクセル）</summary>
    public static void Move(int dx, int dy) => Send(MOUSEEVENTF_MOVE, dx, dy, 0);

    public static void Down(MouseButtons b)
    {
        lock (Held) Held.Add(b);
        Send(DownFlag(b), 0, 0, 0);
    }

    public static void Up(MouseButtons b)
    {
        lock (Held) Held.Remove(b);
        Send(DownFlag(b) << 1, 0, 0, 0); // UP は DOWN の次のビット
    }

    public static void Click(MouseButtons b) { Down(b); Up(b); }

    /// <summary>縦ホイール（ノッチ数、正＝奥へ回す）</summary>
    public static void Wheel(int notches) => Send(MOUSEEVENTF_WHEEL, 0, 0, notches * WHEEL_DELTA);

    /// <summary>横ホイール（ノッチ数、正＝右）</summary>
    public static void HWheel(int notches) => Send(MOUSEEVENTF_HWHEEL, 0, 0, notches * WHEEL_DELTA);

    /// <summary>押したままのボタンをすべて離す</summary>
    public static void ReleaseAll()
    {
        MouseButtons[] held;
        lock (Held) held = Held.ToArray();
        foreach (MouseButtons b in held) Up(b);
    }

    // LEFTDOWN 0x02・RIGHTDOWN 0x08・MIDDLEDOWN 0x20
    private static uint DownFlag(MouseButtons b) => b switch
    {
        MouseButtons.Right => 0x0008u,
        MouseButtons.Middle => 0x0020u,
        _ => 0x0002u,
    };

    private static void Send(uint flags, int dx, int dy, int data) =>
        KeyInjector.Send(new KeyInjector.INPUT
        {
            type = KeyInjector.INPUT_MOUSE,
            u = new() { mi = new() { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags } },
        });
}

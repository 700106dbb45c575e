// OS カーソルの非表示／復元（オーバーレイカーソルの形状設定が ON の間だけ）。
//
// 方式：
//   1) 見えない 32×32（AND＝全 1・XOR＝全 0 ＝透過）のカーソルを 1 つ作り、
//      システム定義のカーソル ID すべてにその独立コピー（CopyIcon）を差し替える。
//   2) 作った元カーソルは差し替え後に破棄する。
//   3) OFF・終了時は SystemParametersInfo(SPI_SETCURSORS) で OS 標準カーソルへ復元する。
using System.Runtime.InteropServices;

namespace PresenterWin;

internal static class SystemCursorHider
{
    [DllImport("user32.dll")] private static extern IntPtr CreateCursor(
        IntPtr hInst, int xHotSpot, int yHotSpot, int nWidth, int nHeight,
        byte[] pvANDPlane, byte[] pvXORPlane);
    [DllImport("user32.dll")] private static extern IntPtr CopyIcon(IntPtr hIcon);
    [DllImport("user32.dll")] private static extern bool SetSystemCursor(IntPtr hcur, uint id);
    [DllImport("user32.dll")] private static extern bool DestroyCursor(IntPtr hCursor);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SystemParametersInfo(
        uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

    private const uint SPI_SETCURSORS = 0x0057; // 標準カーソル一式をシステム既定へ戻す

    // OCR_NORMAL(32512)・IDC_IBEAM(32513)・IDC_WAIT(32514)・IDC_CROSS(32515)・IDC_UPARROW(32516)・
    // IDC_SIZENWSE(32642)・IDC_SIZENESW(32643)・IDC_SIZEWE(32644)・IDC_SIZENS(32645)・IDC_SIZEALL(32646)・
    // IDC_NO(32648)・IDC_HAND(32649)・IDC_APPSTARTING(32650)
    private static readonly uint[] Ids =
    { 32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650 };

    /// <summary>
    /// Lets Hide skip repeated calls once the cursors have been replaced.
    /// </summary>
    private static bool _hidden;
    /// <summary>
    /// Serializes Hide, Restore and the process-exit handler.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// A static constructor runs before the first use of the class, so the exit handler is
    /// registered on the first Hide or Restore call.
    /// </summary>
    static SystemCursorHider()
    {
        // 本体終了時は必ず OS カーソルを戻す
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Restore();
    }

    /// <summary>OS カーソルを透過させる（既に隠していれば何もしない）</summary>
    public static void Hide()
    {
        lock (Gate)
        {
            if (_hidden) return;
            try
            {
                // Each plane is 128 bytes, 32 rows of 32 bits divided by 8; an AND of all ones
                // with an XOR of all zeros leaves every screen pixel unchanged.
                var and = new byte[128]; Array.Fill(and, (byte)0xFF); // 全 1
                var xor = new byte[128];                              // 全 0 = 完全透明
                IntPtr blank = CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, xor);
                // If creation fails, _hidden stays false, so a later Hide tries again.
                if (blank == IntPtr.Zero) return;
                foreach (uint id in Ids)
                    SetSystemCursor(CopyIcon(blank), id); // 全 ID 分に独立コピーを供給
                // Only the copies are in use now, so the original handle can be freed.
                DestroyCursor(blank);
                _hidden = true;
            }
            catch { /* 失敗時は何もしない（矢印のまま＝従来動作） */ }
        }
    }

    /// <summary>Hide() で置き換えた OS カーソルを標準へ戻す（冪等）</summary>
    public static void Restore()
    {
        lock (Gate)
        {
            // Runs even when _hidden is false, so every call reloads the system cursor set.
            try { SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0); }
            catch { /* 復元失敗は無視（次回起動時にも戻す） */ }
            // Cleared even if the call failed, so the next Hide will replace the cursors again.
            _hidden = false;
        }
    }
}

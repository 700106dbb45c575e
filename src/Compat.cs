// net48 に無い 3 つの API を、呼び出し側の書き方のまま使えるようにする拡張（C# 14 の extension ブロック）。

namespace System.Windows.Forms
{
    /// <summary>Application.SetHighDpiMode に渡す DPI の扱い。</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

internal static class Compat
{
    extension(Array)
    {
        /// <summary>配列の全要素を同じ値で埋める。</summary>
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(Environment)
    {
        /// <summary>起動からのミリ秒（64 ビット）。</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(System.Windows.Forms.Application)
    {
        /// <summary>net48 では DPI の扱いをマニフェストで決めるので、ここでは受け付けるだけ。</summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => true;
    }
}

/*
 * Appends timestamped diagnostic lines to ble.log in the settings folder. Writers are serialised
 * with a lock, and any I/O failure is swallowed, so logging never throws to callers.
 */
namespace PresenterWin;

/// <summary>スキャナ/BLE公開まわりの診断ログ（ble.log）。動作報告の１分操作で、この欄も一緒に渡してもらう。</summary>
internal static class BleLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// The PREGURU_SETTINGS_DIR environment variable, when set, replaces the default PreGuru folder
    /// under the roaming application data.
    /// </summary>
    private static string Dir => Environment.GetEnvironmentVariable("PREGURU_SETTINGS_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PreGuru");

    public static string FilePath => Path.Combine(Dir, "ble.log");

    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                var fi = new FileInfo(FilePath);
                // Past 256 KiB, only the newer half of the lines is kept before the new line is
                // appended; for example, 4000 lines become the last 2000.
                if (fi.Exists && fi.Length > 256 * 1024)
                {
                    var lines = File.ReadAllLines(FilePath);
                    File.WriteAllLines(FilePath, lines.Skip(lines.Length / 2));
                }
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

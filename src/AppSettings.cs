using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PresenterWin
{
    public sealed class AppSettings
    {
        public string PairingCode { get; set; } = "";
        public bool RequirePairing { get; set; }
        public string EulaAcceptedVersion { get; set; } = "";
        public bool UsbEnabled { get; set; } = true;
        public bool ShowTime { get; set; }
        public bool ShowTimer { get; set; }
        public bool ClockLightBG { get; set; }
        public bool ClockFloatOnTop { get; set; } = true;
        public bool PointerEnabled { get; set; } = true;
        public int PointerScreen { get; set; }
        public bool RemoteInputEnabled { get; set; } = true;
        public bool BluetoothEnabled { get; set; } = true;
        public string ZoomMode { get; set; } = "magnifier";
        public bool DefaultStampsSeeded { get; set; }

        private static string Dir => Environment.GetEnvironmentVariable("PREGURU_SETTINGS_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PreGuru");
        private static string FilePath => Path.Combine(Dir, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                    if (s != null) { s.EnsureCode(); return s; }
                }
            }
            catch { }
            var fresh = new AppSettings(); fresh.EnsureCode(); fresh.Save(); return fresh;
        }

        private void EnsureCode()
        {
            if (PairingCode == null || PairingCode.Length != 4)
                PairingCode = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        }

        public void Save()
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
        }
    }
}

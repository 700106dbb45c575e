using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PresenterWin
{
    /// <summary>
    /// Loads the application icon from the embedded resource. Falls back to the
    /// executable's associated icon, then the generic system icon, so icon loading
    /// never fails.
    /// </summary>
    internal static class AppIcon
    {
        private const string ResourceName = "PresenterWin.app.ico";

        /// <summary>Full-size icon for window title bars.</summary>
        public static Icon? Window()
        {
            try { return LoadEmbeddedIcon(); }
            catch { return LoadAssociatedOrDefault(); }
        }

        /// <summary>Small notification-area icon, sized for the tray.</summary>
        public static Icon? Tray()
        {
            try
            {
                using var source = LoadEmbeddedIcon();
                return new Icon(source, SystemInformation.SmallIconSize);
            }
            catch
            {
                using var source = LoadAssociatedOrDefault();
                return new Icon(source, SystemInformation.SmallIconSize);
            }
        }

        private static Icon LoadEmbeddedIcon()
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Embedded icon resource '" + ResourceName + "' was not found.");
            return new Icon(stream);
        }

        private static Icon LoadAssociatedOrDefault()
        {
            try
            {
                var exePath = Application.ExecutablePath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var icon = Icon.ExtractAssociatedIcon(exePath);
                    if (icon is not null) return icon;
                }
            }
            catch { }
            // SystemIcons.Application is shared/static — clone so callers can own it
            return (Icon)SystemIcons.Application.Clone();
        }
    }
}

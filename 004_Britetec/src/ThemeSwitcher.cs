using System.Windows;
using System.Windows.Media;

namespace Britetec
{
    /// <summary>
    /// Added: the main window's dark or light theme (its toggle and App's dark mode). The
    /// application's system colours are replaced, so every control drawn with them follows.
    /// </summary>
    internal static class ThemeSwitcher
    {
        private static readonly Color DarkBackground = Color.FromRgb(0x30, 0x30, 0x30);
        private static readonly Color DarkForeground = Color.FromRgb(0xF0, 0xF0, 0xF0);

        public static void SetDarkMode(bool isDarkModeEnabled)
        {
            ResourceDictionary resources = Application.Current.Resources;
            if (isDarkModeEnabled)
            {
                resources[SystemColors.WindowBrushKey] = new SolidColorBrush(DarkBackground);
                resources[SystemColors.ControlBrushKey] = new SolidColorBrush(DarkBackground);
                resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(DarkForeground);
                resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(DarkForeground);
            }
            else
            {
                // Without an entry of its own, each key falls back to the system's colour.
                resources.Remove(SystemColors.WindowBrushKey);
                resources.Remove(SystemColors.ControlBrushKey);
                resources.Remove(SystemColors.WindowTextBrushKey);
                resources.Remove(SystemColors.ControlTextBrushKey);
            }
        }
    }
}

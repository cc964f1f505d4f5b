using System;
using System.Windows;
using System.Windows.Media;

namespace Authh
{
    /// <summary>
    /// Светлая и темная тема всей программы: темная задает кисти системных цветов в ресурсах
    /// приложения, за которыми следуют цвета окон по умолчанию; светлая убирает их.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly ResourceKey[] ThemeKeys =
        {
            SystemColors.WindowBrushKey,
            SystemColors.WindowTextBrushKey,
            SystemColors.ControlBrushKey,
            SystemColors.ControlTextBrushKey
        };

        private static readonly Brush[] DarkBrushes =
        {
            new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30)),
            new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1)),
            new SolidColorBrush(Color.FromRgb(0x3E, 0x3E, 0x42)),
            new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1))
        };

        public static bool IsDarkTheme { get; private set; }

        public static event EventHandler ThemeChanged;

        public static void ToggleTheme()
        {
            IsDarkTheme = !IsDarkTheme;

            var resources = Application.Current.Resources;
            for (int i = 0; i < ThemeKeys.Length; i++)
            {
                if (IsDarkTheme)
                    resources[ThemeKeys[i]] = DarkBrushes[i];
                else
                    resources.Remove(ThemeKeys[i]);
            }

            // Save записывает текущее значение IsDarkTheme, остальные настройки остаются прежними
            AppSettings.Load().Save();

            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}

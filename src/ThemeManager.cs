using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Authh
{
    /// <summary>
    /// Светлая и темная тема всей программы: темная дает каждому окну темный фон и светлый текст,
    /// который наследуют надписи; стандартные элементы (кнопки, поля, списки, таблицы, строка
    /// состояния) сохраняют свой светлый вид и темный текст. Светлая убирает все это.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly Brush DarkBackground = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30));
        private static readonly Brush DarkForeground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1));

        // Флажки и переключатели берут цвет текста из своего стиля, а не из окна
        private static readonly Style DarkCheckBoxStyle = CreateForegroundStyle(typeof(CheckBox));
        private static readonly Style DarkRadioButtonStyle = CreateForegroundStyle(typeof(RadioButton));

        public static bool IsDarkTheme { get; private set; }

        public static event EventHandler ThemeChanged;

        static ThemeManager()
        {
            // Окна создаются обычным new, поэтому тема применяется к каждому окну при его загрузке
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, e) => ApplyTheme((Window)sender)));
        }

        public static void ToggleTheme()
        {
            IsDarkTheme = !IsDarkTheme;

            foreach (Window window in Application.Current.Windows)
            {
                ApplyTheme(window);
            }

            // Save записывает текущее значение IsDarkTheme, остальные настройки остаются прежними
            AppSettings.Load().Save();

            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void ApplyTheme(Window window)
        {
            // Окна входа и восстановления пароля рисуют свой светлый фон и сохраняют свои цвета
            if (window is Login || window is RecoveryPass || window is PasswordSuccessWindow) return;

            if (IsDarkTheme)
            {
                window.Background = DarkBackground;
                window.Foreground = DarkForeground;
                window.Resources[typeof(CheckBox)] = DarkCheckBoxStyle;
                window.Resources[typeof(RadioButton)] = DarkRadioButtonStyle;
            }
            else
            {
                window.ClearValue(Control.BackgroundProperty);
                window.ClearValue(Control.ForegroundProperty);
                window.Resources.Remove(typeof(CheckBox));
                window.Resources.Remove(typeof(RadioButton));
            }
        }

        private static Style CreateForegroundStyle(Type targetType)
        {
            var style = new Style(targetType);
            style.Setters.Add(new Setter(Control.ForegroundProperty, DarkForeground));
            return style;
        }
    }
}

/*
 * Restores the saved dark theme at startup.
 */
using System.Windows;

namespace Authh
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Применяем сохраненную тему до открытия окна входа
            if (AppSettings.Load().IsDarkTheme)
            {
                // The theme starts light, so one toggle makes it dark; windows opened later get it
                // when they load.
                ThemeManager.ToggleTheme();
            }
        }
    }
}

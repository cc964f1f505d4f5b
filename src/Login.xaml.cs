/*
 * Drives the login window: it fills saved credentials on load, checks the input, queries the user
 * store and then opens the main window or reports the failure. A click or Enter in the password
 * box calls AttemptLogin. It reads the fields on the UI thread, waits 800 ms on a background task,
 * calls AuthenticateUser there and returns to the UI thread through the Dispatcher to show the
 * result. The _isLoggingIn flag is shared by these steps so that only one attempt runs at a time.
 * Saved credentials pass through AppSettings: they are loaded on Loaded, rewritten on success and
 * blanked on failure when the box is checked.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Authh
{
    public partial class Login : Window
    {
        // Идет вход: повторный клик или Enter не запускают второй
        private bool _isLoggingIn;

        public Login()
        {
            // Focus is requested here and again by the later steps, so the login box is the
            // starting field.
            InitializeComponent();
            txtLogin.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The card fades in first, and the saved fields are filled while that fade runs.
            StartLoginAnimations();
            LoadSavedCredentials();
        }

        /// <summary>
        /// Fills the fields only when the stored settings have RememberMe set. A load error is only
        /// written to debug output, so the form stays empty and the window still opens.
        /// </summary>
        private void LoadSavedCredentials()
        {
            try
            {
                var settings = AppSettings.Load();

                if (settings.RememberMe)
                {
                    txtLogin.Text = settings.SavedUsername;
                    txtPassword.Password = settings.SavedPassword;
                    chkRemember.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка загрузки сохраненных данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Always writes a full settings object. With the box unchecked it stores RememberMe false
        /// and empty strings, which overwrites any entry saved earlier. The ?? false covers a null
        /// IsChecked.
        /// </summary>
        private void SaveCredentials(string username, string password)
        {
            try
            {
                var settings = new AppSettings
                {
                    RememberMe = chkRemember.IsChecked ?? false,
                    SavedUsername = chkRemember.IsChecked == true ? username : "",
                    SavedPassword = chkRemember.IsChecked == true ? password : ""
                };

                settings.Save();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка сохранения данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes a blank settings object, so the next LoadSavedCredentials leaves the fields
        /// empty.
        /// </summary>
        private void ClearCredentials()
        {
            try
            {
                var settings = new AppSettings
                {
                    RememberMe = false,
                    SavedUsername = "",
                    SavedPassword = ""
                };

                settings.Save();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка очистки данных: {ex.Message}");
            }
        }

        private void StartLoginAnimations()
        {
            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.8)
            };
            MainCard.BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            AttemptLogin();
        }

        /// <summary>
        /// Username and password are read here on the UI thread, because WPF controls can't be read
        /// from the background continuation below. The username is trimmed and the password is not.
        /// </summary>
        private void AttemptLogin()
        {
            if (_isLoggingIn) return;

            var username = txtLogin.Text.Trim();
            var password = txtPassword.Password;

            if (!ValidateInput(username, password))
                return;
            // The flag is set only after validation passes, so a rejected empty field does not
            // block the next try.
            _isLoggingIn = true;
            ShowLoadingAnimation();

            // The 800 ms delay keeps the loading overlay on screen for at least that long before
            // the query starts.
            Task.Delay(800).ContinueWith(_ =>
            {
                // Запрос к базе идет в фоне, окно и анимация не замирают
                var result = AuthenticateUser(username, password);

                // This returns to the UI thread, because the animations and controls below belong
                // to the window's dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    if (result.Success)
                    {
                        PlayLoginSuccessAnimation();

                        // The 600 ms starts together with the success animation, whose scale pulse
                        // ends at 0.4 s and whose fade ends at 0.9 s. SuccessfulLogin therefore
                        // runs after the pulse and while the card is still fading. _isLoggingIn
                        // stays true on this path, so clicks are ignored while the window closes.
                        Task.Delay(600).ContinueWith(__ =>
                        {
                            this.Dispatcher.Invoke(() => SuccessfulLogin(result.User));
                        });
                    }
                    else
                    {
                        // The flag is reset only on failure, which lets the user retry.
                        _isLoggingIn = false;
                        HideLoadingAnimation();
                        FailedLogin(result.ErrorMessage);
                    }
                });
            });
        }

        /// <summary>
        /// Runs on the background thread and touches no controls. It maps a null user, an inactive
        /// user and any exception to a failed AuthResult with a message, and anything else to
        /// success.
        /// </summary>
        private AuthResult AuthenticateUser(string username, string password)
        {
            try
            {
                var user = DatabaseHelper.AuthenticateUser(username, password);

                if (user == null)
                {
                    return new AuthResult
                    {
                        Success = false,
                        ErrorMessage = "Пользователь с таким логином не найден или неверный пароль"
                    };
                }

                if (!user.IsActive)
                {
                    return new AuthResult
                    {
                        Success = false,
                        ErrorMessage = "Учетная запись не активирована. Ожидайте подтверждения директора."
                    };
                }

                return new AuthResult { Success = true, User = user };
            }
            catch (Exception ex)
            {
                return new AuthResult
                {
                    Success = false,
                    ErrorMessage = $"Ошибка подключения к базе данных: {ex.Message}"
                };
            }
        }

        private void ShowLoadingAnimation()
        {
            // Visibility is set before the fade, because an opacity animation on a collapsed
            // element shows nothing.
            loadingOverlay.Visibility = Visibility.Visible;
            var fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            loadingOverlay.BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        private void HideLoadingAnimation()
        {
            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3));
            // The overlay is collapsed only when the fade ends, so it stays visible while fading.
            // Once collapsed it no longer takes mouse input.
            fadeOutAnimation.Completed += (s, e) => loadingOverlay.Visibility = Visibility.Collapsed;
            loadingOverlay.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        private void PlayLoginSuccessAnimation()
        {
            // PlayErrorAnimation replaces MainCard's transform with a TranslateTransform after a
            // failed login. This check swaps in a fresh centered ScaleTransform in that case.
            if (MainCard.RenderTransform == null || !(MainCard.RenderTransform is ScaleTransform))
            {
                MainCard.RenderTransform = new ScaleTransform(1.0, 1.0);
                MainCard.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            var scaleAnimation = new DoubleAnimation(1.0, 1.1, TimeSpan.FromSeconds(0.2));
            // With AutoReverse the card scales 1.0 to 1.1 over 0.2 s and back over another 0.2 s.
            // The fade below starts at 0.4 s, after that return.
            scaleAnimation.AutoReverse = true;

            var scaleTransform = MainCard.RenderTransform as ScaleTransform;
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
            fadeOutAnimation.BeginTime = TimeSpan.FromSeconds(0.4);
            MainCard.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        /// <summary>
        /// The trimmed username and the raw password are checked in that order, so only the first
        /// empty field is reported and focused. A password of spaces is rejected, but a password
        /// with surrounding spaces is passed on unchanged.
        /// </summary>
        private bool ValidateInput(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("Введите логин", "Поле логина не может быть пустым");
                PlayErrorAnimation(txtLogin);
                txtLogin.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("Введите пароль", "Поле пароля не может быть пустым");
                PlayErrorAnimation(txtPassword);
                txtPassword.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call replaces the element's RenderTransform with a new TranslateTransform. The
        /// shake moves X through 0, 10, -10, 8, -8 and back to 0 over 0.5 s, and the 0.6 s duration
        /// holds it at 0 for the last 0.1 s.
        /// </summary>
        private void PlayErrorAnimation(FrameworkElement element)
        {
            var translateTransform = new TranslateTransform();
            element.RenderTransform = translateTransform;

            var animation = new DoubleAnimationUsingKeyFrames();
            animation.Duration = TimeSpan.FromSeconds(0.6);

            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.1))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(-8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.4))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));

            translateTransform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        private void SuccessfulLogin(User user)
        {
            // The password is read from the box again here, which is possible because this runs
            // through the Dispatcher on the UI thread.
            SaveCredentials(user.Username, txtPassword.Password);
            CurrentUser.User = user;
            LogLoginAttempt(user.Username, true);

            string welcomeMessage = GetWelcomeMessage(user);

            MessageBox.Show($"Авторизация успешна!\n\n{user.FullName}\n{user.Role}\n\n{welcomeMessage}",
                          "Вход выполнен", MessageBoxButton.OK, MessageBoxImage.Information);

            OpenMainWindow();
        }

        /// <summary>
        /// IsDirector is tested before Role, so a director gets the first text whatever its Role
        /// says. The Role test is an exact string match, and every other role falls through to the
        /// basic list.
        /// </summary>
        private string GetWelcomeMessage(User user)
        {
            if (user.IsDirector)
            {
                return "Доступны все функции системы:\n• Управление пользователями\n• Утверждение заявок\n• Просмотр всех отчетов\n• Полный доступ ко всем данным";
            }
            else if (user.Role == "Старший менеджер")
            {
                return "Доступны расширенные функции:\n• Создание и редактирование заявок\n• Просмотр всех заявок отдела\n• Работа с поставщиками\n• Создание отчетов";
            }
            else
            {
                return "Доступны основные функции:\n• Создание и редактирование заявок\n• Просмотр своих заявок\n• Работа с поставщиками";
            }
        }

        private void FailedLogin(string errorMessage)
        {
            // Saved credentials are blanked only when the box is checked. An unchecked box leaves
            // stored settings as they are.
            if (chkRemember.IsChecked == true)
            {
                ClearCredentials();
            }

            LogLoginAttempt(txtLogin.Text.Trim(), false);
            ShowError("Ошибка входа", errorMessage);
            PlayErrorAnimation(MainCard);
            // The password box is cleared and focused, while the login text is kept for the retry.
            txtPassword.Password = "";
            txtPassword.Focus();
        }

        private void OpenMainWindow()
        {
            // The main window is shown before this window starts its 0.3 s fade, and Close runs in
            // the fade's Completed handler.
            var mainWindow = new MainWindow();
            mainWindow.Show();

            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3));
            fadeOutAnimation.Completed += (s, e) => Close();
            this.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            AnimateWindowTransition(() =>
            {
                var registration = new Registration();
                registration.Show();
                Close();
            });
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            AnimateWindowTransition(() =>
            {
                var recoveryPass = new RecoveryPass();
                recoveryPass.Show();
                Close();
            });
        }

        /// <summary>
        /// The given action runs only after the 0.3 s fade completes. The register and recovery
        /// actions show their window before calling Close.
        /// </summary>
        private void AnimateWindowTransition(Action transitionAction)
        {
            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3));
            fadeOutAnimation.Completed += (s, e) => transitionAction();
            this.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                txtPassword.Focus();
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // A repeated Enter during an attempt is ignored by the _isLoggingIn check in
                // AttemptLogin.
                AttemptLogin();
            }
        }

        private void ShowError(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Writes only to debug output, as a timestamp in yyyy-MM-dd HH:mm:ss form, then the
        /// username and a success or failure marker.
        /// </summary>
        private void LogLoginAttempt(string username, bool success)
        {
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Попытка входа: {username} - {(success ? "УСПЕХ" : "НЕУДАЧА")}";
            Debug.WriteLine(logEntry);
        }
    }

    /// <summary>
    /// Result of a login attempt, passed from the background step to the UI step. User is set only
    /// on success, and ErrorMessage only on failure.
    /// </summary>
    public class AuthResult
    {
        public bool Success { get; set; }
        public User User { get; set; }
        public string ErrorMessage { get; set; }
    }
}

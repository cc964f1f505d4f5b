/*
 * Runs password recovery in two steps inside one window. The email step checks the address against
 * all users, fades out, hides this window and opens a verification window. When that window
 * reports the code as verified, this window reappears with the email panel swapped for the
 * new-password panel. The password step validates the entry, changes the password of the user with
 * that email, and moves on to the success window. One flag blocks new button actions while an
 * animated transition runs, and each fade-out ends by opening the next window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace Authh
{
    public partial class RecoveryPass : Window
    {
        /// <summary>
        /// Set at the start of each button handler and cleared on every validation or save failure.
        /// On success it stays set because the window closes or hides; after verification, the
        /// CodeVerified callback clears it.
        /// </summary>
        private bool _isTransitionInProgress = false;

        public RecoveryPass()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimations();
        }

        private void StartAnimations()
        {
            // Анимация появления
            DoubleAnimation fadeInAnimation = new DoubleAnimation()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.8)
            };
            // Only the card fades in here; the later fade-outs animate the whole window's opacity.
            MainCard.BeginAnimation(Border.OpacityProperty, fadeInAnimation);
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // Returns early while a fade is running, so a second click cannot start another
            // transition or open a second window.
            if (_isTransitionInProgress) return;
            _isTransitionInProgress = true;

            PlayButtonAnimation(sender as Button);

            DoubleAnimation fadeOutAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.3)
            };
            fadeOutAnimation.Completed += (s, args) =>
            {
                Login loginWindow = new Login();
                loginWindow.Show();
                this.Close();
            };
            this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
        }

        private void SendCode_Click(object sender, RoutedEventArgs e)
        {
            if (_isTransitionInProgress) return;
            _isTransitionInProgress = true;

            PlayButtonAnimation(sender as Button);

            // The email is read from this text box now and read again when saving, so the password
            // step relies on the box still holding the verified address.
            string email = txtEmail.Text.Trim();

            // A minimal shape check: any non-empty text containing "@", such as "a@b", passes.
            // Whether the address exists is checked next.
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                _isTransitionInProgress = false;
                ShowErrorAnimation();
                MessageBox.Show("Введите корректный email адрес", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!CheckEmailExists(email))
            {
                _isTransitionInProgress = false;
                ShowErrorAnimation();
                MessageBox.Show("Пользователь с таким email не найден", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DoubleAnimation fadeOutAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            fadeOutAnimation.Completed += (s, args) =>
            {
                VerificationCodeWindow verificationWindow = new VerificationCodeWindow(email);
                // Subscribed before the verification window is shown; this handler is what brings
                // the hidden recovery window back.
                verificationWindow.CodeVerified += (verifiedEmail) =>
                {
                    // Dispatcher.Invoke runs the UI work on this window's thread, whichever thread
                    // raises the event.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.Show();

                        // The earlier fade-out left the window at opacity 0, so without this
                        // fade-in it would reappear invisible.
                        DoubleAnimation fadeInAnimation = new DoubleAnimation()
                        {
                            From = 0,
                            To = 1,
                            Duration = TimeSpan.FromSeconds(0.5)
                        };
                        this.BeginAnimation(Window.OpacityProperty, fadeInAnimation);

                        step1Panel.Visibility = Visibility.Collapsed;
                        step3Panel.Visibility = Visibility.Visible;

                        _isTransitionInProgress = false;
                    });
                };

                verificationWindow.Show();
                // The window is hidden rather than closed, so this instance and its entered email
                // survive until CodeVerified shows it again.
                this.Hide();
            };
            this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
        }

        private bool CheckEmailExists(string email)
        {
            try
            {
                var allUsers = DatabaseHelper.GetAllUsers();
                return allUsers.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка проверки email: {ex.Message}", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                // On a load error, the message is shown here and false makes the caller treat the
                // address as not found.
                return false;
            }
        }

        private void SavePassword_Click(object sender, RoutedEventArgs e)
        {
            if (_isTransitionInProgress) return;
            _isTransitionInProgress = true;

            PlayButtonAnimation(sender as Button);

            string newPassword = txtNewPassword.Password;
            string confirmPassword = txtConfirmPassword.Password;

            if (string.IsNullOrEmpty(newPassword))
            {
                _isTransitionInProgress = false;
                ShowErrorAnimation();
                MessageBox.Show("Введите новый пароль", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Checked after the empty check: "ab" fails here, while "abc" passes on to the match
            // check.
            if (newPassword.Length < 3)
            {
                _isTransitionInProgress = false;
                ShowErrorAnimation();
                MessageBox.Show("Пароль должен содержать минимум 3 символа", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (newPassword != confirmPassword)
            {
                _isTransitionInProgress = false;
                ShowErrorAnimation();
                MessageBox.Show("Пароли не совпадают", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string email = txtEmail.Text.Trim();
            if (ChangeUserPasswordByEmail(email, newPassword))
            {
                // The card pulse (1 to 1.05 and back, 0.6 s in all) runs alongside the 0.5 s
                // window fade-out, so the window closes before the pulse finishes.
                PlaySuccessAnimation();
                DoubleAnimation fadeOutAnimation = new DoubleAnimation()
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                fadeOutAnimation.Completed += (s, args) =>
                {
                    PasswordSuccessWindow successWindow = new PasswordSuccessWindow();
                    successWindow.Show();
                    this.Close();
                };
                this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
            }
            else
            {
                // ChangeUserPasswordByEmail has already shown the reason for the failure, so only
                // the shake is played here.
                _isTransitionInProgress = false;
                ShowErrorAnimation();
            }
        }

        /// <summary>
        /// The sender arrives through an as-cast, so a non-Button sender comes in as null and
        /// simply skips the effect. Each call replaces the button's RenderTransform.
        /// </summary>
        private void PlayButtonAnimation(Button button)
        {
            if (button == null) return;

            ScaleTransform scaleTransform = new ScaleTransform(1, 1);
            button.RenderTransform = scaleTransform;

            DoubleAnimation pressAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0.95,
                Duration = TimeSpan.FromSeconds(0.1),
                AutoReverse = true
            };
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, pressAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, pressAnimation);
        }

        private void PlaySuccessAnimation()
        {
            ScaleTransform scaleTransform = new ScaleTransform(1, 1);
            MainCard.RenderTransform = scaleTransform;

            DoubleAnimation pulseAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 1.05,
                Duration = TimeSpan.FromSeconds(0.3),
                AutoReverse = true
            };
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnimation);
        }

        private void ShowErrorAnimation()
        {
            // Replaces MainCard's RenderTransform, so any ScaleTransform set by the success pulse
            // is dropped in favour of this horizontal shift.
            TranslateTransform transform = new TranslateTransform();
            MainCard.RenderTransform = transform;

            DoubleAnimationUsingKeyFrames shakeAnimation = new DoubleAnimationUsingKeyFrames();
            shakeAnimation.Duration = TimeSpan.FromSeconds(0.6);

            // Offsets in layout units are 0, 10, -10, 8, -8, 0 at 0.1 s steps, ending centred at
            // 0.5 s. The 0.6 s duration then holds 0 for the last 0.1 s.
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0))));
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.1))));
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(-10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(-8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.4))));
            shakeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));

            transform.BeginAnimation(TranslateTransform.XProperty, shakeAnimation);
        }

        private bool ChangeUserPasswordByEmail(string email, string newPassword)
        {
            try
            {
                var allUsers = DatabaseHelper.GetAllUsers();
                // Uses the same case-insensitive match as CheckEmailExists; the first matching
                // user is the one whose password is changed.
                User user = allUsers.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

                if (user != null)
                {
                    // Each failure branch shows its own message before returning false, so the
                    // caller does not need to report the reason.
                    bool success = DatabaseHelper.ChangeUserPassword(user.Id, newPassword);
                    if (success)
                    {
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Ошибка при изменении пароля в базе данных", "Ошибка",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show("Пользователь не найден", "Ошибка",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка смены пароля: {ex.Message}", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Uses the same 0.3 s fade and hand-off to Login as BackToLogin_Click, guarded by the same
        /// flag.
        /// </summary>
        private void GoToLogin_Click(object sender, RoutedEventArgs e)
        {
            if (_isTransitionInProgress) return;
            _isTransitionInProgress = true;

            PlayButtonAnimation(sender as Button);

            DoubleAnimation fadeOutAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.3)
            };
            fadeOutAnimation.Completed += (s, args) =>
            {
                Login loginWindow = new Login();
                loginWindow.Show();
                this.Close();
            };
            this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
        }
    }
}

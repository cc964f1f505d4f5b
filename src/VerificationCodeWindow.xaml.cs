/*
 * Second step of password recovery. The window makes a six-digit code, emails it when it loads,
 * and compares what the user types with that code. A correct code raises CodeVerified with the
 * email and closes the window. Closing it any other way, by the back button or the window frame,
 * also closes every open RecoveryPass window.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows;

namespace Authh
{
    public partial class VerificationCodeWindow : Window
    {
        private readonly string _email;
        private readonly string _code;
        /// <summary>
        /// Tells Window_Closed whether the close came from a correct code.
        /// </summary>
        private bool _codeConfirmed;

        /// <summary>
        /// Получает email, на который отправлен код, после ввода верного кода.
        /// </summary>
        public event Action<string> CodeVerified;

        public VerificationCodeWindow(string email)
        {
            InitializeComponent();
            _email = email;
            // The upper bound of GetInt32 is exclusive, so the code lies in 100000–999999 and
            // always has six digits with no leading zero. It does not change while the window is
            // open.
            _code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            txtInfo.Text = $"Код подтверждения отправлен на {email}";
        }

        /// <summary>
        /// An async void event handler that nothing awaits, so every failure must be caught inside
        /// it. The await keeps the UI thread free while the mail is sent.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Настройки почты из App.config; адрес отправителя - пользователь SMTP
                var settings = ConfigurationManager.AppSettings;
                string smtpUser = settings["SmtpUser"];

                // int.Parse, and bool.Parse below, throw on a missing or malformed setting, and
                // that lands in the same catch as a send failure.
                using (var client = new SmtpClient(settings["SmtpHost"], int.Parse(settings["SmtpPort"])))
                using (var message = new MailMessage(smtpUser, _email, "Код восстановления пароля",
                           $"Ваш код для восстановления пароля: {_code}"))
                {
                    client.EnableSsl = bool.Parse(settings["SmtpEnableSsl"]);
                    client.Credentials = new NetworkCredential(smtpUser, settings["SmtpPassword"]);
                    await client.SendMailAsync(message);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка отправки кода: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Verify_Click(object sender, RoutedEventArgs e)
        {
            // Compared as trimmed text, so " 123456 " matches "123456", but any other digit
            // sequence does not.
            if (txtCode.Text.Trim() != _code)
            {
                MessageBox.Show("Неверный код подтверждения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtCode.Focus();
                return;
            }

            // Must be set before Close, because Close raises Window_Closed, which reads this flag.
            _codeConfirmed = true;
            CodeVerified?.Invoke(_email);
            this.Close();
        }

        /// <summary>
        /// Leaves _codeConfirmed false, so closing here also closes the hidden RecoveryPass window
        /// through Window_Closed.
        /// </summary>
        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            var loginWindow = new Login();
            loginWindow.Show();
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Окно восстановления пароля скрыто, пока открыто это окно: если код не подтвержден
            // (назад ко входу или крестик), закрываем и его, чтобы не осталось невидимых окон
            if (_codeConfirmed) return;
            // ToList takes a copy first, because closing a window changes
            // Application.Current.Windows while the loop runs over it.
            foreach (var window in Application.Current.Windows.OfType<RecoveryPass>().ToList())
            {
                window.Close();
            }
        }
    }
}

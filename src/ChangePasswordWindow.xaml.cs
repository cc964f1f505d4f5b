/*
 * Dialog that sets a new password for the user passed to its constructor. Save_Click runs
 * ValidateInput and then calls DatabaseHelper.ChangeUserPassword with the user's Id and the typed
 * text. The window closes only when that call reports success.
 */
using System;
using System.Windows;

namespace Authh
{
    public partial class ChangePasswordWindow : Window
    {
        private User _user;

        public ChangePasswordWindow(User user)
        {
            InitializeComponent();
            _user = user;
            txtUserInfo.Text = $"Пользователь: {user.FullName} ({user.Username})";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
                return;

            try
            {
                // The password is passed exactly as typed, without trimming, so leading or
                // trailing spaces become part of it.
                bool success = DatabaseHelper.ChangeUserPassword(_user.Id, txtNewPassword.Password);

                if (success)
                {
                    MessageBox.Show("Пароль успешно изменен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    // No DialogResult is set, so a caller cannot tell a successful change from
                    // Cancel by ShowDialog's return value.
                    this.Close();
                }
                else
                {
                    // On failure the dialog stays open for another attempt.
                    MessageBox.Show("Ошибка при изменении пароля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при смене пароля: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, focusing the offending box. They
        /// reject a blank or whitespace-only password, then one shorter than 3 characters (ab
        /// fails, abc passes), then a mismatch with the confirmation box.
        /// </summary>
        private bool ValidateInput()
        {
            if (string.IsNullOrWhiteSpace(txtNewPassword.Password))
            {
                MessageBox.Show("Введите новый пароль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtNewPassword.Focus();
                return false;
            }

            if (txtNewPassword.Password.Length < 3)
            {
                MessageBox.Show("Пароль должен содержать минимум 3 символа", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtNewPassword.Focus();
                return false;
            }

            if (txtNewPassword.Password != txtConfirmPassword.Password)
            {
                MessageBox.Show("Пароли не совпадают", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtConfirmPassword.Focus();
                return false;
            }

            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

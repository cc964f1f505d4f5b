/*
 * Self-registration window. It checks the form, refuses a login or email that is already taken,
 * and then files the account as a pending registration rather than a live user. Register_Click
 * runs ValidateInput, then the two existence lookups, then AddPendingRegistration. Any failing
 * step shows a message and stops there. On success, or on the back button, it opens a new Login
 * window and closes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class Registration : Window
    {
        public Registration()
        {
            InitializeComponent();
            txtUsername.Focus();
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
                return;

            // Trimmed values are used both for the duplicate checks and for the stored user, so "
            // bob " is checked and saved as "bob".
            string username = txtUsername.Text.Trim();
            string email = txtEmail.Text.Trim();

            try
            {
                // Login is checked before email, so when both are taken only the login message
                // appears.
                if (DatabaseHelper.UserExists(username))
                {
                    MessageBox.Show("Пользователь с таким логином уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtUsername.Focus();
                    return;
                }

                if (DatabaseHelper.CheckEmailExists(email))
                {
                    MessageBox.Show("Пользователь с таким email уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtEmail.Focus();
                    return;
                }

                // The password is taken untrimmed, unlike the other fields, so spaces around it
                // become part of it. Id, IsActive and IsDirector keep their defaults (0, false,
                // false). Role is the text of the chosen combo item, which ValidateInput has
                // already required.
                var user = new User
                {
                    Username = username,
                    Password = txtPassword.Password,
                    FullName = txtFullName.Text.Trim(),
                    Email = email,
                    Role = (cmbRole.SelectedItem as ComboBoxItem)?.Content.ToString()
                };

                // Ошибки AddPendingRegistration показывает сама
                if (DatabaseHelper.AddPendingRegistration(user))
                {
                    MessageBox.Show("Заявка на регистрацию отправлена!\n\nВойти в систему можно будет после того, как директор подтвердит учетную запись.",
                        "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reached only when AddPendingRegistration returns true. On false the window
                    // stays open with the form intact.
                    BackToLogin();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка регистрации: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool ValidateInput()
        {
            // Whitespace-only text counts as empty, and the password box is checked the same way,
            // so a password of three spaces is rejected here before the length rule is reached.
            if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrWhiteSpace(txtFullName.Text) ||
                string.IsNullOrWhiteSpace(txtEmail.Text) || cmbRole.SelectedItem == null ||
                string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show("Заполните все поля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Only requires an "@" somewhere, so "a@" passes.
            if (!txtEmail.Text.Contains("@"))
            {
                MessageBox.Show("Введите корректный email адрес", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtEmail.Focus();
                return false;
            }

            // Length is counted on the raw password: "ab" fails and "abc" passes.
            if (txtPassword.Password.Length < 3)
            {
                MessageBox.Show("Пароль должен содержать минимум 3 символа", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtPassword.Focus();
                return false;
            }

            if (txtPassword.Password != txtConfirmPassword.Password)
            {
                MessageBox.Show("Пароли не совпадают", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtConfirmPassword.Focus();
                return false;
            }

            return true;
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            BackToLogin();
        }

        /// <summary>
        /// Shows a fresh Login window first, then closes this one.
        /// </summary>
        private void BackToLogin()
        {
            var loginWindow = new Login();
            loginWindow.Show();
            this.Close();
        }
    }
}

/*
 * Account administration window: a grid from DatabaseHelper.GetAllUsers and a form with login,
 * name, email, role, director flag and password. Selecting a row fills the form and blanks the
 * password. Add creates an active user with the typed password, Save updates the selected user's
 * Id with the form values, and Delete removes by login after a warning. Change password opens a
 * modal dialog for the selected row. Add and Save share ReadForm and ValidateInput and reload the
 * grid on success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class UserManagement : Window
    {
        public UserManagement()
        {
            InitializeComponent();
            LoadUsers();
        }

        private void LoadUsers()
        {
            // Ошибки загрузки GetAllUsers показывает сама
            dgUsers.ItemsSource = DatabaseHelper.GetAllUsers();
        }

        private void dgUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgUsers.SelectedItem is User user)
            {
                txtUsername.Text = user.Username;
                txtFullName.Text = user.FullName;
                txtEmail.Text = user.Email;
                // The role is matched by exact text against the combo items. If none matches,
                // FirstOrDefault gives null and the combo is cleared, so Save then fails
                // validation until a role is chosen.
                cmbRole.SelectedItem = cmbRole.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(item => item.Content.ToString() == user.Role);
                chkDirector.IsChecked = user.IsDirector;
                // Cleared on each selection, so the password box never shows the selected user's
                // data, and Add after selecting a row needs a newly typed password.
                txtPassword.Password = "";
            }
        }

        private void AddUser_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
                return;

            // The length rule sits here rather than in ValidateInput because only Add uses the
            // password box. For example, "ab" stops here and "abc" passes.
            if (txtPassword.Password.Length < 3)
            {
                MessageBox.Show("Пароль должен содержать минимум 3 символа", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtPassword.Focus();
                return;
            }

            try
            {
                var user = ReadForm();
                // Checked on the trimmed login from ReadForm. Only the login is checked for
                // duplicates here.
                if (DatabaseHelper.UserExists(user.Username))
                {
                    MessageBox.Show("Пользователь с таким логином уже существует", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtUsername.Focus();
                    return;
                }

                // The password is taken untrimmed and set only on this path, and the account is
                // created with IsActive true.
                user.Password = txtPassword.Password;
                user.IsActive = true;

                // AddUser returns a number. Any value above zero counts as success; zero or less
                // shows the failure message.
                if (DatabaseHelper.AddUser(user) > 0)
                {
                    MessageBox.Show($"Пользователь '{user.Username}' успешно добавлен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtPassword.Password = "";
                    LoadUsers();
                }
                else
                {
                    MessageBox.Show("Ошибка при добавлении пользователя", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при добавлении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveUser_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgUsers.SelectedItem is User selected))
            {
                MessageBox.Show("Выберите пользователя", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!ValidateInput())
                return;

            // A new User built from the form and given the selected row's Id. Password stays null
            // and IsActive false, because ReadForm sets neither.
            var user = ReadForm();
            user.Id = selected.Id;

            // Ошибки обновления UpdateUser показывает сама
            if (DatabaseHelper.UpdateUser(user))
            {
                MessageBox.Show($"Пользователь '{user.Username}' успешно сохранен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadUsers();
            }
        }

        private void DeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgUsers.SelectedItem is User user))
            {
                MessageBox.Show("Выберите пользователя", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show($"Удалить пользователя '{user.Username}'?\n\nЭто действие нельзя отменить!",
                "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Deletes by login (Username), not by Id.
                    DatabaseHelper.DeleteUser(user.Username);
                    MessageBox.Show($"Пользователь '{user.Username}' удален", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadUsers();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при удалении пользователя: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgUsers.SelectedItem is User user))
            {
                MessageBox.Show("Выберите пользователя", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The dialog receives the selected row's User object. ShowDialog blocks this window
            // until the dialog closes, and Owner ties the dialog to this window.
            var changePasswordWindow = new ChangePasswordWindow(user);
            changePasswordWindow.Owner = this;
            changePasswordWindow.ShowDialog();
        }

        private User ReadForm()
        {
            // IsChecked is a nullable bool, so only an explicit true sets IsDirector; unchecked or
            // indeterminate both give false.
            return new User
            {
                Username = txtUsername.Text.Trim(),
                FullName = txtFullName.Text.Trim(),
                Email = txtEmail.Text.Trim(),
                Role = (cmbRole.SelectedItem as ComboBoxItem)?.Content.ToString(),
                IsDirector = chkDirector.IsChecked == true
            };
        }

        private bool ValidateInput()
        {
            // Unlike Registration, no password is required here, so Save works with an empty
            // password box.
            if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrWhiteSpace(txtFullName.Text) ||
                string.IsNullOrWhiteSpace(txtEmail.Text) || cmbRole.SelectedItem == null)
            {
                MessageBox.Show("Заполните логин, ФИО, email и роль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Only requires an "@" somewhere in the text.
            if (!txtEmail.Text.Contains("@"))
            {
                MessageBox.Show("Введите корректный email адрес", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtEmail.Focus();
                return false;
            }

            return true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

/*
 * Shows the account fields of the passed User and edits that user's separate profile record. The
 * constructor copies the account fields into the form, then LoadProfile fetches the profile or
 * starts a new one bound to the user's Id. Save_Click writes the five profile boxes into that same
 * _profile object and passes it to SaveUserProfile. The password button opens the change-password
 * dialog for the same user.
 */
using System;
using System.Windows;

namespace Authh
{
    public partial class UserProfileWindow : Window
    {
        private readonly User _user;
        /// <summary>
        /// Assigned once in LoadProfile and reused by every save. If loading threw, it stays null,
        /// and Save then ends in its catch with an error message.
        /// </summary>
        private UserProfile _profile;

        public UserProfileWindow(User user)
        {
            InitializeComponent();
            _user = user;

            txtFullName.Text = user.FullName;
            txtUsername.Text = user.Username;
            txtEmail.Text = user.Email;
            txtRole.Text = user.Role;

            LoadProfile();
        }

        private void LoadProfile()
        {
            try
            {
                // Профиля может еще не быть: тогда заполняется новый для этого пользователя
                _profile = DatabaseHelper.GetUserProfile(_user.Id) ?? new UserProfile { UserId = _user.Id };

                txtPhone.Text = _profile.Phone;
                txtDepartment.Text = _profile.Department;
                txtPosition.Text = _profile.Position;
                txtBio.Text = _profile.Bio;
                txtPhotoUrl.Text = _profile.PhotoUrl;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки профиля: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All five fields are trimmed and overwritten, so an emptied box saves as an empty
                // string. Id and UserId stay as loaded, which is how a newly created profile keeps
                // its UserId.
                _profile.Phone = txtPhone.Text.Trim();
                _profile.Department = txtDepartment.Text.Trim();
                _profile.Position = txtPosition.Text.Trim();
                _profile.Bio = txtBio.Text.Trim();
                _profile.PhotoUrl = txtPhotoUrl.Text.Trim();

                // The same call is used for a new profile (Id 0) and for an existing one.
                if (DatabaseHelper.SaveUserProfile(_profile))
                {
                    MessageBox.Show("Профиль успешно сохранен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Ошибка при сохранении профиля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var changePasswordWindow = new ChangePasswordWindow(_user);
            changePasswordWindow.Owner = this;
            changePasswordWindow.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

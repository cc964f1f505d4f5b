/*
 * Window listing pending registrations, with approve and reject actions. Both actions use the
 * selected grid row and identify the request by its Username, not its Id. Reject asks for
 * confirmation first; approve does not. After the database call the list is reloaded from
 * GetPendingRegistrations whether the call returned true or false.
 */
using System;
using System.Windows;

namespace Authh
{
    public partial class UserApproval : Window
    {
        public UserApproval()
        {
            InitializeComponent();
            LoadPendingRegistrations();
        }

        private void LoadPendingRegistrations()
        {
            // Ошибки загрузки GetPendingRegistrations показывает сама
            dgPending.ItemsSource = DatabaseHelper.GetPendingRegistrations();
        }

        private void Approve_Click(object sender, RoutedEventArgs e)
        {
            // The grid holds User objects. An empty selection stops here, before any database
            // call.
            if (!(dgPending.SelectedItem is User user))
            {
                MessageBox.Show("Выберите заявку на регистрацию", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                if (DatabaseHelper.ApproveRegistration(user.Username))
                {
                    MessageBox.Show($"Регистрация пользователя '{user.Username}' подтверждена", "Успех",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Ошибка при подтверждении регистрации '{user.Username}'", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // The reload runs on both true and false results, but an exception from
                // ApproveRegistration jumps straight to the catch and skips it.
                LoadPendingRegistrations();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при подтверждении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgPending.SelectedItem is User user))
            {
                MessageBox.Show("Выберите заявку на регистрацию", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show($"Отклонить регистрацию пользователя '{user.Username}'?",
                "Подтверждение отклонения", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Answering No leaves the request untouched, and no database call is made.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (DatabaseHelper.RejectRegistration(user.Username))
                    {
                        MessageBox.Show($"Регистрация пользователя '{user.Username}' отклонена", "Успех",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Ошибка при отклонении регистрации '{user.Username}'", "Ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // As with approval, the reload runs on both outcomes and is skipped only when
                    // RejectRegistration throws.
                    LoadPendingRegistrations();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при отклонении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

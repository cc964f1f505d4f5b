/*
 * Lets a user apply bulk changes to the purchase requests held by the owning main window: set one
 * status on every request, delete requests by status, or change all prices. Each handler reads its
 * input and rejects missing input with an error box. It then asks for Yes/No confirmation, and
 * only then calls the matching main-window method and reports the count that method returns. An
 * exception from any step is caught inside that handler and shown as a message.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class MassOperationsWindow : Window
    {
        /// <summary>
        /// Set once by the constructor. Every count, update and delete goes through this main
        /// window, so this dialog keeps no request data of its own.
        /// </summary>
        private MainWindow _mainWindow;

        public MassOperationsWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
        }

        // Массовое обновление статуса
        private void ApplyStatusToAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "?." yields null when nothing is selected, so the empty check below covers
                // that case.
                string newStatus = (cmbNewStatus.SelectedItem as ComboBoxItem)?.Content.ToString();
                if (string.IsNullOrEmpty(newStatus))
                {
                    MessageBox.Show("Выберите новый статус", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The count in this prompt comes from a separate call made before the update. The
                // success box afterwards shows the number returned by the update itself.
                MessageBoxResult result = MessageBox.Show(
                    $"Изменить статус ВСЕХ заявок на '{newStatus}'?\n\n" +
                    $"Количество заявок: {_mainWindow.GetRequestsCount()}",
                    "Подтверждение массовой операции",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    int updatedCount = _mainWindow.UpdateAllRequestsStatus(newStatus);
                    MessageBox.Show($"Статус обновлен для {updatedCount} заявок",
                        "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при массовом обновлении статуса: " + ex.Message,
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Массовое удаление по статусу
        private void DeleteByStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string statusToDelete = (cmbDeleteStatus.SelectedItem as ComboBoxItem)?.Content.ToString();
                if (string.IsNullOrEmpty(statusToDelete))
                {
                    MessageBox.Show("Выберите статус для удаления", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Only the warning text depends on the special all-requests item. The selected
                // text is passed unchanged to DeleteRequestsByStatus, which decides what that item
                // means.
                string warningMessage = statusToDelete == "Все заявки"
                    ? "Удалить ВСЕ заявки?\n\nЭто действие нельзя отменить!"
                    : $"Удалить все заявки со статусом '{statusToDelete}'?\n\nЭто действие нельзя отменить!";

                MessageBoxResult result = MessageBox.Show(
                    warningMessage,
                    "Подтверждение удаления",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    int deletedCount = _mainWindow.DeleteRequestsByStatus(statusToDelete);
                    MessageBox.Show($"Удалено {deletedCount} заявок",
                        "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при массовом удалении: " + ex.Message,
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Массовое изменение цен
        private void UpdatePrices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // TryParse fails on empty or non-numeric text, and the sign check rejects zero and
                // negatives, so "0", "-5" and "abc" all stop here. Whether prices go up or down is
                // chosen by the direction box, not by sign.
                if (!decimal.TryParse(txtPriceChange.Text, out decimal change) || change <= 0)
                {
                    MessageBox.Show("Введите корректное положительное число", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // No selection is required for these two boxes. An unselected box yields null, and
                // that value is passed on as it stands.
                string operation = (cmbPriceOperation.SelectedItem as ComboBoxItem)?.Content.ToString();
                string direction = (cmbPriceDirection.SelectedItem as ComboBoxItem)?.Content.ToString();

                // Any direction other than the increase item, including null, is worded as a
                // decrease in the prompt. UpdateAllPrices still receives the raw direction text.
                string actionText = direction == "Увеличить" ? "Увеличить" : "Уменьшить";
                // The operation item's text is appended directly after the amount with no space
                // between them.
                string message = $"{actionText} цены ВСЕХ заявок на {change}{operation}?\n\n" +
                               $"Количество заявок: {_mainWindow.GetRequestsCount()}";

                MessageBoxResult result = MessageBox.Show(
                    message,
                    "Подтверждение изменения цен",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    int updatedCount = _mainWindow.UpdateAllPrices(change, operation, direction);
                    MessageBox.Show($"Цены обновлены для {updatedCount} заявок",
                        "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при обновлении цен: " + ex.Message,
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes only this dialog; operations already confirmed are not undone.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

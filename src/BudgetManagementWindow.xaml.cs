/*
 * Dialog that shows the system-wide budget read through DatabaseHelper and lets the user replace
 * it. The constructor loads the current value. SetBudget_Click validates the typed amount, asks
 * for confirmation, writes it with SetSystemBudget and then reloads the displayed value from the
 * database. A keystroke filter limits typing to digits and dots.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Authh
{
    public partial class BudgetManagementWindow : Window
    {
        public BudgetManagementWindow()
        {
            InitializeComponent();
            LoadCurrentBudget();
        }
        
        private void LoadCurrentBudget()
        {
            try
            {
                decimal currentBudget = DatabaseHelper.GetSystemBudget();
                // N0 shows the amount with no fractional digits and with the current culture's
                // grouping, so a stored 1500000.75 appears rounded to a whole number.
                txtCurrentBudget.Text = $"{currentBudget:N0} ₽";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки бюджета: {ex.Message}", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// The window stays open after a successful save so the refreshed value is visible; only
        /// Cancel closes it.
        /// </summary>
        private void SetBudget_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNewBudget.Text))
            {
                MessageBox.Show("Введите новое значение бюджета", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Parsing uses the invariant culture, whose '.' is the separator the input filter
            // admits. Zero is accepted and negatives are rejected.
            if (!decimal.TryParse(txtNewBudget.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal newBudget) || newBudget < 0)
            {
                // Text such as 1.2.3 passes the keystroke filter but fails here. So do digits from
                // other scripts, which char.IsDigit accepts but invariant decimal parsing does
                // not.
                MessageBox.Show("Введите корректное значение бюджета", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            var result = MessageBox.Show(
                $"Установить общий бюджет в размере {newBudget:N0} ₽?\n\n" +
                "Предыдущее значение будет заменено.",
                "Подтверждение",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    bool success = DatabaseHelper.SetSystemBudget(newBudget);
                    
                    if (success)
                    {
                        MessageBox.Show($"Бюджет успешно установлен: {newBudget:N0} ₽", "Успех", 
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        // Re-reading from the database shows what was actually stored instead of
                        // echoing the input.
                        LoadCurrentBudget();
                    }
                    else
                    {
                        MessageBox.Show("Ошибка установки бюджета", "Ошибка", 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws.
            this.DialogResult = false;
            this.Close();
        }
        
        /// <summary>
        /// Cancels the whole incoming text chunk if any character in it is not a digit or '.', so
        /// minus signs, commas and spaces cannot be typed. Several dots still get through and are
        /// rejected later by TryParse.
        /// </summary>
        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Проверяем, что входной символ - цифра или точка
            string input = e.Text;
            foreach (char c in input)
            {
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true;
                    break;
                }
            }
        }
    }
}

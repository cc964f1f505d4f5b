/*
 * Supplier editor: a grid of suppliers from DatabaseHelper.GetAllSuppliers, plus a form of five
 * text fields. Selecting a row copies it into the form. Add sends the form as a new supplier, Save
 * writes the form into the selected row's object and updates it, and Delete removes the selected
 * supplier by Id after a yes/no prompt. After each successful change the grid is reloaded from the
 * database.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class SupplierManagementWindow : Window
    {
        public SupplierManagementWindow()
        {
            InitializeComponent();
            // Called from the constructor, so the grid is filled before the window is shown. A
            // failed load shows a message and leaves the grid empty.
            LoadSuppliers();
        }

        private void LoadSuppliers()
        {
            try
            {
                dgSuppliers.ItemsSource = DatabaseHelper.GetAllSuppliers();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки поставщиков: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void dgSuppliers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When nothing is selected the form keeps its last text instead of being cleared.
            if (dgSuppliers.SelectedItem is Supplier supplier)
            {
                txtName.Text = supplier.Name;
                txtContactPerson.Text = supplier.ContactPerson;
                txtPhone.Text = supplier.Phone;
                txtEmail.Text = supplier.Email;
                txtAddress.Text = supplier.Address;
            }
        }

        /// <summary>
        /// Does not look at the selection: the form's values go in as a new supplier even when they
        /// were copied from a selected row.
        /// </summary>
        private void AddSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
                return;

            try
            {
                // Only the five form fields are set. Id, IsActive, CreatedBy and CreatedDate keep
                // their type defaults.
                var supplier = new Supplier();
                ReadForm(supplier);

                if (DatabaseHelper.AddSupplier(supplier))
                {
                    MessageBox.Show($"Поставщик '{supplier.Name}' успешно добавлен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadSuppliers();
                }
                else
                {
                    MessageBox.Show("Ошибка при добавлении поставщика", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при добавлении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgSuppliers.SelectedItem is Supplier supplier))
            {
                MessageBox.Show("Выберите поставщика", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Selection is checked before validation, so with no row selected the user sees the
            // "choose a supplier" message even if the name box is empty.
            if (!ValidateInput())
                return;

            try
            {
                // The edit is applied to the grid's own object before the update call, so after a
                // false result that object keeps the form's values until the next reload.
                ReadForm(supplier);

                if (DatabaseHelper.UpdateSupplier(supplier))
                {
                    MessageBox.Show($"Поставщик '{supplier.Name}' успешно сохранен!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadSuppliers();
                }
                else
                {
                    MessageBox.Show("Ошибка при сохранении поставщика", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgSuppliers.SelectedItem is Supplier supplier))
            {
                MessageBox.Show("Выберите поставщика", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show($"Удалить поставщика '{supplier.Name}'?",
                "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Deletes by Id. The name is used only in the messages.
                    if (DatabaseHelper.DeleteSupplier(supplier.Id))
                    {
                        MessageBox.Show($"Поставщик '{supplier.Name}' успешно удален!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadSuppliers();
                    }
                    else
                    {
                        MessageBox.Show($"Ошибка при удалении поставщика '{supplier.Name}'", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при удалении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Shared by Add and Save. Every field is trimmed and overwritten, so an empty box stores
        /// an empty string, not null.
        /// </summary>
        private void ReadForm(Supplier supplier)
        {
            supplier.Name = txtName.Text.Trim();
            supplier.ContactPerson = txtContactPerson.Text.Trim();
            supplier.Phone = txtPhone.Text.Trim();
            supplier.Email = txtEmail.Text.Trim();
            supplier.Address = txtAddress.Text.Trim();
        }

        private bool ValidateInput()
        {
            // Only the name is required. Contact person, phone, email and address may be empty,
            // and the email format is not checked here.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Введите название поставщика", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtName.Focus();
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

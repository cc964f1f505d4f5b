/*
 * Modal editor used both to create a category and to edit an existing one. The parameterless
 * constructor starts from a new Category, and the other from a copy of the given one. Save_Click
 * validates the input, copies the trimmed text into that object and picks AddCategory or
 * UpdateCategory by its Id. It closes with DialogResult true only when the database call reports
 * success.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class CategoryEditWindow : Window
    {
        /// <summary>
        /// The object being edited; its Id decides between insert and update in Save_Click.
        /// </summary>
        private Category _category;

        public CategoryEditWindow()
        {
            InitializeComponent();
            _category = new Category();
        }

        public CategoryEditWindow(Category category)
        {
            InitializeComponent();
            // A copy is edited, so a failed save leaves the caller's instance unchanged; after a
            // successful save the caller reloads the list.
            _category = new Category
            {
                Id = category.Id,
                Name = category.Name,
                Description = category.Description,
                IsActive = category.IsActive,
                CreatedDate = category.CreatedDate
            };
            
            txtTitle.Text = "Редактирование категории";
            LoadCategoryData();
        }

        private void LoadCategoryData()
        {
            txtName.Text = _category.Name;
            // A null description is shown as empty text.
            txtDescription.Text = _category.Description ?? "";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
                return;

            try
            {
                _category.Name = txtName.Text.Trim();
                // An empty description box is saved as an empty string, not null.
                _category.Description = txtDescription.Text.Trim();

                bool success;
                
                // Id 0 means the category has not been stored yet; any other Id updates that row.
                if (_category.Id == 0)
                {
                    success = DatabaseHelper.AddCategory(_category);
                }
                else
                {
                    success = DatabaseHelper.UpdateCategory(_category);
                }

                if (success)
                {
                    MessageBox.Show("Категория успешно сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    // On failure the window stays open with the user's input intact, so the save
                    // can be retried.
                    MessageBox.Show("Ошибка при сохранении категории", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool ValidateInput()
        {
            // Whitespace-only names are rejected here, so the trimmed name saved later is never
            // empty.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Введите название категории", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                txtName.Focus();
                return false;
            }

            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

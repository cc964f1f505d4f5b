/*
 * Lists categories in a grid and lets the user add, edit and delete them. Loading and deleting run
 * database calls on a thread-pool thread and marshal every UI update back through
 * Dispatcher.Invoke. In between, ShowLoading shows an overlay and a wait cursor. Add and edit open
 * CategoryEditWindow modally and reload the whole list only when it returns true. A delete instead
 * removes the row from the cached _categories list without reloading.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Authh
{
    public partial class CategoryManagementWindow : Window
    {
        /// <summary>
        /// Cached list bound as the grid's ItemsSource; it is replaced on each load and stays null
        /// until the first load finishes. Because it is a plain List, changes to it do not reach
        /// the grid until Items.Refresh is called.
        /// </summary>
        private List<Category> _categories;

        public CategoryManagementWindow()
        {
            InitializeComponent();
            LoadCategories();
        }

        private void LoadCategories()
        {
            try
            {
                ShowLoading(true);
                
                // The query runs on a thread-pool thread. The catch below only covers starting the
                // task; a failure inside the task is caught there and reported on the UI thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // The new list is assigned on the worker thread, and the UI reads it only
                        // inside the Invoke that follows, which runs after the assignment.
                        _categories = DatabaseHelper.GetAllCategories();
                        
                        this.Dispatcher.Invoke(() =>
                        {
                            dgCategories.ItemsSource = _categories;
                            UpdateStatusText();
                            ShowLoading(false);
                        });
                    }
                    catch (Exception ex)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            ShowLoading(false);
                            MessageBox.Show($"Ошибка загрузки категорий: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                ShowLoading(false);
                MessageBox.Show($"Ошибка загрузки категорий: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStatusText()
        {
            // Guards the window before the first load completes, while _categories is still null.
            if (_categories != null)
            {
                int total = _categories.Count;
                txtStatus.Text = $"Всего категорий: {total}";
            }
        }

        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            var editWindow = new CategoryEditWindow();
            editWindow.Owner = this;
            
            // ShowDialog returns true only when the editor saved successfully, so a cancelled add
            // or edit triggers no reload.
            if (editWindow.ShowDialog() == true)
            {
                // Обновляем список
                LoadCategories();
            }
        }

        private void EditCategory_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button sits inside a grid row, so its DataContext is that row's Category; any
            // other context is ignored.
            var category = button?.DataContext as Category;
            
            if (category != null)
            {
                var editWindow = new CategoryEditWindow(category);
                editWindow.Owner = this;
                
                if (editWindow.ShowDialog() == true)
                {
                    // Обновляем список
                    LoadCategories();
                }
            }
        }

        private void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var category = button?.DataContext as Category;
            
            if (category != null)
            {
                var result = MessageBox.Show(
                    $"Удалить категорию '{category.Name}'?\n\n" +
                    "Категория будет помечена как неактивная и скрыта из списков.", 
                    "Подтверждение удаления",
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // Блокируем кнопку на время выполнения операции
                    button.IsEnabled = false;
                    ShowLoading(true);
                    
                    // The Id and name come from the captured row object. The button is re-enabled
                    // and the overlay hidden on both the success path and the exception path.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            bool success = DatabaseHelper.DeleteCategory(category.Id);
                            
                            this.Dispatcher.Invoke(() =>
                            {
                                ShowLoading(false);
                                button.IsEnabled = true;
                                
                                if (success)
                                {
                                    // Удаляем из локального списка
                                    _categories.RemoveAll(c => c.Id == category.Id);
                                    // RemoveAll does not notify the grid, so Items.Refresh is
                                    // needed for the deleted row to disappear.
                                    dgCategories.Items.Refresh();
                                    UpdateStatusText();
                                    
                                    MessageBox.Show($"Категория '{category.Name}' успешно удалена!", "Успех", 
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else
                                {
                                    MessageBox.Show($"Ошибка при удалении категории '{category.Name}'", "Ошибка", 
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                ShowLoading(false);
                                button.IsEnabled = true;
                                MessageBox.Show($"Ошибка при удалении категории: {ex.Message}", "Ошибка", 
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            });
                        }
                    });
                }
            }
        }



        private void RefreshList_Click(object sender, RoutedEventArgs e)
        {
            LoadCategories();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every path in LoadCategories and DeleteCategory_Click that shows the overlay hides it
        /// again, including failures; a new caller must keep that pairing or the overlay and wait
        /// cursor remain.
        /// </summary>
        private void ShowLoading(bool show)
        {
            if (show)
            {
                loadingOverlay.Visibility = Visibility.Visible;
                this.Cursor = System.Windows.Input.Cursors.Wait;
            }
            else
            {
                loadingOverlay.Visibility = Visibility.Collapsed;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }
    }
}

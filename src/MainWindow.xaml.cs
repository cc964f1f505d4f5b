/*
 * Drives the purchase-request screen: the constructor pulls requests, categories, suppliers and
 * the system budget through DatabaseHelper, and every grid, total, statistic and report then reads
 * the in-memory _purchaseRequests list. Each change is written to the database first and only then
 * mirrored locally, either by reloading the whole list with LoadPurchaseRequests or by editing it
 * and calling RefreshRequestsGrid followed by UpdateStatistics. Director-only actions check
 * CurrentUser flags, open a modal window and reload the affected combo box or budget once it
 * closes. Reports are written from the same list as semicolon CSV or fixed-width text and opened
 * through the shell.
 */
namespace Authh
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media.Animation;
    using System.Windows.Media;
    using Microsoft.Win32;
    using System.IO;
    using System.Text;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Local copy of the requests in the order GetPurchaseRequests returned them.
        /// LoadPurchaseRequests replaces the whole list, so the grid has to be pointed at the new
        /// instance afterwards, which RefreshRequestsGrid does.
        /// </summary>
        private List<PurchaseRequest> _purchaseRequests = new List<PurchaseRequest>();
        /// <summary>
        /// False when nobody is logged in or CurrentUser.User is null, because the null-conditional
        /// gives null and null == true is false.
        /// </summary>
        public bool IsDirector => CurrentUser.IsLoggedIn && CurrentUser.User?.IsDirector == true;
        /// <summary>
        /// Cached system budget shown in the header and printed in the text report.
        /// LoadCurrentBudget, UpdateStatistics, AddToRequest_Click and DeleteRequest_Click each
        /// overwrite it with a fresh database value.
        /// </summary>
        private decimal _currentBudget = 0;

        public MainWindow()
        {
            InitializeComponent();
            // The window is its own DataContext, so bindings resolve against its public members
            // such as IsDirector.
            this.DataContext = this;
            // User labels come first; LoadPurchaseRequests already refreshes the grid and
            // counters, and the closing UpdateStatistics recomputes them once categories,
            // suppliers and budget are loaded as well.
            UpdateUserInfo();
            LoadPurchaseRequests();
            LoadCategories();
            LoadSuppliers();
            LoadCurrentBudget();
            UpdateStatistics();

            UpdateThemeButton();
            // Статическое событие держит окно, поэтому отписываемся при закрытии
            EventHandler themeChanged = (s, e) => UpdateThemeButton();
            // The handler sits in a local so Closed can remove this exact delegate instance; a
            // second lambda written inline would be a different delegate and the -= would remove
            // nothing.
            ThemeManager.ThemeChanged += themeChanged;
            Closed += (s, e) => ThemeManager.ThemeChanged -= themeChanged;
        }

        /// <summary>
        /// On failure the message box is shown and _currentBudget keeps its previous value, which
        /// is 0 on first load.
        /// </summary>
        private void LoadCurrentBudget()
        {
            try
            {
                _currentBudget = DatabaseHelper.GetSystemBudget();
                UpdateBudgetDisplay();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки бюджета: {ex.Message}",
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateBudgetDisplay()
        {
            // N0 rounds to whole units and inserts the current culture's group separator, e.g.
            // 1234567.8 shows as 1,234,568 under en-US.
            txtTotalAmount.Text = $"{_currentBudget:N0} ₽";
        }

        // === ПУБЛИЧНЫЕ МЕТОДЫ ДЛЯ МАССОВЫХ ОПЕРАЦИЙ ===

        public int GetRequestsCount()
        {
            // Returns 0 rather than throwing if the list reference is null.
            return _purchaseRequests?.Count ?? 0;
        }

        /// <summary>
        /// Sets every loaded request to newStatus, one database call each. A request whose update
        /// throws is logged to debug output and skipped, keeping its old status in memory, so the
        /// return value counts only successes and can be lower than GetRequestsCount. newStatus is
        /// not checked against any list of known statuses.
        /// </summary>
        public int UpdateAllRequestsStatus(string newStatus)
        {
            int updatedCount = 0;

            // Iterates a snapshot so the loop does not depend on the live list staying unchanged.
            foreach (var request in _purchaseRequests.ToList())
            {
                try
                {
                    // Database first, then memory: if the call throws, the next line never runs
                    // and the in-memory status stays consistent with the stored one.
                    DatabaseHelper.UpdatePurchaseRequestStatus(request.Id, newStatus);
                    request.Status = newStatus;
                    updatedCount++;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Ошибка обновления заявки {request.Id}: {ex.Message}");
                }
            }

            // Grid and counters are refreshed once after the loop rather than once per request.
            RefreshRequestsGrid();
            UpdateStatistics();

            return updatedCount;
        }

        /// <summary>
        /// "Все заявки" selects every request; any other value matches Status by exact,
        /// case-sensitive comparison, so an unknown filter deletes nothing and returns 0. Failed
        /// deletions are logged and the request stays in the list.
        /// </summary>
        public int DeleteRequestsByStatus(string statusFilter)
        {
            int deletedCount = 0;

            // A copy is required because the loop below removes items from _purchaseRequests, and
            // removing from a list being enumerated would throw.
            var requestsToDelete = _purchaseRequests.ToList();
            if (statusFilter != "Все заявки")
            {
                requestsToDelete = _purchaseRequests.Where(r => r.Status == statusFilter).ToList();
            }

            foreach (var request in requestsToDelete)
            {
                try
                {
                    DatabaseHelper.DeletePurchaseRequest(request.Id);
                    // Removed locally only after the database delete succeeded.
                    _purchaseRequests.Remove(request);
                    deletedCount++;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Ошибка удаления заявки {request.Id}: {ex.Message}");
                }
            }

            RefreshRequestsGrid();
            UpdateStatistics();

            return deletedCount;
        }

        /// <summary>
        /// operation "%" treats changeValue as a percentage, any other value as an absolute amount;
        /// direction "Увеличить" raises prices and any other value lowers them. Results below zero
        /// become 0, and no rounding is applied. Example: price 200 with changeValue 10 gives 220
        /// or 180 in percent mode, and 210 or 190 in fixed mode; a fixed decrease of 250 gives -50,
        /// clamped to 0.
        /// </summary>
        public int UpdateAllPrices(decimal changeValue, string operation, string direction)
        {
            int updatedCount = 0;

            foreach (var request in _purchaseRequests.ToList())
            {
                try
                {
                    decimal newPrice = request.Price;

                    if (operation == "%")
                    {
                        // Процентное изменение
                        decimal multiplier = direction == "Увеличить"
                            ? 1 + (changeValue / 100)
                            : 1 - (changeValue / 100);
                        // Decimal keeps fractions, e.g. 99.99 raised by 15% becomes 114.9885.
                        newPrice = request.Price * multiplier;
                    }
                    else
                    {
                        // Фиксированное изменение
                        newPrice = direction == "Увеличить"
                            ? request.Price + changeValue
                            : request.Price - changeValue;
                    }

                    // Минимальная цена = 0
                    if (newPrice < 0) newPrice = 0;

                    // Stored price is written before the in-memory one, so a failing call leaves
                    // both unchanged.
                    DatabaseHelper.UpdateRequestPrice(request.Id, newPrice);
                    request.Price = newPrice;
                    updatedCount++;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Ошибка обновления цены заявки {request.Id}: {ex.Message}");
                }
            }

            RefreshRequestsGrid();
            UpdateStatistics();

            return updatedCount;
        }

        /// <summary>
        /// The dialog receives this window and is modal; the public bulk methods above refresh the
        /// grid and counters themselves, so nothing reloads here after it closes.
        /// </summary>
        private void MassOperations_Click(object sender, RoutedEventArgs e)
        {
            var massOpsWindow = new MassOperationsWindow(this);
            massOpsWindow.Owner = this;
            massOpsWindow.ShowDialog();
        }

        /// <summary>
        /// Changes only the title, as "Authh - role - full name"; when nobody is logged in the
        /// title is left as it is.
        /// </summary>
        private void ApplyUserPermissions()
        {
            if (!CurrentUser.IsLoggedIn) return;

            // Показываем информацию о пользователе в заголовке
            Title = $"Authh - {CurrentUser.User.Role} - {CurrentUser.User.FullName}";
        }

        /// <summary>
        /// Fallback texts cover both a missing login and a logged-in state with a null User.
        /// </summary>
        private void UpdateUserInfo()
        {
            if (CurrentUser.IsLoggedIn && CurrentUser.User != null)
            {
                txtCurrentUser.Text = CurrentUser.User.FullName;
                txtCurrentRole.Text = CurrentUser.User.Role;
            }
            else
            {
                txtCurrentUser.Text = "Пользователь не авторизован";
                txtCurrentRole.Text = "Роль не определена";
            }
        }

        /// <summary>
        /// Runs once the window has loaded, after the constructor has filled the data.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyUserPermissions();
            // Запуск анимаций
            StartMainWindowAnimations();
        }

        private void StartMainWindowAnimations()
        {
            // Анимация появления окна
            var fadeAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.6)
            };
            // Fades opacity from 0 to 1 over 0.6 seconds; the animation holds its end value
            // afterwards.
            this.BeginAnimation(OpacityProperty, fadeAnimation);
        }

        /// <summary>
        /// Selecting the first category keeps the ValidateProductForm null check from failing by
        /// default. A failure leaves the previous items in place. Calling it again after the
        /// category window resets the selection to the first item.
        /// </summary>
        private void LoadCategories()
        {
            try
            {
                var categories = DatabaseHelper.GetAllCategories();
                cmbCategory.ItemsSource = categories;
                if (categories.Any()) cmbCategory.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки категорий: " + ex.Message,
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same pattern as LoadCategories: first supplier preselected, previous items kept on
        /// error, selection reset on reload.
        /// </summary>
        private void LoadSuppliers()
        {
            try
            {
                var suppliers = DatabaseHelper.GetAllSuppliers();
                cmbSupplier.ItemsSource = suppliers;
                if (suppliers.Any()) cmbSupplier.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки поставщиков: " + ex.Message,
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the list with a fresh database copy and numbers it 1..n. If GetPurchaseRequests
        /// throws, the assignment never happens and the old list and grid stay as they were.
        /// </summary>
        private void LoadPurchaseRequests()
        {
            try
            {
                _purchaseRequests = DatabaseHelper.GetPurchaseRequests();

                // Присваиваем порядковые номера для отображения
                int displayNumber = 1;
                foreach (var request in _purchaseRequests)
                {
                    // DisplayNumber is the row position, not the database Id: with three rows,
                    // deleting the second turns the third into 2 on the next numbering pass.
                    request.DisplayNumber = displayNumber++;
                }

                RefreshRequestsGrid();
                UpdateStatistics();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки заявок: " + ex.Message,
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Обработчик для числового ввода (только цифры)
        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of the composed text is tested, and Handled = true stops it
            // reaching the box, so minus signs and decimal separators are rejected as well as
            // letters. Pasted text does not pass through PreviewTextInput.
            if (!char.IsDigit(e.Text, 0))
            {
                e.Handled = true;
            }
        }

        private void Profile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CurrentUser.User is passed as is, including when it is null.
                var profileWindow = new UserProfileWindow(CurrentUser.User);
                profileWindow.Owner = this;
                profileWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия профиля: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Categories_Click(object sender, RoutedEventArgs e)
        {
            // Checks CurrentUser.IsDirector, not this window's IsDirector property.
            if (!CurrentUser.IsDirector)
            {
                MessageBox.Show("Только директор может управлять категориями",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var categoriesWindow = new CategoryManagementWindow();
                categoriesWindow.Owner = this;
                categoriesWindow.ShowDialog();
                // Reloaded after the modal window closes so new or renamed categories appear in
                // the combo box.
                LoadCategories();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия управления категориями: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Suppliers_Click(object sender, RoutedEventArgs e)
        {
            if (!CurrentUser.IsDirector)
            {
                MessageBox.Show("Только директор может управлять поставщиками",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var suppliersWindow = new SupplierManagementWindow();
                suppliersWindow.Owner = this;
                suppliersWindow.ShowDialog();
                // Reloaded after closing for the same reason as categories; the first supplier is
                // reselected.
                LoadSuppliers();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия управления поставщиками: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ManageUsers_Click(object sender, RoutedEventArgs e)
        {
            // Gated by CanManageUsers rather than IsDirector, although the message speaks of the
            // director.
            if (!CurrentUser.CanManageUsers)
            {
                MessageBox.Show("Только директор может управлять пользователями",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var usersWindow = new UserManagement();
                usersWindow.Owner = this;
                usersWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия управления пользователями: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Nothing happens on No. On Yes the window fades out over 0.5 seconds, and only when the
        /// animation completes is the session cleared, the login window shown and this window
        /// closed, in that order.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Вы уверены, что хотите выйти из системы?",
                                       "Подтверждение выхода",
                                       MessageBoxButton.YesNo,
                                       MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Анимация закрытия
                var animation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
                animation.Completed += (s, args) =>
                {
                    CurrentUser.Logout();
                    Login loginWindow = new Login();
                    loginWindow.Show();
                    this.Close();
                };

                this.BeginAnimation(OpacityProperty, animation);
            }
        }

        /// <summary>
        /// Resets the form to the same defaults as ClearProductForm without saving anything. Price
        /// starts at "0", which ValidateProductForm rejects, so a price has to be typed before
        /// adding.
        /// </summary>
        private void AddRequest_Click(object sender, RoutedEventArgs e)
        {
            // Просто очищаем поля для нового ввода
            txtProductName.Text = "";
            cmbCategory.SelectedIndex = 0;
            txtQuantity.Text = "1";
            txtPrice.Text = "0";
            cmbSupplier.SelectedIndex = 0;
            txtDeliveryDays.Text = "1";
        }

        // Отчеты в одном окне с выбором формата
        private void ShowReports_Click(object sender, RoutedEventArgs e)
        {
            // An empty list stops here, before the format dialog appears.
            if (_purchaseRequests.Count == 0)
            {
                MessageBox.Show("Нет данных для отчета", "Информация",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Показываем диалог выбора формата
            var formatDialog = new ReportFormatDialog();
            // ShowDialog returns bool?, so only an explicit true proceeds; cancel or close yields
            // false or null.
            if (formatDialog.ShowDialog() == true)
            {
                string format = formatDialog.SelectedFormat;
                GenerateReport(format);
            }
        }

        /// <summary>
        /// Lower-cases the format and maps "excel" to a CSV file and both "word" and "pdf" to plain
        /// text. A null format throws in ToLower and ends in the outer error message. Opening the
        /// saved file has its own try, so a missing file association is reported as information,
        /// not as a failed report.
        /// </summary>
        private void GenerateReport(string format)
        {
            try
            {
                var saveFileDialog = new SaveFileDialog();

                switch (format.ToLower())
                {
                    case "excel":
                        saveFileDialog.Filter = "CSV files (*.csv)|*.csv";
                        // The file name carries a timestamp to the second, so exports made at
                        // different times get different default names.
                        saveFileDialog.FileName = $"Отчет_заявки_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                        break;
                    case "word":
                        saveFileDialog.Filter = "Text files (*.txt)|*.txt";
                        saveFileDialog.FileName = $"Отчет_заявки_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                        break;
                    case "pdf":
                        saveFileDialog.Filter = "Text files (*.txt)|*.txt";
                        saveFileDialog.FileName = $"Отчет_заявки_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                        break;
                }

                // Cancelling the save dialog ends the method without writing or showing anything.
                if (saveFileDialog.ShowDialog() == true)
                {
                    string filePath = saveFileDialog.FileName;

                    switch (format.ToLower())
                    {
                        case "excel":
                            GenerateCsvReport(filePath);
                            break;
                        case "word":
                            GenerateTextReport(filePath);
                            break;
                        case "pdf":
                            GenerateTextReport(filePath);
                            break;
                    }

                    // Успешное сохранение
                    MessageBox.Show($"Отчет успешно сохранен: {filePath}\n\nФайл будет открыт автоматически.",
                        "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Открываем файл
                    try
                    {
                        // UseShellExecute = true makes the operating system open the file with its
                        // associated program instead of trying to run it as an executable.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Файл сохранен, но не удалось открыть автоматически: {ex.Message}",
                            "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при создании отчета: {ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes a semicolon-separated file with a header row and one line per request.
        /// Encoding.UTF8 writes a byte order mark so readers can detect UTF-8 for the Cyrillic
        /// text, and append = false overwrites an existing file. The first column holds the
        /// database Id, not DisplayNumber.
        /// </summary>
        private void GenerateCsvReport(string filePath)
        {
            using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // Заголовок
                writer.WriteLine("Номер;Наименование товара;Категория;Количество;Цена за единицу;Общая сумма;Поставщик;Срок поставки (дни);Статус заявки");

                foreach (var request in _purchaseRequests)
                {
                    string line = $"{request.Id};" +
                                $"{EscapeCsvField(request.ProductName)};" +
                                $"{EscapeCsvField(request.Category)};" +
                                $"{request.Quantity};" +
                                $"{request.Price:N0};" +
                                $"{request.Total:N0};" +
                                $"{EscapeCsvField(request.Supplier)};" +
                                $"{request.DeliveryDays};" +
                                $"{EscapeCsvField(request.Status)}";

                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Returns a single space for null or empty input. Line breaks become spaces so a record
        /// stays on one line. Fields containing a semicolon or quote, or beginning or ending with a
        /// space, are wrapped in quotes with inner quotes doubled: Bolt "M8" becomes "Bolt ""M8""".
        /// A field "\nX" first turns into " X" and is then quoted for its leading space.
        /// </summary>
        private string EscapeCsvField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return " ";

            // Заменяем переносы строк
            field = field.Replace("\n", " ")
                        .Replace("\r", " ");

            // Если поле содержит ; или ", обрамляем кавычками
            if (field.Contains(";") || field.Contains("\"") || field.StartsWith(" ") || field.EndsWith(" "))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }

            return field;
        }

        /// <summary>
        /// Writes, in order, a header block, a fixed-width table of requests, totals, a
        /// per-supplier breakdown sorted by amount and a per-status breakdown, all computed from
        /// the in-memory list and the cached budget.
        /// </summary>
        private void GenerateTextReport(string filePath)
        {
            using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                // Заголовок
                writer.WriteLine("ОТЧЕТ ПО ЗАЯВКАМ НА ЗАКУПКУ");
                writer.WriteLine($"Дата формирования: {DateTime.Now:dd.MM.yyyy HH:mm}");
                writer.WriteLine($"Пользователь: {CurrentUser.User?.FullName ?? "Неизвестный"}");
                writer.WriteLine($"Текущий бюджет: {_currentBudget:N0} ₽");
                // PadRight on a one-character string yields 100 equals signs.
                writer.WriteLine("=".PadRight(100, '='));
                writer.WriteLine();

                // Таблица с заявками
                string headerLine = $"| {"№",-4} | {"Товар",-30} | {"Категория",-20} | {"Кол-во",-8} | {"Цена",-12} | {"Сумма",-15} | {"Статус",-12} |";
                // The dash line is exactly as long as the header line.
                string separator = new string('-', headerLine.Length);

                writer.WriteLine(separator);
                writer.WriteLine(headerLine);
                writer.WriteLine(separator);

                foreach (var request in _purchaseRequests)
                {
                    string line = $"| {request.Id,-4} | " +
                                  $"{Truncate(request.ProductName, 29),-30} | " +
                                  $"{Truncate(request.Category, 19),-20} | " +
                                  $"{request.Quantity,-8} | " +
                                  $"{request.Price:N0} ₽ | " +
                                  $"{request.Total:N0} ₽ | " +
                                  $"{Truncate(request.Status, 11),-12} |";

                    writer.WriteLine(line);
                }

                writer.WriteLine(separator);
                writer.WriteLine();

                // Итоги
                writer.WriteLine("ИТОГИ:");
                writer.WriteLine($"• Всего заявок: {_purchaseRequests.Count}");
                writer.WriteLine($"• Общая сумма заявок: {_purchaseRequests.Sum(r => r.Total):N0} ₽");
                writer.WriteLine($"• Остаток бюджета: {_currentBudget:N0} ₽");

                // Average throws on an empty sequence, so the guard also covers an empty list.
                // Once any request has days above zero, every request counts in the mean, zeros
                // included: days 0, 2 and 10 average 4. Format "0" rounds, so 2.67 prints as 3.
                if (_purchaseRequests.Any(r => r.DeliveryDays > 0))
                {
                    var avgDelivery = _purchaseRequests.Average(r => r.DeliveryDays);
                    writer.WriteLine($"• Средний срок поставки: {avgDelivery:0} дн.");
                }
                else
                {
                    writer.WriteLine("• Средний срок поставки: 0 дн.");
                }

                // Distinct counts a null supplier as one value and compares names
                // case-sensitively.
                writer.WriteLine($"• Количество поставщиков: {_purchaseRequests.Select(r => r.Supplier).Distinct().Count()}");
                writer.WriteLine();

                // Аналитика по поставщикам
                writer.WriteLine("АНАЛИТИКА ПО ПОСТАВЩИКАМ:");
                // GroupBy accepts a null supplier as its own key, and Truncate prints that key as
                // blanks. The query is deferred and runs when the foreach enumerates it.
                var supplierStats = _purchaseRequests
                    .GroupBy(r => r.Supplier)
                    .OrderByDescending(g => g.Sum(r => r.Total));

                decimal totalSum = _purchaseRequests.Sum(r => r.Total);
                foreach (var group in supplierStats)
                {
                    decimal groupSum = group.Sum(r => r.Total);
                    // Share of the total amount, e.g. 30000 of 120000 gives 25.0%. The totalSum >
                    // 0 guard avoids a decimal DivideByZeroException when all totals are zero.
                    double percentage = totalSum > 0 ? (double)(groupSum / totalSum * 100) : 0;

                    writer.WriteLine($"• {Truncate(group.Key, 50)}: {group.Count()} заявок, {groupSum:N0} ₽ ({percentage:0.0}%)");
                }

                writer.WriteLine();

                // Аналитика по статусам
                writer.WriteLine("РАСПРЕДЕЛЕНИЕ ПО СТАТУСАМ:");
                var statusStats = _purchaseRequests.GroupBy(r => r.Status);
                int total = _purchaseRequests.Count;

                foreach (var group in statusStats)
                {
                    // Casting to double before dividing avoids integer division: 1 of 3 requests
                    // gives 33.3% rather than 0.
                    double percentage = total > 0 ? (double)group.Count() / total * 100 : 0;
                    writer.WriteLine($"• {Truncate(group.Key, 15)}: {group.Count()} заявок ({percentage:0.0}%)");
                }
            }
        }

        /// <summary>
        /// Always returns exactly maxLength characters: null or empty gives maxLength spaces, short
        /// text is padded right, longer text keeps maxLength - 2 characters plus "..". Example:
        /// Truncate("Keyboard", 6) gives "Keyb..". Callers here pass 11 or more, so the substring
        /// length is never negative.
        /// </summary>
        private string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return new string(' ', maxLength);

            if (value.Length <= maxLength)
                return value.PadRight(maxLength);

            return value.Substring(0, maxLength - 2) + "..";
        }

        private void AddToRequest_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs first, so the Parse calls below cannot fail on the same text; both
            // use the current culture.
            if (!ValidateProductForm()) return;

            // Category and Supplier store the selected item's Name; an item of another type yields
            // null.
            var request = new PurchaseRequest
            {
                ProductName = txtProductName.Text,
                Category = (cmbCategory.SelectedItem as Category)?.Name,
                Quantity = int.Parse(txtQuantity.Text),
                Price = decimal.Parse(txtPrice.Text),
                Supplier = (cmbSupplier.SelectedItem as Supplier)?.Name,
                DeliveryDays = int.Parse(txtDeliveryDays.Text),
                CreatedBy = CurrentUser.User?.FullName ?? "Неизвестный пользователь",
                Status = "Черновик" // Всегда черновик при добавлении
            };

            try
            {
                // Получаем ТЕКУЩИЙ бюджет из базы
                decimal amount = request.Quantity * request.Price;
                // Reads the budget from the database instead of the cached _currentBudget, which
                // may be out of date.
                decimal currentBudget = DatabaseHelper.GetSystemBudget();

                // ПРОВЕРКА: Только смотрим, не списываем
                if (amount > currentBudget)
                {
                    MessageBox.Show(
                        $"Недостаточно средств!\n" +
                        $"Сумма заявки: {amount:N0} ₽\n" +
                        $"Доступно: {currentBudget:N0} ₽",
                        "Ошибка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Сохраняем заявку со статусом "Черновик"
                int requestId = DatabaseHelper.AddPurchaseRequest(request);

                // A non-positive id is treated as failure: the form keeps its values and no
                // message is shown.
                if (requestId > 0)
                {
                    request.Id = requestId;
                    // Reloading replaces the list, so the request object built here is not the one
                    // in the grid afterwards; it only supplies values for the message.
                    LoadPurchaseRequests();

                    // Обновляем отображение бюджета на экране
                    decimal updatedBudget = DatabaseHelper.GetSystemBudget();
                    _currentBudget = updatedBudget;
                    UpdateBudgetDisplay();

                    ClearProductForm();

                    // Анимация добавления
                    PlayButtonPulseAnimation(sender as Button);

                    MessageBox.Show(
                        $"✅ Товар добавлен в заявку №{requestId}!\n\n" +
                        $"💰 Сумма: {amount:N0} ₽\n" +
                        $"📊 Остаток бюджета: {updatedBudget:N0} ₽\n\n" +
                        $"Статус: {request.Status}",
                        "Успех",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при добавлении заявки: " + ex.Message,
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Installs a new centred ScaleTransform on each call and scales it 1 → 1.2 → 1, 0.2
        /// seconds each way because of AutoReverse. One animation object drives both axes so they
        /// stay in step. A null button, e.g. when sender was not a Button, is ignored.
        /// </summary>
        private void PlayButtonPulseAnimation(Button button)
        {
            if (button != null)
            {
                var scale = new ScaleTransform();
                button.RenderTransform = scale;
                button.RenderTransformOrigin = new Point(0.5, 0.5);

                var animation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.2,
                    Duration = TimeSpan.FromSeconds(0.2),
                    AutoReverse = true
                };

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            }
        }

        /// <summary>
        /// Checks fields top to bottom and stops at the first failure with its own message.
        /// Quantity and delivery days must be positive integers, so "2.5" or "0" fail; price must
        /// parse as a decimal above zero, so the form's default "0" fails.
        /// </summary>
        private bool ValidateProductForm()
        {
            if (string.IsNullOrWhiteSpace(txtProductName.Text))
            {
                MessageBox.Show("Введите наименование товара", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (cmbCategory.SelectedItem == null)
            {
                MessageBox.Show("Выберите категорию", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!int.TryParse(txtQuantity.Text, out int quantity) || quantity <= 0)
            {
                MessageBox.Show("Введите корректное количество", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!decimal.TryParse(txtPrice.Text, out decimal price) || price <= 0)
            {
                MessageBox.Show("Введите корректную цену", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (cmbSupplier.SelectedItem == null)
            {
                MessageBox.Show("Выберите поставщика", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!int.TryParse(txtDeliveryDays.Text, out int days) || days <= 0)
            {
                MessageBox.Show("Введите корректный срок поставки", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same defaults as AddRequest_Click; the selected category and supplier go back to the
        /// first item.
        /// </summary>
        private void ClearProductForm()
        {
            txtProductName.Text = "";
            txtQuantity.Text = "1";
            txtPrice.Text = "0";
            txtDeliveryDays.Text = "1";
            cmbCategory.SelectedIndex = 0;
            cmbSupplier.SelectedIndex = 0;
        }

        /// <summary>
        /// Renumbers rows, then detaches and reattaches the list: List&lt;T&gt; raises no change
        /// notifications, and assigning the same reference again would not make the DataGrid
        /// rebuild its rows.
        /// </summary>
        private void RefreshRequestsGrid()
        {
            // Обновляем порядковые номера
            int displayNumber = 1;
            foreach (var request in _purchaseRequests)
            {
                request.DisplayNumber = displayNumber++;
            }

            dgRequests.ItemsSource = null;
            dgRequests.ItemsSource = _purchaseRequests;
            UpdateRequestTotal();
        }

        /// <summary>
        /// Sums Total over all requests, whatever their status.
        /// </summary>
        private void UpdateRequestTotal()
        {
            decimal total = _purchaseRequests.Sum(r => r.Total);
            txtRequestTotal.Text = $"{total:N0} ₽";
        }

        /// <summary>
        /// Overwrites _currentBudget with the database value on each call; on any failure the label
        /// shows an error text and the cached value is kept.
        /// </summary>
        private void UpdateStatistics()
        {
            // Обновляем статистику в шапке справа
            txtTotalRequests.Text = _purchaseRequests.Count.ToString();

            // Используем значения бюджета из базы данных
            try
            {
                _currentBudget = DatabaseHelper.GetSystemBudget();
                txtTotalAmount.Text = $"{_currentBudget:N0} ₽";
            }
            catch
            {
                txtTotalAmount.Text = "Ошибка загрузки";
            }

            // Обработка случая, когда нет заявок
            if (_purchaseRequests.Any(r => r.DeliveryDays > 0))
            {
                // Days 2, 3 and 3 give 2.67, shown as "3 дней".
                var avgDelivery = _purchaseRequests.Average(r => r.DeliveryDays);
                txtAvgDelivery.Text = $"{avgDelivery:0} дней";
            }
            else
            {
                txtAvgDelivery.Text = "0 дней";
            }

            // A null supplier counts as one distinct value.
            var suppliersCount = _purchaseRequests.Select(r => r.Supplier).Distinct().Count();
            txtSuppliersCount.Text = suppliersCount.ToString();
        }

        /// <summary>
        /// Deletes each request with DeletePurchaseRequest, not the refund variant used by
        /// DeleteRequest_Click. The loop stops at the first failure: requests deleted before it
        /// stay deleted in the database while the in-memory list still holds all of them, because
        /// Clear is never reached.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_purchaseRequests.Count == 0)
            {
                MessageBox.Show("Список заявок уже пуст", "Информация",
                               MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show("Вы уверены, что хотите очистить все заявки?",
                                        "Подтверждение очистки",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    foreach (var request in _purchaseRequests.ToList())
                    {
                        DatabaseHelper.DeletePurchaseRequest(request.Id);
                    }

                    _purchaseRequests.Clear();
                    RefreshRequestsGrid();
                    UpdateStatistics();

                    MessageBox.Show("Все заявки очищены", "Успех",
                                   MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при очистке заявок: " + ex.Message,
                                   "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void SubmitForApproval_Click(object sender, RoutedEventArgs e)
        {
            // Берем только заявки со статусом "Черновик"
            var draftRequests = _purchaseRequests.Where(r => r.Status == "Черновик").ToList();

            if (draftRequests.Count == 0)
            {
                MessageBox.Show("Нет заявок для отправки на согласование", "Ошибка",
                               MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show($"Отправить {draftRequests.Count} заявок на согласование директору?",
                                        "Подтверждение отправки",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question);

            // Statuses are updated one by one; if one throws, the earlier ones stay changed in the
            // database and the reload is skipped, so the grid keeps the old statuses until the
            // next load.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    foreach (var request in draftRequests)
                    {
                        // Меняем статус на "На согласовании"
                        DatabaseHelper.UpdatePurchaseRequestStatus(request.Id, "На согласовании");
                    }

                    // Перезагружаем список
                    LoadPurchaseRequests();

                    MessageBox.Show("Заявки отправлены на согласование директору",
                                   "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при отправке заявок: " + ex.Message,
                                   "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ApproveRequest_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything else, so a user without approval rights gets the message
            // even if the row data is missing.
            if (!CurrentUser.CanApproveRequests)
            {
                MessageBox.Show("Только директор может утверждать заявки",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var button = sender as Button;
            // The request comes from the clicked button's DataContext; any other object makes the
            // click do nothing.
            var request = button?.DataContext as PurchaseRequest;

            if (request != null)
            {
                try
                {
                    DatabaseHelper.UpdatePurchaseRequestStatus(request.Id, "Утверждено");
                    // Reloads the list from the database instead of setting Status locally.
                    LoadPurchaseRequests();
                    PlayButtonPulseAnimation(button);
                    MessageBox.Show("Заявка утверждена", "Успех",
                                   MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при утверждении заявки: " + ex.Message,
                                   "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Deletes through DeletePurchaseRequestWithRefund, then patches the list in place instead
        /// of reloading and repeats the UpdateStatistics work inline. The request is removed before
        /// renumbering, so its own DisplayNumber stays unchanged: deleting row 2 of 3 still reports
        /// №2 while the former row 3 becomes 2.
        /// </summary>
        private void DeleteRequest_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var request = button?.DataContext as PurchaseRequest;

            if (request != null)
            {
                var result = MessageBox.Show($"Удалить заявку №{request.DisplayNumber}?\n\n" +
                                           $"Товар: {request.ProductName}\n" +
                                           $"Сумма: {request.Total:N0} ₽",
                                           "Подтверждение удаления",
                                           MessageBoxButton.YesNo,
                                           MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Сохраняем сумму ДО удаления
                        decimal refundAmount = request.Total;

                        // Удаляем ЗАЯВКУ и ВОЗВРАЩАЕМ средства
                        DatabaseHelper.DeletePurchaseRequestWithRefund(request.Id);

                        // Удаляем из списка
                        _purchaseRequests.Remove(request);

                        // Обновляем порядковые номера
                        int number = 1;
                        foreach (var item in _purchaseRequests)
                        {
                            item.DisplayNumber = number++;
                        }

                        // Обновляем отображение
                        dgRequests.ItemsSource = null;
                        dgRequests.ItemsSource = _purchaseRequests;

                        // ОБНОВЛЯЕМ БАЛАНС С ЭКРАНА
                        _currentBudget = DatabaseHelper.GetSystemBudget();
                        txtTotalAmount.Text = $"{_currentBudget:N0} ₽";
                        txtTotalRequests.Text = _purchaseRequests.Count.ToString();
                        // Same sum as UpdateRequestTotal, written directly.
                        txtRequestTotal.Text = $"{_purchaseRequests.Sum(r => r.Total):N0} ₽";

                        // Пересчитываем статистику
                        var suppliersCount = _purchaseRequests.Select(r => r.Supplier).Distinct().Count();
                        txtSuppliersCount.Text = suppliersCount.ToString();

                        if (_purchaseRequests.Any(r => r.DeliveryDays > 0))
                        {
                            var avgDelivery = _purchaseRequests.Average(r => r.DeliveryDays);
                            txtAvgDelivery.Text = $"{avgDelivery:0} дней";
                        }
                        else
                        {
                            txtAvgDelivery.Text = "0 дней";
                        }

                        MessageBox.Show($"✅ Заявка №{request.DisplayNumber} удалена!\n" +
                                       $"💰 Возвращено: {refundAmount:N0} ₽",
                            "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ошибка при удалении: " + ex.Message,
                                       "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        // Обработчик переключения темы
        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            // The button text is refreshed right after the toggle.
            ThemeManager.ToggleTheme();
            UpdateThemeButton();
        }

        // Обновление текста кнопки в зависимости от текущей темы
        public void UpdateThemeButton()
        {
            // The button names the theme it switches to: with the dark theme active it offers the
            // light one.
            if (ThemeManager.IsDarkTheme)
            {
                btnThemeToggle.Content = "☀️ Светлая";
                btnThemeToggle.ToolTip = "Переключить на светлую тему";
            }
            else
            {
                btnThemeToggle.Content = "🌙 Тёмная";
                btnThemeToggle.ToolTip = "Переключить на тёмную тему";
            }
        }

        private void txtQuantity_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void ApproveRegistration_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same CanManageUsers gate as ManageUsers_Click.
            if (!CurrentUser.CanManageUsers)
            {
                MessageBox.Show("Только директор может подтверждать регистрацию",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var approvalWindow = new UserApproval();
                approvalWindow.Owner = this;
                approvalWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия подтверждения регистрации: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Управление бюджетом через отдельное окно
        private void ManageBudget_Click(object sender, RoutedEventArgs e)
        {
            // Gated by CurrentUser.IsDirector, like categories and suppliers.
            if (!CurrentUser.IsDirector)
            {
                MessageBox.Show("Только директор может управлять бюджетом",
                               "Ошибка прав доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var budgetWindow = new BudgetManagementWindow();
                budgetWindow.Owner = this;
                budgetWindow.ShowDialog();

                // После закрытия окна обновляем бюджет на главном окне
                LoadCurrentBudget();
                // UpdateStatistics also re-reads the budget, so the header and the cached value
                // both reflect changes made in the budget window.
                UpdateStatistics(); // Обновляем статистику с новым бюджетом
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка открытия управления бюджетом: {ex.Message}",
                               "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

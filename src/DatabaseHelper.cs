using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace Authh
{
    public static class DatabaseHelper
    {
        public static bool TestConnection()
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка подключения к базе: {ex.Message}",
                    "Ошибка подключения",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        // Методы для работы с профилями пользователей
        public static UserProfile GetUserProfile(int userId)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM user_profiles WHERE user_id = @user_id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", userId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return new UserProfile
                                {
                                    Id = GetInt32(reader, "id"),
                                    UserId = GetInt32(reader, "user_id"),
                                    Phone = GetString(reader, "phone"),
                                    Department = GetString(reader, "department"),
                                    Position = GetString(reader, "position"),
                                    Bio = GetString(reader, "bio"),
                                    PhotoUrl = GetString(reader, "photo_url"),
                                    CreatedDate = GetDateTime(reader, "created_date"),
                                    UpdatedDate = GetDateTime(reader, "updated_date")
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка загрузки профиля: {ex.Message}");
#endif
                // Ошибка - не "профиля нет": иначе SaveUserProfile вставит второй профиль
                throw;
            }
            return null;
        }

        public static bool SaveUserProfile(UserProfile profile)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    // Проверяем существует ли профиль
                    var existingProfile = GetUserProfile(profile.UserId);

                    string query;
                    if (existingProfile == null)
                    {
                        query = @"INSERT INTO user_profiles (user_id, phone, department, position, bio, photo_url, updated_date)
                  VALUES (@user_id, @phone, @department, @position, @bio, @photo_url, GETDATE())";
                    }
                    else
                    {
                        query = @"UPDATE user_profiles SET phone = @phone, department = @department, position = @position, 
                  bio = @bio, photo_url = @photo_url, updated_date = GETDATE() WHERE user_id = @user_id";
                    }

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", profile.UserId);
                        cmd.Parameters.AddWithValue("@phone", profile.Phone ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@department", profile.Department ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@position", profile.Position ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@bio", profile.Bio ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@photo_url", profile.PhotoUrl ?? (object)DBNull.Value);

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка сохранения профиля: {ex.Message}");
#endif
                return false;
            }
        }

        // Методы для работы с поставщиками
        public static List<Supplier> GetAllSuppliers()
        {
            List<Supplier> suppliers = new List<Supplier>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"SELECT s.*, u.full_name as created_by_name 
                           FROM suppliers s 
                           LEFT JOIN users u ON s.created_by = u.id 
                           WHERE s.is_active = 1 
                           ORDER BY s.name";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                suppliers.Add(new Supplier
                                {
                                    Id = GetInt32(reader, "id"),
                                    Name = GetString(reader, "name"),
                                    ContactPerson = GetString(reader, "contact_person"),
                                    Phone = GetString(reader, "phone"),
                                    Email = GetString(reader, "email"),
                                    Address = GetString(reader, "address"),
                                    IsActive = GetBoolean(reader, "is_active"),
                                    CreatedBy = GetString(reader, "created_by_name"),
                                    CreatedDate = GetDateTime(reader, "created_date")
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка загрузки поставщиков: {ex.Message}");
#endif
            }
            return suppliers;
        }

        public static bool AddSupplier(Supplier supplier)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"INSERT INTO suppliers (name, contact_person, phone, email, address, created_by)
                           VALUES (@name, @contact_person, @phone, @email, @address, @created_by)";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", supplier.Name);
                        cmd.Parameters.AddWithValue("@contact_person", supplier.ContactPerson ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@phone", supplier.Phone ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@email", supplier.Email ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@address", supplier.Address ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@created_by", GetCurrentUserId());

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка добавления поставщика: {ex.Message}");
#endif
                return false;
            }
        }

        public static bool UpdateSupplier(Supplier supplier)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"UPDATE suppliers SET name = @name, contact_person = @contact_person, 
                           phone = @phone, email = @email, address = @address, updated_date = GETDATE()
                           WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", supplier.Name);
                        cmd.Parameters.AddWithValue("@contact_person", supplier.ContactPerson ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@phone", supplier.Phone ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@email", supplier.Email ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@address", supplier.Address ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", supplier.Id);

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка обновления поставщика: {ex.Message}");
#endif
                return false;
            }
        }

        public static bool DeleteSupplier(int supplierId)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "UPDATE suppliers SET is_active = 0 WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", supplierId);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка удаления поставщика: {ex.Message}");
#endif
                return false;
            }
        }

        // Методы для работы с категориями
        public static List<Category> GetAllCategories()
        {
            List<Category> categories = new List<Category>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM categories WHERE is_active = 1 ORDER BY name";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                categories.Add(new Category
                                {
                                    Id = GetInt32(reader, "id"),
                                    Name = GetString(reader, "name"),
                                    Description = GetString(reader, "description"),
                                    IsActive = GetBoolean(reader, "is_active"),
                                    CreatedDate = GetDateTime(reader, "created_date")
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка загрузки категорий: {ex.Message}");
#endif
                // Ошибка - не пустой список: окна показывают ее сами
                throw;
            }
            return categories;
        }

        public static bool AddCategory(Category category)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"INSERT INTO categories (name, description) VALUES (@name, @description)";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", category.Name);
                        cmd.Parameters.AddWithValue("@description", category.Description ?? (object)DBNull.Value);

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка добавления категории: {ex.Message}");
#endif
                return false;
            }
        }

        public static bool UpdateCategory(Category category)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"UPDATE categories SET name = @name, description = @description WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", category.Name);
                        cmd.Parameters.AddWithValue("@description", category.Description ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", category.Id);

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка обновления категории: {ex.Message}");
#endif
                return false;
            }
        }

        public static bool DeleteCategory(int categoryId)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "UPDATE categories SET is_active = 0 WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", categoryId);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка удаления категории: {ex.Message}");
#endif
                return false;
            }
        }

        public static User AuthenticateUser(string username, string password)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    string query = @"
                        SELECT u.* 
                        FROM users u 
                        WHERE u.username = @username AND u.password = @password AND u.is_active = 1";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@username", username);
                        cmd.Parameters.AddWithValue("@password", password);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var user = new User
                                {
                                    Id = GetInt32(reader, "id"),
                                    Username = GetString(reader, "username"),
                                    Password = GetString(reader, "password"),
                                    FullName = GetString(reader, "full_name"),
                                    Email = GetString(reader, "email"),
                                    Role = GetString(reader, "role"),
                                    IsActive = GetBoolean(reader, "is_active"),
                                    IsDirector = GetBoolean(reader, "is_admin"),
                                    CreatedDate = GetDateTime(reader, "created_date")
                                };

                                // Загружаем разрешения отдельно
                                user.Permissions = GetUserPermissions(user.Id);

                                return user;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка аутентификации: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return null;
        }

        // Вспомогательные методы
        private static string GetString(SqlDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }

        private static int GetInt32(SqlDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
        }

        private static bool GetBoolean(SqlDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return !reader.IsDBNull(ordinal) && reader.GetBoolean(ordinal);
        }

        private static DateTime GetDateTime(SqlDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? DateTime.MinValue : reader.GetDateTime(ordinal);
        }

        private static decimal GetDecimal(SqlDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? 0 : reader.GetDecimal(ordinal);
        }

        private static List<string> GetUserPermissions(int userId)
        {
            var permissions = new List<string>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT permission_code FROM user_permissions WHERE user_id = @user_id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", userId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                permissions.Add(GetString(reader, "permission_code"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка загрузки разрешений: {ex.Message}");
#endif
            }
            return permissions;
        }

        public static List<User> GetAllUsers()
        {
            List<User> users = new List<User>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM users WHERE is_active = 1 ORDER BY username";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var user = new User
                                {
                                    Id = GetInt32(reader, "id"),
                                    Username = GetString(reader, "username"),
                                    Password = GetString(reader, "password"),
                                    FullName = GetString(reader, "full_name"),
                                    Email = GetString(reader, "email"),
                                    Role = GetString(reader, "role"),
                                    IsActive = GetBoolean(reader, "is_active"),
                                    IsDirector = GetBoolean(reader, "is_admin"),
                                    CreatedDate = GetDateTime(reader, "created_date")
                                };
                                users.Add(user);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки пользователей: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return users;
        }

        public static bool UserExists(string username)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM users WHERE username = @username", conn))
            {
                cmd.Parameters.AddWithValue("@username", username);
                conn.Open();
                var result = cmd.ExecuteScalar();
                return Convert.ToInt32(result) > 0;
            }
        }

        public static int AddUser(User user)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Добавляем пользователя
                        string userQuery = @"
                    INSERT INTO users (username, password, full_name, email, role, is_active, is_admin)
                    VALUES (@username, @password, @full_name, @email, @role, @is_active, @is_admin);
                    SELECT SCOPE_IDENTITY();";

                        using (var cmd = new SqlCommand(userQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@username", user.Username);
                            cmd.Parameters.AddWithValue("@password", user.Password);
                            cmd.Parameters.AddWithValue("@full_name", user.FullName);
                            cmd.Parameters.AddWithValue("@email", user.Email);
                            cmd.Parameters.AddWithValue("@role", user.Role);
                            cmd.Parameters.AddWithValue("@is_active", user.IsActive);
                            cmd.Parameters.AddWithValue("@is_admin", user.IsDirector);

                            var userResult = cmd.ExecuteScalar();
                            if (userResult != null)
                            {
                                int userId = Convert.ToInt32(userResult);

                                // Добавляем разрешения на основе роли
                                AddDefaultPermissions(userId, user.Role, conn, transaction);

                                transaction.Commit();
                                return userId;
                            }
                            else
                            {
                                transaction.Rollback();
                                return -1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        Debug.WriteLine($"Ошибка при добавлении пользователя: {ex.Message}");
                        return -1;
                    }
                }
            }
        }

        private static void AddDefaultPermissions(int userId, string role, SqlConnection connection, SqlTransaction transaction)
        {
            List<string> defaultPermissions = new List<string>
    {
        "purchase_request_create",
        "purchase_request_view_own",
        "purchase_request_edit_own",
        "suppliers_view",
        "products_view"
    };

            // Добавляем дополнительные разрешения в зависимости от роли
            if (role == "Старший менеджер" || role == "Директор по закупкам")
            {
                defaultPermissions.Add("purchase_request_view_all");
                defaultPermissions.Add("reports_view_all");
            }

            if (role == "Директор по закупкам")
            {
                defaultPermissions.Add("purchase_request_approve");
                defaultPermissions.Add("user_registration_approve");
                defaultPermissions.Add("system_admin");
                defaultPermissions.Add("budget_manage");
            }

            // Добавляем разрешения
            string permQuery = "INSERT INTO user_permissions (user_id, permission_code) VALUES (@user_id, @permission)";
            foreach (string permission in defaultPermissions)
            {
                using (var cmd = new SqlCommand(permQuery, connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@user_id", userId);
                    cmd.Parameters.AddWithValue("@permission", permission);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static bool AddPendingRegistration(User user)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        INSERT INTO pending_registrations (username, password, full_name, email, role) 
                        VALUES (@username, @password, @full_name, @email, @role)";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@username", user.Username);
                        cmd.Parameters.AddWithValue("@password", user.Password);
                        cmd.Parameters.AddWithValue("@full_name", user.FullName);
                        cmd.Parameters.AddWithValue("@email", user.Email);
                        cmd.Parameters.AddWithValue("@role", user.Role);

                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (SqlException ex) when (ex.Number == 2627)
            {
                MessageBox.Show("Пользователь с таким логином уже ожидает подтверждения", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка регистрации: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public static List<User> GetPendingRegistrations()
        {
            List<User> pending = new List<User>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM pending_registrations ORDER BY created_date DESC";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var user = new User
                                {
                                    Username = GetString(reader, "username"),
                                    Password = GetString(reader, "password"),
                                    FullName = GetString(reader, "full_name"),
                                    Email = GetString(reader, "email"),
                                    Role = GetString(reader, "role"),
                                    CreatedDate = GetDateTime(reader, "created_date")
                                };
                                pending.Add(user);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки регистраций: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return pending;
        }

        public static bool ApproveRegistration(string username)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Получаем данные заявки
                        User user = null;
                        string selectQuery = "SELECT * FROM pending_registrations WHERE username = @username";
                        using (var cmd = new SqlCommand(selectQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@username", username);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    user = new User
                                    {
                                        Username = GetString(reader, "username"),
                                        Password = GetString(reader, "password"),
                                        FullName = GetString(reader, "full_name"),
                                        Email = GetString(reader, "email"),
                                        Role = GetString(reader, "role")
                                    };
                                }
                            }
                        }

                        if (user == null)
                        {
                            transaction.Rollback();
                            return false;
                        }

                        // Добавляем пользователя
                        string insertUserQuery = @"
                    INSERT INTO users (username, password, full_name, email, role, is_active, is_admin) 
                    VALUES (@username, @password, @full_name, @email, @role, 1, 0)";

                        using (var cmd = new SqlCommand(insertUserQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@username", user.Username);
                            cmd.Parameters.AddWithValue("@password", user.Password);
                            cmd.Parameters.AddWithValue("@full_name", user.FullName);
                            cmd.Parameters.AddWithValue("@email", user.Email);
                            cmd.Parameters.AddWithValue("@role", user.Role);
                            cmd.ExecuteNonQuery();
                        }

                        // Получаем ID пользователя
                     string getUserIdQuery = "SELECT id FROM users WHERE username = @username";
                        int userId;
                        using (var cmd = new SqlCommand(getUserIdQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@username", user.Username);
                            userId = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                        AddDefaultPermissions(userId, user.Role, conn, transaction);

                        // Удаляем из ожидающих
                        string deleteQuery = "DELETE FROM pending_registrations WHERE username = @username";
                        using (var cmd = new SqlCommand(deleteQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@username", username);
                            cmd.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        Debug.WriteLine($"Ошибка подтверждения: {ex.Message}");
                        return false;
                    }
                }
            }
        }

        public static bool RejectRegistration(string username)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "DELETE FROM pending_registrations WHERE username = @username";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@username", username);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка отклонения: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public static void DeleteUser(string username)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand("DELETE FROM users WHERE username = @username", conn))
            {
                cmd.Parameters.AddWithValue("@username", username);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static List<PurchaseRequest> GetPurchaseRequests()
        {
            List<PurchaseRequest> requests = new List<PurchaseRequest>();
            using (var conn = new SqlConnection(ConnectionString))
            {
                string query = @"
                    SELECT pr.*, u.full_name as created_by_name 
                    FROM purchase_requests pr 
                    JOIN users u ON pr.created_by = u.id 
                    ORDER BY pr.created_date DESC";
                using (var cmd = new SqlCommand(query, conn))
                {
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            requests.Add(new PurchaseRequest
                            {
                                Id = GetInt32(reader, "id"),
                                ProductName = GetString(reader, "product_name"),
                                Category = GetString(reader, "category"),
                                Quantity = GetInt32(reader, "quantity"),
                                Price = GetDecimal(reader, "price"),
                                Supplier = GetString(reader, "supplier"),
                                DeliveryDays = GetInt32(reader, "delivery_days"),
                                Status = GetString(reader, "status"),
                                CreatedBy = GetString(reader, "created_by_name"),
                                CreatedDate = GetDateTime(reader, "created_date")
                            });
                        }
                    }
                }
            }
            return requests;
        }

        public static int AddPurchaseRequest(PurchaseRequest request)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                // Прочитанный бюджет заблокирован до конца транзакции: две заявки не пройдут проверку
                // на одни и те же средства
                using (var transaction = conn.BeginTransaction(System.Data.IsolationLevel.RepeatableRead))
                {
                    try
                    {
                        // 1. Расчет суммы заявки
                        decimal totalAmount = request.Quantity * request.Price;

                        // 2. Проверка доступности бюджета
                        decimal currentBudget = GetSystemBudget(conn, transaction);
                        if (totalAmount > currentBudget)
                        {
                            throw new Exception($"Недостаточно средств в бюджете. Доступно: {currentBudget:N0} ₽, требуется: {totalAmount:N0} ₽");
                        }

                        // 3. Добавляем заявку
                        string insertQuery = @"
                        INSERT INTO purchase_requests (product_name, category, quantity, price, supplier, delivery_days, status, created_by)
                        VALUES (@product_name, @category, @quantity, @price, @supplier, @delivery_days, @status, @created_by);
                        SELECT SCOPE_IDENTITY();";

                        using (var cmd = new SqlCommand(insertQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@product_name", request.ProductName);
                            cmd.Parameters.AddWithValue("@category", request.Category);
                            cmd.Parameters.AddWithValue("@quantity", request.Quantity);
                            cmd.Parameters.AddWithValue("@price", request.Price);
                            cmd.Parameters.AddWithValue("@supplier", request.Supplier);
                            cmd.Parameters.AddWithValue("@delivery_days", request.DeliveryDays);
                            cmd.Parameters.AddWithValue("@status", request.Status);
                            cmd.Parameters.AddWithValue("@created_by", GetCurrentUserId());

                            var result = cmd.ExecuteScalar();
                            int requestId = result != null ? Convert.ToInt32(result) : -1;

                            // 4. Если заявка успешно создана - вычитаем из бюджета
                            if (requestId > 0)
                            {
                                DeductFromBudget(totalAmount, conn, transaction);

                                AddBudgetHistory(
                                    oldAmount: currentBudget,
                                    newAmount: currentBudget - totalAmount,
                                    description: $"Заявка №{requestId}",
                                    conn,
                                    transaction
                                );
                            }

                            transaction.Commit();
                            return requestId;
                        }
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw new Exception($"Ошибка при добавлении заявки: {ex.Message}");
                    }
                }
            }
        }

        private static void AddBudgetHistory(decimal oldAmount, decimal newAmount, string description,
            SqlConnection connection, SqlTransaction transaction)
        {
            try
            {
                // Создаем таблицу истории, если не существует
                string createHistoryTable = @"
                IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='budget_history' AND xtype='U')
                CREATE TABLE budget_history (
                    id INT PRIMARY KEY IDENTITY(1,1),
                    old_amount DECIMAL(18,2) NOT NULL,
                    new_amount DECIMAL(18,2) NOT NULL,
                    change_amount DECIMAL(18,2) NOT NULL,
                    description NVARCHAR(500),
                    changed_by INT,
                    change_date DATETIME DEFAULT GETDATE(),
                    FOREIGN KEY (changed_by) REFERENCES users(id)
                )";

                using (var cmd = new SqlCommand(createHistoryTable, connection, transaction))
                {
                    cmd.ExecuteNonQuery();
                }

                // Добавляем запись в историю
                string insertHistory = @"
                INSERT INTO budget_history (old_amount, new_amount, change_amount, description, changed_by)
                VALUES (@old_amount, @new_amount, @change_amount, @description, @changed_by)";

                using (var cmd = new SqlCommand(insertHistory, connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@old_amount", oldAmount);
                    cmd.Parameters.AddWithValue("@new_amount", newAmount);
                    cmd.Parameters.AddWithValue("@change_amount", oldAmount - newAmount);
                    cmd.Parameters.AddWithValue("@description", description);
                    cmd.Parameters.AddWithValue("@changed_by", GetCurrentUserId());
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка добавления истории бюджета: {ex.Message}");
#endif
            }
        }

        public static bool DeletePurchaseRequestWithRefund(int requestId)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. Получаем данные заявки
                        string query = @"
                    SELECT quantity, price 
                    FROM purchase_requests 
                    WHERE id = @id";
                        decimal refundAmount = 0;

                        using (var cmd = new SqlCommand(query, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@id", requestId);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    int quantity = GetInt32(reader, "quantity");
                                    decimal price = GetDecimal(reader, "price");
                                    refundAmount = quantity * price; // Сумма возврата
                                }
                                else
                                {
                                    transaction.Rollback();
                                    return false;
                                }
                            }
                        }

                        // 2. Возвращаем деньги в бюджет
                        string refundQuery = @"
                    UPDATE system_budget 
                    SET total_budget = total_budget + @amount,
                        updated_by = @updated_by,
                        updated_date = GETDATE()";

                        using (var cmd = new SqlCommand(refundQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@amount", refundAmount);
                            cmd.Parameters.AddWithValue("@updated_by", GetCurrentUserId());
                            cmd.ExecuteNonQuery();
                        }

                        // 3. Удаляем заявку
                        string deleteQuery = "DELETE FROM purchase_requests WHERE id = @id";
                        using (var cmd = new SqlCommand(deleteQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@id", requestId);
                            cmd.ExecuteNonQuery();
                        }

                        decimal newBudget = GetSystemBudget(conn, transaction);

                        // 4. История
                        AddBudgetHistory(
                            oldAmount: newBudget - refundAmount,
                            newAmount: newBudget,
                            description: $"Возврат по заявке №{requestId}",
                            conn,
                            transaction
                        );

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw new Exception($"Ошибка удаления заявки с возвратом средств: {ex.Message}");
                    }
                }
            }
        }

        private static int GetCurrentUserId()
        {
            return CurrentUser.IsLoggedIn ? CurrentUser.User.Id : 1;
        }

        public static void UpdatePurchaseRequestStatus(int requestId, string status)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand("UPDATE purchase_requests SET status = @status WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@id", requestId);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeletePurchaseRequest(int requestId)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand("DELETE FROM purchase_requests WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", requestId);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static bool ChangeUserPassword(int userId, string newPassword)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "UPDATE users SET password = @password WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@password", newPassword);
                        cmd.Parameters.AddWithValue("@id", userId);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка смены пароля: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public static bool UpdateUser(User user)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    string query = @"
                UPDATE users 
                SET username = @username, 
                    full_name = @full_name, 
                    email = @email, 
                    role = @role,
                    is_admin = @is_admin
                WHERE id = @id";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@username", user.Username);
                        cmd.Parameters.AddWithValue("@full_name", user.FullName);
                        cmd.Parameters.AddWithValue("@email", user.Email);
                        cmd.Parameters.AddWithValue("@role", user.Role);
                        cmd.Parameters.AddWithValue("@is_admin", user.IsDirector);
                        cmd.Parameters.AddWithValue("@id", user.Id);

                        int result = cmd.ExecuteNonQuery();

                        // Обновляем разрешения по роли
                        if (result > 0)
                        {
                            UpdateUserPermissions(user.Id, user.Role);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка обновления пользователя: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        private static void UpdateUserPermissions(int userId, string role)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    // Удаление и добавление в одной транзакции: при ошибке остаются старые разрешения,
                    // а ошибка доходит до UpdateUser
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Удаляем старые разрешения
                        string deletePermsQuery = "DELETE FROM user_permissions WHERE user_id = @user_id";
                        using (var cmd = new SqlCommand(deletePermsQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@user_id", userId);
                            cmd.ExecuteNonQuery();
                        }

                        // Добавляем новые разрешения на основе роли
                        AddDefaultPermissions(userId, role, conn, transaction);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка обновления разрешений: {ex.Message}");
#endif
                throw;
            }
        }

        public static bool UpdateRequestPrice(int requestId, decimal newPrice)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "UPDATE purchase_requests SET price = @price WHERE id = @id";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@price", newPrice);
                        cmd.Parameters.AddWithValue("@id", requestId);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка обновления цены: {ex.Message}");
#endif
                return false;
            }
        }

        public static bool CheckEmailExists(string email)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT COUNT(*) FROM users WHERE email = @email";
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@email", email);
                        var result = cmd.ExecuteScalar();
                        return Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Debug.WriteLine($"Ошибка проверки email: {ex.Message}");
#endif
                return false;
            }
        }

        public static decimal GetSystemBudget(SqlConnection connection = null, SqlTransaction transaction = null)
        {
            bool needToCloseConnection = false;
            try
            {
                string query = "SELECT total_budget FROM system_budget";

                if (connection == null)
                {
                    connection = new SqlConnection(ConnectionString);
                    connection.Open();
                    needToCloseConnection = true;
                }

                using (var cmd = transaction != null
                    ? new SqlCommand(query, connection, transaction)
                    : new SqlCommand(query, connection))
                {
                    // Нет строки бюджета - бюджет не задан
                    var result = cmd.ExecuteScalar();
                    return result != null ? Convert.ToDecimal(result) : 0;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка получения бюджета: {ex.Message}");
                throw;
            }
            finally
            {
                if (needToCloseConnection && connection != null)
                {
                    connection.Close();
                }
            }
        }

        public static decimal GetSystemBudget()
        {
            return GetSystemBudget(null, null);
        }

        private static bool DeductFromBudget(decimal amount, SqlConnection connection, SqlTransaction transaction)
        {
            try
            {
                string query = @"
                UPDATE system_budget 
                SET total_budget = total_budget - @amount,
                    updated_by = @updated_by,
                    updated_date = GETDATE()";

                using (var cmd = new SqlCommand(query, connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@amount", amount);
                    cmd.Parameters.AddWithValue("@updated_by", GetCurrentUserId());
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка вычитания из бюджета: {ex.Message}");
            }
        }

        public static bool SetSystemBudget(decimal newBudget)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"
                IF EXISTS (SELECT * FROM system_budget)
                    UPDATE system_budget SET total_budget = @budget, updated_by = @updated_by, updated_date = GETDATE()
                ELSE
                    INSERT INTO system_budget (total_budget, updated_by) VALUES (@budget, @updated_by)";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@budget", newBudget);
                        cmd.Parameters.AddWithValue("@updated_by", GetCurrentUserId());
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка установки бюджета: {ex.Message}");
                return false;
            }
        }

        public static bool DeductFromBudget(decimal amount)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"
                UPDATE system_budget 
                SET total_budget = total_budget - @amount,
                    updated_by = @updated_by,
                    updated_date = GETDATE()";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@amount", amount);
                        cmd.Parameters.AddWithValue("@updated_by", GetCurrentUserId());
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка вычитания из бюджета: {ex.Message}");
                throw;
            }
        }

        public static bool AddToBudget(decimal amount)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    string query = @"
                UPDATE system_budget 
                SET total_budget = total_budget + @amount,
                    updated_by = @updated_by,
                    updated_date = GETDATE()";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@amount", amount);
                        cmd.Parameters.AddWithValue("@updated_by", GetCurrentUserId());
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Ошибка добавления к бюджету: {ex.Message}");
                return false;
            }
        }

        private static string ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["PuroSystem"].ConnectionString;
    }
}

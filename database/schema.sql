-- База данных Authh для SQL Server: sqlcmd -S localhost -i database/schema.sql
-- Таблицу budget_history программа создает сама (DatabaseHelper.AddBudgetHistory).

CREATE DATABASE puro_system;
GO

USE puro_system;
GO

CREATE TABLE users (
    id INT IDENTITY(1,1) PRIMARY KEY,
    username NVARCHAR(100) NOT NULL CONSTRAINT UQ_users_username UNIQUE,
    password NVARCHAR(255) NOT NULL,
    full_name NVARCHAR(255) NOT NULL,
    email NVARCHAR(255) NOT NULL,
    role NVARCHAR(100) NOT NULL,
    is_active BIT NOT NULL DEFAULT 1,
    is_admin BIT NOT NULL DEFAULT 0,
    created_date DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE user_permissions (
    id INT IDENTITY(1,1) PRIMARY KEY,
    user_id INT NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    permission_code NVARCHAR(100) NOT NULL
);

CREATE TABLE user_profiles (
    id INT IDENTITY(1,1) PRIMARY KEY,
    user_id INT NOT NULL UNIQUE REFERENCES users(id) ON DELETE CASCADE,
    phone NVARCHAR(50),
    department NVARCHAR(255),
    position NVARCHAR(255),
    bio NVARCHAR(MAX),
    photo_url NVARCHAR(500),
    created_date DATETIME NOT NULL DEFAULT GETDATE(),
    updated_date DATETIME DEFAULT GETDATE()
);

CREATE TABLE suppliers (
    id INT IDENTITY(1,1) PRIMARY KEY,
    name NVARCHAR(255) NOT NULL,
    contact_person NVARCHAR(255),
    phone NVARCHAR(50),
    email NVARCHAR(255),
    address NVARCHAR(500),
    is_active BIT NOT NULL DEFAULT 1,
    created_by INT REFERENCES users(id),
    created_date DATETIME NOT NULL DEFAULT GETDATE(),
    updated_date DATETIME
);

CREATE TABLE categories (
    id INT IDENTITY(1,1) PRIMARY KEY,
    name NVARCHAR(255) NOT NULL,
    description NVARCHAR(MAX),
    is_active BIT NOT NULL DEFAULT 1,
    created_date DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE pending_registrations (
    id INT IDENTITY(1,1) PRIMARY KEY,
    username NVARCHAR(100) NOT NULL CONSTRAINT UQ_pending_registrations_username UNIQUE,
    password NVARCHAR(255) NOT NULL,
    full_name NVARCHAR(255) NOT NULL,
    email NVARCHAR(255) NOT NULL,
    role NVARCHAR(100) NOT NULL,
    created_date DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE purchase_requests (
    id INT IDENTITY(1,1) PRIMARY KEY,
    product_name NVARCHAR(255) NOT NULL,
    category NVARCHAR(255),
    quantity INT NOT NULL,
    price DECIMAL(18,2) NOT NULL,
    supplier NVARCHAR(255),
    delivery_days INT NOT NULL,
    status NVARCHAR(50) NOT NULL,
    created_by INT NOT NULL REFERENCES users(id),
    created_date DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE system_budget (
    id INT IDENTITY(1,1) PRIMARY KEY,
    total_budget DECIMAL(18,2) NOT NULL,
    updated_by INT REFERENCES users(id),
    updated_date DATETIME NOT NULL DEFAULT GETDATE()
);
GO

-- Первый директор: вход director / director (пароль стоит сменить в профиле)
INSERT INTO users (username, password, full_name, email, role, is_active, is_admin)
VALUES (N'director', N'director', N'Директор по закупкам', N'director@localhost', N'Директор по закупкам', 1, 1);

DECLARE @director_id INT = SCOPE_IDENTITY();

-- Все права, которые DatabaseHelper.AddDefaultPermissions выдает роли "Директор по закупкам"
INSERT INTO user_permissions (user_id, permission_code)
VALUES (@director_id, N'purchase_request_create'),
       (@director_id, N'purchase_request_view_own'),
       (@director_id, N'purchase_request_edit_own'),
       (@director_id, N'suppliers_view'),
       (@director_id, N'products_view'),
       (@director_id, N'purchase_request_view_all'),
       (@director_id, N'reports_view_all'),
       (@director_id, N'purchase_request_approve'),
       (@director_id, N'user_registration_approve'),
       (@director_id, N'system_admin'),
       (@director_id, N'budget_manage');

INSERT INTO system_budget (total_budget, updated_by) VALUES (1000000.00, @director_id);
GO

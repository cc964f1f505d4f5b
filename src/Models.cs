/*
 * Plain data classes for users, categories, suppliers and user profiles, which DatabaseHelper
 * fills and the windows read and edit. User is the only class with logic. Its four Can properties
 * turn the Permissions code list into yes/no rights, and each of them is true for a director
 * whatever the list holds. IsSeniorManager depends only on the Role text.
 */
using System;
using System.Collections.Generic;

namespace Authh
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Хранится в столбце is_admin.
        /// </summary>
        public bool IsDirector { get; set; }
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so the Can checks never hit a null list for a user built
        /// without permissions. Assigning null would make them throw for any user who is not a
        /// director.
        /// </summary>
        public List<string> Permissions { get; set; } = new List<string>();

        // Права по кодам, которые выдает DatabaseHelper.AddDefaultPermissions; директору доступно все
        public bool CanApproveRequests => IsDirector || Permissions.Contains("purchase_request_approve");
        public bool CanManageUsers => IsDirector || Permissions.Contains("user_registration_approve");
        /// <summary>
        /// For example, a senior manager who holds purchase_request_view_all but not
        /// purchase_request_approve gets CanViewAllRequests true and CanApproveRequests false.
        /// </summary>
        public bool CanViewAllRequests => IsDirector || Permissions.Contains("purchase_request_view_all");
        public bool CanViewAllReports => IsDirector || Permissions.Contains("reports_view_all");
        /// <summary>
        /// Exact string match on Role only, ignoring IsDirector and Permissions, so a director
        /// whose Role is the director title gets false here.
        /// </summary>
        public bool IsSeniorManager => Role == "Старший менеджер";
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class Supplier
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ContactPerson { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Имя создавшего пользователя (users.full_name), а не его id.
        /// </summary>
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class UserProfile
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Phone { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }
        public string Bio { get; set; }
        public string PhotoUrl { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }
}

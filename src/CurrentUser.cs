/*
 * Holds the signed-in user for the whole process in a static property. IsLoggedIn is true whenever
 * that property is set, and Logout clears it.
 */
namespace Authh
{
    public static class CurrentUser
    {
        public static User User { get; set; }

        public static bool IsLoggedIn => User != null;

        public static void Logout()
        {
            User = null;
        }

        // Вспомогательные свойства для проверки прав
        public static bool CanApproveRequests => IsLoggedIn && User.CanApproveRequests;
        /// <summary>
        /// Each permission shortcut checks IsLoggedIn first, so it returns false instead of
        /// throwing when nobody is logged in.
        /// </summary>
        public static bool CanViewAllRequests => IsLoggedIn && User.CanViewAllRequests;
        public static bool CanManageUsers => IsLoggedIn && User.CanManageUsers;
        public static bool CanViewAllReports => IsLoggedIn && User.CanViewAllReports;
        public static bool IsDirector => IsLoggedIn && User.IsDirector;
        public static bool IsSeniorManager => IsLoggedIn && User.IsSeniorManager;
    }
}

/*
 * Tests that the static CurrentUser exposes the rights of the signed-in User and that Logout
 * clears them. Each test first assigns its own User to CurrentUser.User, because that state is
 * shared. The theory builds each role's permission list from the three arrays below and then
 * checks every right against the expected flags.
 */
using System.Collections.Generic;
using Xunit;

namespace Authh.Tests
{
    public class CurrentUserTests
    {
        // Права, которые DatabaseHelper.AddDefaultPermissions выдает каждой роли
        private static readonly string[] BasePermissions =
        {
            "purchase_request_create", "purchase_request_view_own", "purchase_request_edit_own",
            "suppliers_view", "products_view"
        };
        /// <summary>
        /// In the theory, these are added for every role except the purchasing manager.
        /// </summary>
        private static readonly string[] SeniorPermissions = { "purchase_request_view_all", "reports_view_all" };
        private static readonly string[] DirectorPermissions =
        {
            "purchase_request_approve", "user_registration_approve", "system_admin", "budget_manage"
        };

        /// <summary>
        /// Second row: the senior manager gets the base and senior codes, so viewAll and senior are
        /// true while manage is false. Third row: the director gets all three lists plus
        /// IsDirector, so viewAll and manage are true, but senior is false because IsSeniorManager
        /// reads only the Role text.
        /// </summary>
        [Theory]
        [InlineData("Менеджер по закупкам", false, false, false, false)]
        [InlineData("Старший менеджер", false, true, false, true)]
        [InlineData("Директор по закупкам", true, true, true, false)]
        public void SignedInUserGetsTheRightsOfItsRole(string role, bool director, bool viewAll, bool manage, bool senior)
        {
            var permissions = new List<string>(BasePermissions);
            if (role != "Менеджер по закупкам") permissions.AddRange(SeniorPermissions);
            if (director) permissions.AddRange(DirectorPermissions);

            CurrentUser.User = new User { Username = "user", Role = role, IsDirector = director, Permissions = permissions };

            Assert.True(CurrentUser.IsLoggedIn);
            Assert.Equal(director, CurrentUser.IsDirector);
            Assert.Equal(manage, CurrentUser.CanApproveRequests);
            Assert.Equal(manage, CurrentUser.CanManageUsers);
            Assert.Equal(viewAll, CurrentUser.CanViewAllRequests);
            Assert.Equal(viewAll, CurrentUser.CanViewAllReports);
            Assert.Equal(senior, CurrentUser.IsSeniorManager);
        }

        [Fact]
        public void AfterLogoutNobodyIsSignedInAndEveryRightIsFalse()
        {
            // Starts from a director holding every director code, so the assertions show Logout
            // turning rights that were true into false.
            CurrentUser.User = new User { Role = "Директор по закупкам", IsDirector = true, Permissions = new List<string>(DirectorPermissions) };

            CurrentUser.Logout();

            Assert.False(CurrentUser.IsLoggedIn);
            Assert.Null(CurrentUser.User);
            Assert.False(CurrentUser.IsDirector);
            Assert.False(CurrentUser.CanApproveRequests);
            Assert.False(CurrentUser.CanManageUsers);
            Assert.False(CurrentUser.CanViewAllRequests);
            Assert.False(CurrentUser.CanViewAllReports);
            Assert.False(CurrentUser.IsSeniorManager);
        }
    }
}

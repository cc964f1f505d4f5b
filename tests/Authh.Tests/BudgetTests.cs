/*
 * Checks that GetSystemBudget throws, rather than returning a budget value, when its query cannot
 * run on a connection that was never opened.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace Authh.Tests
{
    public class BudgetTests
    {
        [Fact]
        public void FailedBudgetQueryIsReportedInsteadOfAFakeBudget()
        {
            // Соединение не открыто, поэтому запрос бюджета не выполняется
            using (var connection = new SqlConnection())
            {
                Assert.ThrowsAny<Exception>(() => DatabaseHelper.GetSystemBudget(connection, null));
            }
        }
    }
}

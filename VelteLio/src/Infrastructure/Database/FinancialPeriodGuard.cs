/*
 * Checks whether a financial year is recorded as closed in SQLite, so callers can reject a date
 * whose year is closed.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using VelteLio;
using VelteLio.Domain;
namespace VelteLio.Infrastructure.Database;
public static class FinancialPeriodGuard
{
    public static bool IsClosed(SqliteConnection connection, SqliteTransaction? transaction, int year)
    {
        // A missing row or a NULL status counts as open. Only a status equal to Closed returns
        // true.
        using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="SELECT status FROM financial_year_closings WHERE year=$year LIMIT 1;";c.Parameters.AddWithValue("$year",year);var status=c.ExecuteScalar();return status!=null&&status is not DBNull&&Convert.ToInt32(status)==(int)FinancialYearStatus.Closed;
    }
    public static void EnsureOpen(SqliteConnection connection, SqliteTransaction? transaction, DateOnly date)
    {
        // Only the date's year is checked, so any date in a closed year throws.
        if(IsClosed(connection,transaction,date.Year)){throw new InvalidOperationException(AppText.Format("ErrorFinancialYearClosed",date.Year));}
    }
}

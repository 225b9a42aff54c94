/*
 * Extension helpers that read a named column from a SQLite reader, mapping NULL to null, an empty
 * string or zero, and parsing stored text into dates.
 */
using Microsoft.Data.Sqlite;
using System;
namespace VelteLio.Infrastructure.Repositories;
internal static class DbUtils
{
    public static string? GetNullableString(this SqliteDataReader r, string name)
    { var i = r.GetOrdinal(name); return r.IsDBNull(i) ? null : r.GetString(i); }
    public static string GetStringOrEmpty(this SqliteDataReader r, string name)
    { var i = r.GetOrdinal(name); return r.IsDBNull(i) ? string.Empty : r.GetString(i); }
    public static decimal GetDecimalSafe(this SqliteDataReader r, string name)
    { var i = r.GetOrdinal(name); return r.IsDBNull(i) ? 0m : r.GetDecimal(i); }
    /// <summary>
    /// Has no NULL check, so the column must hold date text that parses under the current culture.
    /// </summary>
    public static DateOnly GetDateOnly(this SqliteDataReader r, string name) => DateOnly.Parse(r.GetString(r.GetOrdinal(name)));
    public static DateTime? GetNullableDateTime(this SqliteDataReader r, string name)
    { var i = r.GetOrdinal(name); return r.IsDBNull(i) ? null : DateTime.Parse(r.GetString(i)); }
}

/*
 * Adds SQLite parameters with C# null turned into DBNull.Value, which ADO.NET uses to send SQL
 * NULL. The command overload checks for a null command and then forwards to the collection
 * overload, which also rejects blank parameter names.
 */
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.Sqlite;

internal static class SqliteParameterExtensions
{
    public static SqliteParameter AddValue(this SqliteParameterCollection parameters, string parameterName, object? value)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameterName);

        return parameters.AddWithValue(parameterName, value ?? DBNull.Value);
    }

    public static SqliteParameter AddValue(this SqliteCommand command, string parameterName, object? value)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.Parameters.AddValue(parameterName, value);
    }
}

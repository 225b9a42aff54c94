/*
 * Describes one SQLite schema migration step from FromVersion to ToVersion, run inside the
 * caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace VelteLio.Infrastructure.Database;

public interface IDatabaseMigration
{
    int FromVersion { get; }

    int ToVersion { get; }

    string Description { get; }

    void Up(SqliteConnection connection, SqliteTransaction transaction);
}

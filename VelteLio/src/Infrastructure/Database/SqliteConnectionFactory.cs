using Microsoft.Data.Sqlite;

namespace VelteLio.Infrastructure.Database;

/// <summary>
/// Beschreibt die Verbindungsparameter eines geoeffneten Tenant-Containers.
/// </summary>
public sealed class SqliteConnectionFactory
{
	/// <summary>
	/// Beschreibt die konfigurierte Wartezeit fuer kurzzeitige SQLite-Sperren.
	/// </summary>
	public const int BusyTimeoutSeconds = 5;

	/// <summary>
	/// Fixed per instance, so every connection this factory hands out uses the same pooling
	/// setting, whichever tenant is active.
	/// </summary>
	private readonly bool _poolingEnabled;

	/// <summary>
	/// Initialisiert eine neue SQLite-Verbindungsfabrik.
	/// </summary>
	/// <param name="poolingEnabled">Beschreibt, ob ADO.NET das Connection Pooling aktivieren soll.</param>
	public SqliteConnectionFactory(bool poolingEnabled = true)
	{
		_poolingEnabled = poolingEnabled;
	}

	/// <summary>
	/// Liesst, ob ADO.NET-Connection-Pooling fuer geoeffnete Verbindungen aktiv ist.
	/// </summary>
	public bool PoolingEnabled => _poolingEnabled;

	/// <summary>
	/// Liesst den Pfad des aktuell geoeffneten Tenant-Containers.
	/// </summary>
	public string? CurrentDatabasePath { get; private set; }

	/// <summary>
	/// Liesst, ob aktuell ein Tenant-Container als aktiver Datenbestand geoeffnet ist.
	/// </summary>
	public bool HasOpenTenant => !string.IsNullOrWhiteSpace(CurrentDatabasePath);

	/// <summary>
	/// Liesst, ob aktuell eine schreibgeschuetzte Verbindungsdefinition aktiv ist.
	/// </summary>
	public bool IsReadOnly { get; private set; }

	/// <summary>
	/// Liesst, ob auf dem aktiven Verbindungsziel Schreibvorgaenge erlaubt sind.
	/// </summary>
	public bool CanWrite => HasOpenTenant && !IsReadOnly;

	/// <summary>
	/// Setzt einen neuen Tenant-Container als aktiven Datenbestand.
	/// </summary>
	/// <param name="databasePath">Beschreibt den absoluten Pfad des SQLite-Tenant-Containers.</param>
	/// <param name="readOnly">Beschreibt, ob die Verbindung fuer den Aufruf schreibgeschuetzt geoeffnet werden soll.</param>
	public void UseDatabase(string databasePath, bool readOnly = false)
	{
		// Null, empty and whitespace-only paths are rejected before any state changes, so a failed
		// call leaves the previous tenant active.
		if (string.IsNullOrWhiteSpace(databasePath))
		{
			throw new ArgumentException(AppText.T("ErrorSqlitePathRequired"), nameof(databasePath));
		}

		// Resolved once so the stored path stays the same even if the process working directory
		// changes later.
		string fullPath = Path.GetFullPath(databasePath);
		string? directory = Path.GetDirectoryName(fullPath);

		if (readOnly)
		{
			// Read-only mode cannot create the file, so a missing container fails here rather than
			// later at the first open.
			if (!File.Exists(fullPath))
			{
				throw new FileNotFoundException(AppText.T("ErrorSqliteTenantNotFound"), fullPath);
			}
		}
		else if (!string.IsNullOrWhiteSpace(directory))
		{
			// Only the writable path creates missing folders, because ReadWriteCreate can create
			// the database file but not its directory.
			Directory.CreateDirectory(directory);
		}

		// The path and the mode are set together after all checks pass, so CanWrite never combines
		// a new path with an old mode.
		CurrentDatabasePath = fullPath;
		IsReadOnly = readOnly;
	}

	/// <summary>
	/// Entfernt den aktiven Tenant-Container aus der Verbindung.
	/// </summary>
	public void Clear()
	{
		// Resets to the writable default, so CanWrite is false only because HasOpenTenant is
		// false.
		CurrentDatabasePath = null;
		IsReadOnly = false;
	}

	/// <summary>
	/// Erstellt eine neue SQLite-Verbindung mit Pfad, Fremdschluesselregeln und Wartezeit.
	/// </summary>
	/// <returns>Beschreibt eine noch nicht geoeffnete SQLite-Verbindung.</returns>
	public SqliteConnection CreateConnection()
	{
		if (!HasOpenTenant)
		{
			throw new InvalidOperationException(AppText.T("ErrorNoTenantOpened"));
		}

		// A new unopened connection is built on each call; the caller owns it and must dispose it.
		SqliteConnectionStringBuilder builder = new()
		{
			DataSource = CurrentDatabasePath,
			Mode = IsReadOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
			ForeignKeys = true,
			Pooling = _poolingEnabled,
			DefaultTimeout = BusyTimeoutSeconds,
		};

		return new SqliteConnection(builder.ToString());
	}

	/// <summary>
	/// Stellt sicher, dass der aktive Tenant-Container nicht schreibgeschuetzt ist.
	/// </summary>
	public void EnsureWritable()
	{
		// Checks only the mode, not HasOpenTenant; with no tenant open this does not throw, and
		// CreateConnection fails instead.
		if (IsReadOnly)
		{
			throw new InvalidOperationException(AppText.T("ErrorTenantReadOnly"));
		}
	}
}

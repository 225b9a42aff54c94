/*
 * Brings a tenant SQLite file up to the current schema version by chaining version-numbered
 * migration steps, after first checking that the file is one this program may change. Inspect
 * reads application_id, user_version and the list of tables. ValidateTenantIdentity then accepts
 * or rejects the file, and BuildMigrationPlan walks the Migrations list from the stored version to
 * CurrentSchemaVersion. EnsureCreated repeats that inspection on a writable connection and runs
 * every pending step inside one transaction. After each step it writes application_id and
 * user_version, so the commit stores the schema and its version together. The private static
 * helpers hold idempotent SQL that the steps share, so most of it also runs safely on files whose
 * tables already partly exist.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Infrastructure.Database;

/// <summary>
/// Holds no state apart from the injected factory. The migration chain, the signature lists and the
/// SQL are all static, so every instance applies the same steps in the same order.
/// </summary>
public sealed class MigrationService
{
    /// <summary>
    /// Application-Id (0x51524641, "QRFA") aller QR Faktura-Mandantendateien.
    /// Sie unterscheidet eine gültige Mandantendatei von einer beliebigen SQLite-Datei.
    /// </summary>
    public const int ApplicationId = 0x51524641;

    /// <summary>
    /// Provides the path of the currently open tenant, the writability check and the writable
    /// connection that EnsureCreated uses.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Ordered chain of schema steps. EnsureCreated and BuildMigrationPlan find a step by its
    /// FromVersion with SingleOrDefault, so each FromVersion may appear only once, since a second
    /// one makes SingleOrDefault throw. Each step's ToVersion must also be the next step's
    /// FromVersion, up to CurrentSchemaVersion; a gap raises the path-missing error. The position
    /// of a step in this list is not used for the lookup.
    /// </summary>
    private static readonly IReadOnlyList<IDatabaseMigration> Migrations =
    [
        new Migration0001InitialVersion(),
        new Migration0002DocumentDiscountLines(),
        new Migration0003DunningWorkflow(),
        new Migration0004RecipientAddressPosition(),
        new Migration0005InvoiceNumberProtection(),
        new Migration0006PdfAccentColor(),
        new Migration0007SimplifiedBookkeeping(),
        new Migration0008ReproducibleDunningDocuments(),
        new Migration0009DataIntegrityConstraints(),
        new Migration0010InvoicePaymentIdentitySnapshots(),
        new Migration0011QuoteTermsAndConditions(),
        new Migration0012QuoteTermsPrintSetting(),
        new Migration0013BankBookingStatus(),
        new Migration0014ReleaseStuckQuotes(),
        new Migration0015InvoicePdfOriginals()
        , new Migration0016InvoiceCancelledAt()
    ];

    // Fingerprint-Tabellen älterer Mandanten- und Firmendateien.
    private static readonly string[] LegacySignatureTables =
    [
        "company_profile", "customers", "invoices", "invoice_lines"
    ];

    /// <summary>
    /// Table and column pairs that an unmarked file with user_version 0 must all contain, together
    /// with LegacySignatureTables, before ValidateTenantIdentity accepts it as an older tenant
    /// file. ColumnExists compares the names without regard to case.
    /// </summary>
    private static readonly (string Table, string Column)[] LegacySignatureColumns =
    [
        ("company_profile", "company_name"),
        ("customers", "customer_no"),
        ("customers", "name"),
        ("invoices", "invoice_no"),
        ("invoices", "customer_id"),
        ("invoice_lines", "invoice_id")
    ];

    /// <summary>
    /// Version 0 to 1: creates the base schema in new files and brings older unversioned tenant
    /// files to the same shape and data conventions.
    /// </summary>
    private sealed class Migration0001InitialVersion : IDatabaseMigration
    {
        public int FromVersion => 0;
        public int ToVersion => 1;
        public string Description => "Initiales QR Faktura-Datenbankschema";

        /// <summary>
        /// The order matters. SchemaSql only creates missing tables, so EnsureLegacyColumns must
        /// then add the columns that older tables lack before MarkLegacyDemoRows writes is_demo.
        /// SeedCompanyProfile guarantees row 1 before the logo step reads it. Payments are
        /// backfilled before statuses are normalized so that the normalization sums include them.
        /// The unique payment-reference index comes after all data fixes, so it is checked against
        /// the final rows.
        /// </summary>
        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Every statement in SchemaSql uses IF NOT EXISTS or INSERT OR IGNORE. On a file with
            // existing tables it therefore only adds what is absent and leaves the existing table
            // definitions as they are.
            Execute(connection, transaction, SchemaSql);
            EnsureLegacyColumns(connection, transaction);
            MarkLegacyDemoRows(connection, transaction);
            SeedCompanyProfile(connection, transaction);
            MigrateLegacyLogoPathToEmbeddedLogo(connection, transaction);
            CorrectLegacyDemoPaymentData(connection, transaction);
            BackfillPaidInvoicesWithoutPayments(connection, transaction);
            NormalizePaymentStatuses(connection, transaction);
            MigrateConvertedQuotesToInBilling(connection, transaction);
            // Throws when two invoices already share a normalized reference. That aborts the whole
            // upgrade, and every step already run in this transaction is rolled back with it.
            EnsureUniquePaymentReferenceIndex(connection, transaction);
            EnsureBankImportSchema(connection, transaction);
        }
    }

    /// <summary>
    /// Version 1 to 2: adds line_type to invoice and quote lines and turns the old document-level
    /// discount fields into separate discount lines.
    /// </summary>
    private sealed class Migration0002DocumentDiscountLines : IDatabaseMigration
    {
        public int FromVersion => 1;
        public int ToVersion => 2;
        public string Description => "Rabatte als eigene Dokumentpositionen";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // The columns must exist first, because the conversion inserts lines with line_type 1
            // and uses that value to skip documents it has already converted.
            EnsureDocumentLineTypeColumns(connection, transaction);
            // Afterwards the header discount fields hold zero on every invoice and every quote.
            ConvertLegacyOverallDiscountsToLines(connection, transaction);
        }
    }

    /// <summary>
    /// Version 2 to 3: adds the dunning columns and tables and the default dunning levels, and
    /// moves old dunning invoice statuses into the dunning history.
    /// </summary>
    private sealed class Migration0003DunningWorkflow : IDatabaseMigration
    {
        public int FromVersion => 2;
        public int ToVersion => 3;
        public string Description => "Mahnlauf, Mahnregeln und Mahnhistorie";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Runs first because the backfill inserts into dunning_runs and dunning_documents and
            // reads payment_term_days from the seeded dunning_levels.
            EnsureDunningSchema(connection, transaction);
            BackfillLegacyDunningStatuses(connection, transaction);
        }
    }

    /// <summary>
    /// Version 3 to 4. Like most later steps it checks ColumnExists first. SchemaSql in step 0001
    /// already creates this column for files that start at version 0 today, and ALTER TABLE ADD
    /// COLUMN fails on a column that exists.
    /// </summary>
    private sealed class Migration0004RecipientAddressPosition : IDatabaseMigration
    {
        public int FromVersion => 3;
        public int ToVersion => 4;
        public string Description => "Position der Empfängeradresse für Fenstercouverts";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "company_profile", "recipient_address_position"))
            {
                Execute(connection, transaction, "ALTER TABLE company_profile ADD COLUMN recipient_address_position INTEGER NOT NULL DEFAULT 0;");
            }
        }
    }

    /// <summary>
    /// Version 4 to 5: adds the nullable pdf_created_at timestamp to invoices; existing rows get
    /// NULL.
    /// </summary>
    private sealed class Migration0005InvoiceNumberProtection : IDatabaseMigration
    {
        public int FromVersion => 4;
        public int ToVersion => 5;
        public string Description => "Schutz der Rechnungsnummer nach PDF-Erstellung";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "invoices", "pdf_created_at"))
            {
                Execute(connection, transaction, "ALTER TABLE invoices ADD COLUMN pdf_created_at TEXT NULL;");
            }
        }
    }

    /// <summary>
    /// Version 5 to 6: existing company profiles receive the column default as their accent colour.
    /// </summary>
    private sealed class Migration0006PdfAccentColor : IDatabaseMigration
    {
        public int FromVersion => 5;
        public int ToVersion => 6;
        public string Description => "Konfigurierbare PDF-Grundfarbe";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "company_profile", "pdf_accent_color"))
            {
                Execute(connection, transaction, "ALTER TABLE company_profile ADD COLUMN pdf_accent_color TEXT NOT NULL DEFAULT '#1565C0';");
            }
        }
    }

    /// <summary>
    /// Version 6 to 7: hands all work to EnsureSimplifiedBookkeepingSchema, which covers payment
    /// methods, VAT flags and the bookkeeping tables.
    /// </summary>
    private sealed class Migration0007SimplifiedBookkeeping : IDatabaseMigration
    {
        public int FromVersion => 6;
        public int ToVersion => 7;
        public string Description => "Vereinfachte Buchführung, Belegarchiv und historische MWST-Snapshots";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            EnsureSimplifiedBookkeepingSchema(connection, transaction);
        }
    }

    /// <summary>
    /// Version 7 to 8: adds four nullable snapshot columns to dunning_documents. Each is added on
    /// its own, so a file that already has some of them still gets the rest. Rows written before
    /// this step keep NULL in all four.
    /// </summary>
    private sealed class Migration0008ReproducibleDunningDocuments : IDatabaseMigration
    {
        public int FromVersion => 7;
        public int ToVersion => 8;
        public string Description => "Reproduzierbare Mahn-PDFs mit unveränderlichem Erzeugungs-Snapshot";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "dunning_documents", "source_snapshot_version"))
            {
                Execute(connection, transaction, "ALTER TABLE dunning_documents ADD COLUMN source_snapshot_version INTEGER NULL;");
            }

            if (!ColumnExists(connection, transaction, "dunning_documents", "source_snapshot_hash"))
            {
                Execute(connection, transaction, "ALTER TABLE dunning_documents ADD COLUMN source_snapshot_hash TEXT NULL;");
            }

            if (!ColumnExists(connection, transaction, "dunning_documents", "source_snapshot_json"))
            {
                Execute(connection, transaction, "ALTER TABLE dunning_documents ADD COLUMN source_snapshot_json TEXT NULL;");
            }

            if (!ColumnExists(connection, transaction, "dunning_documents", "pdf_output_directory"))
            {
                Execute(connection, transaction, "ALTER TABLE dunning_documents ADD COLUMN pdf_output_directory TEXT NULL;");
            }
        }
    }

    private sealed class Migration0009DataIntegrityConstraints : IDatabaseMigration
    {
        public int FromVersion => 8;
        public int ToVersion => 9;
        public string Description => "Datenintegrität für Bankimporte und Offertenverrechnung";

        /// <summary>
        /// Version 8 to 9 replaces the plain hash and key indexes with partial unique indexes. Each
        /// unique index is created only after the data it covers has been cleaned or checked,
        /// because CREATE UNIQUE INDEX fails on existing duplicates. For example, if batches 4, 7
        /// and 9 share one file_hash, the first UPDATE keeps 4 and marks 7 and 9 as Duplicate, so
        /// the index sees only one row for that hash.
        /// </summary>
        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Nach einem früheren Import mit demselben Datei-Hash bleibt der Batch als
            // Duplikat-Nachweis erhalten. Er darf künftige Importe aber nicht blockieren.
            Execute(connection, transaction,
                "UPDATE bank_import_batches\r\n" +
                "SET status='Duplicate'\r\n" +
                "WHERE id IN (\r\n" +
                "    SELECT b.id\r\n" +
                "    FROM bank_import_batches b\r\n" +
                "    JOIN (\r\n" +
                "        SELECT file_hash, MIN(id) AS first_id\r\n" +
                "        FROM bank_import_batches\r\n" +
                "        GROUP BY file_hash\r\n" +
                "        HAVING COUNT(*) > 1\r\n" +
                "    ) d ON d.file_hash=b.file_hash\r\n" +
                "    WHERE b.id<>d.first_id\r\n" +
                ");");
            // Bank entries are not relabelled the way batches are. Any remaining clash of
            // unique_bank_transaction_key among entries whose status is not 6 stops the upgrade,
            // because the entries index below excludes only status 6.
            EnsureNoUnsafeBankImportDuplicates(connection, transaction);
            // The old plain indexes on the same columns are dropped before their unique
            // replacements are created.
            Execute(connection, transaction, "DROP INDEX IF EXISTS ix_bank_import_batches_file_hash;");
            Execute(connection, transaction, "DROP INDEX IF EXISTS ix_bank_import_entries_unique_key;");
            // Unique only among batches not marked Duplicate, so a later import with the same hash
            // is rejected while the kept duplicate rows still stay valid.
            Execute(connection, transaction,
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_import_batches_file_hash_effective\r\n" +
                "ON bank_import_batches(file_hash)\r\n" +
                "WHERE status <> 'Duplicate';");
            Execute(connection, transaction,
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_import_entries_unique_key_effective\r\n" +
                "ON bank_import_entries(unique_bank_transaction_key)\r\n" +
                "WHERE status <> 6;");

            // Checks both invoice rules below before either index exists. A conflicting file then
            // fails with a specific message instead of a constraint error.
            EnsureNoInvalidQuoteBillingRelationships(connection, transaction);
            // Allows at most one invoice of type 0 or 2 with a status other than 7 per source
            // quote; invoices without a source quote are outside the index.
            Execute(connection, transaction,
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_invoices_quote_standard_or_final\r\n" +
                "ON invoices(source_quote_id)\r\n" +
                "WHERE source_quote_id IS NOT NULL\r\n" +
                "  AND status <> 7\r\n" +
                "  AND invoice_type IN (0,2);");
            // Allows at most one type 1 invoice with a status other than 7 per source quote and
            // installment_no; rows with a NULL installment_no are not constrained.
            Execute(connection, transaction,
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_invoices_quote_akonto_installment\r\n" +
                "ON invoices(source_quote_id, installment_no)\r\n" +
                "WHERE source_quote_id IS NOT NULL\r\n" +
                "  AND status <> 7\r\n" +
                "  AND invoice_type = 1\r\n" +
                "  AND installment_no IS NOT NULL;");
        }
    }

    /// <summary>
    /// Version 9 to 10: adds the reference-type and IBAN-snapshot columns and classifies each
    /// existing reference. payment_account_iban_snapshot stays NULL on old rows.
    /// </summary>
    private sealed class Migration0010InvoicePaymentIdentitySnapshots : IDatabaseMigration
    {
        public int FromVersion => 9;
        public int ToVersion => 10;
        public string Description => "Historisierte Zahlungsart und Bankkonto-Snapshots für Rechnungen";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "invoices", "payment_reference_type"))
                Execute(connection, transaction, "ALTER TABLE invoices ADD COLUMN payment_reference_type INTEGER NOT NULL DEFAULT 0;");
            if (!ColumnExists(connection, transaction, "invoices", "payment_account_iban_snapshot"))
                Execute(connection, transaction, "ALTER TABLE invoices ADD COLUMN payment_account_iban_snapshot TEXT NULL;");

            // Without a payment_reference column there is nothing to classify, and the step is
            // still recorded as applied.
            if (!ColumnExists(connection, transaction, "invoices", "payment_reference")) return;

            // All ids and references are read into memory, and the reader is disposed before any
            // UPDATE runs on the same table. COALESCE turns NULL references into empty strings.
            var rows = new List<(int Id, string Reference)>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT id,COALESCE(payment_reference,'') FROM invoices;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) rows.Add((reader.GetInt32(0), reader.GetString(1)));
            }
            foreach (var row in rows)
            {
                // The classification is stored as its integer enum value; an empty reference is
                // classified like any other value.
                var type = SwissQrBillInputValidator.ClassifyPaymentReference(row.Reference);
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE invoices SET payment_reference_type=$type WHERE id=$id;";
                cmd.Parameters.AddWithValue("$type", (int)type);
                cmd.Parameters.AddWithValue("$id", row.Id);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Version 10 to 11: creates the singleton quote terms table and its empty row in files that do
    /// not have it yet.
    /// </summary>
    private sealed class Migration0011QuoteTermsAndConditions : IDatabaseMigration
    {
        public int FromVersion => 10;
        public int ToVersion => 11;
        public string Description => "Mehrsprachige AGB für Offerten";

        public void Up(SqliteConnection connection, SqliteTransaction transaction) => EnsureQuoteTermsSchema(connection, transaction);
    }

    /// <summary>
    /// Version 11 to 12: tables created by SchemaSql or EnsureQuoteTermsSchema already have this
    /// column. A table without it gets the column, and its existing row takes the default of 1.
    /// </summary>
    private sealed class Migration0012QuoteTermsPrintSetting : IDatabaseMigration
    {
        public int FromVersion => 11;
        public int ToVersion => 12;
        public string Description => "AGB-Druck auf Offerten konfigurierbar";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "quote_terms", "include_in_quote_pdf"))
                Execute(connection, transaction, "ALTER TABLE quote_terms ADD COLUMN include_in_quote_pdf INTEGER NOT NULL DEFAULT 1;");
        }
    }

    /// <summary>
    /// Version 12 to 13: adds a nullable text column to the bank import entries; existing entries
    /// keep NULL.
    /// </summary>
    private sealed class Migration0013BankBookingStatus : IDatabaseMigration
    {
        public int FromVersion => 12;
        public int ToVersion => 13;
        public string Description => "CAMT-Buchungsstatus (BOOK/PDNG/INFO) im Bankimport-Journal";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!ColumnExists(connection, transaction, "bank_import_entries", "bank_booking_status"))
                Execute(connection, transaction, "ALTER TABLE bank_import_entries ADD COLUMN bank_booking_status TEXT NULL;");
        }
    }

    /// <summary>
    /// Version 13 to 14: recalculates quote statuses from the invoices that still exist and are not
    /// cancelled.
    /// </summary>
    private sealed class Migration0014ReleaseStuckQuotes : IDatabaseMigration
    {
        public int FromVersion => 13;
        public int ToVersion => 14;
        public string Description => "Offertstatus nach storniertem Rechnungslauf korrigieren";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // The step does nothing unless all six columns exist; All stops at the first missing
            // one.
            if (!new[]
                {
                    ("quotes", "status"), ("quotes", "converted_invoice_id"), ("quotes", "updated_at"),
                    ("invoices", "source_quote_id"), ("invoices", "invoice_type"), ("invoices", "status")
                }.All(c => ColumnExists(connection, transaction, c.Item1, c.Item2)))
            {
                return;
            }

            // Two UPDATEs run in one command. The first sets quotes in billing or fully billed
            // that have no non-cancelled invoice back to Sent and clears converted_invoice_id. The
            // second moves fully billed quotes whose non-cancelled invoices include no Standard or
            // Final one back to InBilling, linking the highest remaining invoice id. Example: a
            // fully billed quote with a cancelled final invoice and a live invoice 42 of another
            // type becomes InBilling with converted_invoice_id 42. The enum values are inserted
            // into the SQL as integers.
            Execute(connection, transaction,
                $"UPDATE quotes\r\n" +
                $"SET status={(int)QuoteStatus.Sent}, converted_invoice_id=NULL, updated_at=CURRENT_TIMESTAMP\r\n" +
                $"WHERE status IN ({(int)QuoteStatus.InBilling},{(int)QuoteStatus.FullyBilled})\r\n" +
                $"  AND NOT EXISTS (SELECT 1 FROM invoices i WHERE i.source_quote_id=quotes.id AND i.status<>{(int)InvoiceStatus.Cancelled});\r\n\r\n" +
                $"UPDATE quotes\r\n" +
                $"SET status={(int)QuoteStatus.InBilling},\r\n" +
                $"    converted_invoice_id=(SELECT MAX(i.id) FROM invoices i WHERE i.source_quote_id=quotes.id AND i.status<>{(int)InvoiceStatus.Cancelled}),\r\n" +
                $"    updated_at=CURRENT_TIMESTAMP\r\n" +
                $"WHERE status={(int)QuoteStatus.FullyBilled}\r\n" +
                $"  AND NOT EXISTS (SELECT 1 FROM invoices i WHERE i.source_quote_id=quotes.id AND i.status<>{(int)InvoiceStatus.Cancelled}\r\n" +
                $"                  AND i.invoice_type IN ({(int)InvoiceType.Standard},{(int)InvoiceType.Final}));");
        }
    }

    /// <summary>
    /// Version 14 to 15: stores one PDF per invoice, keyed by invoice_id and removed together with
    /// its invoice through the cascading foreign key.
    /// </summary>
    private sealed class Migration0015InvoicePdfOriginals : IDatabaseMigration
    {
        public int FromVersion => 14;
        public int ToVersion => 15;
        public string Description => "Archiv des Original-PDFs versandter Rechnungen";

        public void Up(SqliteConnection connection, SqliteTransaction transaction)
            => Execute(connection, transaction,
                "CREATE TABLE IF NOT EXISTS invoice_pdf_originals (\r\n" +
                "    invoice_id INTEGER PRIMARY KEY,\r\n" +
                "    pdf BLOB NOT NULL,\r\n" +
                "    sha256 TEXT NOT NULL,\r\n" +
                "    created_at TEXT NOT NULL,\r\n" +
                "    CONSTRAINT fk_invoice_pdf_original_invoice FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE CASCADE\r\n);");
    }

    /// <summary>
    /// Last step in the chain. Its ToVersion is read from CurrentSchemaVersion, so the target of
    /// this step follows whatever value that constant holds.
    /// </summary>
    private sealed class Migration0016InvoiceCancelledAt : IDatabaseMigration
    {
        public int FromVersion => 15;
        public int ToVersion => CurrentSchemaVersion;
        public string Description => "Stornodatum für Rechnungen (Stichtagsauswertung)";
        public void Up(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Adds the column only when invoices has a status column. Otherwise the step changes
            // nothing but is still recorded as applied.
            if (ColumnExists(connection, transaction, "invoices", "status")
                && !ColumnExists(connection, transaction, "invoices", "cancelled_at"))
            {
                Execute(connection, transaction,
                    "ALTER TABLE invoices ADD COLUMN cancelled_at TEXT NULL;");
            }
        }
    }

    public MigrationService(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// Target value written to user_version. It equals the ToVersion of the last step in
    /// Migrations, and BuildMigrationPlan and EnsureCreated loop until they reach it.
    /// </summary>
    public const int CurrentSchemaVersion = 16;

    /// <summary>
    /// Describes a file that does not exist yet or is empty: version 0, marked new, with the full
    /// plan from 0. With the current list that plan has 16 steps.
    /// </summary>
    public static DatabaseSchemaStatus DescribeNewDatabase()
        => new(0, CurrentSchemaVersion, true, BuildMigrationPlan(0));

    /// <summary>
    /// Inspects the open tenant without changing it. Throws when no tenant is open, and treats a
    /// missing or zero-length file as new without opening it.
    /// </summary>
    public DatabaseSchemaStatus Inspect()
    {
        var path = _connectionFactory.CurrentDatabasePath ?? throw new InvalidOperationException(AppText.T("ErrorNoTenantOpened"));
        if (!File.Exists(path) || new FileInfo(path).Length == 0) return DescribeNewDatabase();

        // Read-only and unpooled, so the inspection cannot create or alter the file, and the file
        // handle is released when the connection is disposed.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            ForeignKeys = true,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        OpenConnection(connection);
        // Waits up to 5000 ms on a locked file instead of failing at once.
        Execute(connection, "PRAGMA busy_timeout = 5000;");
        return Inspect(connection);
    }

    /// <summary>
    /// Upgrades the open tenant to CurrentSchemaVersion. Returns a no-change result when nothing is
    /// pending; otherwise returns the start and end versions and each applied step. An exception
    /// inside the loop leaves the transaction uncommitted, so it is rolled back on disposal and the
    /// file keeps its earlier schema and user_version.
    /// </summary>
    public DatabaseMigrationResult EnsureCreated()
    {
        _connectionFactory.EnsureWritable();
        // The first check goes through the read-only public Inspect, which already rejects foreign
        // or too-new files before any writable connection is opened.
        var initialStatus = Inspect();
        if (!initialStatus.RequiresUpgrade)
        {
            AppLog.Debug($"Database schema is current. Version={initialStatus.FileVersion}");
            return DatabaseMigrationResult.NoChanges(initialStatus.FileVersion, initialStatus.IsNewDatabase);
        }

        AppLog.Warning($"Database schema upgrade required. From={initialStatus.FileVersion}, To={initialStatus.CurrentVersion}, NewDatabase={initialStatus.IsNewDatabase}");
        // A separate writable connection from the factory; the read-only connection of the first
        // check was disposed when that method returned.
        using var con = _connectionFactory.CreateConnection();
        OpenConnection(con);
        Execute(con, "PRAGMA foreign_keys = ON;");
        Execute(con, "PRAGMA busy_timeout = 5000;");

        var status = Inspect(con);
        if (!status.RequiresUpgrade) return DatabaseMigrationResult.NoChanges(status.FileVersion, status.IsNewDatabase);

        // Erneut im Schreibvorgang prüfen: Eine externe Dateisystem-Schattenkopie bzw.
        // ein anderer Prozess kann die Datei seit der Vorprüfung geändert haben.
        // WAL reduziert Schreibsperrzeiten und wird vor der Schemaanpassung aktiviert.
        Execute(con, "PRAGMA journal_mode = WAL;");

        var fromVersion = status.FileVersion;
        var applied = new List<DatabaseMigrationStep>();
        // One transaction spans every step. user_version advances after each step inside it, but
        // only the commit makes the new version visible to others.
        using var transaction = con.BeginTransaction();
        var version = fromVersion;
        while (version < CurrentSchemaVersion)
        {
            // Example: a file at version 14 runs 14→15 and then 15→16, and ends with two entries
            // in applied.
            var migration = Migrations.SingleOrDefault(x => x.FromVersion == version) ??
                throw new InvalidOperationException(AppText.Format("ErrorDatabaseMigrationPathMissing", version, CurrentSchemaVersion));
            // Stops a step that would not move the version forward; such a step would otherwise
            // make this loop repeat forever.
            if (migration.ToVersion <= migration.FromVersion)
            {
                throw new InvalidOperationException(AppText.T("ErrorDatabaseMigrationInvalidVersion"));
            }

            AppLog.Info($"Applying database migration {migration.FromVersion}->{migration.ToVersion}: {migration.Description}");
            migration.Up(con, transaction);
            // Written after every step, so a file accepted only through the legacy signature also
            // carries the identifier from then on.
            SetPragma(con, transaction, "application_id", ApplicationId);
            // Each step's ToVersion is written, so within the transaction user_version always
            // names the last step applied.
            SetPragma(con, transaction, "user_version", migration.ToVersion);
            applied.Add(new DatabaseMigrationStep(migration.FromVersion, migration.ToVersion, migration.Description));
            version = migration.ToVersion;
        }

        transaction.Commit();
        AppLog.Info($"Database migration completed. From={fromVersion}, To={version}, Steps={applied.Count}");
        return new DatabaseMigrationResult(fromVersion, version, status.IsNewDatabase, applied);
    }

    /// <summary>
    /// Opens the connection and turns SQLite's corrupt-file and not-a-database error codes into
    /// UnsupportedTenantDatabaseException, after logging it. Other open errors propagate unchanged.
    /// </summary>
    private static void OpenConnection(SqliteConnection con)
    {
        try
        {
            con.Open();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            // 11 = SQLITE_CORRUPT, 26 = SQLITE_NOTADB.
            var unsupported = new UnsupportedTenantDatabaseException(ex);
            AppLog.Error("The selected tenant file is not a supported SQLite database.", unsupported);
            throw unsupported;
        }
    }

    /// <summary>
    /// Prüft, dass eine SQLite-Datei eine unterstützte QR Faktura-Mandantendatei ist.
    /// </summary>
    internal static void EnsureSupportedTenantFile(SqliteConnection con) => _ = Inspect(con);

    /// <summary>
    /// Prüft Application-Id, Schema-Nachweis und Schemaversion, bevor eine Migration
    /// beginnt. Dateien ohne QR Faktura-Kennung oder -Schema werden abgelehnt;
    /// neuere Schemaversionen werden nicht überschrieben.
    /// </summary>
    private static DatabaseSchemaStatus Inspect(SqliteConnection con)
    {
        var applicationId = ReadPragmaInt(con, "application_id");
        var fileVersion = ReadPragmaInt(con, "user_version");
        var userTables = ReadUserTableNames(con);
        var isNew = userTables.Count == 0;

        // Runs before the version check, so an unrecognized file is rejected even when its
        // user_version is higher than CurrentSchemaVersion.
        ValidateTenantIdentity(con, applicationId, fileVersion, userTables);

        // A file written with a newer schema is never downgraded or overwritten; EnsureCreated
        // stops here as well.
        if (fileVersion > CurrentSchemaVersion)
            throw new DatabaseSchemaTooNewException(fileVersion, CurrentSchemaVersion);

        var plan = BuildMigrationPlan(fileVersion);
        return new DatabaseSchemaStatus(fileVersion, CurrentSchemaVersion, isNew, plan);
    }

    /// <summary>
    /// Performs the same walk as the loop in EnsureCreated but runs nothing, so callers can list
    /// the pending steps. Example: from 13 it yields 13→14, 14→15 and 15→16; from 16 it yields an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<DatabaseMigrationStep> BuildMigrationPlan(int fromVersion)
    {
        var steps = new List<DatabaseMigrationStep>();
        var version = fromVersion;
        while (version < CurrentSchemaVersion)
        {
            // SingleOrDefault throws on its own if two steps share a FromVersion; finding no step
            // gives the localized path-missing error.
            var migration = Migrations.SingleOrDefault(x => x.FromVersion == version) ??
                throw new InvalidOperationException(AppText.Format("ErrorDatabaseMigrationPathMissing", version, CurrentSchemaVersion));
            if (migration.ToVersion <= migration.FromVersion)
                throw new InvalidOperationException(AppText.T("ErrorDatabaseMigrationInvalidVersion"));

            steps.Add(new DatabaseMigrationStep(migration.FromVersion, migration.ToVersion, migration.Description));
            version = migration.ToVersion;
        }

        return steps;
    }

    /// <summary>
    /// Accepts a file in three cases only. First, application_id 0 with no user tables, which is an
    /// empty file. Second, application_id equal to ApplicationId, whatever its tables. Third,
    /// application_id 0 and user_version 0 with every signature table and column present. Example:
    /// application_id 0 with user_version 3 fails the first check; any id other than 0 and
    /// ApplicationId reaches the default branch.
    /// </summary>
    private static void ValidateTenantIdentity(
        SqliteConnection con,
        int applicationId,
        int fileVersion,
        HashSet<string> userTables)
    {
        switch (applicationId)
        {
            case 0:
            case ApplicationId:
            {
                // Eine Datei mit Schemaversion muss die Anwendungskennung tragen.
                if (fileVersion > 0 && applicationId != ApplicationId)
                    throw new UnsupportedTenantDatabaseException();

                // Eine vollständig leere Datei darf das Programm initialisieren.
                if (userTables.Count == 0) return;

                // Standardverfahren neuer Programmversionen.
                if (applicationId == ApplicationId) return;

                // Historischer Nachweis älterer Generationen: jeweils zum gleichzeitigen
                // Vorhandensein von Tabelle UND genau dieser fachlichen Spalte passend.
                var hasExactSignature =
                    fileVersion == 0 &&
                    LegacySignatureTables.All(userTables.Contains) &&
                    LegacySignatureColumns.All(signature => ColumnExists(con, signature.Table, signature.Column));
                if (hasExactSignature) return;

                // Datei ohne passenden Fingerprint: Migration blockieren, bevor Schema
                // oder PRAGMAs dieser Datei verändert werden.
                throw new UnsupportedTenantDatabaseException();
            }
            // Refused without reading any tables or columns.
            default:
                throw new UnsupportedTenantDatabaseException();
        }
    }

    private static bool ColumnExists(SqliteConnection con, string table, string column)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Names of all tables except SQLite's internal sqlite_ ones, kept in a case-insensitive set to
    /// match the case-insensitive column checks.
    /// </summary>
    private static HashSet<string> ReadUserTableNames(SqliteConnection con)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    private static int ReadPragmaInt(SqliteConnection con, string pragmaName)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA " + pragmaName + ";";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void SetPragma(SqliteConnection con, SqliteTransaction tx, string pragmaName, int value)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA {pragmaName} = {value};";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Full base schema as new files receive it in step 0001. It already contains columns that
    /// later steps also add, such as recipient_address_position, pdf_accent_color and
    /// payment_reference_type, which is why those steps check ColumnExists before ALTER TABLE.
    /// company_profile and quote_terms are kept to a single row by CHECK(id = 1).
    /// </summary>
    private const string SchemaSql = """
    CREATE TABLE IF NOT EXISTS company_profile (
        id INTEGER PRIMARY KEY CHECK(id = 1),
        company_name TEXT NOT NULL DEFAULT '',
        contact_person TEXT NOT NULL DEFAULT '',
        street TEXT NOT NULL DEFAULT '',
        house_no TEXT NOT NULL DEFAULT '',
        postal_code TEXT NOT NULL DEFAULT '',
        city TEXT NOT NULL DEFAULT '',
        country_code TEXT NOT NULL DEFAULT 'CH',
        vat_number TEXT NULL,
        enterprise_id TEXT NULL,
        website TEXT NULL,
        phone TEXT NULL,
        email TEXT NULL,
        logo_path TEXT NULL, -- legacy only; new versions store embedded logo data below
        logo_base64 TEXT NULL,
        logo_mime_type TEXT NULL,
        iban TEXT NOT NULL DEFAULT '',
        qr_iban TEXT NULL,
        payment_terms_days INTEGER NOT NULL DEFAULT 30,
        default_currency TEXT NOT NULL DEFAULT 'CHF',
        is_vat_liable INTEGER NOT NULL DEFAULT 1,
        default_vat_rate NUMERIC NOT NULL DEFAULT 8.10,
        recipient_address_position INTEGER NOT NULL DEFAULT 0,
        pdf_accent_color TEXT NOT NULL DEFAULT '#1565C0'
    );

    CREATE TABLE IF NOT EXISTS customers (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        customer_no TEXT NOT NULL UNIQUE,
        name TEXT NOT NULL,
        contact_person TEXT NOT NULL DEFAULT '',
        street TEXT NOT NULL DEFAULT '',
        house_no TEXT NOT NULL DEFAULT '',
        postal_code TEXT NOT NULL DEFAULT '',
        city TEXT NOT NULL DEFAULT '',
        country_code TEXT NOT NULL DEFAULT 'CH',
        email TEXT NULL,
        phone TEXT NULL,
        vat_number TEXT NULL,
        language INTEGER NOT NULL DEFAULT 0,
        is_active INTEGER NOT NULL DEFAULT 1,
        notes TEXT NULL,
        is_demo INTEGER NOT NULL DEFAULT 0,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        updated_at TEXT NULL
    );
    CREATE INDEX IF NOT EXISTS ix_customers_name ON customers(name);
    CREATE INDEX IF NOT EXISTS ix_customers_no ON customers(customer_no);

    CREATE TABLE IF NOT EXISTS products (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sku TEXT NOT NULL UNIQUE,
        name_de TEXT NOT NULL,
        description_de TEXT NOT NULL DEFAULT '',
        unit TEXT NOT NULL DEFAULT 'Stk',
        unit_price NUMERIC NOT NULL DEFAULT 0,
        vat_rate NUMERIC NOT NULL DEFAULT 8.10,
        discount_type INTEGER NOT NULL DEFAULT 0,
        discount_percent NUMERIC NOT NULL DEFAULT 0,
        discount_amount NUMERIC NOT NULL DEFAULT 0,
        discount_from_quantity NUMERIC NOT NULL DEFAULT 0,
        is_percent_based INTEGER NOT NULL DEFAULT 0,
        is_active INTEGER NOT NULL DEFAULT 1,
        is_demo INTEGER NOT NULL DEFAULT 0,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        updated_at TEXT NULL
    );
    CREATE INDEX IF NOT EXISTS ix_products_sku ON products(sku);

    CREATE TABLE IF NOT EXISTS product_translations (
        product_id INTEGER NOT NULL,
        language INTEGER NOT NULL,
        name TEXT NOT NULL,
        description TEXT NOT NULL DEFAULT '',
        PRIMARY KEY(product_id, language),
        CONSTRAINT fk_product_translation_product FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE
    );

    CREATE TABLE IF NOT EXISTS invoices (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        invoice_no TEXT NOT NULL UNIQUE,
        customer_id INTEGER NOT NULL,
        invoice_date TEXT NOT NULL,
        due_date TEXT NOT NULL,
        status INTEGER NOT NULL DEFAULT 0,
        language INTEGER NOT NULL DEFAULT 0,
        currency TEXT NOT NULL DEFAULT 'CHF',
        payment_reference TEXT NOT NULL DEFAULT '',
        payment_reference_type INTEGER NOT NULL DEFAULT 0,
        payment_account_iban_snapshot TEXT NULL,
        invoice_type INTEGER NOT NULL DEFAULT 0,
        installment_no INTEGER NULL,
        source_quote_id INTEGER NULL,
        source_quote_no TEXT NULL,
        title TEXT NULL,
        notes TEXT NULL,
        sent_at TEXT NULL,
        paid_at TEXT NULL,
        pdf_created_at TEXT NULL,
        reminder_fee NUMERIC NOT NULL DEFAULT 0,
        overall_discount_type INTEGER NOT NULL DEFAULT 0,
        overall_discount_percent NUMERIC NOT NULL DEFAULT 0,
        overall_discount_amount NUMERIC NOT NULL DEFAULT 0,
        overall_discount_applied NUMERIC NOT NULL DEFAULT 0,
        subtotal_net NUMERIC NOT NULL DEFAULT 0,
        vat_amount NUMERIC NOT NULL DEFAULT 0,
        total_gross NUMERIC NOT NULL DEFAULT 0,
        is_demo INTEGER NOT NULL DEFAULT 0,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        updated_at TEXT NULL,
        CONSTRAINT fk_invoice_customer FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE RESTRICT
    );
    CREATE INDEX IF NOT EXISTS ix_invoices_customer ON invoices(customer_id);
    CREATE INDEX IF NOT EXISTS ix_invoices_status ON invoices(status);
    CREATE INDEX IF NOT EXISTS ix_invoices_payment_reference ON invoices(payment_reference);

    CREATE TABLE IF NOT EXISTS invoice_lines (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        invoice_id INTEGER NOT NULL,
        product_id INTEGER NULL,
        position INTEGER NOT NULL,
        item_no TEXT NOT NULL DEFAULT '',
        text TEXT NOT NULL,
        description TEXT NOT NULL DEFAULT '',
        quantity NUMERIC NOT NULL DEFAULT 1,
        unit TEXT NOT NULL DEFAULT 'Stk',
        unit_price NUMERIC NOT NULL DEFAULT 0,
        discount_type INTEGER NOT NULL DEFAULT 0,
        discount_percent NUMERIC NOT NULL DEFAULT 0,
        discount_amount NUMERIC NOT NULL DEFAULT 0,
        vat_rate NUMERIC NOT NULL DEFAULT 8.10,
        line_net NUMERIC NOT NULL DEFAULT 0,
        line_vat NUMERIC NOT NULL DEFAULT 0,
        line_gross NUMERIC NOT NULL DEFAULT 0,
        CONSTRAINT fk_invoice_line_invoice FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE CASCADE,
        CONSTRAINT fk_invoice_line_product FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE SET NULL
    );
    CREATE INDEX IF NOT EXISTS ix_invoice_lines_invoice ON invoice_lines(invoice_id);

    CREATE TABLE IF NOT EXISTS payments (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        invoice_id INTEGER NOT NULL,
        payment_date TEXT NOT NULL,
        amount NUMERIC NOT NULL,
        currency TEXT NOT NULL DEFAULT 'CHF',
        reference TEXT NULL,
        notes TEXT NULL,
        source TEXT NOT NULL DEFAULT 'manual',
        is_cancelled INTEGER NOT NULL DEFAULT 0,
        cancelled_at TEXT NULL,
        cancel_reason TEXT NULL,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        CONSTRAINT fk_payments_invoice FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE CASCADE
    );
    CREATE INDEX IF NOT EXISTS ix_payments_invoice ON payments(invoice_id);
    CREATE INDEX IF NOT EXISTS ix_payments_reference ON payments(reference);

    CREATE TABLE IF NOT EXISTS bank_import_batches (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        file_name TEXT NOT NULL,
        file_hash TEXT NOT NULL,
        message_id TEXT NULL,
        notification_id TEXT NULL,
        account_iban TEXT NULL,
        imported_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        status TEXT NOT NULL DEFAULT 'Imported',
        total_entries INTEGER NOT NULL DEFAULT 0,
        booked_entries INTEGER NOT NULL DEFAULT 0,
        partial_entries INTEGER NOT NULL DEFAULT 0,
        overpayment_entries INTEGER NOT NULL DEFAULT 0,
        duplicate_entries INTEGER NOT NULL DEFAULT 0,
        unmatched_entries INTEGER NOT NULL DEFAULT 0,
        manual_review_entries INTEGER NOT NULL DEFAULT 0,
        not_relevant_entries INTEGER NOT NULL DEFAULT 0
    );
    CREATE INDEX IF NOT EXISTS ix_bank_import_batches_file_hash ON bank_import_batches(file_hash);

    CREATE TABLE IF NOT EXISTS bank_import_entries (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        batch_id INTEGER NOT NULL,
        unique_bank_transaction_key TEXT NOT NULL,
        booking_date TEXT NULL,
        value_date TEXT NULL,
        amount NUMERIC NOT NULL DEFAULT 0,
        currency TEXT NOT NULL DEFAULT 'CHF',
        credit_debit_indicator TEXT NOT NULL DEFAULT '',
        bank_reference TEXT NULL,
        end_to_end_id TEXT NULL,
        transaction_id TEXT NULL,
        debtor_name TEXT NULL,
        remittance_reference TEXT NULL,
        remittance_text TEXT NULL,
        matched_invoice_id INTEGER NULL,
        matched_invoice_no TEXT NULL,
        booked_payment_id INTEGER NULL,
        booked_amount NUMERIC NOT NULL DEFAULT 0,
        unallocated_amount NUMERIC NOT NULL DEFAULT 0,
        status INTEGER NOT NULL DEFAULT 1,
        status_reason TEXT NULL,
        raw_xml_fragment TEXT NULL,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        CONSTRAINT fk_bank_import_entry_batch FOREIGN KEY(batch_id) REFERENCES bank_import_batches(id) ON DELETE CASCADE,
        CONSTRAINT fk_bank_import_entry_invoice FOREIGN KEY(matched_invoice_id) REFERENCES invoices(id) ON DELETE SET NULL,
        CONSTRAINT fk_bank_import_entry_payment FOREIGN KEY(booked_payment_id) REFERENCES payments(id) ON DELETE SET NULL
    );
    CREATE INDEX IF NOT EXISTS ix_bank_import_entries_batch ON bank_import_entries(batch_id);
    CREATE INDEX IF NOT EXISTS ix_bank_import_entries_unique_key ON bank_import_entries(unique_bank_transaction_key);
    CREATE INDEX IF NOT EXISTS ix_bank_import_entries_status ON bank_import_entries(status);
    CREATE INDEX IF NOT EXISTS ix_bank_import_entries_invoice ON bank_import_entries(matched_invoice_id);


    CREATE TABLE IF NOT EXISTS quotes (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        quote_no TEXT NOT NULL UNIQUE,
        customer_id INTEGER NOT NULL,
        quote_date TEXT NOT NULL,
        valid_until TEXT NOT NULL,
        status INTEGER NOT NULL DEFAULT 0,
        language INTEGER NOT NULL DEFAULT 0,
        currency TEXT NOT NULL DEFAULT 'CHF',
        title TEXT NULL,
        notes TEXT NULL,
        overall_discount_type INTEGER NOT NULL DEFAULT 0,
        overall_discount_percent NUMERIC NOT NULL DEFAULT 0,
        overall_discount_amount NUMERIC NOT NULL DEFAULT 0,
        overall_discount_applied NUMERIC NOT NULL DEFAULT 0,
        subtotal_net NUMERIC NOT NULL DEFAULT 0,
        vat_amount NUMERIC NOT NULL DEFAULT 0,
        total_gross NUMERIC NOT NULL DEFAULT 0,
        converted_invoice_id INTEGER NULL,
        is_demo INTEGER NOT NULL DEFAULT 0,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
        updated_at TEXT NULL,
        CONSTRAINT fk_quote_customer FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE RESTRICT,
        CONSTRAINT fk_quote_invoice FOREIGN KEY(converted_invoice_id) REFERENCES invoices(id) ON DELETE SET NULL
    );
    CREATE INDEX IF NOT EXISTS ix_quotes_customer ON quotes(customer_id);
    CREATE INDEX IF NOT EXISTS ix_quotes_status ON quotes(status);

    CREATE TABLE IF NOT EXISTS quote_lines (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        quote_id INTEGER NOT NULL,
        product_id INTEGER NULL,
        position INTEGER NOT NULL,
        item_no TEXT NOT NULL DEFAULT '',
        text TEXT NOT NULL,
        description TEXT NOT NULL DEFAULT '',
        quantity NUMERIC NOT NULL DEFAULT 1,
        unit TEXT NOT NULL DEFAULT 'Stk',
        unit_price NUMERIC NOT NULL DEFAULT 0,
        discount_type INTEGER NOT NULL DEFAULT 0,
        discount_percent NUMERIC NOT NULL DEFAULT 0,
        discount_amount NUMERIC NOT NULL DEFAULT 0,
        vat_rate NUMERIC NOT NULL DEFAULT 8.10,
        line_net NUMERIC NOT NULL DEFAULT 0,
        line_vat NUMERIC NOT NULL DEFAULT 0,
        line_gross NUMERIC NOT NULL DEFAULT 0,
        CONSTRAINT fk_quote_line_quote FOREIGN KEY(quote_id) REFERENCES quotes(id) ON DELETE CASCADE,
        CONSTRAINT fk_quote_line_product FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE SET NULL
    );
    CREATE INDEX IF NOT EXISTS ix_quote_lines_quote ON quote_lines(quote_id);

    CREATE TABLE IF NOT EXISTS quote_terms (
        id INTEGER PRIMARY KEY CHECK(id = 1),
        content_de TEXT NOT NULL DEFAULT '',
        content_fr TEXT NOT NULL DEFAULT '',
        content_it TEXT NOT NULL DEFAULT '',
        content_en TEXT NOT NULL DEFAULT '',
        include_in_quote_pdf INTEGER NOT NULL DEFAULT 1,
        updated_at TEXT NULL
    );
    INSERT OR IGNORE INTO quote_terms(id,content_de,content_fr,content_it,content_en)
    VALUES(1,'','','','');

    CREATE TABLE IF NOT EXISTS audit_log (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        entity TEXT NOT NULL,
        entity_id INTEGER NOT NULL,
        action TEXT NOT NULL,
        details TEXT NULL,
        created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
    );
    """;

    private static void Execute(SqliteConnection con, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the command to the migration transaction; while that transaction is open, a command on
    /// this connection without it would fail. The whole text runs in one call, so the
    /// multi-statement strings of the steps execute together.
    /// </summary>
    private static void Execute(SqliteConnection con, SqliteTransaction tx, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates the bank import indexes by name when they are missing. Step 0009 later drops the
    /// file_hash and unique-key indexes and replaces them with partial unique ones.
    /// </summary>
    private static void EnsureBankImportSchema(SqliteConnection con, SqliteTransaction tx)
    {
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_bank_import_batches_file_hash ON bank_import_batches(file_hash);");
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_bank_import_entries_batch ON bank_import_entries(batch_id);");
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_bank_import_entries_unique_key ON bank_import_entries(unique_bank_transaction_key);");
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_bank_import_entries_status ON bank_import_entries(status);");
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_bank_import_entries_invoice ON bank_import_entries(matched_invoice_id);");
    }

    /// <summary>
    /// Adds columns that pre-versioned files may lack. Each is guarded by ColumnExists, so existing
    /// columns and their data are kept. New columns take their DEFAULT for existing rows; for
    /// example, is_vat_liable becomes 1 and invoice_type becomes 0.
    /// </summary>
    private static void EnsureLegacyColumns(SqliteConnection con, SqliteTransaction tx)
    {
        if (!ColumnExists(con, tx, "company_profile", "logo_base64")) Execute(con, tx, "ALTER TABLE company_profile ADD COLUMN logo_base64 TEXT NULL;");
        if (!ColumnExists(con, tx, "company_profile", "logo_mime_type")) Execute(con, tx, "ALTER TABLE company_profile ADD COLUMN logo_mime_type TEXT NULL;");
        if (!ColumnExists(con, tx, "company_profile", "is_vat_liable")) Execute(con, tx, "ALTER TABLE company_profile ADD COLUMN is_vat_liable INTEGER NOT NULL DEFAULT 1;");

        EnsureDemoColumn(con, tx, "customers");
        EnsureDemoColumn(con, tx, "products");
        EnsureDemoColumn(con, tx, "invoices");
        EnsureDemoColumn(con, tx, "quotes");

        if (!ColumnExists(con, tx, "invoices", "source_quote_id")) Execute(con, tx, "ALTER TABLE invoices ADD COLUMN source_quote_id INTEGER NULL;");
        if (!ColumnExists(con, tx, "invoices", "source_quote_no")) Execute(con, tx, "ALTER TABLE invoices ADD COLUMN source_quote_no TEXT NULL;");
        if (!ColumnExists(con, tx, "invoices", "invoice_type")) Execute(con, tx, "ALTER TABLE invoices ADD COLUMN invoice_type INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, "invoices", "installment_no")) Execute(con, tx, "ALTER TABLE invoices ADD COLUMN installment_no INTEGER NULL;");
        EnsureDiscountColumns(con, tx, "products");
        EnsureDiscountColumns(con, tx, "invoice_lines");
        EnsureDiscountColumns(con, tx, "quote_lines");
        EnsureOverallDiscountColumns(con, tx, "invoices");
        EnsureOverallDiscountColumns(con, tx, "quotes");
        // Created only after source_quote_id is ensured, since an index on a missing column fails.
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_invoices_source_quote ON invoices(source_quote_id);");

        // These payments columns must exist before BackfillPaidInvoicesWithoutPayments inserts
        // currency and source, and before the status steps filter on is_cancelled.
        if (!ColumnExists(con, tx, "payments", "currency")) Execute(con, tx, "ALTER TABLE payments ADD COLUMN currency TEXT NOT NULL DEFAULT 'CHF';");
        if (!ColumnExists(con, tx, "payments", "source")) Execute(con, tx, "ALTER TABLE payments ADD COLUMN source TEXT NOT NULL DEFAULT 'manual';");
        if (!ColumnExists(con, tx, "payments", "is_cancelled")) Execute(con, tx, "ALTER TABLE payments ADD COLUMN is_cancelled INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, "payments", "cancelled_at")) Execute(con, tx, "ALTER TABLE payments ADD COLUMN cancelled_at TEXT NULL;");
        if (!ColumnExists(con, tx, "payments", "cancel_reason")) Execute(con, tx, "ALTER TABLE payments ADD COLUMN cancel_reason TEXT NULL;");
        Execute(con, tx, "CREATE INDEX IF NOT EXISTS ix_payments_cancelled ON payments(is_cancelled);");
    }

    private static void EnsureDemoColumn(SqliteConnection con, SqliteTransaction tx, string table)
    {
        if (!ColumnExists(con, tx, table, "is_demo")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN is_demo INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Adds only discount_type and discount_amount when they are missing; other discount columns
    /// are not checked here.
    /// </summary>
    private static void EnsureDiscountColumns(SqliteConnection con, SqliteTransaction tx, string table)
    {
        if (!ColumnExists(con, tx, table, "discount_type")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN discount_type INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, table, "discount_amount")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN discount_amount NUMERIC NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Ensures all four header discount fields, which ConvertLegacyOverallDiscountsToLines reads in
    /// step 0002.
    /// </summary>
    private static void EnsureOverallDiscountColumns(SqliteConnection con, SqliteTransaction tx, string table)
    {
        if (!ColumnExists(con, tx, table, "overall_discount_type")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN overall_discount_type INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, table, "overall_discount_percent")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN overall_discount_percent NUMERIC NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, table, "overall_discount_amount")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN overall_discount_amount NUMERIC NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, table, "overall_discount_applied")) Execute(con, tx, "ALTER TABLE " + table + " ADD COLUMN overall_discount_applied NUMERIC NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Existing lines become type 0; the discount conversion writes type 1.
    /// </summary>
    private static void EnsureDocumentLineTypeColumns(SqliteConnection con, SqliteTransaction tx)
    {
        if (!ColumnExists(con, tx, "invoice_lines", "line_type")) Execute(con, tx, "ALTER TABLE invoice_lines ADD COLUMN line_type INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, "quote_lines", "line_type")) Execute(con, tx, "ALTER TABLE quote_lines ADD COLUMN line_type INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Turns each invoice's and quote's old overall discount into one appended discount line, then
    /// sets the old header fields to zero. Documents that already have a type 1 line are skipped. A
    /// fixed amount with overall_discount_type 1, or an applied amount with no amount or percent
    /// given, becomes discount_type 1. Any other discount becomes a percentage clamped to 0 to 100.
    /// The discount never exceeds the sum of positive line nets.
    /// </summary>
    private static void ConvertLegacyOverallDiscountsToLines(SqliteConnection con, SqliteTransaction tx)
    {
        // Alte Stammdaten lassen sich eindeutig als Gesamt- oder Prozentrabatt erkennen.
        // Ältere Dokumente speicherten nach einer Seitenumrechnung teils nur den tatsächlich
        // angewendeten Betrag. Er wird samt zugehörigem MWST-Ausgleich als Rabattposition übernommen.
        Execute(con, tx,
            "WITH legacy_input AS (\r\n" +
            "    SELECT i.id AS document_id,\r\n" +
            "           i.language,\r\n" +
            "           COALESCE((SELECT MAX(l.position) FROM invoice_lines l WHERE l.invoice_id = i.id), 0) + 1 AS next_position,\r\n" +
            "           MAX(0, COALESCE((SELECT SUM(CASE WHEN l.line_net > 0 THEN l.line_net ELSE 0 END) FROM invoice_lines l WHERE l.invoice_id = i.id), 0)) AS eligible_base,\r\n" +
            "           CASE\r\n" +
            "               WHEN (i.overall_discount_type = 1 AND i.overall_discount_amount > 0)\r\n" +
            "                    OR (i.overall_discount_amount <= 0 AND i.overall_discount_percent <= 0 AND i.overall_discount_applied > 0)\r\n" +
            "                   THEN 1\r\n" +
            "               ELSE 0\r\n" +
            "           END AS discount_type,\r\n" +
            "           CASE\r\n" +
            "               WHEN (i.overall_discount_type = 1 AND i.overall_discount_amount > 0)\r\n" +
            "                    OR (i.overall_discount_amount <= 0 AND i.overall_discount_percent <= 0 AND i.overall_discount_applied > 0)\r\n" +
            "                   THEN 0\r\n" +
            "               ELSE MAX(0, MIN(100, i.overall_discount_percent))\r\n" +
            "           END AS discount_percent,\r\n" +
            "           CASE\r\n" +
            "               WHEN i.overall_discount_type = 1 AND i.overall_discount_amount > 0 THEN MAX(0, i.overall_discount_amount)\r\n" +
            "               WHEN i.overall_discount_amount <= 0 AND i.overall_discount_percent <= 0 AND i.overall_discount_applied > 0\r\n" +
            "                   THEN ROUND(i.overall_discount_applied, 2)\r\n" +
            "               ELSE 0\r\n" +
            "           END AS discount_amount,\r\n" +
            "           CASE\r\n" +
            "               WHEN i.overall_discount_applied > 0 THEN ROUND(i.overall_discount_applied, 2)\r\n" +
            "               WHEN i.overall_discount_type = 1 THEN ROUND(MAX(0, i.overall_discount_amount), 2)\r\n" +
            "               ELSE ROUND(\r\n" +
            "                   MAX(0, COALESCE((SELECT SUM(CASE WHEN l.line_net > 0 THEN l.line_net ELSE 0 END) FROM invoice_lines l WHERE l.invoice_id = i.id), 0))\r\n" +
            "                   * MAX(0, MIN(100, i.overall_discount_percent)) / 100.0,\r\n" +
            "                   2)\r\n" +
            "           END AS requested_discount,\r\n" +
            "           MIN(0, ROUND(\r\n" +
            "               i.vat_amount - COALESCE((SELECT SUM(l.line_vat) FROM invoice_lines l WHERE l.invoice_id = i.id), 0),\r\n" +
            "               2)) AS vat_adjustment\r\n" +
            "    FROM invoices i\r\n" +
            "    WHERE (i.overall_discount_applied > 0\r\n" +
            "           OR i.overall_discount_amount > 0\r\n" +
            "           OR i.overall_discount_percent > 0)\r\n" +
            "      AND NOT EXISTS (SELECT 1 FROM invoice_lines l WHERE l.invoice_id = i.id AND l.line_type = 1)\r\n" +
            "), legacy AS (\r\n" +
            "    SELECT *, ROUND(MIN(eligible_base, MAX(0, requested_discount)), 2) AS applied_discount\r\n" +
            "    FROM legacy_input\r\n" +
            ")\r\n" +
            "INSERT INTO invoice_lines(\r\n" +
            "    invoice_id, product_id, position, line_type, item_no, text, description, quantity, unit, unit_price,\r\n" +
            "    discount_type, discount_percent, discount_amount, vat_rate, line_net, line_vat, line_gross)\r\n" +
            "SELECT document_id,\r\n" +
            "       NULL,\r\n" +
            "       next_position,\r\n" +
            "       1,\r\n" +
            "       'RABATT',\r\n" +
            "       CASE language WHEN 1 THEN 'Rabais' WHEN 2 THEN 'Sconto' WHEN 3 THEN 'Discount' ELSE 'Rabatt' END,\r\n" +
            "       '',\r\n" +
            "       1,\r\n" +
            "       '',\r\n" +
            "       0,\r\n" +
            "       discount_type,\r\n" +
            "       discount_percent,\r\n" +
            "       discount_amount,\r\n" +
            "       0,\r\n" +
            "       -applied_discount,\r\n" +
            "       vat_adjustment,\r\n" +
            "       ROUND(-applied_discount + vat_adjustment, 2)\r\n" +
            "FROM legacy;");

        // Same conversion for quotes. Example: lines with net 100, 50 and -10, a 10 percent
        // discount of type 0 and nothing applied give eligible_base 150 (the negative line is
        // ignored), requested and applied discount 15.00, and position 4 if the highest position
        // was 3. If vat_amount is 10.80 but the lines' VAT sums to 12.00, vat_adjustment is -1.20
        // and line gross is -16.20. A positive difference is clamped to 0.
        Execute(con, tx,
            "WITH legacy_input AS (\r\n" +
            "    SELECT q.id AS document_id,\r\n" +
            "           q.language,\r\n" +
            "           COALESCE((SELECT MAX(l.position) FROM quote_lines l WHERE l.quote_id = q.id), 0) + 1 AS next_position,\r\n" +
            "           MAX(0, COALESCE((SELECT SUM(CASE WHEN l.line_net > 0 THEN l.line_net ELSE 0 END) FROM quote_lines l WHERE l.quote_id = q.id), 0)) AS eligible_base,\r\n" +
            "           CASE\r\n" +
            "               WHEN (q.overall_discount_type = 1 AND q.overall_discount_amount > 0)\r\n" +
            "                    OR (q.overall_discount_amount <= 0 AND q.overall_discount_percent <= 0 AND q.overall_discount_applied > 0)\r\n" +
            "                   THEN 1\r\n" +
            "               ELSE 0\r\n" +
            "           END AS discount_type,\r\n" +
            "           CASE\r\n" +
            "               WHEN (q.overall_discount_type = 1 AND q.overall_discount_amount > 0)\r\n" +
            "                    OR (q.overall_discount_amount <= 0 AND q.overall_discount_percent <= 0 AND q.overall_discount_applied > 0)\r\n" +
            "                   THEN 0\r\n" +
            "               ELSE MAX(0, MIN(100, q.overall_discount_percent))\r\n" +
            "           END AS discount_percent,\r\n" +
            "           CASE\r\n" +
            "               WHEN q.overall_discount_type = 1 AND q.overall_discount_amount > 0 THEN MAX(0, q.overall_discount_amount)\r\n" +
            "               WHEN q.overall_discount_amount <= 0 AND q.overall_discount_percent <= 0 AND q.overall_discount_applied > 0\r\n" +
            "                   THEN ROUND(q.overall_discount_applied, 2)\r\n" +
            "               ELSE 0\r\n" +
            "           END AS discount_amount,\r\n" +
            "           CASE\r\n" +
            "               WHEN q.overall_discount_applied > 0 THEN ROUND(q.overall_discount_applied, 2)\r\n" +
            "               WHEN q.overall_discount_type = 1 THEN ROUND(MAX(0, q.overall_discount_amount), 2)\r\n" +
            "               ELSE ROUND(\r\n" +
            "                   MAX(0, COALESCE((SELECT SUM(CASE WHEN l.line_net > 0 THEN l.line_net ELSE 0 END) FROM quote_lines l WHERE l.quote_id = q.id), 0))\r\n" +
            "                   * MAX(0, MIN(100, q.overall_discount_percent)) / 100.0,\r\n" +
            "                   2)\r\n" +
            "           END AS requested_discount,\r\n" +
            "           MIN(0, ROUND(\r\n" +
            "               q.vat_amount - COALESCE((SELECT SUM(l.line_vat) FROM quote_lines l WHERE l.quote_id = q.id), 0),\r\n" +
            "               2)) AS vat_adjustment\r\n" +
            "    FROM quotes q\r\n" +
            "    WHERE (q.overall_discount_applied > 0\r\n" +
            "           OR q.overall_discount_amount > 0\r\n" +
            "           OR q.overall_discount_percent > 0)\r\n" +
            "      AND NOT EXISTS (SELECT 1 FROM quote_lines l WHERE l.quote_id = q.id AND l.line_type = 1)\r\n" +
            "), legacy AS (\r\n" +
            "    SELECT *, ROUND(MIN(eligible_base, MAX(0, requested_discount)), 2) AS applied_discount\r\n" +
            "    FROM legacy_input\r\n" +
            ")\r\n" +
            "INSERT INTO quote_lines(\r\n" +
            "    quote_id, product_id, position, line_type, item_no, text, description, quantity, unit, unit_price,\r\n" +
            "    discount_type, discount_percent, discount_amount, vat_rate, line_net, line_vat, line_gross)\r\n" +
            "SELECT document_id,\r\n" +
            "       NULL,\r\n" +
            "       next_position,\r\n" +
            "       1,\r\n" +
            "       'RABATT',\r\n" +
            "       CASE language WHEN 1 THEN 'Rabais' WHEN 2 THEN 'Sconto' WHEN 3 THEN 'Discount' ELSE 'Rabatt' END,\r\n" +
            "       '',\r\n" +
            "       1,\r\n" +
            "       '',\r\n" +
            "       0,\r\n" +
            "       discount_type,\r\n" +
            "       discount_percent,\r\n" +
            "       discount_amount,\r\n" +
            "       0,\r\n" +
            "       -applied_discount,\r\n" +
            "       vat_adjustment,\r\n" +
            "       ROUND(-applied_discount + vat_adjustment, 2)\r\n" +
            "FROM legacy;");

        // Runs after both inserts and over every document, so later code sees discounts only as
        // lines. The old columns remain but hold zeros.
        Execute(con, tx,
            "UPDATE invoices\r\n" +
            "SET overall_discount_type = 0,\r\n" +
            "    overall_discount_percent = 0,\r\n" +
            "    overall_discount_amount = 0,\r\n" +
            "    overall_discount_applied = 0;\r\n\r\n" +
            "UPDATE quotes\r\n" +
            "SET overall_discount_type = 0,\r\n" +
            "    overall_discount_percent = 0,\r\n" +
            "    overall_discount_amount = 0,\r\n" +
            "    overall_discount_applied = 0;");
    }

    /// <summary>
    /// Sets is_demo = 1 on rows that match fixed demo identifiers or text patterns; all other rows
    /// keep the default 0.
    /// </summary>
    private static void MarkLegacyDemoRows(SqliteConnection con, SqliteTransaction tx)
    {
        // A customer must have both a listed customer_no and a demo hint in its email or notes;
        // NULL fields are compared as empty strings.
        Execute(con, tx,
            "UPDATE customers\r\n" +
            "SET is_demo = 1\r\n" +
            "WHERE customer_no IN ('K00001','K00002','K00003','K00004')\r\n" +
            "  AND (COALESCE(email, '') LIKE '%-demo.ch' OR COALESCE(notes, '') LIKE '%Demo%' OR COALESCE(notes, '') LIKE '%demo%');");
        Execute(con, tx,
            "UPDATE products\r\n" +
            "SET is_demo = 1\r\n" +
            "WHERE sku IN ('CONSULT-001','DEV-001','LICENSE-QR','HOST-001','TRAIN-001','DISCOUNT-5');");
        Execute(con, tx,
            "UPDATE invoices\r\n" +
            "SET is_demo = 1\r\n" +
            "WHERE COALESCE(title, '') = 'Demo-Rechnung'\r\n" +
            "   OR COALESCE(notes, '') LIKE 'Diese Demo-Rechnung%';");
        Execute(con, tx,
            "UPDATE quotes\r\n" +
            "SET is_demo = 1\r\n" +
            "WHERE COALESCE(title, '') LIKE 'Demo-Offerte%'\r\n" +
            "   OR COALESCE(title, '') = 'Offre de démonstration'\r\n" +
            "   OR COALESCE(notes, '') LIKE 'Diese Demo-Offerte%';");
    }

    /// <summary>
    /// Twin of the inspection overload for use inside the migration transaction, with the same
    /// name-in-text and case-insensitive matching.
    /// </summary>
    private static bool ColumnExists(SqliteConnection con, SqliteTransaction tx, string table, string column)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Embeds the logo file named in logo_path into logo_base64. Nothing changes when an embedded
    /// logo already exists, the path is blank or the file is missing; such profiles keep their
    /// logo_path. The MIME type follows the lowercased extension, so ".PNG" gives image/png, and
    /// any other extension gives application/octet-stream.
    /// </summary>
    private static void MigrateLegacyLogoPathToEmbeddedLogo(SqliteConnection con, SqliteTransaction tx)
    {
        string? logoPath = null;
        string? logoBase64 = null;
        using (var select = con.CreateCommand())
        {
            select.Transaction = tx;
            select.CommandText = "SELECT logo_path, logo_base64 FROM company_profile WHERE id = 1";
            using var reader = select.ExecuteReader();
            if (reader.Read())
            {
                logoPath = reader.IsDBNull(0) ? null : reader.GetString(0);
                logoBase64 = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
        }

        if (!string.IsNullOrWhiteSpace(logoBase64) || string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath)) return;

        var extension = Path.GetExtension(logoPath).ToLowerInvariant();
        var mime = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
        var data = Convert.ToBase64String(File.ReadAllBytes(logoPath));
        using var update = con.CreateCommand();
        update.Transaction = tx;
        // logo_path is cleared in the same UPDATE, so a later run finds logo_base64 set and does
        // not embed the file again.
        update.CommandText = "UPDATE company_profile SET logo_base64=$logo_base64, logo_mime_type=$logo_mime_type, logo_path=NULL WHERE id=1";
        update.Parameters.AddWithValue("$logo_base64", data);
        update.Parameters.AddWithValue("$logo_mime_type", mime);
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts the single profile row with empty address fields only when row 1 is absent; an
    /// existing profile is left unchanged.
    /// </summary>
    private static void SeedCompanyProfile(SqliteConnection con, SqliteTransaction tx)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO company_profile (id, company_name, contact_person, street, house_no, postal_code, city, country_code, payment_terms_days, default_currency, is_vat_liable, default_vat_rate)
            SELECT 1, '', '', '', '', '', '', 'CH', 30, 'CHF', 1, 8.10
            WHERE NOT EXISTS (SELECT 1 FROM company_profile WHERE id = 1);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Replaces one specific stored QR-IBAN with another. This happens only in the profile carrying
    /// the demo company name, and only when the stored value matches after spaces are removed;
    /// every other profile is untouched.
    /// </summary>
    private static void CorrectLegacyDemoPaymentData(SqliteConnection con, SqliteTransaction tx)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE company_profile
            SET qr_iban = 'CH4431999123000889012'
            WHERE id = 1
              AND company_name = 'VelteLio Demo GmbH'
              AND REPLACE(COALESCE(qr_iban, ''), ' ', '') = 'CH4431999123000012345';
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives each invoice at status 3 with a positive total and no payment rows one payment for the
    /// full total_gross, with source 'migration'. The payment date is the first ten characters of
    /// paid_at, or today's date when paid_at is NULL. An invoice with any payment row, even a
    /// cancelled one, is skipped.
    /// </summary>
    private static void BackfillPaidInvoicesWithoutPayments(SqliteConnection con, SqliteTransaction tx)
    {
        Execute(con, tx, """
            INSERT INTO payments(invoice_id,payment_date,amount,currency,reference,notes,source)
            SELECT i.id,
                   COALESCE(substr(i.paid_at, 1, 10), date('now')),
                   i.total_gross,
                   i.currency,
                   i.payment_reference,
                   'Automatisch aus altem Bezahlt-Status übernommen.',
                   'migration'
            FROM invoices i
            WHERE i.status = 3
              AND i.total_gross > 0
              AND NOT EXISTS (SELECT 1 FROM payments p WHERE p.invoice_id = i.id);
            """);
    }

    /// <summary>
    /// Recomputes invoice statuses from non-cancelled payments; statuses 0 and 7 are never touched,
    /// and a NULL is_cancelled counts as active.
    /// </summary>
    private static void NormalizePaymentStatuses(SqliteConnection con, SqliteTransaction tx)
    {
        // Example: total_gross 100 with active payments of 60 and 40 gives status 3, with paid_at
        // set to the later of the two payment dates.
        Execute(con, tx, """
            UPDATE invoices
            SET status = 3,
                paid_at = COALESCE((SELECT MAX(payment_date) FROM payments p WHERE p.invoice_id = invoices.id AND COALESCE(p.is_cancelled,0)=0), paid_at),
                updated_at = CURRENT_TIMESTAMP
            WHERE status NOT IN (0, 7)
              AND total_gross > 0
              AND COALESCE((SELECT SUM(amount) FROM payments p WHERE p.invoice_id = invoices.id AND COALESCE(p.is_cancelled,0)=0), 0) >= total_gross;
            """);
        // Example: with only the 60 paid, the status becomes 8 and paid_at is cleared. Status 3 is
        // excluded here, so this step never lowers an invoice already at 3. An invoice with no
        // active payment keeps its status.
        Execute(con, tx, """
            UPDATE invoices
            SET status = 8,
                paid_at = NULL,
                updated_at = CURRENT_TIMESTAMP
            WHERE status NOT IN (0, 3, 7)
              AND COALESCE((SELECT SUM(amount) FROM payments p WHERE p.invoice_id = invoices.id AND COALESCE(p.is_cancelled,0)=0), 0) > 0
              AND COALESCE((SELECT SUM(amount) FROM payments p WHERE p.invoice_id = invoices.id AND COALESCE(p.is_cancelled,0)=0), 0) < total_gross;
            """);
    }

    /// <summary>
    /// Changes every quote with status 5 to status 7 in a single UPDATE.
    /// </summary>
    private static void MigrateConvertedQuotesToInBilling(SqliteConnection con, SqliteTransaction tx)
    {
        Execute(con, tx, "UPDATE quotes SET status = 7 WHERE status = 5;");
    }

    /// <summary>
    /// Aborts with the first conflicting reference and its invoice numbers when two invoices share
    /// a reference after spaces are removed. Example: two references that differ only in spacing
    /// count as duplicates. Blank or whitespace-only references are ignored by both the check and
    /// the partial unique index.
    /// </summary>
    private static void EnsureUniquePaymentReferenceIndex(SqliteConnection con, SqliteTransaction tx)
    {
        using var duplicateCheck = con.CreateCommand();
        duplicateCheck.Transaction = tx;
        duplicateCheck.CommandText = """
            SELECT REPLACE(payment_reference, ' ', '') AS normalized_reference,
                   COUNT(*) AS count,
                   GROUP_CONCAT(invoice_no, ', ') AS invoice_numbers
            FROM invoices
            WHERE TRIM(COALESCE(payment_reference, '')) <> ''
            GROUP BY normalized_reference
            HAVING COUNT(*) > 1
            LIMIT 1;
            """;
        using var duplicateReader = duplicateCheck.ExecuteReader();
        if (duplicateReader.Read())
        {
            var duplicateReference = duplicateReader.IsDBNull(0) ? string.Empty : duplicateReader.GetString(0);
            var duplicateInvoiceNumbers = duplicateReader.IsDBNull(2) ? string.Empty : duplicateReader.GetString(2);
            throw new InvalidOperationException(AppText.Format(
                "ErrorDuplicatePaymentReferencesDuringMigration",
                duplicateReference,
                duplicateInvoiceNumbers));
        }
        // The reader is closed before the index is created on the same connection.
        duplicateReader.Close();

        Execute(con, tx, """
            CREATE UNIQUE INDEX IF NOT EXISTS ux_invoices_payment_reference_normalized
            ON invoices(REPLACE(payment_reference, ' ', ''))
            WHERE TRIM(COALESCE(payment_reference, '')) <> '';
            """);
    }

    private static void EnsureQuoteTermsSchema(SqliteConnection con, SqliteTransaction tx)
    {
        Execute(con, tx, """
            CREATE TABLE IF NOT EXISTS quote_terms (
                id INTEGER PRIMARY KEY CHECK(id = 1),
                content_de TEXT NOT NULL DEFAULT '',
                content_fr TEXT NOT NULL DEFAULT '',
                content_it TEXT NOT NULL DEFAULT '',
                content_en TEXT NOT NULL DEFAULT '',
                include_in_quote_pdf INTEGER NOT NULL DEFAULT 1,
                updated_at TEXT NULL
            );
            INSERT OR IGNORE INTO quote_terms(id,content_de,content_fr,content_it,content_en)
            VALUES(1,'','','','');
            """);
    }

    /// <summary>
    /// Reports only whether any duplicate key exists among entries whose status is not 6, matching
    /// the WHERE clause of the entries unique index; LIMIT 1 stops at the first group found.
    /// </summary>
    private static void EnsureNoUnsafeBankImportDuplicates(
        SqliteConnection con,
        SqliteTransaction tx)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT unique_bank_transaction_key\r\n" +
            "FROM bank_import_entries\r\n" +
            "WHERE status <> 6\r\n" +
            "GROUP BY unique_bank_transaction_key\r\n" +
            "HAVING COUNT(*) > 1\r\n" +
            "LIMIT 1;";
        if (cmd.ExecuteScalar() != null)
        {
            throw new InvalidOperationException(AppText.T("ErrorMigrationDuplicateBankTransactions"));
        }
    }

    /// <summary>
    /// Two checks that match the predicates of the two invoice unique indexes in step 0009. Each
    /// throws its own localized message before index creation could fail.
    /// </summary>
    private static void EnsureNoInvalidQuoteBillingRelationships(
        SqliteConnection con,
        SqliteTransaction tx)
    {
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT source_quote_id\r\n" +
                "FROM invoices\r\n" +
                "WHERE source_quote_id IS NOT NULL\r\n" +
                "  AND status <> 7\r\n" +
                "  AND invoice_type IN (0,2)\r\n" +
                "GROUP BY source_quote_id\r\n" +
                "HAVING COUNT(*) > 1\r\n" +
                "LIMIT 1;";
            if (cmd.ExecuteScalar() != null)
            {
                throw new InvalidOperationException(AppText.T("ErrorMigrationDuplicateQuoteFinalInvoices"));
            }
        }

        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT source_quote_id\r\n" +
                "FROM invoices\r\n" +
                "WHERE source_quote_id IS NOT NULL\r\n" +
                "  AND status <> 7\r\n" +
                "  AND invoice_type = 1\r\n" +
                "  AND installment_no IS NOT NULL\r\n" +
                "GROUP BY source_quote_id, installment_no\r\n" +
                "HAVING COUNT(*) > 1\r\n" +
                "LIMIT 1;";
            if (cmd.ExecuteScalar() != null)
            {
                throw new InvalidOperationException(AppText.T("ErrorMigrationDuplicateQuoteInstallments"));
            }
        }
    }

    /// <summary>
    /// Adds the bookkeeping columns and tables. The parts guarded by ColumnExists take effect only
    /// once; the payment_method UPDATE runs on every call and gives the same result each time.
    /// </summary>
    private static void EnsureSimplifiedBookkeepingSchema(SqliteConnection con, SqliteTransaction tx)
    {
        if (!ColumnExists(con, tx, "payments", "payment_method"))
            Execute(con, tx, "ALTER TABLE payments ADD COLUMN payment_method INTEGER NOT NULL DEFAULT 0;");
        // Payments whose source starts with camt, in any letter case, get method 1; all others
        // keep 0.
        Execute(con, tx, "UPDATE payments SET payment_method=1 WHERE LOWER(COALESCE(source,'')) LIKE 'camt%';");

        if (!ColumnExists(con, tx, "invoices", "vat_applied"))
        {
            Execute(con, tx, "ALTER TABLE invoices ADD COLUMN vat_applied INTEGER NOT NULL DEFAULT 1;");
            // The VAT flag is backfilled only in the run that adds the column. It is 1 when the
            // header or any line has VAT above 0.004 in absolute value; otherwise it is the
            // profile's is_vat_liable, or 0 when there is no profile row. Example: vat_amount
            // 0.003 with no VAT on the lines falls through to is_vat_liable.
            Execute(con, tx, """
                UPDATE invoices
                SET vat_applied = CASE
                    WHEN ABS(COALESCE(vat_amount,0)) > 0.004
                         OR EXISTS(SELECT 1 FROM invoice_lines l WHERE l.invoice_id=invoices.id AND ABS(COALESCE(l.line_vat,0)) > 0.004) THEN 1
                    ELSE COALESCE((SELECT is_vat_liable FROM company_profile WHERE id=1), 0)
                END;
                """);
        }

        // Same rule for quotes and their lines.
        if (!ColumnExists(con, tx, "quotes", "vat_applied"))
        {
            Execute(con, tx, "ALTER TABLE quotes ADD COLUMN vat_applied INTEGER NOT NULL DEFAULT 1;");
            Execute(con, tx, """
                UPDATE quotes
                SET vat_applied = CASE
                    WHEN ABS(COALESCE(vat_amount,0)) > 0.004
                         OR EXISTS(SELECT 1 FROM quote_lines l WHERE l.quote_id=quotes.id AND ABS(COALESCE(l.line_vat,0)) > 0.004) THEN 1
                    ELSE COALESCE((SELECT is_vat_liable FROM company_profile WHERE id=1), 0)
                END;
                """);
        }

        // Entry VAT splits are deleted together with their entry, while attachments block deleting
        // an entry through RESTRICT. Year positions cascade with their closing row.
        Execute(con, tx, """
            CREATE TABLE IF NOT EXISTS financial_entries (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                entry_date TEXT NOT NULL,
                entry_type INTEGER NOT NULL,
                counterparty TEXT NOT NULL DEFAULT '',
                description TEXT NOT NULL DEFAULT '',
                category INTEGER NOT NULL DEFAULT 0,
                payment_method INTEGER NOT NULL DEFAULT 1,
                amount NUMERIC NOT NULL,
                currency TEXT NOT NULL DEFAULT 'CHF',
                notes TEXT NULL,
                is_cancelled INTEGER NOT NULL DEFAULT 0,
                cancelled_at TEXT NULL,
                cancel_reason TEXT NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                updated_at TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_financial_entries_date ON financial_entries(entry_date);
            CREATE INDEX IF NOT EXISTS ix_financial_entries_type ON financial_entries(entry_type);
            CREATE INDEX IF NOT EXISTS ix_financial_entries_cancelled ON financial_entries(is_cancelled);

            CREATE TABLE IF NOT EXISTS financial_entry_vat (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                financial_entry_id INTEGER NOT NULL,
                vat_rate NUMERIC NOT NULL,
                net_amount NUMERIC NOT NULL DEFAULT 0,
                vat_amount NUMERIC NOT NULL DEFAULT 0,
                gross_amount NUMERIC NOT NULL DEFAULT 0,
                CONSTRAINT fk_financial_entry_vat_entry FOREIGN KEY(financial_entry_id) REFERENCES financial_entries(id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS ix_financial_entry_vat_entry ON financial_entry_vat(financial_entry_id);

            CREATE TABLE IF NOT EXISTS financial_attachments (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                financial_entry_id INTEGER NOT NULL,
                original_file_name TEXT NOT NULL,
                mime_type TEXT NOT NULL,
                original_size INTEGER NOT NULL,
                stored_size INTEGER NOT NULL,
                sha256 TEXT NOT NULL,
                storage_encoding INTEGER NOT NULL DEFAULT 0,
                content BLOB NOT NULL,
                is_removed INTEGER NOT NULL DEFAULT 0,
                removed_at TEXT NULL,
                remove_reason TEXT NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                CONSTRAINT fk_financial_attachment_entry FOREIGN KEY(financial_entry_id) REFERENCES financial_entries(id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS ix_financial_attachments_entry ON financial_attachments(financial_entry_id);
            CREATE INDEX IF NOT EXISTS ix_financial_attachments_sha256 ON financial_attachments(sha256);

            CREATE TABLE IF NOT EXISTS financial_year_closings (
                year INTEGER PRIMARY KEY,
                status INTEGER NOT NULL DEFAULT 0,
                closed_at TEXT NULL,
                notes TEXT NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                updated_at TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS financial_year_positions (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                year INTEGER NOT NULL,
                position_type INTEGER NOT NULL,
                label TEXT NOT NULL,
                amount NUMERIC NOT NULL DEFAULT 0,
                notes TEXT NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                updated_at TEXT NULL,
                CONSTRAINT fk_financial_year_position_year FOREIGN KEY(year) REFERENCES financial_year_closings(year) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS ix_financial_year_positions_year ON financial_year_positions(year);
            """);
    }

    /// <summary>
    /// Creates the dunning columns and tables if they are missing and seeds four default levels.
    /// </summary>
    private static void EnsureDunningSchema(SqliteConnection con, SqliteTransaction tx)
    {
        if (!ColumnExists(con, tx, "invoices", "dunning_blocked"))
            Execute(con, tx, "ALTER TABLE invoices ADD COLUMN dunning_blocked INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists(con, tx, "invoices", "dunning_block_reason"))
            Execute(con, tx, "ALTER TABLE invoices ADD COLUMN dunning_block_reason TEXT NULL;");
        if (!ColumnExists(con, tx, "invoices", "dunning_blocked_until"))
            Execute(con, tx, "ALTER TABLE invoices ADD COLUMN dunning_blocked_until TEXT NULL;");

        Execute(con, tx, """
            CREATE TABLE IF NOT EXISTS dunning_levels (
                level INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                is_enabled INTEGER NOT NULL DEFAULT 1,
                trigger_days INTEGER NOT NULL,
                payment_term_days INTEGER NOT NULL,
                fee NUMERIC NOT NULL DEFAULT 0,
                body_de TEXT NOT NULL DEFAULT '',
                body_fr TEXT NOT NULL DEFAULT '',
                body_it TEXT NOT NULL DEFAULT '',
                body_en TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS dunning_runs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                run_date TEXT NOT NULL,
                cutoff_date TEXT NOT NULL,
                output_directory TEXT NOT NULL,
                started_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                completed_at TEXT NULL,
                status INTEGER NOT NULL DEFAULT 0,
                generated_count INTEGER NOT NULL DEFAULT 0,
                skipped_count INTEGER NOT NULL DEFAULT 0,
                error_count INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS dunning_documents (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                run_id INTEGER NOT NULL,
                invoice_id INTEGER NOT NULL,
                level INTEGER NOT NULL,
                reminder_date TEXT NOT NULL,
                payment_deadline TEXT NOT NULL,
                invoice_amount NUMERIC NOT NULL,
                paid_amount NUMERIC NOT NULL,
                open_amount_before_fee NUMERIC NOT NULL,
                fee NUMERIC NOT NULL DEFAULT 0,
                total_due NUMERIC NOT NULL,
                currency TEXT NOT NULL DEFAULT 'CHF',
                pdf_file_name TEXT NULL,
                pdf_hash TEXT NULL,
                status INTEGER NOT NULL DEFAULT 0,
                error_message TEXT NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                updated_at TEXT NULL,
                CONSTRAINT fk_dunning_document_run FOREIGN KEY(run_id) REFERENCES dunning_runs(id) ON DELETE RESTRICT,
                CONSTRAINT fk_dunning_document_invoice FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE RESTRICT,
                CONSTRAINT ux_dunning_document_invoice_level UNIQUE(invoice_id, level)
            );

            CREATE TABLE IF NOT EXISTS dunning_run_items (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                run_id INTEGER NOT NULL,
                invoice_id INTEGER NOT NULL,
                proposed_level INTEGER NOT NULL,
                result INTEGER NOT NULL DEFAULT 0,
                reason TEXT NULL,
                dunning_document_id INTEGER NULL,
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                CONSTRAINT fk_dunning_run_item_run FOREIGN KEY(run_id) REFERENCES dunning_runs(id) ON DELETE CASCADE,
                CONSTRAINT fk_dunning_run_item_invoice FOREIGN KEY(invoice_id) REFERENCES invoices(id) ON DELETE RESTRICT,
                CONSTRAINT fk_dunning_run_item_document FOREIGN KEY(dunning_document_id) REFERENCES dunning_documents(id) ON DELETE SET NULL
            );

            CREATE INDEX IF NOT EXISTS ix_dunning_documents_run ON dunning_documents(run_id);
            CREATE INDEX IF NOT EXISTS ix_dunning_documents_invoice ON dunning_documents(invoice_id);
            CREATE INDEX IF NOT EXISTS ix_dunning_documents_status ON dunning_documents(status);
            CREATE INDEX IF NOT EXISTS ix_dunning_run_items_run ON dunning_run_items(run_id);
            CREATE INDEX IF NOT EXISTS ix_invoices_dunning_blocked ON invoices(dunning_blocked);
            """);

        // INSERT OR IGNORE on the level key, so levels already present keep their edited values
        // and only missing level numbers get the defaults. Level 4 is seeded disabled, with no fee
        // and no payment term.
        Execute(con, tx, """
            INSERT OR IGNORE INTO dunning_levels(level,name,is_enabled,trigger_days,payment_term_days,fee,body_de,body_fr,body_it,body_en) VALUES
            (1,'Zahlungserinnerung',1,5,10,0,
             'Bei unserer Kontrolle haben wir festgestellt, dass die unten aufgeführte Rechnung noch offen ist. Bitte begleichen Sie den ausstehenden Betrag bis zum angegebenen Termin.',
             'Selon notre contrôle, la facture indiquée ci-dessous est encore ouverte. Nous vous prions de régler le montant dû avant la date indiquée.',
             'Dal nostro controllo risulta che la fattura indicata qui sotto è ancora aperta. Vi preghiamo di saldare l’importo entro la data indicata.',
             'Our records show that the invoice listed below is still outstanding. Please pay the amount due by the stated date.'),
            (2,'1. Mahnung',1,10,10,20,
             'Trotz unserer Zahlungserinnerung ist die Rechnung weiterhin offen. Bitte überweisen Sie den Gesamtbetrag einschliesslich Mahngebühr bis zum angegebenen Termin.',
             'Malgré notre rappel, la facture reste impayée. Veuillez régler le montant total, frais de rappel inclus, avant la date indiquée.',
             'Nonostante il nostro promemoria, la fattura risulta ancora aperta. Vi preghiamo di versare l’importo totale, incluse le spese di sollecito, entro la data indicata.',
             'Despite our payment reminder, the invoice remains outstanding. Please pay the total amount, including the reminder fee, by the stated date.'),
            (3,'2. Mahnung',1,10,5,40,
             'Die Forderung ist trotz vorheriger Mahnung noch offen. Wir bitten Sie letztmalig, den Gesamtbetrag bis zum angegebenen Termin zu begleichen.',
             'La créance reste impayée malgré notre précédent rappel. Nous vous demandons une dernière fois de régler le montant total avant la date indiquée.',
             'Il credito risulta ancora aperto nonostante il precedente sollecito. Vi invitiamo per l’ultima volta a saldare l’importo totale entro la data indicata.',
             'The amount remains outstanding despite our previous reminder. We ask you one final time to pay the total amount by the stated date.'),
            (4,'Inkasso prüfen',0,10,0,0,
             'Die Forderung ist weiterhin offen und muss vor einer Übergabe an das Inkasso manuell geprüft werden.',
             'La créance reste impayée et doit être vérifiée manuellement avant transmission au recouvrement.',
             'Il credito è ancora aperto e deve essere verificato manualmente prima dell’inoltro al recupero crediti.',
             'The amount remains outstanding and must be reviewed manually before collection proceedings.');
            """);
    }

    /// <summary>
    /// Moves invoices at the old statuses 4, 5 and 6 into the dunning history and resets their
    /// status.
    /// </summary>
    private static void BackfillLegacyDunningStatuses(SqliteConnection con, SqliteTransaction tx)
    {
        // Three statements in order. First, one marker run is inserted, only if such invoices
        // exist and no marker run exists yet. Next, each invoice gets a document at level 2, 3 or
        // 4, dated from the date part of updated_at or from due_date, with the deadline moved by
        // that level's payment_term_days. Finally, the status becomes 3 when fully paid, 8 when
        // partly paid, and 1 otherwise. Example: status 5, total 200, 50 paid gives level 3, a
        // five-day deadline, 150 open and status 8.
        Execute(con, tx, """
            INSERT INTO dunning_runs(run_date,cutoff_date,output_directory,started_at,completed_at,status,generated_count,skipped_count,error_count)
            SELECT date('now'), date('now'), '[Migration aus altem Mahnstatus]', CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, 1, COUNT(*), 0, 0
            FROM invoices
            WHERE status IN (4,5,6)
              AND NOT EXISTS (SELECT 1 FROM dunning_runs WHERE output_directory='[Migration aus altem Mahnstatus]')
            HAVING COUNT(*) > 0;

            INSERT OR IGNORE INTO dunning_documents(
                run_id,invoice_id,level,reminder_date,payment_deadline,invoice_amount,paid_amount,
                open_amount_before_fee,fee,total_due,currency,pdf_file_name,pdf_hash,status,error_message)
            SELECT (SELECT id FROM dunning_runs WHERE output_directory='[Migration aus altem Mahnstatus]' ORDER BY id DESC LIMIT 1),
                   i.id,
                   CASE i.status WHEN 4 THEN 2 WHEN 5 THEN 3 ELSE 4 END,
                   COALESCE(substr(i.updated_at,1,10), i.due_date),
                   date(COALESCE(substr(i.updated_at,1,10), i.due_date),
                        '+' || COALESCE((SELECT payment_term_days FROM dunning_levels dl WHERE dl.level=CASE i.status WHEN 4 THEN 2 WHEN 5 THEN 3 ELSE 4 END),0) || ' days'),
                   i.total_gross,
                   COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id AND COALESCE(p.is_cancelled,0)=0),0),
                   MAX(0, i.total_gross - COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id AND COALESCE(p.is_cancelled,0)=0),0)),
                   0,
                   MAX(0, i.total_gross - COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id AND COALESCE(p.is_cancelled,0)=0),0)),
                   i.currency, NULL, NULL, 1, 'Aus altem Rechnungsstatus übernommen; ursprüngliches PDF ist nicht gespeichert.'
            FROM invoices i
            WHERE i.status IN (4,5,6)
              AND EXISTS (SELECT 1 FROM dunning_runs WHERE output_directory='[Migration aus altem Mahnstatus]');

            UPDATE invoices
            SET status = CASE
                    WHEN total_gross > 0 AND COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=invoices.id AND COALESCE(p.is_cancelled,0)=0),0) >= total_gross THEN 3
                    WHEN COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=invoices.id AND COALESCE(p.is_cancelled,0)=0),0) > 0 THEN 8
                    ELSE 1
                END,
                paid_at = CASE
                    WHEN total_gross > 0 AND COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=invoices.id AND COALESCE(p.is_cancelled,0)=0),0) >= total_gross
                        THEN COALESCE((SELECT MAX(payment_date) FROM payments p WHERE p.invoice_id=invoices.id AND COALESCE(p.is_cancelled,0)=0), paid_at)
                    ELSE NULL
                END,
                updated_at = CURRENT_TIMESTAMP
            WHERE status IN (4,5,6);
            """);
    }
}

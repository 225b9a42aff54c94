/*
 * Counts and removes demo data in an SQLite database. Customers, products, invoices and quotes
 * count as demo when is_demo = 1. Financial entries, year positions and year closings count as
 * demo only when an audit_log table exists and holds a row for them with the seeded action.
 * RemoveDemoData uses one connection and one transaction: it first copies every demo ID into temp
 * tables, then clears references, then deletes children before their parents, and it keeps demo
 * products and customers that are still in use, only clearing their flag. The ID getters each open
 * their own connection.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Application.Services;

public sealed class DemoDataService
{
    private readonly SqliteConnectionFactory _factory;
    public DemoDataService(SqliteConnectionFactory factory) { _factory = factory; }

    /// <summary>
    /// The result adds the four is_demo counts to the audit-marked financial rows. For example, 3
    /// customers + 2 products + 5 invoices + 1 quote gives 11, before any financial rows are added.
    /// Payments, lines and dunning rows are not counted here, so this number can be smaller than
    /// what RemoveDemoData later returns.
    /// </summary>
    public int CountDemoRecords()
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT
                (SELECT COUNT(*) FROM customers WHERE is_demo = 1) +
                (SELECT COUNT(*) FROM products WHERE is_demo = 1) +
                (SELECT COUNT(*) FROM invoices WHERE is_demo = 1) +
                (SELECT COUNT(*) FROM quotes WHERE is_demo = 1);
            """;
        int count = Convert.ToInt32(cmd.ExecuteScalar());

        // CountMarkedRows queries audit_log, so without that table the financial counts are
        // skipped instead of making the query fail.
        if (!TableExists(con, "audit_log"))
            return count;

        if (TableExists(con, "financial_entries"))
            count += CountMarkedRows(con, "financial_entries", "FinancialEntry", "id");

        if (TableExists(con, "financial_year_positions"))
            count += CountMarkedRows(con, "financial_year_positions", "FinancialYearPosition", "id");

        // Year closings are keyed by their year column rather than by an id, so that is the column
        // matched against entity_id.
        if (TableExists(con, "financial_year_closings"))
            count += CountMarkedRows(con, "financial_year_closings", "FinancialYear", "year");

        return count;
    }

    /// <summary>
    /// Returns the total number of rows deleted, including child rows and audit_log rows. The
    /// flag-clearing updates and the reference clearing are not added to it. If anything throws
    /// before Commit, the transaction is disposed without committing, so nothing is removed.
    /// </summary>
    public int RemoveDemoData()
    {
        AppLog.Warning("Demo-data removal started.");
        using var con = _factory.CreateConnection();
        con.Open();
        // This is checked once and drives both the audit-based snapshot and every audit_log delete
        // below.
        bool hasAuditLog = TableExists(con, "audit_log");
        using var tx = con.BeginTransaction();

        // The snapshot has to come first. Every later statement reads these temp tables, and
        // payments and dunning rows are found through demo invoice IDs, which could no longer be
        // looked up once the invoices are gone.
        CreateDemoIdSnapshot(con, tx, hasAuditLog);
        // Links from rows that are kept, such as bank import entries and non-demo quotes or
        // invoices, are cleared before the deletes so those rows are not left pointing at deleted
        // IDs.
        ClearReferencesToDemoDocuments(con, tx);

        int deleted = 0;

        // Attachments and VAT rows go before their financial entries. Without audit_log these temp
        // tables are empty, so all the financial deletes remove nothing.
        deleted += Execute(con, tx, """
            DELETE FROM financial_attachments
            WHERE financial_entry_id IN (SELECT id FROM temp_demo_financial_entry_ids);
            """);
        deleted += Execute(con, tx, """
            DELETE FROM financial_entry_vat
            WHERE financial_entry_id IN (SELECT id FROM temp_demo_financial_entry_ids);
            """);
        deleted += Execute(con, tx, """
            DELETE FROM financial_entries
            WHERE id IN (SELECT id FROM temp_demo_financial_entry_ids);
            """);

        deleted += Execute(con, tx, """
            DELETE FROM financial_year_positions
            WHERE id IN (SELECT id FROM temp_demo_financial_year_position_ids);
            """);

        // The audit rows removed here are the very markers that identified these records, which is
        // why the IDs were captured in the snapshot beforehand.
        if (hasAuditLog)
            deleted += Execute(con, tx, """
                DELETE FROM audit_log
                WHERE (entity = 'FinancialEntry' AND entity_id IN (SELECT id FROM temp_demo_financial_entry_ids))
                   OR (entity = 'FinancialYearPosition' AND entity_id IN (SELECT id FROM temp_demo_financial_year_position_ids));
                """);

        // Lines, dunning rows and payments are removed before the quotes and invoices they belong
        // to. Payments come from the snapshot, which holds every payment linked to a demo invoice.
        deleted += Execute(con, tx, "DELETE FROM dunning_run_items WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);");
        deleted += Execute(con, tx, "DELETE FROM dunning_documents WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);");
        deleted += Execute(con, tx, "DELETE FROM quote_lines WHERE quote_id IN (SELECT id FROM temp_demo_quote_ids);");
        deleted += Execute(con, tx, "DELETE FROM invoice_lines WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);");
        deleted += Execute(con, tx, "DELETE FROM payments WHERE id IN (SELECT id FROM temp_demo_payment_ids);");
        deleted += Execute(con, tx, "DELETE FROM quotes WHERE id IN (SELECT id FROM temp_demo_quote_ids);");
        deleted += Execute(con, tx, "DELETE FROM invoices WHERE id IN (SELECT id FROM temp_demo_invoice_ids);");

        // The dunning documents are already deleted at this point, so their audit rows are matched
        // through the snapshot IDs.
        if (hasAuditLog)
            deleted += Execute(con, tx, """
                DELETE FROM audit_log
                WHERE (entity = 'Quote' AND entity_id IN (SELECT id FROM temp_demo_quote_ids))
                   OR (entity = 'Invoice' AND entity_id IN (SELECT id FROM temp_demo_invoice_ids))
                   OR (entity = 'DunningDocument' AND entity_id IN (SELECT id FROM temp_demo_dunning_document_ids));
                """);

        // A dunning run is removed only once no documents or items refer to it. For example, a run
        // that also covered a non-demo invoice keeps that invoice's item, so both the run and its
        // audit row stay.
        if (hasAuditLog)
            deleted += Execute(con, tx, """
                DELETE FROM audit_log
                WHERE entity = 'DunningRun'
                  AND entity_id IN (SELECT id FROM temp_demo_dunning_run_ids)
                  AND NOT EXISTS (SELECT 1 FROM dunning_documents d WHERE d.run_id = audit_log.entity_id)
                  AND NOT EXISTS (SELECT 1 FROM dunning_run_items ri WHERE ri.run_id = audit_log.entity_id);
                """);
        deleted += Execute(con, tx, """
            DELETE FROM dunning_runs
            WHERE id IN (SELECT id FROM temp_demo_dunning_run_ids)
              AND NOT EXISTS (SELECT 1 FROM dunning_documents d WHERE d.run_id = dunning_runs.id)
              AND NOT EXISTS (SELECT 1 FROM dunning_run_items ri WHERE ri.run_id = dunning_runs.id);
            """);

        // The demo lines are gone by now, so any invoice or quote line still naming a product
        // belongs to real data; those products are kept, and their translations are kept under the
        // same test.
        deleted += Execute(con, tx, """
            DELETE FROM product_translations
            WHERE product_id IN (
                SELECT d.id
                FROM temp_demo_product_ids d
                WHERE NOT EXISTS (SELECT 1 FROM invoice_lines il WHERE il.product_id = d.id)
                  AND NOT EXISTS (SELECT 1 FROM quote_lines ql WHERE ql.product_id = d.id)
            );
            """);

        deleted += Execute(con, tx, """
            DELETE FROM products
            WHERE id IN (
                SELECT d.id
                FROM temp_demo_product_ids d
                WHERE NOT EXISTS (SELECT 1 FROM invoice_lines il WHERE il.product_id = d.id)
                  AND NOT EXISTS (SELECT 1 FROM quote_lines ql WHERE ql.product_id = d.id)
            );
            """);

        // Demo products that survived the delete lose their flag, so they become regular data and
        // stop being counted. Their row count is not added to deleted.
        Execute(con, tx, """
            UPDATE products
            SET is_demo = 0
            WHERE id IN (SELECT id FROM temp_demo_product_ids)
              AND is_demo = 1;
            """);

        // Customers that still have invoices or quotes are kept, and the update below clears their
        // flag.
        deleted += Execute(con, tx, """
            DELETE FROM customers
            WHERE id IN (
                SELECT d.id
                FROM temp_demo_customer_ids d
                WHERE NOT EXISTS (SELECT 1 FROM invoices i WHERE i.customer_id = d.id)
                  AND NOT EXISTS (SELECT 1 FROM quotes q WHERE q.customer_id = d.id)
            );
            """);
        Execute(con, tx, """
            UPDATE customers
            SET is_demo = 0
            WHERE id IN (SELECT id FROM temp_demo_customer_ids)
              AND is_demo = 1;
            """);

        // A year closing is deleted only when nothing for that year remains: no position, and no
        // entry, payment or invoice in that year. printf('%04d', year) pads the year to four
        // digits, for example 987 becomes '0987', to match the first four characters of the stored
        // date text.
        deleted += Execute(con, tx, """
            DELETE FROM financial_year_closings
            WHERE year IN (SELECT year FROM temp_demo_financial_years)
              AND NOT EXISTS (SELECT 1 FROM financial_year_positions p WHERE p.year = financial_year_closings.year)
              AND NOT EXISTS (SELECT 1 FROM financial_entries f WHERE substr(f.entry_date, 1, 4) = printf('%04d', financial_year_closings.year))
              AND NOT EXISTS (SELECT 1 FROM payments p WHERE substr(p.payment_date, 1, 4) = printf('%04d', financial_year_closings.year))
              AND NOT EXISTS (SELECT 1 FROM invoices i WHERE substr(i.invoice_date, 1, 4) = printf('%04d', financial_year_closings.year));
            """);

        // This removes any audit rows for demo years whose closing row was deleted above.
        if (hasAuditLog)
            deleted += Execute(con, tx, """
                DELETE FROM audit_log
                WHERE entity = 'FinancialYear'
                  AND entity_id IN (SELECT year FROM temp_demo_financial_years)
                  AND NOT EXISTS (SELECT 1 FROM financial_year_closings y WHERE y.year = audit_log.entity_id);
                """);
        // This also removes the seeded marker rows for demo years whose closing row was kept, so
        // those years no longer count as demo.
        if (hasAuditLog)
            deleted += Execute(con, tx, """
                DELETE FROM audit_log
                WHERE entity = 'FinancialYear'
                  AND entity_id IN (SELECT year FROM temp_demo_financial_years)
                  AND action = $action;
                """, ("$action", DemoDataMarkers.SeededAuditAction));

        // The temp tables are not deleted explicitly; they belong to this connection and disappear
        // when it is disposed.
        tx.Commit();
        AppLog.Warning($"Demo-data removal completed. RemovedRecords={deleted}");
        return deleted;
    }

    /// <summary>
    /// Each getter runs a separate query on its own connection, outside any removal transaction.
    /// </summary>
    public IReadOnlySet<int> GetDemoCustomerIds() => GetDemoIds("customers");
    public IReadOnlySet<int> GetDemoProductIds() => GetDemoIds("products");
    public IReadOnlySet<int> GetDemoInvoiceIds() => GetDemoIds("invoices");
    public IReadOnlySet<int> GetDemoQuoteIds() => GetDemoIds("quotes");

    /// <summary>
    /// Each temp table is dropped and then recreated, so it starts empty even if the same
    /// connection was used before. INTEGER PRIMARY KEY rejects repeated IDs. Payment, dunning
    /// document and dunning run IDs are derived from the demo invoice IDs, so the invoice table
    /// must be filled first.
    /// </summary>
    private static void CreateDemoIdSnapshot(SqliteConnection con, SqliteTransaction tx, bool hasAuditLog)
    {
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_customer_ids; CREATE TEMP TABLE temp_demo_customer_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_product_ids; CREATE TEMP TABLE temp_demo_product_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_invoice_ids; CREATE TEMP TABLE temp_demo_invoice_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_quote_ids; CREATE TEMP TABLE temp_demo_quote_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_payment_ids; CREATE TEMP TABLE temp_demo_payment_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_dunning_document_ids; CREATE TEMP TABLE temp_demo_dunning_document_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_dunning_run_ids; CREATE TEMP TABLE temp_demo_dunning_run_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_financial_entry_ids; CREATE TEMP TABLE temp_demo_financial_entry_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_financial_year_position_ids; CREATE TEMP TABLE temp_demo_financial_year_position_ids(id INTEGER PRIMARY KEY);");
        Execute(con, tx, "DROP TABLE IF EXISTS temp.temp_demo_financial_years; CREATE TEMP TABLE temp_demo_financial_years(year INTEGER PRIMARY KEY);");

        Execute(con, tx, "INSERT INTO temp_demo_customer_ids SELECT id FROM customers WHERE is_demo = 1;");
        Execute(con, tx, "INSERT INTO temp_demo_product_ids SELECT id FROM products WHERE is_demo = 1;");
        Execute(con, tx, "INSERT INTO temp_demo_invoice_ids SELECT id FROM invoices WHERE is_demo = 1;");
        Execute(con, tx, "INSERT INTO temp_demo_quote_ids SELECT id FROM quotes WHERE is_demo = 1;");
        Execute(con, tx, "INSERT INTO temp_demo_payment_ids SELECT id FROM payments WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);");
        Execute(con, tx, "INSERT INTO temp_demo_dunning_document_ids SELECT id FROM dunning_documents WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);");
        // A run can be reached through both documents and items; UNION merges those matches before
        // they are inserted.
        Execute(con, tx, """
            INSERT OR IGNORE INTO temp_demo_dunning_run_ids
            SELECT run_id FROM dunning_documents WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids)
            UNION
            SELECT run_id FROM dunning_run_items WHERE invoice_id IN (SELECT id FROM temp_demo_invoice_ids);
            """);

        // Without audit_log, the three audit-based tables stay empty, so later statements that
        // read them match nothing.
        if (!hasAuditLog)
            return;

        // An entry counts as demo when at least one audit row with the seeded action refers to it,
        // whatever its other audit rows say.
        Execute(con, tx, """
            INSERT INTO temp_demo_financial_entry_ids
            SELECT f.id
            FROM financial_entries f
            WHERE EXISTS(
                SELECT 1 FROM audit_log a
                WHERE a.entity = 'FinancialEntry'
                  AND a.entity_id = f.id
                  AND a.action = $action);
            """, ("$action", DemoDataMarkers.SeededAuditAction));

        Execute(con, tx, """
            INSERT INTO temp_demo_financial_year_position_ids
            SELECT p.id
            FROM financial_year_positions p
            WHERE EXISTS(
                SELECT 1 FROM audit_log a
                WHERE a.entity = 'FinancialYearPosition'
                  AND a.entity_id = p.id
                  AND a.action = $action);
            """, ("$action", DemoDataMarkers.SeededAuditAction));

        Execute(con, tx, """
            INSERT INTO temp_demo_financial_years
            SELECT y.year
            FROM financial_year_closings y
            WHERE EXISTS(
                SELECT 1 FROM audit_log a
                WHERE a.entity = 'FinancialYear'
                  AND a.entity_id = y.year
                  AND a.action = $action);
            """, ("$action", DemoDataMarkers.SeededAuditAction));
    }

    /// <summary>
    /// The invoice number and quote number columns are cleared together with their ID columns, so
    /// no copy of a removed document's number is left behind.
    /// </summary>
    private static void ClearReferencesToDemoDocuments(SqliteConnection con, SqliteTransaction tx)
    {
        Execute(con, tx, """
            UPDATE bank_import_entries
            SET booked_payment_id = NULL
            WHERE booked_payment_id IN (SELECT id FROM temp_demo_payment_ids);
            """);

        Execute(con, tx, """
            UPDATE bank_import_entries
            SET matched_invoice_id = NULL,
                matched_invoice_no = NULL
            WHERE matched_invoice_id IN (SELECT id FROM temp_demo_invoice_ids);
            """);

        Execute(con, tx, """
            UPDATE quotes
            SET converted_invoice_id = NULL
            WHERE converted_invoice_id IN (SELECT id FROM temp_demo_invoice_ids);
            """);

        Execute(con, tx, """
            UPDATE invoices
            SET source_quote_id = NULL,
                source_quote_no = NULL
            WHERE source_quote_id IN (SELECT id FROM temp_demo_quote_ids);
            """);
    }

    /// <summary>
    /// The table name is joined directly into the SQL text and cannot be bound as a parameter. Any
    /// SqliteException is logged and turned into an empty set, so a failed query looks the same as
    /// having no demo rows.
    /// </summary>
    private IReadOnlySet<int> GetDemoIds(string tableName)
    {
        try
        {
            using var con = _factory.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT id FROM " + tableName + " WHERE is_demo = 1;";
            var result = new HashSet<int>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                result.Add(reader.GetInt32(0));
            return result;
        }
        catch (SqliteException ex)
        {
            AppLog.Error(ex, nameof(GetDemoIds));
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// The table and idColumn values are placed into the SQL text, while entity and action are
    /// bound as parameters. For example, ("financial_year_closings", "FinancialYear", "year")
    /// counts the closings that have a seeded FinancialYear audit row.
    /// </summary>
    private static int CountMarkedRows(SqliteConnection con, string table, string entity, string idColumn)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"""
            SELECT COUNT(*)
            FROM {table} t
            WHERE EXISTS(
                SELECT 1 FROM audit_log a
                WHERE a.entity=$entity
                  AND a.entity_id=t.{idColumn}
                  AND a.action=$action);
            """;
        cmd.Parameters.AddValue("$entity", entity);
        cmd.Parameters.AddValue("$action", DemoDataMarkers.SeededAuditAction);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Only entries of type 'table' in sqlite_master count, so a view with the same name is not
    /// taken as the table.
    /// </summary>
    private static bool TableExists(SqliteConnection con, string table)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table;";
        cmd.Parameters.AddValue("$table", table);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Every statement is run on the shared transaction. The result is ExecuteNonQuery's count of
    /// changed rows, which RemoveDemoData adds up for its deletes.
    /// </summary>
    private static int Execute(SqliteConnection con, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddValue(name, value);
        return cmd.ExecuteNonQuery();
    }
}

/*
 * Stores dunning (payment reminder) data in SQLite: the level rules, the runs, and the per-invoice
 * reminder documents with their run items. A run is created first. For each invoice, a document
 * row is reserved as pending, then either completed or failed, and each outcome is logged as a run
 * item. CompleteRun then closes the run with its counts. Completing a document also adds its fee
 * to the invoice in the same transaction. A document can carry a hashed JSON snapshot of the data
 * it was rendered from, which GetSourceSnapshot verifies and returns so the document can be
 * produced again.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class DunningRepository
{
    /// <summary>
    /// Used both to write and to read snapshot JSON, so a stored snapshot deserializes with the
    /// same camel-case property names it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Holds a serialized snapshot: the renderer version, the uppercase hex SHA-256 of the JSON,
    /// and the JSON itself. Source keeps the snapshot object so AddDocumentParameters can take the
    /// stored amounts and dates from it instead of from the candidate.
    /// </summary>
    private sealed record SerializedDunningSnapshot(
        int Version,
        string Hash,
        string Json,
        DunningDocumentSnapshot? Source);

    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// Optional; when null, SaveRules writes no audit entry.
    /// </summary>
    private readonly IAuditLogRepository? _audit;

    /// <summary>
    /// Builds a repository without audit logging.
    /// </summary>
    public DunningRepository(SqliteConnectionFactory factory) : this(factory, null)
    {
    }

    public DunningRepository(SqliteConnectionFactory factory, IAuditLogRepository? audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Returns one rule per dunning_levels row, ordered by level; an empty table gives an empty
    /// list. Fees are rounded to two decimals away from zero, so a stored 12.345 reads back as
    /// 12.35.
    /// </summary>
    public IReadOnlyList<DunningLevelRule> GetRules()
    {
        var rules = new List<DunningLevelRule>();
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM dunning_levels ORDER BY level";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rules.Add(new DunningLevelRule
            {
                Level = (DunningLevel)reader.GetInt32(reader.GetOrdinal("level")),
                Name = DbUtils.GetStringOrEmpty(reader, "name"),
                IsEnabled = reader.GetInt32(reader.GetOrdinal("is_enabled")) != 0,
                TriggerDays = reader.GetInt32(reader.GetOrdinal("trigger_days")),
                PaymentTermDays = reader.GetInt32(reader.GetOrdinal("payment_term_days")),
                Fee = Math.Round(DbUtils.GetDecimalSafe(reader, "fee"), 2, MidpointRounding.AwayFromZero),
                BodyDe = DbUtils.GetStringOrEmpty(reader, "body_de"),
                BodyFr = DbUtils.GetStringOrEmpty(reader, "body_fr"),
                BodyIt = DbUtils.GetStringOrEmpty(reader, "body_it"),
                BodyEn = DbUtils.GetStringOrEmpty(reader, "body_en")
            });
        }

        return rules;
    }

    /// <summary>
    /// Upserts each rule keyed by level inside one transaction. Rules with level None are dropped
    /// before anything is written.
    /// </summary>
    public void SaveRules(IEnumerable<DunningLevelRule> rules)
    {
        var supported = rules.Where(x => x.Level != DunningLevel.None).ToList();
        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        foreach (var rule in supported)
        {
            // Validation runs inside the loop, after earlier rules may already have been upserted.
            // A throw leaves the transaction uncommitted, and disposing it rolls back every row
            // written so far.
            if (rule.TriggerDays < 0 || rule.PaymentTermDays < 0 || rule.Fee < 0)
            {
                throw new InvalidOperationException(AppText.T("DunningNonNegativeValuesRequired"));
            }

            // decimal.Round uses banker's rounding, but any fee with a third nonzero decimal still
            // differs from its rounded value: 12.345 becomes 12.34 and is rejected, while 12.30
            // passes.
            if (decimal.Round(rule.Fee, 2) != rule.Fee)
            {
                throw new InvalidOperationException(AppText.T("DunningFeeTwoDecimalsRequired"));
            }

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO dunning_levels(level,name,is_enabled,trigger_days,payment_term_days,fee,body_de,body_fr,body_it,body_en)
VALUES($level,$name,$enabled,$trigger,$terms,$fee,$de,$fr,$it,$en)
ON CONFLICT(level) DO UPDATE SET
 name=excluded.name,is_enabled=excluded.is_enabled,trigger_days=excluded.trigger_days,
 payment_term_days=excluded.payment_term_days,fee=excluded.fee,body_de=excluded.body_de,
 body_fr=excluded.body_fr,body_it=excluded.body_it,body_en=excluded.body_en;
""";
            cmd.Parameters.AddValue("$level", (int)rule.Level);
            // Only the name is trimmed; the four body texts are stored as given.
            cmd.Parameters.AddValue("$name", rule.Name.Trim());
            cmd.Parameters.AddValue("$enabled", rule.IsEnabled ? 1 : 0);
            cmd.Parameters.AddValue("$trigger", rule.TriggerDays);
            cmd.Parameters.AddValue("$terms", rule.PaymentTermDays);
            cmd.Parameters.AddValue("$fee", rule.Fee);
            cmd.Parameters.AddValue("$de", rule.BodyDe);
            cmd.Parameters.AddValue("$fr", rule.BodyFr);
            cmd.Parameters.AddValue("$it", rule.BodyIt);
            cmd.Parameters.AddValue("$en", rule.BodyEn);
            cmd.ExecuteNonQuery();
        }

        // The audit entry is written only after the commit succeeds, and only when at least one
        // rule was saved. For levels 1, 2 and 3 the detail reads "Count=3; Levels=1,2,3", with
        // entity id 0.
        tx.Commit();
        if (supported.Count > 0)
        {
            var levels = string.Join(
                ",",
                supported.Select(x => ((int)x.Level).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            _audit?.Add(
                "DunningSettings",
                0,
                "RulesUpdated",
                $"Count={supported.Count}; Levels={levels}");
        }
    }

    /// <summary>
    /// Lists documents, newest reminder date first with ties broken by descending id, optionally
    /// for one invoice. Inner joins drop documents whose run, invoice or customer row is missing.
    /// The output directory is the document's own pdf_output_directory, or the run's directory when
    /// that is null.
    /// </summary>
    public IReadOnlyList<DunningDocument> GetDocuments(int? invoiceId = null)
    {
        var documents = new List<DunningDocument>();
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        // The two SQL texts differ only in the invoice filter. The parameter is added only when
        // the filtered text is chosen.
        cmd.CommandText = invoiceId is null
            ? """
SELECT d.*, i.invoice_no, c.name AS customer_name, COALESCE(d.pdf_output_directory,r.output_directory) AS output_directory
FROM dunning_documents d
JOIN dunning_runs r ON r.id=d.run_id
JOIN invoices i ON i.id=d.invoice_id
JOIN customers c ON c.id=i.customer_id
ORDER BY d.reminder_date DESC, d.id DESC;
"""
            : """
SELECT d.*, i.invoice_no, c.name AS customer_name, COALESCE(d.pdf_output_directory,r.output_directory) AS output_directory
FROM dunning_documents d
JOIN dunning_runs r ON r.id=d.run_id
JOIN invoices i ON i.id=d.invoice_id
JOIN customers c ON c.id=i.customer_id
WHERE d.invoice_id=$invoice_id
ORDER BY d.reminder_date DESC, d.id DESC;
""";
        if (invoiceId is not null)
        {
            cmd.Parameters.AddValue("$invoice_id", invoiceId.Value);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            documents.Add(MapDocument(reader));
        }

        return documents;
    }

    /// <summary>
    /// Unlike GetDocuments, invoice and customer are left-joined, so a document whose invoice or
    /// customer row is gone still loads with empty invoice number and customer name. The run row is
    /// still required. Returns null when no row matches.
    /// </summary>
    public DunningDocument? GetDocumentById(int documentId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT d.*,
       COALESCE(i.invoice_no,'') AS invoice_no,
       COALESCE(c.name,'') AS customer_name,
       COALESCE(d.pdf_output_directory,r.output_directory) AS output_directory
FROM dunning_documents d
JOIN dunning_runs r ON r.id=d.run_id
LEFT JOIN invoices i ON i.id=d.invoice_id
LEFT JOIN customers c ON c.id=i.customer_id
WHERE d.id=$id;
""";
        cmd.Parameters.AddValue("$id", documentId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapDocument(reader) : null;
    }

    /// <summary>
    /// Reuses GetDocuments, then keeps completed documents only and reorders them by ascending
    /// level instead of by date.
    /// </summary>
    public IReadOnlyList<DunningDocument> GetCompletedDocuments(int invoiceId)
    {
        return GetDocuments(invoiceId)
            .Where(x => x.Status == DunningDocumentStatus.Completed)
            .OrderBy(x => x.Level)
            .ToList();
    }

    /// <summary>
    /// Runs the financial period guard for the run date before anything is written, then inserts a
    /// run in Running status. The cutoff date is set to the run date, and the new row id is
    /// returned.
    /// </summary>
    public int CreateRun(DateOnly runDate, string outputDirectory)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        FinancialPeriodGuard.EnsureOpen(con, null, runDate);
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
INSERT INTO dunning_runs(run_date,cutoff_date,output_directory,status)
VALUES($date,$date,$directory,$status);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddValue("$date", runDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$directory", outputDirectory);
        cmd.Parameters.AddValue("$status", (int)DunningRunStatus.Running);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Reserves a document without a source snapshot.
    /// </summary>
    public DunningDocumentReservation ReserveDocument(
        int runId,
        Invoice invoice,
        DunningCandidate candidate,
        string pdfFileName)
    {
        return ReserveDocument(runId, invoice, candidate, pdfFileName, null);
    }

    /// <summary>
    /// Finds or creates the single document row for this invoice and the candidate's level, all
    /// inside one transaction. A completed document is returned untouched, with the second
    /// reservation flag set. A pending document changed within the last 15 minutes is returned
    /// untouched, with the third flag set. Any other existing row is overwritten and reset to
    /// pending. When no row exists, a new pending row is inserted. The snapshot is serialized and
    /// hashed before the connection opens.
    /// </summary>
    public DunningDocumentReservation ReserveDocument(
        int runId,
        Invoice invoice,
        DunningCandidate candidate,
        string pdfFileName,
        DunningDocumentSnapshot? sourceSnapshot)
    {
        var serializedSnapshot = SerializeSnapshot(sourceSnapshot);
        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        // The run's output directory is copied onto the document, so the document keeps it even if
        // the run's value changes later.
        var outputDirectory = GetRunOutputDirectory(con, tx, runId);
        int? existingDocumentId = null;
        DunningDocumentStatus? existingStatus = null;
        var hasActivePendingDocument = false;
        using (var existing = con.CreateCommand())
        {
            existing.Transaction = tx;
            // The 15-minute window uses updated_at, falling back to created_at, compared in
            // SQLite's clock. For example, a pending row last touched 20 minutes ago is not active
            // and gets taken over. A pending row touched 5 minutes ago is left to whoever reserved
            // it.
            existing.CommandText = """
SELECT id,status,
       CASE WHEN status=$pending AND COALESCE(updated_at,created_at) >= datetime('now','-15 minutes') THEN 1 ELSE 0 END AS active_pending
FROM dunning_documents
WHERE invoice_id=$invoice AND level=$level;
""";
            existing.Parameters.AddValue("$pending", (int)DunningDocumentStatus.Pending);
            existing.Parameters.AddValue("$invoice", invoice.Id);
            existing.Parameters.AddValue("$level", (int)candidate.Rule.Level);
            using var reader = existing.ExecuteReader();
            // Only the first matching row is read, so one document per invoice and level is
            // assumed.
            if (reader.Read())
            {
                existingDocumentId = reader.GetInt32(0);
                existingStatus = (DunningDocumentStatus)reader.GetInt32(1);
                hasActivePendingDocument = reader.GetInt32(2) != 0;
            }
        }

        if (existingDocumentId.HasValue && existingStatus == DunningDocumentStatus.Completed)
        {
            tx.Commit();
            return new DunningDocumentReservation(existingDocumentId.Value, true, false);
        }

        if (existingDocumentId.HasValue && hasActivePendingDocument)
        {
            tx.Commit();
            return new DunningDocumentReservation(existingDocumentId.Value, false, true);
        }

        // Reaching here means the existing row is in error status, or pending but older than the
        // window. The update clears pdf_hash and error_message and moves the row to this run, so
        // later calls to CompleteDocument or FailDocument with this run id can match it.
        if (existingDocumentId.HasValue)
        {
            using var update = con.CreateCommand();
            update.Transaction = tx;
            update.CommandText = """
UPDATE dunning_documents
SET run_id=$run,reminder_date=$date,payment_deadline=$deadline,invoice_amount=$invoice_amount,
    paid_amount=$paid,open_amount_before_fee=$open,fee=$fee,total_due=$total,currency=$currency,
    pdf_file_name=$file,pdf_output_directory=$output_directory,pdf_hash=NULL,status=$status,error_message=NULL,
    source_snapshot_version=$snapshot_version,source_snapshot_hash=$snapshot_hash,source_snapshot_json=$snapshot_json,
    updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
""";
            AddDocumentParameters(
                update,
                runId,
                invoice,
                candidate,
                pdfFileName,
                outputDirectory,
                serializedSnapshot);
            update.Parameters.AddValue("$id", existingDocumentId.Value);
            update.ExecuteNonQuery();
            tx.Commit();
            return new DunningDocumentReservation(existingDocumentId.Value, false, false);
        }

        // No row exists for this invoice and level, so a new pending row is inserted and its rowid
        // is returned as the document id.
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO dunning_documents(run_id,invoice_id,level,reminder_date,payment_deadline,invoice_amount,paid_amount,
 open_amount_before_fee,fee,total_due,currency,pdf_file_name,pdf_output_directory,status,
 source_snapshot_version,source_snapshot_hash,source_snapshot_json)
VALUES($run,$invoice,$level,$date,$deadline,$invoice_amount,$paid,$open,$fee,$total,$currency,$file,$output_directory,$status,
 $snapshot_version,$snapshot_hash,$snapshot_json);
SELECT last_insert_rowid();
""";
        AddDocumentParameters(
            cmd,
            runId,
            invoice,
            candidate,
            pdfFileName,
            outputDirectory,
            serializedSnapshot);
        var documentId = Convert.ToInt32(cmd.ExecuteScalar());
        tx.Commit();
        return new DunningDocumentReservation(documentId, false, false);
    }

    /// <summary>
    /// Marks a reserved pending document as completed and adds its fee to the invoice, in one
    /// transaction. Both writes commit together or neither does. The document must belong to the
    /// given run, or the call throws.
    /// </summary>
    public void CompleteDocument(int documentId, int runId, string pdfHash)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        int invoiceId;
        decimal fee;
        DunningDocumentStatus status;
        using (var read = con.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT invoice_id,fee,status FROM dunning_documents WHERE id=$id AND run_id=$run";
            read.Parameters.AddValue("$id", documentId);
            read.Parameters.AddValue("$run", runId);
            using var reader = read.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException(AppText.T("ErrorDunningReservedDocumentNotFound"));
            }

            invoiceId = reader.GetInt32(reader.GetOrdinal("invoice_id"));
            fee = DbUtils.GetDecimalSafe(reader, "fee");
            status = (DunningDocumentStatus)reader.GetInt32(reader.GetOrdinal("status"));
        }

        // Completing an already completed document returns without touching the invoice, so a
        // repeated call never adds the fee twice.
        if (status == DunningDocumentStatus.Completed)
        {
            tx.Commit();
            return;
        }

        // The period guard only runs when a fee is actually posted, and only when the run's date
        // parses as yyyy-MM-dd. An unparsable or missing date skips the check.
        if (fee != 0m)
        {
            using var period = con.CreateCommand();
            period.Transaction = tx;
            period.CommandText = "SELECT run_date FROM dunning_runs WHERE id=$run";
            period.Parameters.AddValue("$run", runId);
            if (period.ExecuteScalar() is string runDateRaw
                && DateOnly.TryParseExact(
                    runDateRaw,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var runDate))
            {
                FinancialPeriodGuard.EnsureOpen(con, tx, runDate);
            }
        }

        // For example, a 20.00 fee raises both reminder_fee and total_gross by 20.00, so a 500.00
        // invoice becomes 520.00. This runs even when the fee is zero, which still updates
        // updated_at.
        using (var addFee = con.CreateCommand())
        {
            addFee.Transaction = tx;
            addFee.CommandText = """
UPDATE invoices
SET reminder_fee=reminder_fee+$fee,total_gross=total_gross+$fee,updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
""";
            addFee.Parameters.AddValue("$fee", fee);
            addFee.Parameters.AddValue("$id", invoiceId);
            addFee.ExecuteNonQuery();
        }

        using (var complete = con.CreateCommand())
        {
            complete.Transaction = tx;
            // The status=pending condition makes this match only while the row is pending. A row
            // in error status passes the completed check above but fails here, so the call throws
            // and the fee update rolls back with the uncommitted transaction.
            complete.CommandText = """
UPDATE dunning_documents
SET pdf_hash=$hash,status=$completed,error_message=NULL,updated_at=CURRENT_TIMESTAMP
WHERE id=$id AND run_id=$run AND status=$pending;
""";
            complete.Parameters.AddValue("$hash", pdfHash);
            complete.Parameters.AddValue("$completed", (int)DunningDocumentStatus.Completed);
            complete.Parameters.AddValue("$pending", (int)DunningDocumentStatus.Pending);
            complete.Parameters.AddValue("$id", documentId);
            complete.Parameters.AddValue("$run", runId);
            if (complete.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(AppText.T("ErrorDunningDocumentCompletionFailed"));
            }
        }

        tx.Commit();
    }

    /// <summary>
    /// Moves a pending document of the given run to error status with the message. Rows that are
    /// not pending, or belong to another run, are left unchanged without any error.
    /// </summary>
    public void FailDocument(int documentId, int runId, string error)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE dunning_documents
SET status=$status,error_message=$error,updated_at=CURRENT_TIMESTAMP
WHERE id=$id AND run_id=$run AND status=$pending;
""";
        cmd.Parameters.AddValue("$status", (int)DunningDocumentStatus.Error);
        cmd.Parameters.AddValue("$error", error);
        cmd.Parameters.AddValue("$id", documentId);
        cmd.Parameters.AddValue("$run", runId);
        cmd.Parameters.AddValue("$pending", (int)DunningDocumentStatus.Pending);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Records one invoice's outcome within a run. A null reason or document id is stored as NULL.
    /// </summary>
    public void AddRunItem(int runId, int invoiceId, DunningLevel level, DunningRunItemResult result, string? reason, int? documentId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
INSERT INTO dunning_run_items(run_id,invoice_id,proposed_level,result,reason,dunning_document_id)
VALUES($run,$invoice,$level,$result,$reason,$document);
""";
        cmd.Parameters.AddValue("$run", runId);
        cmd.Parameters.AddValue("$invoice", invoiceId);
        cmd.Parameters.AddValue("$level", (int)level);
        cmd.Parameters.AddValue("$result", (int)result);
        cmd.Parameters.AddValue("$reason", (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddValue("$document", documentId.HasValue ? documentId.Value : DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the run with its counts. Any error count above zero marks the run Failed, even if
    /// documents were also generated.
    /// </summary>
    public void CompleteRun(int runId, int generated, int skipped, int errors)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE dunning_runs
SET completed_at=CURRENT_TIMESTAMP,status=$status,generated_count=$generated,skipped_count=$skipped,error_count=$errors
WHERE id=$id;
""";
        cmd.Parameters.AddValue("$status", errors > 0 ? (int)DunningRunStatus.Failed : (int)DunningRunStatus.Completed);
        cmd.Parameters.AddValue("$generated", generated);
        cmd.Parameters.AddValue("$skipped", skipped);
        cmd.Parameters.AddValue("$errors", errors);
        cmd.Parameters.AddValue("$id", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds one row per invoice, excluding invoice status values 0 and 7, ordered by due date
    /// then invoice number. Each row carries the open amount, the current dunning level, and when
    /// the next level would be due. Only documents with status value 1 count toward the level, the
    /// document count and the last reminder date and deadline. The rules are loaded first, on their
    /// own connection.
    /// </summary>
    public IReadOnlyList<DunningStatusRow> GetStatusRows()
    {
        var rules = GetRules().ToDictionary(x => x.Level);
        var rows = new List<DunningStatusRow>();
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT i.id,i.is_demo,i.invoice_no,c.name,i.status,i.currency,i.total_gross,i.due_date,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id AND COALESCE(p.is_cancelled,0)=0),0) AS paid_amount,
       COALESCE((SELECT MAX(d.level) FROM dunning_documents d WHERE d.invoice_id=i.id AND d.status=1),0) AS dunning_level,
       (SELECT COUNT(*) FROM dunning_documents d WHERE d.invoice_id=i.id AND d.status=1) AS produced_document_count,
       (SELECT d.reminder_date FROM dunning_documents d WHERE d.invoice_id=i.id AND d.status=1 ORDER BY d.level DESC LIMIT 1) AS last_date,
       (SELECT d.payment_deadline FROM dunning_documents d WHERE d.invoice_id=i.id AND d.status=1 ORDER BY d.level DESC LIMIT 1) AS last_deadline,
       i.dunning_blocked,i.dunning_block_reason,i.dunning_blocked_until
FROM invoices i
JOIN customers c ON c.id=i.customer_id
WHERE i.status NOT IN (0,7)
ORDER BY i.due_date,i.invoice_no;
""";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var blocked = reader.GetInt32(reader.GetOrdinal("dunning_blocked")) != 0;
            var blockedUntil = reader.IsDBNull(reader.GetOrdinal("dunning_blocked_until")) ? null : (DateOnly?)DbUtils.GetDateOnly(reader, "dunning_blocked_until");
            var level = (DunningLevel)reader.GetInt32(reader.GetOrdinal("dunning_level"));
            var dueDate = DbUtils.GetDateOnly(reader, "due_date");
            var lastDeadline = reader.IsDBNull(reader.GetOrdinal("last_deadline")) ? null : (DateOnly?)DbUtils.GetDateOnly(reader, "last_deadline");
            var status = (InvoiceStatus)reader.GetInt32(reader.GetOrdinal("status"));
            // Clamped at zero, so an overpaid invoice (total 1000, paid 1200) shows 0 open rather
            // than -200.
            var open = Math.Max(0m, DbUtils.GetDecimalSafe(reader, "total_gross") - DbUtils.GetDecimalSafe(reader, "paid_amount"));
            var next = DunningLevel.None;
            DateOnly? nextDate = null;
            // A next date is only computed for unpaid invoices with money still open, and only
            // when a rule exists and is enabled for the level after the current one. Otherwise
            // NextActionDate stays null.
            if (status != InvoiceStatus.Paid && open > 0m)
            {
                next = level + 1;
                if (rules.TryGetValue(next, out var rule) && rule.IsEnabled)
                {
                    // Counts from the last reminder's payment deadline, or from the invoice due
                    // date when no reminder exists yet. For example, an invoice with no reminder
                    // and a 10-day trigger is due for level 1 ten days after its due date.
                    nextDate = (lastDeadline ?? dueDate).AddDays(rule.TriggerDays);
                }
            }

            rows.Add(new DunningStatusRow
            {
                InvoiceId = reader.GetInt32(reader.GetOrdinal("id")),
                IsDemo = reader.GetInt32(reader.GetOrdinal("is_demo")) != 0,
                InvoiceNo = DbUtils.GetStringOrEmpty(reader, "invoice_no"),
                CustomerName = DbUtils.GetStringOrEmpty(reader, "name"),
                PaymentStatus = status,
                DunningLevel = level,
                ProducedDocumentCount = reader.GetInt32(reader.GetOrdinal("produced_document_count")),
                LastReminderDate = reader.IsDBNull(reader.GetOrdinal("last_date")) ? null : DbUtils.GetDateOnly(reader, "last_date"),
                LastPaymentDeadline = lastDeadline,
                NextActionDate = nextDate,
                OpenAmount = open,
                Currency = DbUtils.GetStringOrEmpty(reader, "currency"),
                IsBlocked = blocked && (blockedUntil is null || blockedUntil.Value >= DateOnly.FromDateTime(DateTime.Today)),
                BlockReason = DbUtils.GetNullableString(reader, "dunning_block_reason")
            });
        }

        return rows;
    }

    /// <summary>
    /// Loads and verifies a document's stored snapshot. It throws when the document is missing or
    /// has no snapshot JSON. It also throws when the stored hash is blank or differs from the
    /// SHA-256 of the JSON, or when the JSON does not deserialize to a snapshot whose renderer
    /// version equals the stored version.
    /// </summary>
    public DunningDocumentSnapshot? GetSourceSnapshot(int documentId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT source_snapshot_version,source_snapshot_hash,source_snapshot_json FROM dunning_documents WHERE id=$id";
        cmd.Parameters.AddValue("$id", documentId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException(AppText.T("ErrorDunningDocumentNotFound"));
        }

        if (reader.IsDBNull(2))
        {
            throw new InvalidOperationException(AppText.T("DunningRegenerateLegacyUnavailable"));
        }

        // A missing version reads as 0, so it only passes if the deserialized renderer version is
        // also 0.
        var version = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
        var hash = reader.IsDBNull(1) ? null : reader.GetString(1);
        var snapshotJson = reader.GetString(2);
        var actualHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshotJson)));
        // The comparison ignores case, so a lowercase hex hash matches the uppercase form
        // Convert.ToHexString produces.
        if (string.IsNullOrWhiteSpace(hash)
            || !string.Equals(hash, actualHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(AppText.T("ErrorDunningSnapshotIntegrity"));
        }

        var snapshot = JsonSerializer.Deserialize<DunningDocumentSnapshot>(
            snapshotJson,
            SnapshotJsonOptions);
        if (snapshot is null || snapshot.RendererVersion != version)
        {
            throw new InvalidDataException(AppText.T("ErrorDunningSnapshotInvalid"));
        }

        return snapshot;
    }

    public void UpdatePdfLocation(
        int documentId,
        string outputDirectory,
        string historicalFileName)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE dunning_documents
SET pdf_file_name=$file,pdf_output_directory=$directory,updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
""";
        cmd.Parameters.AddValue("$file", historicalFileName);
        cmd.Parameters.AddValue("$directory", outputDirectory);
        cmd.Parameters.AddValue("$id", documentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null for no snapshot. That makes the document's three snapshot columns NULL, and
    /// GetSourceSnapshot later rejects such a document.
    /// </summary>
    private static SerializedDunningSnapshot? SerializeSnapshot(
        DunningDocumentSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }

        var json = JsonSerializer.Serialize(snapshot, SnapshotJsonOptions);
        // The hash covers the exact UTF-8 bytes of the JSON that gets stored, which
        // GetSourceSnapshot recomputes from the stored text.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        return new SerializedDunningSnapshot(snapshot.RendererVersion, hash, json, snapshot);
    }

    /// <summary>
    /// Reads inside the caller's transaction. An unknown run id yields an empty string rather than
    /// an error.
    /// </summary>
    private static string GetRunOutputDirectory(SqliteConnection con, SqliteTransaction tx, int runId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT output_directory FROM dunning_runs WHERE id=$id";
        cmd.Parameters.AddValue("$id", runId);
        return Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
    }

    /// <summary>
    /// Fills the parameters shared by the document insert and update. Every value comes from the
    /// snapshot when one is given, and from the candidate and invoice otherwise, so a regenerated
    /// document keeps its original figures. The row is always set to pending.
    /// </summary>
    private static void AddDocumentParameters(
        SqliteCommand cmd,
        int runId,
        Invoice invoice,
        DunningCandidate candidate,
        string pdfFileName,
        string outputDirectory,
        SerializedDunningSnapshot? snapshot = null)
    {
        var source = snapshot?.Source;
        // Without a snapshot, the reminder date is derived backwards from the deadline. With a
        // deadline and a 10-day payment term, it is stored as the deadline minus 10 days.
        var reminderDate = source?.ReminderDate
                           ?? candidate.PaymentDeadline.AddDays(-candidate.Rule.PaymentTermDays);
        var paymentDeadline = source?.PaymentDeadline ?? candidate.PaymentDeadline;
        var invoiceAmount = source?.InvoiceAmount ?? invoice.TotalGross;
        var paidAmount = source?.PaidAmount ?? invoice.PaidAmount;
        var openAmount = source?.OpenAmountBeforeFee ?? candidate.OpenAmount;
        var fee = source?.Fee ?? candidate.Rule.Fee;
        // Without a snapshot, the total is the open amount plus the rule fee: 480.00 open and a
        // 20.00 fee give 500.00 due.
        var totalDue = source?.TotalDue ?? candidate.OpenAmount + candidate.Rule.Fee;
        var currency = source?.Currency ?? invoice.Currency;
        var level = source?.Level ?? candidate.Rule.Level;
        var historicalFileName = source?.PdfFileName;
        // A non-blank file name from the snapshot wins over the name passed in, so a regenerated
        // document keeps its historical file name.
        var pdfFileNameToStore = string.IsNullOrWhiteSpace(historicalFileName)
            ? pdfFileName
            : historicalFileName;

        cmd.Parameters.AddValue("$run", runId);
        cmd.Parameters.AddValue("$invoice", invoice.Id);
        cmd.Parameters.AddValue("$level", (int)level);
        cmd.Parameters.AddValue("$date", reminderDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$deadline", paymentDeadline.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$invoice_amount", invoiceAmount);
        cmd.Parameters.AddValue("$paid", paidAmount);
        cmd.Parameters.AddValue("$open", openAmount);
        cmd.Parameters.AddValue("$fee", fee);
        cmd.Parameters.AddValue("$total", totalDue);
        cmd.Parameters.AddValue("$currency", currency);
        cmd.Parameters.AddValue("$file", pdfFileNameToStore);
        cmd.Parameters.AddValue("$output_directory", outputDirectory);
        cmd.Parameters.AddValue(
            "$snapshot_version",
            snapshot is null ? DBNull.Value : snapshot.Version);
        cmd.Parameters.AddValue(
            "$snapshot_hash",
            snapshot is null ? DBNull.Value : snapshot.Hash);
        cmd.Parameters.AddValue(
            "$snapshot_json",
            snapshot is null ? DBNull.Value : snapshot.Json);
        cmd.Parameters.AddValue("$status", (int)DunningDocumentStatus.Pending);
    }

    /// <summary>
    /// Expects invoice_no, customer_name and output_directory columns alongside the
    /// dunning_documents columns, as both document queries select. A NULL created_at maps to
    /// DateTime.MinValue.
    /// </summary>
    private static DunningDocument MapDocument(SqliteDataReader reader)
    {
        return new DunningDocument
        {
            Id = reader.GetInt32(reader.GetOrdinal("id")),
            RunId = reader.GetInt32(reader.GetOrdinal("run_id")),
            InvoiceId = reader.GetInt32(reader.GetOrdinal("invoice_id")),
            InvoiceNo = DbUtils.GetStringOrEmpty(reader, "invoice_no"),
            CustomerName = DbUtils.GetStringOrEmpty(reader, "customer_name"),
            Level = (DunningLevel)reader.GetInt32(reader.GetOrdinal("level")),
            ReminderDate = DbUtils.GetDateOnly(reader, "reminder_date"),
            PaymentDeadline = DbUtils.GetDateOnly(reader, "payment_deadline"),
            InvoiceAmount = DbUtils.GetDecimalSafe(reader, "invoice_amount"),
            PaidAmount = DbUtils.GetDecimalSafe(reader, "paid_amount"),
            OpenAmountBeforeFee = DbUtils.GetDecimalSafe(reader, "open_amount_before_fee"),
            Fee = DbUtils.GetDecimalSafe(reader, "fee"),
            TotalDue = DbUtils.GetDecimalSafe(reader, "total_due"),
            Currency = DbUtils.GetStringOrEmpty(reader, "currency"),
            PdfFileName = DbUtils.GetNullableString(reader, "pdf_file_name"),
            OutputDirectory = DbUtils.GetNullableString(reader, "output_directory"),
            PdfHash = DbUtils.GetNullableString(reader, "pdf_hash"),
            SourceSnapshotVersion = reader.IsDBNull(reader.GetOrdinal("source_snapshot_version"))
                ? null
                : reader.GetInt32(reader.GetOrdinal("source_snapshot_version")),
            SourceSnapshotHash = DbUtils.GetNullableString(reader, "source_snapshot_hash"),
            HasSourceSnapshot = !reader.IsDBNull(reader.GetOrdinal("source_snapshot_json")),
            PdfOutputDirectory = DbUtils.GetNullableString(reader, "pdf_output_directory"),
            Status = (DunningDocumentStatus)reader.GetInt32(reader.GetOrdinal("status")),
            ErrorMessage = DbUtils.GetNullableString(reader, "error_message"),
            CreatedAt = DbUtils.GetNullableDateTime(reader, "created_at") ?? DateTime.MinValue
        };
    }
}

/*
 * Reads and writes bookkeeping data held in SQLite. This covers a yearly cashbook merged from
 * invoice payments and manual financial entries, those entries with their VAT lines and file
 * attachments, and the yearly closing with its balance positions. Each public method opens its own
 * connection from the factory. The writing methods run inside one transaction, consult
 * FinancialPeriodGuard for every date they touch before changing rows, and add audit records only
 * after the commit succeeds. GetYearSummary is built from GetCashbook plus a separate bank-import
 * total, so a change to how cashbook rows are flagged or signed also changes the yearly figures.
 * Private helpers bind entry parameters, map reader rows into domain objects, and fall back to a
 * default member when a stored enum number is not defined.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories
{
    public sealed class FinancialRepository : IFinancialRepository
    {
        /// <summary>
        /// Supplies a new SqliteConnection for each public call; no connection is kept between
        /// calls.
        /// </summary>
        private readonly SqliteConnectionFactory _factory;
        /// <summary>
        /// Called only after tx.Commit, so an audit record is written only for changes that were
        /// committed, and a failure there does not undo the committed data.
        /// </summary>
        private readonly IAuditLogRepository _audit;

        /// <summary>
        /// Only stores both collaborators; each public method takes its connection from the factory
        /// when it runs.
        /// </summary>
        public FinancialRepository(SqliteConnectionFactory factory, IAuditLogRepository audit)
        {
            _factory = factory;
            _audit = audit;
        }

        /// <summary>
        /// Builds the cashbook of one calendar year from three queries on one connection: payments
        /// dated in the year, reversals of earlier-year payments cancelled in the year, and manual
        /// entries dated in the year. The year is matched on the first four characters of the
        /// stored date text, which is why it is bound as a four-digit string: 987 becomes "0987".
        /// </summary>
        public IReadOnlyList<CashbookRow> GetCashbook(int year)
        {
            var list = new List<CashbookRow>();

            using var con = _factory.CreateConnection();
            con.Open();

            using (var cmd = con.CreateCommand())
            {
                // Cancelled payments are still returned here; the IsCancelled expression below
                // decides whether the cancellation belongs to this year.
                cmd.CommandText = @"
SELECT p.id AS source_id,
       p.invoice_id,
       p.payment_date,
       p.amount,
       p.currency,
       p.payment_method,
       p.is_cancelled,
       p.cancelled_at,
       i.invoice_no,
       i.is_demo,
       c.name AS customer_name
FROM payments p
JOIN invoices i ON i.id=p.invoice_id
JOIN customers c ON c.id=i.customer_id
WHERE substr(p.payment_date,1,4)=$year
ORDER BY p.payment_date,p.id;";
                cmd.AddValue("$year", year.ToString("0000"));

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // IsCancelled is true only when the payment is cancelled and the cancellation
                    // does not fall in a later year. Example: paid 2025-11-03 and cancelled
                    // 2026-02-01; in the 2025 cashbook the row counts as live, and the 2026
                    // cashbook carries the reversal from the next query. Payments keep Source
                    // InvoicePayment even though they display as OtherIncome.
                    list.Add(new CashbookRow
                    {
                        Date = DbUtils.GetDateOnly(r, "payment_date"),
                        Source = CashbookSource.InvoicePayment,
                        SourceId = r.GetInt32(r.GetOrdinal("source_id")),
                        InvoiceId = r.GetInt32(r.GetOrdinal("invoice_id")),
                        DisplayType = FinancialEntryType.OtherIncome,
                        Counterparty = DbUtils.GetStringOrEmpty(r, "customer_name"),
                        Description = AppText.T("FinancialInvoiceLabel") + " " + DbUtils.GetStringOrEmpty(r, "invoice_no"),
                        Category = FinancialCategory.OtherIncome,
                        PaymentMethod = SafePaymentMethod(r.GetInt32(r.GetOrdinal("payment_method"))),
                        Amount = DbUtils.GetDecimalSafe(r, "amount"),
                        Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                        HasAttachment = false,
                        IsCancelled = r.GetInt32(r.GetOrdinal("is_cancelled")) != 0
                            && !CancelledAfterYear(DbUtils.GetNullableString(r, "cancelled_at"), year),
                        IsDemo = r.GetInt32(r.GetOrdinal("is_demo")) != 0,
                    });
                }
            }

            // A payment from an earlier year that is cancelled in this year appears
            // here as a negative reversal row on its cancellation date.
            using (var cmd = con.CreateCommand())
            {
                // Selects payments cancelled during the year whose payment date lies in an earlier
                // year; text comparison of the four-digit prefixes orders years correctly. Because
                // cancelled_at must match the year, it is never null here, which the
                // null-forgiving Value below depends on.
                cmd.CommandText = @"SELECT p.id AS source_id, p.invoice_id, p.payment_date, p.cancelled_at, p.amount, p.currency, p.payment_method,
       i.invoice_no, i.is_demo, c.name AS customer_name
FROM payments p
JOIN invoices i ON i.id=p.invoice_id
JOIN customers c ON c.id=i.customer_id
WHERE p.is_cancelled=1
  AND substr(p.cancelled_at,1,4)=$year
  AND substr(p.payment_date,1,4)<$year
ORDER BY p.cancelled_at,p.id;";
                cmd.AddValue("$year", year.ToString("0000"));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The row is dated on the cancellation day, with the amount negated and
                    // IsCancelled false. It is therefore counted in this year's sums and offsets
                    // the income booked in the payment's own year.
                    list.Add(new CashbookRow
                    {
                        Date = DateOnly.FromDateTime(DbUtils.GetNullableDateTime(r, "cancelled_at")!.Value),
                        Source = CashbookSource.InvoicePayment,
                        SourceId = r.GetInt32(r.GetOrdinal("source_id")),
                        InvoiceId = r.GetInt32(r.GetOrdinal("invoice_id")),
                        DisplayType = FinancialEntryType.OtherIncome,
                        Counterparty = DbUtils.GetStringOrEmpty(r, "customer_name"),
                        Description = AppText.Format("FinancialPaymentReversalLabel",
                            DbUtils.GetDateOnly(r, "payment_date").ToString("dd.MM.yyyy"),
                            DbUtils.GetStringOrEmpty(r, "invoice_no")),
                        Category = FinancialCategory.OtherIncome,
                        PaymentMethod = SafePaymentMethod(r.GetInt32(r.GetOrdinal("payment_method"))),
                        Amount = -DbUtils.GetDecimalSafe(r, "amount"),
                        Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                        HasAttachment = false,
                        IsCancelled = false,
                        IsDemo = r.GetInt32(r.GetOrdinal("is_demo")) != 0,
                    });
                }
            }

            using (var cmd = con.CreateCommand())
            {
                // Manual entries of the year, with two computed flags. has_attachment ignores
                // attachments marked removed. is_demo is 1 when an audit_log row for this entry
                // carries the seeded-demo action, the kind of marker InsertDemoAuditMarker writes.
                cmd.CommandText = @"SELECT f.*,
       CASE WHEN EXISTS(
            SELECT 1 FROM financial_attachments a
            WHERE a.financial_entry_id=f.id AND a.is_removed=0
       ) THEN 1 ELSE 0 END AS has_attachment,
       CASE WHEN EXISTS(
            SELECT 1 FROM audit_log a
            WHERE a.entity='FinancialEntry'
              AND a.entity_id=f.id
              AND a.action=$demo_action
       ) THEN 1 ELSE 0 END AS is_demo
FROM financial_entries f
WHERE substr(f.entry_date,1,4)=$year
ORDER BY f.entry_date,f.id;";
                cmd.AddValue("$year", year.ToString("0000"));
                cmd.AddValue("$demo_action", DemoDataMarkers.SeededAuditAction);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Cancelled manual entries are returned with IsCancelled set rather than
                    // filtered out, and their cancellation date plays no part, unlike for
                    // payments. InvoiceId stays unset.
                    list.Add(new CashbookRow
                    {
                        Date = DbUtils.GetDateOnly(r, "entry_date"),
                        Source = CashbookSource.FinancialEntry,
                        SourceId = r.GetInt32(r.GetOrdinal("id")),
                        DisplayType = SafeEntryType(r.GetInt32(r.GetOrdinal("entry_type"))),
                        Counterparty = DbUtils.GetStringOrEmpty(r, "counterparty"),
                        Description = DbUtils.GetStringOrEmpty(r, "description"),
                        Category = SafeCategory(r.GetInt32(r.GetOrdinal("category"))),
                        PaymentMethod = SafePaymentMethod(r.GetInt32(r.GetOrdinal("payment_method"))),
                        Amount = DbUtils.GetDecimalSafe(r, "amount"),
                        Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                        HasAttachment = r.GetInt32(r.GetOrdinal("has_attachment")) != 0,
                        IsCancelled = r.GetInt32(r.GetOrdinal("is_cancelled")) != 0,
                        IsDemo = r.GetInt32(r.GetOrdinal("is_demo")) != 0,
                    });
                }
            }

            // The three lists arrive separately sorted, so the final order is imposed here. Rows
            // are ordered by date, then by the CashbookSource enum value, then by row id, which
            // keeps rows of the same day in a stable order between calls.
            return list
                .OrderBy(x => x.Date)
                .ThenBy(x => x.Source)
                .ThenBy(x => x.SourceId)
                .ToList();
        }

        /// <summary>
        /// Returns null when no row has the id; cancelled entries are returned too, with their
        /// cancellation fields filled.
        /// </summary>
        public FinancialEntry? GetEntry(int id)
        {
            using var con = _factory.CreateConnection();
            con.Open();

            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM financial_entries WHERE id=$id;";
            cmd.AddValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;

            var entry = MapEntry(r);
            // The reader is closed before the VAT and attachment queries run on the same
            // connection.
            r.Close();
            entry.VatBreakdown = GetVatBreakdown(con, null, id).ToList();
            // Only attachments not marked removed are loaded into the entry.
            entry.Attachments = GetAttachmentsInternal(con, null, id, false).ToList();
            return entry;
        }

        /// <summary>
        /// Saving with an empty attachment list leaves the entry's existing attachments untouched.
        /// </summary>
        public int SaveEntry(FinancialEntry entry)
        {
            return SaveEntryWithAttachments(entry, Array.Empty<FinancialAttachmentContent>());
        }

        /// <summary>
        /// Inserts when entry.Id is 0, otherwise updates, then replaces the entry's VAT lines and
        /// appends the given attachments, all in one transaction. On success, entry.Id and each
        /// attachment's Info.Id and FinancialEntryId are set. An exception before the commit leaves
        /// the transaction to be rolled back on disposal, so nothing is stored.
        /// </summary>
        public int SaveEntryWithAttachments(FinancialEntry entry, IReadOnlyList<FinancialAttachmentContent> attachments)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(attachments);
            // Captured up front because entry.Id is overwritten with the new id after the commit,
            // and the audit action must still tell Created from Saved.
            bool isNew = entry.Id == 0;
            // "Fail before write": encoding / size / sha are validated HERE, before the
            // transaction below opens — a corrupt attachment must never be able to reach
            // BeginTransaction with a real row already in flight.
            foreach (var attachment in attachments)
                ValidatePreparedAttachment(attachment);

            int id = entry.Id;

            using var con = _factory.CreateConnection();
            con.Open();
            // All checks and writes below share this transaction; if the method leaves by an
            // exception, disposing the transaction without Commit discards the partial work.
            using var tx = con.BeginTransaction();

            // A closed fiscal year accepts no change of ANY kind — neither a
            // new booking nor a correction of an old one.  For an existing row the
            // governing date is the row's CURRENT date too, so an edit cannot slip out
            // by MOVING it: e.g. setting an FY-2026 booking to 2027-01-02 while 2026 is
            // closed is a write INTO the closed year.
            if (entry.Id > 0)
            {
                // ReadEntryDate gives null for an unknown id. The check is then skipped, and the
                // UPDATE below finds no row and throws.
                var existing = ReadEntryDate(con, tx, entry.Id);
                if (existing.HasValue)
                    FinancialPeriodGuard.EnsureOpen(con, tx, existing.Value);
            }
            // The new date is checked for inserts and updates alike, so a booking can neither be
            // placed nor moved into a closed year.
            FinancialPeriodGuard.EnsureOpen(con, tx, entry.EntryDate);

            if (entry.Id == 0)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO financial_entries(entry_date,entry_type,counterparty,description,category,payment_method,amount,currency,notes)
VALUES($date,$type,$counterparty,$description,$category,$method,$amount,$currency,$notes);
SELECT last_insert_rowid();";
                BindEntry(cmd, entry);
                // The INSERT and SELECT last_insert_rowid() run as one command text, so the scalar
                // is the id just assigned to this row.
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            else
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // The is_cancelled=0 condition makes cancelled entries read-only. For them, as for
                // a missing id, zero rows change and the method throws before VAT lines or
                // attachments are touched.
                cmd.CommandText = @"UPDATE financial_entries SET
    entry_date=$date,
    entry_type=$type,
    counterparty=$counterparty,
    description=$description,
    category=$category,
    payment_method=$method,
    amount=$amount,
    currency=$currency,
    notes=$notes,
    updated_at=CURRENT_TIMESTAMP
WHERE id=$id AND is_cancelled=0;";
                BindEntry(cmd, entry);
                cmd.AddValue("$id", id);
                if (cmd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException(AppText.T("ErrorFinancialEntryNotEditable"));
            }

            // VAT lines are replaced wholesale: all existing lines are deleted and the breakdown
            // held by entry is inserted, so an empty VatBreakdown leaves the entry with no VAT
            // lines.
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM financial_entry_vat WHERE financial_entry_id=$id;";
                cmd.AddValue("$id", id);
                cmd.ExecuteNonQuery();
            }

            foreach (var vat in entry.VatBreakdown)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO financial_entry_vat(financial_entry_id,vat_rate,net_amount,vat_amount,gross_amount)
VALUES($entry,$rate,$net,$vat,$gross);";
                cmd.AddValue("$entry", id);
                cmd.AddValue("$rate", vat.VatRate);
                cmd.AddValue("$net", vat.NetAmount);
                cmd.AddValue("$vat", vat.VatAmount);
                cmd.AddValue("$gross", vat.GrossAmount);
                cmd.ExecuteNonQuery();
            }

            // Attachments are only added here, never replaced or removed. Their ids are collected
            // so the audit records can be written after the commit.
            var savedAttachmentIds = new List<(int Id, FinancialAttachmentInfo Info)>();
            foreach (var att in attachments)
            {
                // The caller's Info objects are updated in place with the owning entry id and the
                // new attachment id.
                att.Info.FinancialEntryId = id;
                var attachmentId = InsertAttachment(con, tx, id, att);
                att.Info.Id = attachmentId;
                savedAttachmentIds.Add((attachmentId, att.Info));
            }

            tx.Commit();
            // Set only after Commit, so a failed save leaves a new entry with Id 0, and it can be
            // retried as an insert.
            entry.Id = id;

            // Amount is formatted with N2 under the current culture, while the date uses an
            // explicit pattern.
            _audit.Add("FinancialEntry", id, isNew ? "Created" : "Saved", $"Date={entry.EntryDate:yyyy-MM-dd}; Type={entry.EntryType}; Amount={entry.Amount:N2}; Currency={entry.Currency}");
            foreach (var attachment in savedAttachmentIds)
                _audit.Add("FinancialEntry", id, "AttachmentAdded", $"AttachmentId={attachment.Id}; File={attachment.Info.OriginalFileName}; SHA256={attachment.Info.Sha256}");

            return id;
        }

        /// <summary>
        /// Inserts only new entries, each with exactly one attachment read from disk, all in one
        /// transaction. Returns the new ids in the order of items.
        /// </summary>
        public IReadOnlyList<int> SaveEntryBatch(IReadOnlyList<FinancialEntryFileImport> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            // An empty batch returns at once without opening a connection.
            if (items.Count == 0) return Array.Empty<int>();
            // Every item is checked before the connection opens. A null item, an entry that
            // already has an id, or an invalid attachment path aborts the whole batch with nothing
            // written.
            foreach (var item in items)
            {
                ArgumentNullException.ThrowIfNull(item);
                ArgumentNullException.ThrowIfNull(item.Entry);
                if (item.Entry.Id != 0)
                    throw new InvalidOperationException(AppText.T("FinancialBatchOnlyNewEntries"));
                // Only the path is checked at this stage; the file itself is read later, inside
                // the transaction.
                AttachmentService.ValidateFilePath(item.AttachmentPath);
            }

            // Holds what the Id assignment and the audit records need after the commit; nothing
            // from it is applied to the entries before then.
            var saved = new List<(FinancialEntry Entry, int EntryId, int AttachmentId, FinancialAttachmentInfo Info)>();
            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();
            // All entries of a batch are written in one transaction: a single failure
            // leaves nothing behind.
            // A file changed between the user's review and this transaction would
            // become a different attachment than the one reviewed (name, size and
            // checksum all belong to different bytes), so the checksum is compared
            // before the attachment is stored.
            foreach (var item in items)
            {
                var entry = item.Entry;

                // A batch positions every entry by its own `EntryDate`, so each
                // date is guarded rather than hoisting the call above the loop.
                FinancialPeriodGuard.EnsureOpen(con, tx, entry.EntryDate);

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO financial_entries(entry_date,entry_type,counterparty,description,category,payment_method,amount,currency,notes)
VALUES($date,$type,$counterparty,$description,$category,$method,$amount,$currency,$notes);
SELECT last_insert_rowid();";
                    BindEntry(cmd, entry);
                    int entryId = Convert.ToInt32(cmd.ExecuteScalar());

                    foreach (var vat in entry.VatBreakdown)
                    {
                        using var vatCmd = con.CreateCommand();
                        vatCmd.Transaction = tx;
                        vatCmd.CommandText = @"INSERT INTO financial_entry_vat(financial_entry_id,vat_rate,net_amount,vat_amount,gross_amount)
VALUES($entry,$rate,$net,$vat,$gross);";
                        vatCmd.AddValue("$entry", entryId);
                        vatCmd.AddValue("$rate", vat.VatRate);
                        vatCmd.AddValue("$net", vat.NetAmount);
                        vatCmd.AddValue("$vat", vat.VatAmount);
                        vatCmd.AddValue("$gross", vat.GrossAmount);
                        vatCmd.ExecuteNonQuery();
                    }

                    // The file is read inside the transaction, so a read, validation or checksum
                    // failure on a later item also rolls back the entries already inserted for
                    // earlier items.
                    var attachment = AttachmentService.PrepareFileContent(item.AttachmentPath);
                    ValidatePreparedAttachment(attachment);
                    // ExpectedSha256 is the checksum the caller supplies for the reviewed file;
                    // case is ignored since both values are hex text.
                    if (!string.Equals(attachment.Info.Sha256, item.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(AppText.T("FinancialBatchSourceChanged"));
                    attachment.Info.FinancialEntryId = entryId;
                    int attachmentId = InsertAttachment(con, tx, entryId, attachment);
                    attachment.Info.Id = attachmentId;
                    saved.Add((entry, entryId, attachmentId, attachment.Info));
                }
            }

            // Ids are copied back to the entries only here, after the commit, so after a failed
            // batch every entry still has Id 0.
            tx.Commit();
            foreach (var item in saved)
            {
                item.Entry.Id = item.EntryId;
                _audit.Add("FinancialEntry", item.EntryId, "Created",
                    $"Date={item.Entry.EntryDate:yyyy-MM-dd}; Type={item.Entry.EntryType}; Amount={item.Entry.Amount:N2}; Currency={item.Entry.Currency}; BatchImport=true");
                _audit.Add("FinancialEntry", item.EntryId, "AttachmentAdded",
                    $"AttachmentId={item.AttachmentId}; File={item.Info.OriginalFileName}; SHA256={item.Info.Sha256}; BatchImport=true");
            }

            return saved.Select(x => x.EntryId).ToList();
        }

        /// <summary>
        /// Marks an entry cancelled instead of deleting it. The reason is trimmed first and must
        /// keep at least three characters: "  ok " becomes "ok" and is rejected.
        /// </summary>
        public void CancelEntry(int id, string reason)
        {
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length < 3)
                throw new InvalidOperationException(AppText.T("ErrorFinancialCancelReasonRequired"));

            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();

            // The entry's stored date decides which fiscal year the cancellation belongs to; an
            // unknown id throws before any update.
            var entryDate = ReadEntryDate(con, tx, id)
                ?? throw new InvalidOperationException(AppText.T("ErrorFinancialEntryNotFound"));
            FinancialPeriodGuard.EnsureOpen(con, tx, entryDate);

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"UPDATE financial_entries
SET is_cancelled=1,cancelled_at=$cancelled_at,cancel_reason=$reason,updated_at=CURRENT_TIMESTAMP
WHERE id=$id AND is_cancelled=0;";
            // Local time is written in a fixed invariant format, so its first four characters give
            // the year for the text comparisons used by the queries.
            cmd.AddValue("$cancelled_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.AddValue("$reason", reason);
            cmd.AddValue("$id", id);
            // Zero rows means the entry was already cancelled (or vanished), so a second
            // cancellation throws instead of overwriting the first timestamp and reason.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException(AppText.T("ErrorFinancialEntryNotEditable"));
            tx.Commit();
            _audit.Add("FinancialEntry", id, "Cancelled", reason);
        }

        /// <summary>
        /// With includeRemoved, attachments marked removed are returned too, with their removal
        /// date and reason.
        /// </summary>
        public IReadOnlyList<FinancialAttachmentInfo> GetAttachments(int financialEntryId, bool includeRemoved = false)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            return GetAttachmentsInternal(con, null, financialEntryId, includeRemoved);
        }

        /// <summary>
        /// Looks for a live copy of a file among attachments that are not removed and belong to
        /// entries that are not cancelled; when there are several, the lowest attachment id wins.
        /// Blank or null input returns null without touching the database.
        /// </summary>
        public FinancialAttachmentDuplicate? FindAttachmentDuplicateBySha256(string sha256)
        {
            sha256 = (sha256 ?? string.Empty).Trim();
            if (sha256.Length == 0) return null;

            using var con = _factory.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT a.id AS attachment_id,
       a.original_file_name,
       f.id AS financial_entry_id,
       f.entry_date,
       f.entry_type,
       f.counterparty,
       f.description,
       f.amount,
       f.currency
FROM financial_attachments a
JOIN financial_entries f ON f.id=a.financial_entry_id
WHERE a.sha256=$sha
  AND a.is_removed=0
  AND f.is_cancelled=0
ORDER BY a.id
LIMIT 1;";
            // The lookup is an exact text match against the uppercased input, so it finds stored
            // hashes written as uppercase hex, the form Convert.ToHexString produces.
            cmd.AddValue("$sha", sha256.ToUpperInvariant());
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new FinancialAttachmentDuplicate
            {
                AttachmentId = r.GetInt32(r.GetOrdinal("attachment_id")),
                FinancialEntryId = r.GetInt32(r.GetOrdinal("financial_entry_id")),
                EntryDate = DbUtils.GetDateOnly(r, "entry_date"),
                EntryType = SafeEntryType(r.GetInt32(r.GetOrdinal("entry_type"))),
                Counterparty = DbUtils.GetStringOrEmpty(r, "counterparty"),
                Description = DbUtils.GetStringOrEmpty(r, "description"),
                Amount = DbUtils.GetDecimalSafe(r, "amount"),
                Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                OriginalFileName = DbUtils.GetStringOrEmpty(r, "original_file_name")
            };
        }

        /// <summary>
        /// Adds one attachment to an existing entry in its own transaction and returns the new
        /// attachment id. The caller's Info receives the entry id and the attachment id.
        /// </summary>
        public int AddAttachment(int financialEntryId, FinancialAttachmentContent attachment)
        {
            ArgumentNullException.ThrowIfNull(attachment);
            // The attachment is validated and the entry must exist BEFORE any
            // attachment row is written.
            ValidatePreparedAttachment(attachment);

            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();

            // Attaching is no exception — a closed year may not acquire new
            // evidence either.
            var entryDate = ReadEntryDate(con, tx, financialEntryId)
                ?? throw new InvalidOperationException(AppText.T("ErrorFinancialEntryNotFound"));
            FinancialPeriodGuard.EnsureOpen(con, tx, entryDate);

            attachment.Info.FinancialEntryId = financialEntryId;
            int attachmentId = InsertAttachment(con, tx, financialEntryId, attachment);
            attachment.Info.Id = attachmentId;

            tx.Commit();
            _audit.Add("FinancialEntry", financialEntryId, "AttachmentAdded", $"AttachmentId={attachmentId}; File={attachment.Info.OriginalFileName}; SHA256={attachment.Info.Sha256}");
            return attachmentId;
        }

        /// <summary>
        /// Returns the stored bytes with their metadata, or null for an unknown id. Unlike the list
        /// queries, attachments marked removed are returned as well.
        /// </summary>
        public FinancialAttachmentContent? GetAttachmentContent(int attachmentId)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT id,financial_entry_id,original_file_name,mime_type,original_size,stored_size,sha256,storage_encoding,
       is_removed,removed_at,remove_reason,created_at,content
FROM financial_attachments
WHERE id=$id;";
            cmd.AddValue("$id", attachmentId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;

            // content is read back as the raw byte array that InsertAttachment stored, with
            // StorageEncoding describing its form.
            return new FinancialAttachmentContent
            {
                Info = MapAttachment(r),
                Content = (byte[])r["content"]
            };
        }

        /// <summary>
        /// Soft-deletes an attachment: the row and its bytes stay, flagged with a time and a
        /// reason. The reason rule matches CancelEntry: at least three characters after trimming.
        /// </summary>
        public void RemoveAttachment(int attachmentId, string reason)
        {
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length < 3)
                throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentRemoveReasonRequired"));

            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();
            int entryId;
            DateOnly entryDate;
            // One lookup confirms the attachment is still active. It also yields the entry id for
            // the audit record and the entry date for the period check.
            using (var lookup = con.CreateCommand())
            {
                lookup.Transaction = tx;
                lookup.CommandText = @"SELECT a.financial_entry_id,f.entry_date
FROM financial_attachments a
JOIN financial_entries f ON f.id=a.financial_entry_id
WHERE a.id=$id AND a.is_removed=0;";
                lookup.AddValue("$id", attachmentId);
                using var r = lookup.ExecuteReader();
                if (!r.Read())
                    throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentNotFound"));
                entryId = r.GetInt32(0);
                // entry_date is stored as yyyy-MM-dd text by BindEntry, which DateOnly.Parse reads
                // back.
                entryDate = DateOnly.Parse(r.GetString(1));
            }

            // Removing evidence from a closed year is refused just as adding it is.
            FinancialPeriodGuard.EnsureOpen(con, tx, entryDate);

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"UPDATE financial_attachments
SET is_removed=1,removed_at=CURRENT_TIMESTAMP,remove_reason=$reason
WHERE id=$id AND is_removed=0;";
            cmd.AddValue("$reason", reason);
            cmd.AddValue("$id", attachmentId);
            // The row count is not checked, because the lookup in the same transaction has already
            // found the row active.
            cmd.ExecuteNonQuery();
            tx.Commit();
            _audit.Add("FinancialEntry", entryId, "AttachmentRemoved", $"AttachmentId={attachmentId}; Reason={reason}");
        }

        /// <summary>
        /// True only when the cancellation year, read from the first four digits of cancelledAt, is
        /// later than year. Null, shorter text or a non-digit prefix yields false, so the
        /// cancellation counts in the payment's own year. Example: "2026-02-01 10:00:00" with year
        /// 2025 gives 2026 &gt; 2025, which is true.
        /// </summary>
        private static bool CancelledAfterYear(string? cancelledAt, int year)
            => cancelledAt is not null
               && cancelledAt.Length >= 4
               && int.TryParse(cancelledAt[..4], NumberStyles.None, CultureInfo.InvariantCulture, out int cancelYear)
               && cancelYear > year;

        /// <summary>
        /// Derives the yearly totals from the cashbook rows not marked cancelled. Reversal rows are
        /// never marked cancelled and carry negative amounts, so they reduce the income of the year
        /// in which the cancellation happened.
        /// </summary>
        public FinancialYearSummary GetYearSummary(int year)
        {
            var rows = GetCashbook(year).Where(x => !x.IsCancelled).ToList();
            var summary = new FinancialYearSummary
            {
                Year = year
            };

            // Currency is taken from the first row, in cashbook order, with a non-blank currency.
            // When there is none, summary.Currency keeps the value it had after construction.
            var firstCurrency = rows.Select(x => x.Currency).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (!string.IsNullOrWhiteSpace(firstCurrency))
                summary.Currency = firstCurrency;

            // Invoice payments of the year, plus the negative reversal rows of earlier payments
            // cancelled in this year.
            summary.InvoiceIncome = rows
                .Where(x => x.Source == CashbookSource.InvoicePayment)
                .Sum(x => x.Amount);

            // Filtering on Source as well as DisplayType keeps invoice payments, which also
            // display as OtherIncome, out of this total.
            summary.OtherIncome = rows
                .Where(x => x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.OtherIncome)
                .Sum(x => x.Amount);

            summary.Expenses = rows
                .Where(x => x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.Expense)
                .Sum(x => x.Amount);

            summary.PrivateContributions = rows
                .Where(x => x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.PrivateContribution)
                .Sum(x => x.Amount);

            summary.PrivateWithdrawals = rows
                .Where(x => x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.PrivateWithdrawal)
                .Sum(x => x.Amount);

            // A subset of Expenses: the expenses paid with the Private payment method, counted
            // again here on their own.
            summary.PrivatePaidExpenses = rows
                .Where(x => x.Source == CashbookSource.FinancialEntry
                            && x.DisplayType == FinancialEntryType.Expense
                            && x.PaymentMethod == FinancialPaymentMethod.Private)
                .Sum(x => x.Amount);

            // Comes from the bank import table rather than from the cashbook, and uses its own
            // connection.
            summary.UnassignedBankReceipts = GetUnassignedBankReceipts(year);

            return summary;
        }

        /// <summary>
        /// Sums the part not yet allocated of booked credit lines dated in the year, skipping lines
        /// marked not relevant, duplicate or error. A missing booking status counts as booked,
        /// value_date is preferred over booking_date for the year, and only positive unallocated
        /// amounts are added.
        /// </summary>
        private decimal GetUnassignedBankReceipts(int year)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT COALESCE(SUM(unallocated_amount),0)
FROM bank_import_entries
WHERE UPPER(credit_debit_indicator)='CRDT'
  AND UPPER(COALESCE(bank_booking_status,'BOOK'))='BOOK'
  AND status NOT IN ($not_relevant,$duplicate,$error)
  AND unallocated_amount > 0
  AND substr(COALESCE(value_date,booking_date),1,4)=$year;";
            cmd.AddValue("$not_relevant", (int)BankImportEntryStatus.NotRelevant);
            cmd.AddValue("$duplicate", (int)BankImportEntryStatus.Duplicate);
            cmd.AddValue("$error", (int)BankImportEntryStatus.Error);
            cmd.AddValue("$year", year.ToString("0000"));
            // COALESCE guarantees one row holding a number, 0 when nothing matches, which is
            // converted with the invariant culture.
            return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists invoices that still had an amount open at the end of the given day.
        /// </summary>
        public IReadOnlyList<OpenReceivableAtDate> GetOpenReceivablesAt(DateOnly date)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            using var cmd = con.CreateCommand();
            // Dates are compared as yyyy-MM-dd text, which orders the same as the calendar. A
            // payment counts when it was made by the date and was either not cancelled or
            // cancelled only after the date. Fees of completed dunning documents with a reminder
            // date after the date are summed separately so they can be taken off the invoice
            // total.
            cmd.CommandText = @"SELECT i.id,i.invoice_no,i.invoice_date,i.total_gross,i.currency,c.name,
       COALESCE((
           SELECT SUM(p.amount)
           FROM payments p
           WHERE p.invoice_id=i.id
             AND p.payment_date <= $date
             AND (p.is_cancelled=0 OR p.cancelled_at IS NULL OR substr(p.cancelled_at,1,10) > $date)
       ),0) AS paid_until,
       COALESCE((
           SELECT SUM(d.fee)
           FROM dunning_documents d
           WHERE d.invoice_id=i.id
             AND d.status=$dunning_completed
             AND d.reminder_date > $date
       ),0) AS fees_after_date
FROM invoices i
JOIN customers c ON c.id=i.customer_id
WHERE i.invoice_date <= $date
  AND i.status <> $draft
  -- An invoice cancelled after the reporting date was still open on that date.
  -- Cancellations of earlier versions have no date and keep counting as before the date.
  AND (i.status <> $cancelled OR (i.cancelled_at IS NOT NULL AND substr(i.cancelled_at,1,10) > $date))
  AND i.total_gross > 0
ORDER BY i.invoice_date,i.invoice_no;";
            // Bound as yyyy-MM-dd so it compares as text with stored dates and with the first ten
            // characters of the cancellation timestamps.
            cmd.AddValue("$date", date.ToString("yyyy-MM-dd"));
            cmd.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
            cmd.AddValue("$dunning_completed", (int)DunningDocumentStatus.Completed);
            cmd.AddValue("$draft", (int)InvoiceStatus.Draft);

            var result = new List<OpenReceivableAtDate>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                decimal invoiceGross = DbUtils.GetDecimalSafe(r, "total_gross");
                decimal feesAfterDate = DbUtils.GetDecimalSafe(r, "fees_after_date");
                // Example: total_gross 1020 with a fee of 20 from a reminder after the date gives
                // 1000; with 400 paid by then, 600 is open.
                decimal invoiceAmount = invoiceGross - feesAfterDate;
                decimal paidUntil = DbUtils.GetDecimalSafe(r, "paid_until");
                // Overpayment is clamped to 0, and anything up to 0.004 counts as settled, so
                // rounding remainders below half a cent produce no rows.
                decimal open = Math.Max(0, invoiceAmount - paidUntil);
                if (open <= 0.004m) continue;

                result.Add(new OpenReceivableAtDate
                {
                    InvoiceId = r.GetInt32(r.GetOrdinal("id")),
                    InvoiceNo = DbUtils.GetStringOrEmpty(r, "invoice_no"),
                    CustomerName = DbUtils.GetStringOrEmpty(r, "name"),
                    InvoiceDate = DbUtils.GetDateOnly(r, "invoice_date"),
                    InvoiceAmount = invoiceAmount,
                    PaidUntilDate = paidUntil,
                    OpenAmount = open,
                    Currency = DbUtils.GetStringOrEmpty(r, "currency")
                });
            }
            return result;
        }

        /// <summary>
        /// Always returns a closing. When the year has no row yet, an Open closing is built in
        /// memory without writing anything.
        /// </summary>
        public FinancialYearClosing GetYearClosing(int year)
        {
            using var con = _factory.CreateConnection();
            con.Open();

            FinancialYearClosing closing;
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM financial_year_closings WHERE year=$year;";
                cmd.AddValue("$year", year);
                using var r = cmd.ExecuteReader();
                closing = r.Read()
                    ? MapYearClosing(r)
                    : new FinancialYearClosing { Year = year, Status = FinancialYearStatus.Open };
            }

            using (var cmd = con.CreateCommand())
            {
                // Positions carry is_demo from the seeded-demo audit markers, the same markers
                // SaveYearClosing removes and writes again.
                cmd.CommandText = @"SELECT p.*,
       CASE WHEN EXISTS(
            SELECT 1 FROM audit_log a
            WHERE a.entity='FinancialYearPosition'
              AND a.entity_id=p.id
              AND a.action=$demo_action
       ) THEN 1 ELSE 0 END AS is_demo
FROM financial_year_positions p
WHERE p.year=$year
ORDER BY p.position_type,p.id;";
                cmd.AddValue("$year", year);
                cmd.AddValue("$demo_action", DemoDataMarkers.SeededAuditAction);
                using var r = cmd.ExecuteReader();
                while (r.Read()) closing.Positions.Add(MapYearPosition(r));
            }

            return closing;
        }

        /// <summary>
        /// Replaces the notes and all positions of a year that is not closed.
        /// </summary>
        public void SaveYearClosing(FinancialYearClosing closing)
        {
            ArgumentNullException.ThrowIfNull(closing);

            using var con = _factory.CreateConnection();
            con.Open();
            // The closed check and all writes share one transaction, so the check and the
            // replacement of positions take effect together.
            using var tx = con.BeginTransaction();

            // An already closed year's closing and positions must not change;
            // this check holds for every caller, not only the UI.
            if (FinancialPeriodGuard.IsClosed(con, tx, closing.Year))
                throw new InvalidOperationException(
                    AppText.Format("ErrorFinancialYearClosed", closing.Year));

            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                // Upsert by year: a new row starts open (status 0), and the ON CONFLICT branch
                // changes only notes and updated_at, leaving an existing status as it is.
                cmd.CommandText = @"INSERT INTO financial_year_closings(year,status,notes)
VALUES($year,0,$notes)
ON CONFLICT(year) DO UPDATE SET notes=$notes,updated_at=CURRENT_TIMESTAMP;";
                cmd.AddValue("$year", closing.Year);
                cmd.AddValue("$notes", closing.Notes);
                cmd.ExecuteNonQuery();
            }

            // The demo markers must be deleted while the old positions still exist, because the
            // subquery finds them through those position ids; after the next delete they could no
            // longer be matched.
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"DELETE FROM audit_log
WHERE entity='FinancialYearPosition'
  AND action=$action
  AND entity_id IN (SELECT id FROM financial_year_positions WHERE year=$year);";
                cmd.AddValue("$action", DemoDataMarkers.SeededAuditAction);
                cmd.AddValue("$year", closing.Year);
                cmd.ExecuteNonQuery();
            }

            // Positions are replaced wholesale, so each save gives the kept positions new ids.
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM financial_year_positions WHERE year=$year;";
                cmd.AddValue("$year", closing.Year);
                cmd.ExecuteNonQuery();
            }

            // A position with amount 0 and a blank label is dropped, so empty input lines vanish
            // on save.
            foreach (var position in closing.Positions.Where(x => x.Amount != 0m || !string.IsNullOrWhiteSpace(x.Label)))
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO financial_year_positions(year,position_type,label,amount,notes)
VALUES($year,$type,$label,$amount,$notes);
SELECT last_insert_rowid();";
                cmd.AddValue("$year", closing.Year);
                cmd.AddValue("$type", (int)position.PositionType);
                cmd.AddValue("$label", position.Label.Trim());
                cmd.AddValue("$amount", position.Amount);
                cmd.AddValue("$notes", position.Notes);
                // The new id is needed for the demo marker below.
                int positionId = Convert.ToInt32(cmd.ExecuteScalar());
                // The demo flag has no column of its own; it is restored as an audit marker
                // against the new id, inside the same transaction.
                if (position.IsDemo)
                    InsertDemoAuditMarker(con, tx, "FinancialYearPosition", positionId, position.Label);
            }

            tx.Commit();
            // Count reports every position passed in, including those dropped by the filter above.
            _audit.Add("FinancialYear", closing.Year, "PositionsSaved", $"Count={closing.Positions.Count}");
        }

        /// <summary>
        /// Closing stores status 1 with the current timestamp. Null notes keep any stored notes
        /// through COALESCE, while non-null notes replace them.
        /// </summary>
        public void CloseYear(int year, string? notes = null)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();
            // Idempotent: an already-closed year is closed.  Without this a second call
            // re-stamped `closed_at` and wrote a fresh "Closed" audit row for the SAME
            // event — the year never had two closings, the history did.
            if (FinancialPeriodGuard.IsClosed(con, tx, year))
            {
                tx.Rollback();
                return;
            }
            using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO financial_year_closings(year,status,closed_at,notes)
VALUES($year,1,CURRENT_TIMESTAMP,$notes)
ON CONFLICT(year) DO UPDATE SET status=1,closed_at=CURRENT_TIMESTAMP,notes=COALESCE($notes,notes),updated_at=CURRENT_TIMESTAMP;";
                cmd.AddValue("$year", year);
                cmd.AddValue("$notes", notes);
                cmd.ExecuteNonQuery();
                // The audit record is written after the commit, and only on the path that actually
                // changed the year.
                tx.Commit();
                _audit.Add("FinancialYear", year, "Closed", notes);
            }
        }

        /// <summary>
        /// Reopens only a year whose row has status 1. A year that is open, or has no row yet,
        /// changes no rows and throws. The reason goes to the audit record only, not to the closing
        /// row.
        /// </summary>
        public void ReopenYear(int year, string reason)
        {
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length < 3)
                throw new InvalidOperationException(AppText.T("ErrorFinancialReopenReasonRequired"));

            using var con = _factory.CreateConnection();
            con.Open();
            using var tx = con.BeginTransaction();
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // closed_at is cleared, so a later CloseYear sets a fresh timestamp.
            cmd.CommandText = @"UPDATE financial_year_closings
SET status=0,closed_at=NULL,updated_at=CURRENT_TIMESTAMP
WHERE year=$year AND status=1;";
            cmd.AddValue("$year", year);
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException(AppText.T("ErrorFinancialYearNotClosed"));
            tx.Commit();
            _audit.Add("FinancialYear", year, "Reopened", reason);
        }

        /// <summary>
        /// Runs the guard's closed check on a short-lived connection, without a transaction.
        /// </summary>
        public bool IsYearClosed(int year)
        {
            using var con = _factory.CreateConnection();
            con.Open();
            return FinancialPeriodGuard.IsClosed(con, null, year);
        }

        /// <summary>
        /// Writes one attachment row inside the caller's transaction and returns its rowid. The
        /// bytes are stored as given, since validation accepts only unencoded content.
        /// </summary>
        private static int InsertAttachment(SqliteConnection con, SqliteTransaction tx, int financialEntryId, FinancialAttachmentContent attachment)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO financial_attachments(
    financial_entry_id,original_file_name,mime_type,original_size,stored_size,sha256,storage_encoding,content)
VALUES($entry,$name,$mime,$original_size,$stored_size,$sha,$encoding,$content);
SELECT last_insert_rowid();";
            cmd.AddValue("$entry", financialEntryId);
            cmd.AddValue("$name", attachment.Info.OriginalFileName);
            cmd.AddValue("$mime", attachment.Info.MimeType);
            cmd.AddValue("$original_size", attachment.Info.OriginalSize);
            cmd.AddValue("$stored_size", attachment.Info.StoredSize);
            cmd.AddValue("$sha", attachment.Info.Sha256);
            cmd.AddValue("$encoding", (int)attachment.Info.StorageEncoding);
            cmd.AddValue("$content", attachment.Content);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Rejects anything not stored raw and intact. Content and both sizes must be positive; the
        /// encoding must be None; both sizes must equal the byte count; file name and MIME type
        /// must be non-blank; and the SHA-256 of the bytes must match Info.Sha256, ignoring case.
        /// Empty input throws InvalidOperationException, every integrity mismatch
        /// InvalidDataException.
        /// </summary>
        private static void ValidatePreparedAttachment(FinancialAttachmentContent attachment)
        {
            ArgumentNullException.ThrowIfNull(attachment.Info);
            ArgumentNullException.ThrowIfNull(attachment.Content);
            if (attachment.Content.Length <= 0 || attachment.Info.OriginalSize <= 0 || attachment.Info.StoredSize <= 0)
                throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentEmpty"));

            // With raw storage only, stored size, original size and byte count must all be equal;
            // any difference means the metadata does not describe these bytes.
            if (attachment.Info.StorageEncoding != AttachmentStorageEncoding.None
                || attachment.Info.OriginalSize != attachment.Content.Length
                || attachment.Info.StoredSize != attachment.Content.Length)
                throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentIntegrity"));
            if (string.IsNullOrWhiteSpace(attachment.Info.OriginalFileName) || string.IsNullOrWhiteSpace(attachment.Info.MimeType))
                throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentIntegrity"));

            // Convert.ToHexString yields uppercase hex, so a lowercase checksum in Info still
            // passes through the case-insensitive comparison.
            string actualSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(attachment.Content));
            if (!string.Equals(actualSha, attachment.Info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentIntegrity"));
        }

        /// <summary>
        /// Shared by INSERT and UPDATE, so both write the same normalised values. The date becomes
        /// yyyy-MM-dd text, which the year queries slice with substr. Enums are written as integers
        /// and text is trimmed. Currency is trimmed and uppercased, with CHF used when blank. Blank
        /// notes become NULL.
        /// </summary>
        private static void BindEntry(SqliteCommand cmd, FinancialEntry entry)
        {
            cmd.AddValue("$date", entry.EntryDate.ToString("yyyy-MM-dd"));
            cmd.AddValue("$type", (int)entry.EntryType);
            cmd.AddValue("$counterparty", entry.Counterparty.Trim());
            cmd.AddValue("$description", entry.Description.Trim());
            cmd.AddValue("$category", (int)entry.Category);
            cmd.AddValue("$method", (int)entry.PaymentMethod);
            cmd.AddValue("$amount", entry.Amount);
            cmd.AddValue("$currency", string.IsNullOrWhiteSpace(entry.Currency) ? "CHF" : entry.Currency.Trim().ToUpperInvariant());
            cmd.AddValue("$notes", string.IsNullOrWhiteSpace(entry.Notes) ? null : entry.Notes.Trim());
        }

        /// <summary>
        /// Maps one financial_entries row; undefined enum numbers fall back through the Safe
        /// helpers instead of failing.
        /// </summary>
        private static FinancialEntry MapEntry(SqliteDataReader r)
        {
            return new FinancialEntry
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                EntryDate = DbUtils.GetDateOnly(r, "entry_date"),
                EntryType = SafeEntryType(r.GetInt32(r.GetOrdinal("entry_type"))),
                Counterparty = DbUtils.GetStringOrEmpty(r, "counterparty"),
                Description = DbUtils.GetStringOrEmpty(r, "description"),
                Category = SafeCategory(r.GetInt32(r.GetOrdinal("category"))),
                PaymentMethod = SafePaymentMethod(r.GetInt32(r.GetOrdinal("payment_method"))),
                Amount = DbUtils.GetDecimalSafe(r, "amount"),
                Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                Notes = DbUtils.GetNullableString(r, "notes"),
                IsCancelled = r.GetInt32(r.GetOrdinal("is_cancelled")) != 0,
                CancelledAt = DbUtils.GetNullableDateTime(r, "cancelled_at"),
                CancelReason = DbUtils.GetNullableString(r, "cancel_reason"),
                CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
                UpdatedAt = DbUtils.GetNullableDateTime(r, "updated_at")
            };
        }

        /// <summary>
        /// Returns VAT lines in insertion order. The transaction parameter lets it run inside a
        /// caller's transaction or with none, as GetEntry does by passing null.
        /// </summary>
        private static IReadOnlyList<FinancialEntryVat> GetVatBreakdown(SqliteConnection con, SqliteTransaction? tx, int entryId)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT * FROM financial_entry_vat WHERE financial_entry_id=$id ORDER BY id;";
            cmd.AddValue("$id", entryId);
            var list = new List<FinancialEntryVat>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new FinancialEntryVat
                {
                    Id = r.GetInt32(r.GetOrdinal("id")),
                    FinancialEntryId = entryId,
                    VatRate = DbUtils.GetDecimalSafe(r, "vat_rate"),
                    NetAmount = DbUtils.GetDecimalSafe(r, "net_amount"),
                    VatAmount = DbUtils.GetDecimalSafe(r, "vat_amount"),
                    GrossAmount = DbUtils.GetDecimalSafe(r, "gross_amount")
                });
            }
            return list;
        }

        private static IReadOnlyList<FinancialAttachmentInfo> GetAttachmentsInternal(SqliteConnection con, SqliteTransaction? tx, int entryId, bool includeRemoved)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // With $include_removed=1, the second condition no longer matters and removed rows are
            // listed too. The content column is not selected, so listings carry no file bytes.
            cmd.CommandText = @"SELECT id,financial_entry_id,original_file_name,mime_type,original_size,stored_size,sha256,storage_encoding,
       is_removed,removed_at,remove_reason,created_at
FROM financial_attachments
WHERE financial_entry_id=$id AND ($include_removed=1 OR is_removed=0)
ORDER BY created_at,id;";
            cmd.AddValue("$id", entryId);
            cmd.AddValue("$include_removed", includeRemoved ? 1 : 0);
            var list = new List<FinancialAttachmentInfo>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(MapAttachment(r));
            return list;
        }

        /// <summary>
        /// Expects the column set of the attachment queries in this class; content is not read
        /// here.
        /// </summary>
        private static FinancialAttachmentInfo MapAttachment(SqliteDataReader r)
        {
            return new FinancialAttachmentInfo
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                FinancialEntryId = r.GetInt32(r.GetOrdinal("financial_entry_id")),
                OriginalFileName = DbUtils.GetStringOrEmpty(r, "original_file_name"),
                MimeType = DbUtils.GetStringOrEmpty(r, "mime_type"),
                OriginalSize = r.GetInt64(r.GetOrdinal("original_size")),
                StoredSize = r.GetInt64(r.GetOrdinal("stored_size")),
                Sha256 = DbUtils.GetStringOrEmpty(r, "sha256"),
                StorageEncoding = SafeEncoding(r.GetInt32(r.GetOrdinal("storage_encoding"))),
                IsRemoved = r.GetInt32(r.GetOrdinal("is_removed")) != 0,
                RemovedAt = DbUtils.GetNullableDateTime(r, "removed_at"),
                RemoveReason = DbUtils.GetNullableString(r, "remove_reason"),
                CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")))
            };
        }

        /// <summary>
        /// Returns null when no row has the id or when entry_date is NULL, because only a string
        /// scalar is parsed.
        /// </summary>
        private static DateOnly? ReadEntryDate(SqliteConnection con, SqliteTransaction? tx, int id)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT entry_date FROM financial_entries WHERE id=$id;";
            cmd.AddValue("$id", id);
            return cmd.ExecuteScalar() is string d ? DateOnly.Parse(d) : null;
        }

        /// <summary>
        /// Any status other than Closed's number maps to Open, so an unknown value never reads as
        /// closed.
        /// </summary>
        private static FinancialYearClosing MapYearClosing(SqliteDataReader r)
        {
            return new FinancialYearClosing
            {
                Year = r.GetInt32(r.GetOrdinal("year")),
                Status = r.GetInt32(r.GetOrdinal("status")) == (int)FinancialYearStatus.Closed ? FinancialYearStatus.Closed : FinancialYearStatus.Open,
                ClosedAt = DbUtils.GetNullableDateTime(r, "closed_at"),
                Notes = DbUtils.GetNullableString(r, "notes"),
                CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
                UpdatedAt = DbUtils.GetNullableDateTime(r, "updated_at")
            };
        }

        /// <summary>
        /// An undefined position_type becomes OtherAsset. is_demo is read only when the reader has
        /// that column, so the mapper also works for a SELECT without it.
        /// </summary>
        private static FinancialYearPosition MapYearPosition(SqliteDataReader r)
        {
            var rawType = r.GetInt32(r.GetOrdinal("position_type"));
            return new FinancialYearPosition
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                Year = r.GetInt32(r.GetOrdinal("year")),
                PositionType = Enum.IsDefined(typeof(FinancialYearPositionType), rawType)
                    ? (FinancialYearPositionType)rawType
                    : FinancialYearPositionType.OtherAsset,
                Label = DbUtils.GetStringOrEmpty(r, "label"),
                Amount = DbUtils.GetDecimalSafe(r, "amount"),
                Notes = DbUtils.GetNullableString(r, "notes"),
                IsDemo = HasColumn(r, "is_demo") && r.GetInt32(r.GetOrdinal("is_demo")) != 0
            };
        }

        /// <summary>
        /// Adds the audit row that marks an entity as seeded demo data. It joins the caller's
        /// transaction and is rolled back with it.
        /// </summary>
        private static void InsertDemoAuditMarker(SqliteConnection con, SqliteTransaction tx, string entity, int entityId, string? details)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO audit_log(entity,entity_id,action,details) VALUES($entity,$entity_id,$action,$details);";
            cmd.AddValue("$entity", entity);
            cmd.AddValue("$entity_id", entityId);
            cmd.AddValue("$action", DemoDataMarkers.SeededAuditAction);
            cmd.AddValue("$details", details);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Scans the reader's column names in a linear, case-insensitive search.
        /// </summary>
        private static bool HasColumn(SqliteDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unknown stored entry types read as Expense.
        /// </summary>
        private static FinancialEntryType SafeEntryType(int value)
            => Enum.IsDefined(typeof(FinancialEntryType), value) ? (FinancialEntryType)value : FinancialEntryType.Expense;

        /// <summary>
        /// Unknown stored categories read as None.
        /// </summary>
        private static FinancialCategory SafeCategory(int value)
            => Enum.IsDefined(typeof(FinancialCategory), value) ? (FinancialCategory)value : FinancialCategory.None;

        /// <summary>
        /// Unknown stored payment methods read as Unknown.
        /// </summary>
        private static FinancialPaymentMethod SafePaymentMethod(int value)
            => Enum.IsDefined(typeof(FinancialPaymentMethod), value) ? (FinancialPaymentMethod)value : FinancialPaymentMethod.Unknown;

        /// <summary>
        /// Unknown stored encodings read as None.
        /// </summary>
        private static AttachmentStorageEncoding SafeEncoding(int value)
            => Enum.IsDefined(typeof(AttachmentStorageEncoding), value) ? (AttachmentStorageEncoding)value : AttachmentStorageEncoding.None;
    }
}

/*
 * Imports camt.054 bank notifications in two stages and books incoming payments against invoices
 * in SQLite. Preview parses the file and fingerprints the file and each movement. It runs every
 * movement through Evaluate and the open-amount rule without writing anything, projecting how
 * several movements in one file use up the same invoice. Commit takes that preview and rechecks
 * duplicates and invoice balances inside one immediate write transaction. It inserts a batch row,
 * a payment for each bookable entry and an entry row for every movement, then updates invoice
 * statuses and batch counters. GetBatches and GetEntries read the stored results back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Codecrete.SwissQRBill.Generator;
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

/// <summary>
/// Each public method opens its own connection from the factory, so calls share no open database
/// state.
/// </summary>
public sealed class Camt054ImportService
{
    /// <summary>
    /// Written into payments.source for every payment this service inserts, marking it as coming
    /// from a bank file import.
    /// </summary>
    private const string SourceName = "camt.054";

    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly IAuditLogRepository _auditRepository;
    /// <summary>
    /// One parser instance serves every Preview call made on this service.
    /// </summary>
    private readonly Camt054Parser _parser = new();

    public Camt054ImportService(SqliteConnectionFactory connectionFactory, IAuditLogRepository auditRepository)
    {
        _connectionFactory = connectionFactory;
        _auditRepository = auditRepository;
    }

    /// <summary>
    /// Only runs queries and writes no rows, so the result can be shown and later handed to Commit.
    /// The duplicate-file flag and the entry statuses reflect the database at this moment, and
    /// Commit checks them again.
    /// </summary>
    public CamtImportPreview Preview(string filePath)
    {
        // The path is validated before parsing, so a missing file surfaces as ArgumentException or
        // FileNotFoundException rather than as a parser error.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException(AppText.T("ErrorCamt054PathRequired"), nameof(filePath));
        if (!File.Exists(filePath))
            throw new FileNotFoundException(AppText.T("ErrorCamt054FileNotFound"), filePath);

        AppLog.Info($"CAMT.054 preview started. File={Path.GetFileName(filePath)}");

        var doc = _parser.Parse(filePath);
        // The hash covers the raw file bytes, so a re-export of the same statement that differs by
        // any byte gets a new hash; its movements are then caught one by one through their
        // transaction keys.
        var fileHash = ComputeSha256(filePath);
        var transactions = doc.Transactions;
        // The batch header values come from the first notification, and the IBAN from the first
        // notification that has one. IsFileHashImported opens a second, short-lived connection of
        // its own.
        var preview = new CamtImportPreview
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            FileHash = fileHash,
            MessageId = doc.MessageId,
            NotificationId = doc.Notifications.FirstOrDefault()?.Id,
            AccountIban = doc.Notifications.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n.AccountIban))?.AccountIban,
            IsDuplicateFile = IsFileHashImported(fileHash)
        };

        // Keys already seen in this file. The case-insensitive comparer matches the lowercase hex
        // keys whatever their case.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The remaining open amount per invoice after the entries evaluated so far in this file.
        // It keeps two payments in one file from both booking the full invoice.
        var projectedOpenByInvoiceId = new Dictionary<int, decimal>();

        using var con = _connectionFactory.CreateConnection();
        con.Open();
        foreach (var transaction in transactions)
        {
            // With no transaction, each lookup runs on its own against committed data.
            var entryPreview = Evaluate(con, null, transaction);
            // This runs before the projection, so an entry held for a closed year is already
            // ManualReview and no longer reads or lowers the projected open amount.
            HoldIfFinancialYearClosed(con, null, entryPreview);
            // HashSet.Add returns false for a key that is already present, which means the second
            // and later copies of a movement. Only the first copy keeps its evaluation.
            if (!seenKeys.Add(entryPreview.UniqueBankTransactionKey))
            {
                // Intra-file duplicate: an identical movement appears twice in the same CAMT file.
                entryPreview.Status = BankImportEntryStatus.Duplicate;
                entryPreview.StatusReason = AppText.T("CamtReasonDuplicateInFile");
                // Clears any booking decision from Evaluate, so the copy books nothing and shows
                // its full amount unallocated. Because the else branch is skipped, it never lowers
                // the projected open amount either.
                entryPreview.BookedAmount = 0m;
                entryPreview.UnallocatedAmount = entryPreview.Amount;
            }
            else
            {
                // Example: an invoice with 100 open and two entries of 60. The first stays
                // PartiallyBooked for 60 and leaves 40 projected. The second is decided again
                // against 40 and becomes Overpayment, with 40 booked and 20 unallocated.
                ApplyProjectedOpenAmount(projectedOpenByInvoiceId, entryPreview);
            }

            preview.Entries.Add(entryPreview);
        }

        var summary =
            $"CAMT.054 preview completed. File={preview.FileName}, Entries={preview.Entries.Count}, DuplicateFile={preview.IsDuplicateFile}";
        // A file whose hash is already stored is logged as a warning; Commit will then mark every
        // one of its entries as duplicate.
        if (preview.IsDuplicateFile)
            AppLog.Warning(summary);
        else
            AppLog.Info(summary);
        return preview;
    }

    /// <summary>
    /// Writes the whole import in one transaction. The preview's entries are copied, not changed;
    /// only preview.IsDuplicateFile is overwritten with the result found at commit time. The
    /// duplicate, open-amount and closed-year checks are redone against the locked database, and
    /// other preview statuses are kept as they were.
    /// </summary>
    public CamtImportCommitResult Commit(CamtImportPreview preview)
    {
        // An empty preview has nothing to record, so no empty batch row is created.
        if (preview.Entries.Count == 0)
            throw new InvalidOperationException(AppText.T("ErrorCamt054NoImportableEntries"));

        AppLog.Warning(
            $"CAMT.054 financial import commit started. File={preview.FileName}, Entries={preview.Entries.Count}, DuplicateFile={preview.IsDuplicateFile}");

        using var con = _connectionFactory.CreateConnection();
        // An immediate write transaction acquires SQLite's write lock before we look for duplicates.
        // This prevents two processes from committing the same bank statement concurrently.
        con.Open();
        // If anything inside the try throws, this transaction is disposed without Commit, and
        // every insert and invoice update made in this call is rolled back.
        using var tx = con.BeginTransaction(deferred: false);

        // Checked again inside the transaction, because another import may have stored the same
        // file after Preview ran.
        var duplicateFile = FileHashExists(con, tx, preview.FileHash);
        preview.IsDuplicateFile = duplicateFile;

        int batchId;
        var result = new CamtImportCommitResult();
        try
        {
            // The batch row is inserted even for a duplicate file, with status "Duplicate", so the
            // attempt stays visible in GetBatches. Its id is needed before any entry row can refer
            // to it.
            batchId = InsertBatch(con, tx, preview, duplicateFile ? "Duplicate" : "Imported");
            result.BatchId = batchId;
            result.TotalEntries = preview.Entries.Count;

            // A line is a duplicate only when its complete bank-relevant key (or a strict fallback on the
            // bank identifiers) matches; separate movements that reuse the same reference remain importable.
            var completedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var source in preview.Entries)
            {
                // Decisions below are made on a copy, so the caller's preview entries keep what
                // was displayed.
                var entry = Copy(source);

                // Three checks, in order: the whole file is a duplicate, the key already appeared
                // earlier in this commit, or the movement is stored in another batch. Passing
                // batchId makes the identifier fallback ignore rows this batch has just inserted,
                // while repeats of the same key within the file are caught first by completedKeys.
                if (duplicateFile || !completedKeys.Add(entry.UniqueBankTransactionKey) ||
                    BankMovementAlreadyImported(con, tx, entry, batchId))
                {
                    entry.Status = BankImportEntryStatus.Duplicate;
                    entry.StatusReason = AppText.T("CamtReasonAlreadyImportedNoSecondPayment");
                    // Any booking planned in the preview is dropped. The entry is still stored
                    // below as a duplicate record, with its whole amount unallocated.
                    entry.BookedAmount = 0m;
                    entry.UnallocatedAmount = entry.Amount;
                }

                // Rereads the invoice inside the transaction, so payments inserted for earlier
                // entries of this loop already lower its open amount. This replaces the preview's
                // projection with real figures. Duplicates marked above skip this step because
                // their status is not an open-amount status.
                RefreshBookingAgainstCurrentInvoice(con, tx, entry);
                // Runs last, so a financial year closed after Preview overrides any booking
                // decision made above.
                HoldIfFinancialYearClosed(con, tx, entry);

                int? paymentId = null;
                // Only entries still marked for booking and tied to an invoice create a payment;
                // all others are stored with a null payment id.
                if (entry.WillBook && entry.MatchedInvoiceId.HasValue)
                {
                    // The value date is preferred over the booking date, and today's date is the
                    // last fallback.
                    var paymentDate = PaymentDate(entry);
                    FinancialPeriodGuard.EnsureOpen(con, tx, paymentDate);
                    // The payment amount is BookedAmount, not the bank amount, so an overpayment
                    // books only the invoice's open part and the rest stays in UnallocatedAmount.
                    paymentId = InsertPayment(con, tx, entry.MatchedInvoiceId.Value, entry.BookedAmount,
                        paymentDate, entry.Currency, entry.RemittanceReference,
                        BuildPaymentNote(preview.FileName, entry));
                    // Runs after the insert, so the new payment is part of the paid sum that
                    // decides the invoice status.
                    UpdatePaymentStatus(con, tx, entry.MatchedInvoiceId.Value);
                    result.BookedAmount += entry.BookedAmount;
                }

                // Every entry is stored, booked or not, so GetEntries can show the full statement
                // later.
                InsertEntry(con, tx, batchId, entry, paymentId);
                Count(result, entry);
            }

            // The counters are written once at the end because InsertBatch stored only the total.
            UpdateBatchCounts(con, tx, result);
            tx.Commit();
        }
        catch (SqliteException ex) when (IsBankImportUniqueConstraint(ex))
        {
            // Reached only when the when-filter found a unique-constraint violation on the bank
            // import tables. Other exceptions pass through unchanged, and in both cases the
            // disposed transaction rolls back.
            var duplicate = new InvalidOperationException(
                AppText.T("ErrorCamt054DuplicateConcurrent"), ex);
            AppLog.Error(
                "SQLite rejected a duplicate CAMT.054 import despite commit-time duplicate checks.",
                duplicate);
            throw duplicate;
        }

        // The audit record is written only after the transaction has committed, so an import that
        // fails leaves no imported record in the audit log.
        _auditRepository.Add(
            "BankImport",
            batchId,
            duplicateFile ? "Camt054DuplicateIgnored" : "Camt054Imported",
            $"File={preview.FileName}; Total={result.TotalEntries}; Booked={result.BookedEntries}; Partial={result.PartialEntries}; Overpayment={result.OverpaymentEntries}; Duplicate={result.DuplicateEntries}; Unmatched={result.UnmatchedEntries}; ManualReview={result.ManualReviewEntries}; NotRelevant={result.NotRelevantEntries}; Amount={result.BookedAmount:N2}");

        AppLog.Warning(
            $"CAMT.054 financial import committed. BatchId={batchId}, DuplicateFile={duplicateFile}, Total={result.TotalEntries}, Booked={result.BookedEntries}, Partial={result.PartialEntries}, Overpayments={result.OverpaymentEntries}, Duplicates={result.DuplicateEntries}, ManualReview={result.ManualReviewEntries}");

        return result;
    }

    /// <summary>
    /// Returns the newest batches first. Ties on imported_at are broken by id, which keeps the
    /// order stable, and max caps the number of rows.
    /// </summary>
    public IReadOnlyList<BankImportBatch> GetBatches(int max = 100)
    {
        var list = new List<BankImportBatch>();
        using var con = _connectionFactory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM bank_import_batches ORDER BY imported_at DESC, id DESC LIMIT $max";
        cmd.Parameters.AddValue("$max", max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A batch with no stored import time is shown with the current time.
            list.Add(new BankImportBatch
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                FileName = DbUtils.GetStringOrEmpty(r, "file_name"),
                FileHash = DbUtils.GetStringOrEmpty(r, "file_hash"),
                MessageId = DbUtils.GetNullableString(r, "message_id"),
                NotificationId = DbUtils.GetNullableString(r, "notification_id"),
                AccountIban = DbUtils.GetNullableString(r, "account_iban"),
                ImportedAt = DbUtils.GetNullableDateTime(r, "imported_at") ?? DateTime.Now,
                Status = DbUtils.GetStringOrEmpty(r, "status"),
                TotalEntries = r.GetInt32(r.GetOrdinal("total_entries")),
                BookedEntries = r.GetInt32(r.GetOrdinal("booked_entries")),
                PartialEntries = r.GetInt32(r.GetOrdinal("partial_entries")),
                OverpaymentEntries = r.GetInt32(r.GetOrdinal("overpayment_entries")),
                DuplicateEntries = r.GetInt32(r.GetOrdinal("duplicate_entries")),
                UnmatchedEntries = r.GetInt32(r.GetOrdinal("unmatched_entries")),
                ManualReviewEntries = r.GetInt32(r.GetOrdinal("manual_review_entries")),
                NotRelevantEntries = r.GetInt32(r.GetOrdinal("not_relevant_entries"))
            });
        }

        return list;
    }

    /// <summary>
    /// Returns the entries of one batch in insertion order, which follows the order of the file in
    /// Preview.
    /// </summary>
    public IReadOnlyList<BankImportEntry> GetEntries(int batchId)
    {
        var list = new List<BankImportEntry>();
        using var con = _connectionFactory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM bank_import_entries WHERE batch_id=$batch_id ORDER BY id ASC";
        cmd.Parameters.AddValue("$batch_id", batchId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Dates are stored as yyyy-MM-dd text, and null or empty text gives a null date.
            // Status comes back as the integer value of the enum written by InsertEntry.
            list.Add(new BankImportEntry
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                BatchId = r.GetInt32(r.GetOrdinal("batch_id")),
                UniqueBankTransactionKey = DbUtils.GetStringOrEmpty(r, "unique_bank_transaction_key"),
                BookingDate = DbUtils.GetNullableString(r, "booking_date") is { Length: > 0 } b ? DateOnly.Parse(b) : null,
                ValueDate = DbUtils.GetNullableString(r, "value_date") is { Length: > 0 } vd ? DateOnly.Parse(vd) : null,
                Amount = DbUtils.GetDecimalSafe(r, "amount"),
                Currency = DbUtils.GetStringOrEmpty(r, "currency"),
                CreditDebitIndicator = DbUtils.GetStringOrEmpty(r, "credit_debit_indicator"),
                BankReference = DbUtils.GetNullableString(r, "bank_reference"),
                EndToEndId = DbUtils.GetNullableString(r, "end_to_end_id"),
                TransactionId = DbUtils.GetNullableString(r, "transaction_id"),
                DebtorName = DbUtils.GetNullableString(r, "debtor_name"),
                RemittanceReference = DbUtils.GetNullableString(r, "remittance_reference"),
                RemittanceText = DbUtils.GetNullableString(r, "remittance_text"),
                MatchedInvoiceId = r.IsDBNull(r.GetOrdinal("matched_invoice_id")) ? null : r.GetInt32(r.GetOrdinal("matched_invoice_id")),
                MatchedInvoiceNo = DbUtils.GetNullableString(r, "matched_invoice_no"),
                BookedPaymentId = r.IsDBNull(r.GetOrdinal("booked_payment_id")) ? null : r.GetInt32(r.GetOrdinal("booked_payment_id")),
                BookedAmount = DbUtils.GetDecimalSafe(r, "booked_amount"),
                UnallocatedAmount = DbUtils.GetDecimalSafe(r, "unallocated_amount"),
                Status = (BankImportEntryStatus)r.GetInt32(r.GetOrdinal("status")),
                StatusReason = DbUtils.GetNullableString(r, "status_reason"),
                RawXmlFragment = DbUtils.GetNullableString(r, "raw_xml_fragment")
            });
        }

        return list;
    }

    /// <summary>
    /// Classifies one bank movement. Checks run in a fixed order and the first that applies
    /// decides: return or reversal, a bank status other than booked, not an incoming credit,
    /// already imported, an amount flagged by the parser, no invoice found, currency mismatch,
    /// draft or cancelled invoice. Only after all of these is the open-amount rule applied. Every
    /// early exit puts the full amount into UnallocatedAmount.
    /// </summary>
    private CamtImportEntryPreview Evaluate(SqliteConnection con, SqliteTransaction? tx, Camt054Transaction transaction)
    {
        // The key is built from the raw parsed transaction, before the cleaning applied to the
        // entry fields below.
        var key = BuildUniqueKey(transaction);
        // A structured remittance reference wins; otherwise a QR or creditor reference is searched
        // for in the free text. The result is an empty string, never null, when neither yields
        // one.
        var reference = NormalizeReference(FirstNonEmpty(transaction.RemittanceReference, ExtractPaymentReference(transaction.RemittanceText)));
        // Example: 12.345 becomes 12.35, because midpoints round away from zero.
        var amount = Round2(transaction.Amount);

        var entry = new CamtImportEntryPreview
        {
            UniqueBankTransactionKey = key,
            BookingDate = transaction.BookingDate,
            ValueDate = transaction.ValueDate,
            Amount = amount,
            Currency = NormalizeCurrency(transaction.Currency),
            CreditDebitIndicator = transaction.CreditDebitIndicator,
            BankBookingStatus = Clean(transaction.Status)?.ToUpperInvariant(),
            BankReference = Clean(transaction.BankReference),
            EndToEndId = Clean(transaction.EndToEndId),
            TransactionId = Clean(transaction.TransactionId),
            DebtorName = Clean(transaction.DebtorName),
            RemittanceReference = reference,
            RemittanceText = Clean(transaction.RemittanceText),
            RawXmlFragment = transaction.RawXmlFragment
        };

        // Returns and reversals are movements outside this incoming-payments import.
        if (transaction.IsReturn || transaction.IsReversal == true)
        {
            // A reversal may cancel a payment that was already booked. If the affected invoice is known
            // and has a booked payment, hold the entry for review; otherwise it is not importable here.
            var reversed = FindInvoiceOfReversedPayment(con, tx, reference, entry);
            // Only an invoice that currently has a paid amount needs review. A reversal pointing
            // at an unpaid invoice falls through to NotRelevant.
            if (reversed is not null && reversed.PaidAmount > 0m)
            {
                entry.Status = BankImportEntryStatus.ManualReview;
                entry.StatusReason = AppText.Format("CamtReasonReversalOfPaidInvoice", reversed.InvoiceNo);
                entry.MatchedInvoiceId = reversed.Id;
                entry.MatchedInvoiceNo = reversed.InvoiceNo;
                entry.UnallocatedAmount = amount;
                return entry;
            }

            entry.Status = BankImportEntryStatus.NotRelevant;
            entry.StatusReason = AppText.T("CamtReasonReturnOrReversal");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // An empty bank status counts as booked, so files that carry no status are still
        // processed.
        if (!IsBookedStatus(entry.BankBookingStatus))
        {
            entry.Status = BankImportEntryStatus.NotRelevant;
            entry.StatusReason = AppText.Format("CamtReasonEntryNotBooked", entry.BankBookingStatus);
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // Debits are never payments here. Zero or negative credits are dropped too, unless the
        // parser flagged the amount; those go on to the review branch below.
        if (!string.Equals(entry.CreditDebitIndicator, "CRDT", StringComparison.OrdinalIgnoreCase) ||
            (amount <= 0m && !transaction.AmountRequiresReview))
        {
            entry.Status = BankImportEntryStatus.NotRelevant;
            entry.StatusReason = AppText.T("CamtReasonNoIncomingPayment");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // Reimporting the same bank movement must be blocked.
        if (BankMovementAlreadyImported(con, tx, entry))
        {
            // Evaluate passes no batch id, so rows of every stored batch count as earlier imports.
            entry.Status = BankImportEntryStatus.Duplicate;
            entry.StatusReason = AppText.T("CamtReasonAlreadyImported");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // An entry whose amount the parser flagged as inconsistent is neither booked automatically
        // nor reported as a possible duplicate payment; it is held for review.
        if (transaction.AmountRequiresReview)
        {
            // This check follows the duplicate check, so a flagged movement that was already
            // imported is reported as Duplicate.
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = AppText.T("CamtReasonEntryAmountMismatch");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        InvoiceMatch? invoice = null;
        // An empty reference goes straight to the text search without a reference lookup.
        if (!string.IsNullOrWhiteSpace(reference))
            invoice = FindInvoiceByPaymentReference(con, tx, reference);

        if (invoice is null)
        {
            // A match on an invoice number in free text is weaker than a reference match, so it is
            // never booked automatically; the entry only carries the invoice for review.
            invoice = FindInvoiceByNumberInText(con, tx, transaction.RemittanceText);
            if (invoice is not null)
            {
                entry.MatchedInvoiceId = invoice.Id;
                entry.MatchedInvoiceNo = invoice.InvoiceNo;
                entry.MatchedCustomerName = invoice.CustomerName;
                entry.InvoiceOpenAmount = invoice.OpenAmount;
                entry.Status = BankImportEntryStatus.ManualReview;
                entry.StatusReason = AppText.T("CamtReasonInvoiceMatchedByMessage");
                entry.UnallocatedAmount = amount;
                return entry;
            }

            entry.Status = BankImportEntryStatus.Unmatched;
            // The reason tells a movement with no reference at all apart from one whose reference
            // matches no invoice.
            entry.StatusReason = string.IsNullOrWhiteSpace(reference)
                ? AppText.T("CamtReasonNoPaymentReference")
                : AppText.T("CamtReasonNoOpenInvoiceForReference");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        entry.MatchedInvoiceId = invoice.Id;
        entry.MatchedInvoiceNo = invoice.InvoiceNo;
        entry.MatchedCustomerName = invoice.CustomerName;
        entry.InvoiceOpenAmount = invoice.OpenAmount;

        // Invoice currency defaults to CHF in MapInvoiceMatch, and entry currency does too in
        // NormalizeCurrency, so two missing currencies still match.
        if (!string.Equals(invoice.Currency, entry.Currency, StringComparison.OrdinalIgnoreCase))
        {
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = AppText.Format("CamtReasonCurrencyMismatch", entry.Currency, invoice.Currency);
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // Draft and cancelled invoices receive no automatic payment, even when the reference
        // matches.
        if (invoice.Status is InvoiceStatus.Draft or InvoiceStatus.Cancelled)
        {
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = invoice.Status == InvoiceStatus.Draft
                ? AppText.T("CamtReasonInvoiceDraft")
                : AppText.T("CamtReasonInvoiceCancelled");
            entry.UnallocatedAmount = amount;
            return entry;
        }

        // From here on, the status is one of the four open-amount states.
        ApplyInvoiceOpenAmountDecision(entry, invoice.OpenAmount);

        return entry;
    }

    /// <summary>
    /// Example: with no value date but a booking date, the booking date is used.
    /// </summary>
    private static DateOnly PaymentDate(CamtImportEntryPreview entry) =>
        entry.ValueDate ?? entry.BookingDate ?? DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Moves an entry that would book into ManualReview when the year of its payment date is
    /// closed, and zeroes its booking. Entries that would not book are left as they are.
    /// </summary>
    private static void HoldIfFinancialYearClosed(SqliteConnection con, SqliteTransaction? tx,
        CamtImportEntryPreview entry)
    {
        if (!entry.WillBook)
            return;

        var year = PaymentDate(entry).Year;
        if (!FinancialPeriodGuard.IsClosed(con, tx, year))
            return;

        entry.Status = BankImportEntryStatus.ManualReview;
        entry.StatusReason = AppText.Format("CamtReasonFinancialYearClosed", year);
        entry.BookedAmount = 0m;
        entry.UnallocatedAmount = entry.Amount;
    }

    /// <summary>
    /// The preview counterpart of RefreshBookingAgainstCurrentInvoice: the dictionary tracks what
    /// the payments that Commit would insert for earlier entries of this file leave open. The first
    /// entry on an invoice keeps the open amount from the database, and later ones are decided
    /// again against what the earlier ones leave.
    /// </summary>
    private static void ApplyProjectedOpenAmount(
        Dictionary<int, decimal> projectedOpenByInvoiceId,
        CamtImportEntryPreview entry)
    {
        // Entries held for review, unmatched entries and duplicates neither read nor lower the
        // projection.
        if (!entry.MatchedInvoiceId.HasValue || !UsesInvoiceOpenAmountDecision(entry.Status))
            return;

        var invoiceId = entry.MatchedInvoiceId.Value;
        // Example: a projected 0 left by an earlier full payment turns the next entry on that
        // invoice into PossibleDuplicatePayment.
        if (projectedOpenByInvoiceId.TryGetValue(invoiceId, out var projectedOpen))
            ApplyInvoiceOpenAmountDecision(entry, projectedOpen);

        // No payment from another bank entry in this statement is written before commit,
        // but preview must still show the realistic remaining amount for an additional payment
        // on the same invoice.
        projectedOpenByInvoiceId[invoiceId] = Round2(Math.Max(0m, entry.InvoiceOpenAmount - entry.BookedAmount));
    }

    /// <summary>
    /// Checks, at commit time, an entry that the preview planned to book, against the invoice as it
    /// stands inside the transaction. If the invoice has vanished, its currency differs, or it is
    /// now draft or cancelled, the entry becomes ManualReview with nothing booked. Otherwise the
    /// open-amount rule runs again on the current balance.
    /// </summary>
    private static void RefreshBookingAgainstCurrentInvoice(SqliteConnection con, SqliteTransaction tx,
        CamtImportEntryPreview entry)
    {
        if (!entry.MatchedInvoiceId.HasValue || !UsesInvoiceOpenAmountDecision(entry.Status))
            return;

        // Read inside tx, so payments inserted earlier in this commit are counted.
        var invoice = FindInvoiceById(con, tx, entry.MatchedInvoiceId.Value);
        if (invoice is null)
        {
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = AppText.T("ErrorInvoiceNotFound");
            entry.BookedAmount = 0m;
            entry.UnallocatedAmount = entry.Amount;
            return;
        }

        // The display fields are refreshed as well, since the stored entry row carries the invoice
        // number.
        entry.MatchedInvoiceNo = invoice.InvoiceNo;
        entry.MatchedCustomerName = invoice.CustomerName;
        entry.InvoiceOpenAmount = invoice.OpenAmount;

        if (!string.Equals(invoice.Currency, entry.Currency, StringComparison.OrdinalIgnoreCase))
        {
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = AppText.Format("CamtReasonCurrencyMismatch", entry.Currency, invoice.Currency);
            entry.BookedAmount = 0m;
            entry.UnallocatedAmount = entry.Amount;
            return;
        }

        // Same guard as in Evaluate, repeated because the invoice may have changed between Preview
        // and Commit.
        if (invoice.Status is InvoiceStatus.Draft or InvoiceStatus.Cancelled)
        {
            entry.Status = BankImportEntryStatus.ManualReview;
            entry.StatusReason = invoice.Status == InvoiceStatus.Draft
                ? AppText.T("CamtReasonInvoiceDraft")
                : AppText.T("CamtReasonInvoiceCancelled");
            entry.BookedAmount = 0m;
            entry.UnallocatedAmount = entry.Amount;
            return;
        }

        ApplyInvoiceOpenAmountDecision(entry, invoice.OpenAmount);
    }

    /// <summary>
    /// Compares the entry amount with the open amount and sets status, BookedAmount and
    /// UnallocatedAmount together. Examples with 100 open: an amount of 60 gives PartiallyBooked
    /// with 60 booked and nothing unallocated; 100 gives Booked with 100 booked; 130 gives
    /// Overpayment with 100 booked and 30 unallocated. With 0 open, the result is
    /// PossibleDuplicatePayment with nothing booked and the whole amount unallocated.
    /// </summary>
    private static void ApplyInvoiceOpenAmountDecision(CamtImportEntryPreview entry, decimal openAmount)
    {
        // A negative open amount is clamped to zero before rounding, so it is treated as fully
        // paid.
        var open = Round2(Math.Max(0m, openAmount));
        entry.InvoiceOpenAmount = open;
        // Both amounts are reset first, so a new decision made over an earlier one never keeps old
        // figures.
        entry.BookedAmount = 0m;
        entry.UnallocatedAmount = 0m;

        if (open <= 0m)
        {
            entry.Status = BankImportEntryStatus.PossibleDuplicatePayment;
            entry.StatusReason = AppText.T("CamtReasonInvoiceAlreadyPaid");
            entry.UnallocatedAmount = entry.Amount;
            return;
        }

        if (entry.Amount < open)
        {
            entry.Status = BankImportEntryStatus.PartiallyBooked;
            entry.StatusReason = AppText.T("CamtReasonPartialPayment");
            entry.BookedAmount = entry.Amount;
            return;
        }

        if (entry.Amount == open)
        {
            entry.Status = BankImportEntryStatus.Booked;
            entry.StatusReason = AppText.T("CamtReasonFullPayment");
            entry.BookedAmount = entry.Amount;
            return;
        }

        entry.Status = BankImportEntryStatus.Overpayment;
        entry.StatusReason = AppText.T("CamtReasonOverpayment");
        entry.BookedAmount = open;
        entry.UnallocatedAmount = Round2(entry.Amount - open);
    }

    /// <summary>
    /// The four statuses that ApplyInvoiceOpenAmountDecision produces; only entries in these are
    /// decided again in the preview projection and at commit.
    /// </summary>
    private static bool UsesInvoiceOpenAmountDecision(BankImportEntryStatus status) =>
        status is BankImportEntryStatus.Booked
            or BankImportEntryStatus.PartiallyBooked
            or BankImportEntryStatus.Overpayment
            or BankImportEntryStatus.PossibleDuplicatePayment;

    /// <summary>
    /// Builds the fingerprint of one bank movement used to find duplicates across files. Fields are
    /// trimmed and joined with "|", and blank fields become empty. The amount is written with two
    /// decimals in invariant culture, so whitespace or formatting differences do not change the
    /// key. Changing any part, the order of the parts or the "v2" prefix changes every new key,
    /// which then no longer matches rows stored in the earlier form.
    /// </summary>
    private static string BuildUniqueKey(Camt054Transaction t)
    {
        var parts = new[]
        {
            "v2",
            t.AccountIban,
            t.EntryReference,
            t.BankReference,
            t.TransactionId,
            t.EndToEndId,
            t.RemittanceReference,
            t.BookingDate?.ToString("yyyy-MM-dd"),
            t.ValueDate?.ToString("yyyy-MM-dd"),
            NormalizeCurrency(t.Currency),
            Round2(t.Amount).ToString("0.00", CultureInfo.InvariantCulture),
            t.CreditDebitIndicator
        };

        var baseValue = string.Join("|", parts.Select(p => Clean(p) ?? string.Empty));
        // The index tells apart movements that are otherwise identical. Index 0 adds nothing, so
        // such keys keep the plain form.
        if (t.TransactionIndex > 0)
            baseValue += "|idx=" + t.TransactionIndex.ToString(CultureInfo.InvariantCulture);
        // A movement that is not booked gets its status in the key, so a pending movement and the
        // booked version of it do not collide. Clean cannot return null here, because
        // IsBookedStatus is false only for a status that is not blank.
        if (!IsBookedStatus(t.Status))
            baseValue += "|sts=" + Clean(t.Status)!.ToUpperInvariant();

        // SHA256 is only a deterministic fingerprint, not an authentication mechanism.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(baseValue));
        // 64 lowercase hex characters, the form stored in unique_bank_transaction_key.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Used only by Preview, on a separate connection outside any transaction.
    /// </summary>
    private bool IsFileHashImported(string fileHash)
    {
        using var con = _connectionFactory.CreateConnection();
        con.Open();
        return FileHashExists(con, null, fileHash);
    }

    /// <summary>
    /// Any batch row with this hash counts, including batches stored with status "Duplicate".
    /// </summary>
    private static bool FileHashExists(SqliteConnection con, SqliteTransaction? tx, string fileHash)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM bank_import_batches WHERE file_hash=$hash LIMIT 1";
        cmd.Parameters.AddValue("$hash", fileHash);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Null, blank, or "BOOK" in any case and with surrounding spaces all count as booked.
    /// </summary>
    private static bool IsBookedStatus(string? status) =>
        string.IsNullOrWhiteSpace(status) || string.Equals(status.Trim(), "BOOK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The exact key is tried first; the fallback on bank identifiers runs only when no row has the
    /// key.
    /// </summary>
    private static bool BankMovementAlreadyImported(SqliteConnection con, SqliteTransaction? tx, CamtImportEntryPreview entry, int? currentBatchId = null)
    {
        return TransactionKeyExists(con, tx, entry.UniqueBankTransactionKey) ||
               MatchingBankMovementExists(con, tx, entry, currentBatchId);
    }

    private static bool TransactionKeyExists(SqliteConnection con, SqliteTransaction? tx, string key)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM bank_import_entries WHERE unique_bank_transaction_key=$key LIMIT 1";
        cmd.Parameters.AddValue("$key", key);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Looks for a stored, booked movement from another batch with the same bank identifiers,
    /// currency and direction, then compares amount and remittance reference in code. Stored nulls
    /// are compared as empty strings, so an identifier missing on both sides counts as equal. With
    /// no bank identifier at all, nothing reliable can be compared and the method returns false.
    /// </summary>
    private static bool MatchingBankMovementExists(SqliteConnection con, SqliteTransaction? tx, CamtImportEntryPreview entry, int? currentBatchId)
    {
        // Fallback for another export of the same real bank movement. Because two separate payments
        // without reference can have the same date and amount, only exported bank identifiers are used here.
        if (entry.BankReference is null && entry.TransactionId is null && entry.EndToEndId is null)
            return false;

        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT amount, remittance_reference
FROM bank_import_entries
WHERE COALESCE(bank_reference,'') = $bank_reference
  AND COALESCE(transaction_id,'') = $transaction_id
  AND COALESCE(end_to_end_id,'') = $end_to_end_id
  AND ($ignore_dates = 1 OR (COALESCE(booking_date,'') = $booking_date AND COALESCE(value_date,'') = $value_date))
  AND UPPER(COALESCE(currency,'')) = $currency
  AND UPPER(COALESCE(credit_debit_indicator,'')) = $credit_debit_indicator
  AND UPPER(COALESCE(bank_booking_status,'BOOK')) = 'BOOK'
  AND batch_id <> $current_batch";
        // Dates are compared only when the entry has neither a bank reference nor a transaction
        // id, that is, when the end-to-end id alone identifies it.
        cmd.Parameters.AddValue("$ignore_dates", entry.BankReference is null && entry.TransactionId is null ? 0 : 1);
        // With no batch id, 0 is compared, so rows of stored batches are all searched. At commit,
        // the rows of the batch being written are skipped.
        cmd.Parameters.AddValue("$current_batch", currentBatchId ?? 0);
        cmd.Parameters.AddValue("$bank_reference", entry.BankReference ?? string.Empty);
        cmd.Parameters.AddValue("$transaction_id", entry.TransactionId ?? string.Empty);
        cmd.Parameters.AddValue("$end_to_end_id", entry.EndToEndId ?? string.Empty);
        cmd.Parameters.AddValue("$booking_date", entry.BookingDate?.ToString("yyyy-MM-dd") ?? string.Empty);
        cmd.Parameters.AddValue("$value_date", entry.ValueDate?.ToString("yyyy-MM-dd") ?? string.Empty);
        // NormalizeCurrency uppercases, which matches the UPPER applied to the stored column.
        cmd.Parameters.AddValue("$currency", NormalizeCurrency(entry.Currency));
        cmd.Parameters.AddValue("$credit_debit_indicator", (entry.CreditDebitIndicator ?? string.Empty).ToUpperInvariant());

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Both amounts are rounded to two decimals. A missing remittance reference on both
            // sides also counts as equal, because string.Equals treats two nulls as equal.
            if (Round2(DbUtils.GetDecimalSafe(r, "amount")) == Round2(entry.Amount) &&
                string.Equals(Clean(DbUtils.GetNullableString(r, "remittance_reference")), Clean(entry.RemittanceReference), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// SQLite error code 19 is the general constraint failure. The message is then checked for the
    /// unique indexes or columns of the two bank import tables, so other constraint errors are not
    /// reported as a concurrent duplicate import.
    /// </summary>
    private static bool IsBankImportUniqueConstraint(SqliteException ex)
    {
        return ex.SqliteErrorCode == 19 &&
               (ex.Message.Contains("ux_bank_import_batches_file_hash_effective", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("ux_bank_import_entries_unique_key_effective", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("bank_import_batches.file_hash", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("bank_import_entries.unique_bank_transaction_key", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches ignoring case and spaces on both sides, and invoices without a payment reference are
    /// excluded. Only the first returned row is read. The paid sum counts only payments that are
    /// not cancelled.
    /// </summary>
    private static InvoiceMatch? FindInvoiceByPaymentReference(SqliteConnection con, SqliteTransaction? tx, string reference)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT i.id, i.invoice_no, i.status, i.currency, i.total_gross, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
JOIN customers c ON c.id = i.customer_id
WHERE TRIM(COALESCE(i.payment_reference,'')) <> ''
  AND REPLACE(UPPER(i.payment_reference),' ','') = REPLACE(UPPER($ref),' ','')
LIMIT 1";
        cmd.Parameters.AddValue("$ref", reference);
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapInvoiceMatch(r) : null;
    }

    /// <summary>
    /// Used for returns and reversals. The reference is tried first. Failing that, the newest
    /// stored entry that booked money with the same end-to-end id and the same rounded amount leads
    /// to its invoice.
    /// </summary>
    private static InvoiceMatch? FindInvoiceOfReversedPayment(SqliteConnection con, SqliteTransaction? tx, string reference, CamtImportEntryPreview entry)
    {
        // A reversal carries the original payment reference. Resolve the affected invoice so
        // the user can see which payment the bank reverses.
        if (!string.IsNullOrWhiteSpace(reference))
        {
            var byReference = FindInvoiceByPaymentReference(con, tx, reference);
            if (byReference is not null)
                return byReference;
        }

        // Fallback: a previously booked bank entry with the same EndToEndId and amount.
        var endToEnd = entry.EndToEndId;
        // The literal NOTPROVIDED is treated like a missing id, since unrelated movements can
        // carry it.
        if (string.IsNullOrWhiteSpace(endToEnd) || string.Equals(endToEnd, "NOTPROVIDED", StringComparison.OrdinalIgnoreCase))
            return null;

        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Only entries that actually booked money can have been reversed, so the status filter
        // keeps only booked, partial and overpayment rows.
        cmd.CommandText = @"SELECT i.id, i.invoice_no, i.status, i.currency, i.total_gross, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM bank_import_entries e
JOIN invoices i ON i.id = e.matched_invoice_id
JOIN customers c ON c.id = i.customer_id
WHERE e.status IN ($booked, $partially_booked, $overpayment)
  AND COALESCE(e.end_to_end_id,'') = $end_to_end_id
  AND ROUND(e.amount, 2) = $amount
ORDER BY e.id DESC
LIMIT 1";
        cmd.Parameters.AddValue("$booked", (int)BankImportEntryStatus.Booked);
        cmd.Parameters.AddValue("$partially_booked", (int)BankImportEntryStatus.PartiallyBooked);
        cmd.Parameters.AddValue("$overpayment", (int)BankImportEntryStatus.Overpayment);
        cmd.Parameters.AddValue("$end_to_end_id", endToEnd);
        cmd.Parameters.AddValue("$amount", Round2(entry.Amount));
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapInvoiceMatch(r) : null;
    }

    /// <summary>
    /// Looks for any invoice number contained in the text, ignoring case. Longer numbers come
    /// first, so for the text "payment R-101" the invoice "R-101" wins over "R-10", which the text
    /// also contains.
    /// </summary>
    private static InvoiceMatch? FindInvoiceByNumberInText(SqliteConnection con, SqliteTransaction? tx, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT i.id, i.invoice_no, i.status, i.currency, i.total_gross, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
JOIN customers c ON c.id = i.customer_id
WHERE instr(UPPER($text), UPPER(i.invoice_no)) > 0
ORDER BY length(i.invoice_no) DESC
LIMIT 1";
        cmd.Parameters.AddValue("$text", text);
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapInvoiceMatch(r) : null;
    }


    private static InvoiceMatch? FindInvoiceById(SqliteConnection con, SqliteTransaction? tx, int invoiceId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT i.id, i.invoice_no, i.status, i.currency, i.total_gross, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
JOIN customers c ON c.id = i.customer_id
WHERE i.id = $id
LIMIT 1";
        cmd.Parameters.AddValue("$id", invoiceId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapInvoiceMatch(r) : null;
    }

    /// <summary>
    /// The open amount never drops below zero: a gross of 250 with 300 paid gives 0, which later
    /// reads as already paid. A missing currency becomes CHF.
    /// </summary>
    private static InvoiceMatch MapInvoiceMatch(SqliteDataReader r)
    {
        var gross = DbUtils.GetDecimalSafe(r, "total_gross");
        var paid = DbUtils.GetDecimalSafe(r, "paid_amount");
        return new InvoiceMatch
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            InvoiceNo = DbUtils.GetStringOrEmpty(r, "invoice_no"),
            Status = (InvoiceStatus)r.GetInt32(r.GetOrdinal("status")),
            Currency = DbUtils.GetStringOrEmpty(r, "currency") is { Length: > 0 } c ? c : "CHF",
            TotalGross = gross,
            PaidAmount = paid,
            OpenAmount = Math.Max(0m, gross - paid),
            CustomerName = DbUtils.GetStringOrEmpty(r, "customer_name")
        };
    }

    /// <summary>
    /// Stores only the total count; UpdateBatchCounts fills the counters per status at the end of
    /// Commit. last_insert_rowid in the same command returns the new id on this connection.
    /// </summary>
    private static int InsertBatch(SqliteConnection con, SqliteTransaction tx, CamtImportPreview preview, string status)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO bank_import_batches(file_name,file_hash,message_id,notification_id,account_iban,status,total_entries)
VALUES($file_name,$file_hash,$message_id,$notification_id,$account_iban,$status,$total_entries);
SELECT last_insert_rowid();";
        cmd.Parameters.AddValue("$file_name", preview.FileName);
        cmd.Parameters.AddValue("$file_hash", preview.FileHash);
        cmd.Parameters.AddValue("$message_id", preview.MessageId);
        cmd.Parameters.AddValue("$notification_id", preview.NotificationId);
        cmd.Parameters.AddValue("$account_iban", preview.AccountIban);
        cmd.Parameters.AddValue("$status", status);
        cmd.Parameters.AddValue("$total_entries", preview.Entries.Count);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The payment id is null for entries that booked nothing, and the status is stored as the
    /// integer value of the enum.
    /// </summary>
    private static void InsertEntry(SqliteConnection con, SqliteTransaction tx, int batchId, CamtImportEntryPreview entry, int? paymentId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO bank_import_entries(batch_id,unique_bank_transaction_key,booking_date,value_date,amount,currency,credit_debit_indicator,bank_booking_status,bank_reference,end_to_end_id,transaction_id,debtor_name,remittance_reference,remittance_text,matched_invoice_id,matched_invoice_no,booked_payment_id,booked_amount,unallocated_amount,status,status_reason,raw_xml_fragment)
VALUES($batch_id,$unique_key,$booking_date,$value_date,$amount,$currency,$credit_debit_indicator,$bank_booking_status,$bank_reference,$end_to_end_id,$transaction_id,$debtor_name,$remittance_reference,$remittance_text,$matched_invoice_id,$matched_invoice_no,$booked_payment_id,$booked_amount,$unallocated_amount,$status,$status_reason,$raw_xml_fragment)";
        cmd.Parameters.AddValue("$batch_id", batchId);
        cmd.Parameters.AddValue("$unique_key", entry.UniqueBankTransactionKey);
        cmd.Parameters.AddValue("$booking_date", entry.BookingDate?.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$value_date", entry.ValueDate?.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$amount", entry.Amount);
        cmd.Parameters.AddValue("$currency", entry.Currency);
        cmd.Parameters.AddValue("$credit_debit_indicator", entry.CreditDebitIndicator);
        cmd.Parameters.AddValue("$bank_booking_status", entry.BankBookingStatus);
        cmd.Parameters.AddValue("$bank_reference", entry.BankReference);
        cmd.Parameters.AddValue("$end_to_end_id", entry.EndToEndId);
        cmd.Parameters.AddValue("$transaction_id", entry.TransactionId);
        cmd.Parameters.AddValue("$debtor_name", entry.DebtorName);
        cmd.Parameters.AddValue("$remittance_reference", entry.RemittanceReference);
        cmd.Parameters.AddValue("$remittance_text", entry.RemittanceText);
        cmd.Parameters.AddValue("$matched_invoice_id", entry.MatchedInvoiceId);
        cmd.Parameters.AddValue("$matched_invoice_no", entry.MatchedInvoiceNo);
        cmd.Parameters.AddValue("$booked_payment_id", paymentId);
        cmd.Parameters.AddValue("$booked_amount", entry.BookedAmount);
        cmd.Parameters.AddValue("$unallocated_amount", entry.UnallocatedAmount);
        cmd.Parameters.AddValue("$status", (int)entry.Status);
        cmd.Parameters.AddValue("$status_reason", entry.StatusReason);
        cmd.Parameters.AddValue("$raw_xml_fragment", entry.RawXmlFragment);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one payment with the bank import source and the bank payment method, and returns its
    /// new id. The date is stored as yyyy-MM-dd text.
    /// </summary>
    private static int InsertPayment(SqliteConnection con, SqliteTransaction tx, int invoiceId, decimal amount, DateOnly paymentDate,
        string currency, string? reference, string notes)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO payments(invoice_id,payment_date,amount,currency,reference,notes,source,payment_method)
VALUES($invoice_id,$payment_date,$amount,$currency,$reference,$notes,$source,$payment_method);
SELECT last_insert_rowid();";
        cmd.Parameters.AddValue("$invoice_id", invoiceId);
        cmd.Parameters.AddValue("$payment_date", paymentDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$amount", amount);
        cmd.Parameters.AddValue("$currency", currency);
        cmd.Parameters.AddValue("$reference", reference);
        cmd.Parameters.AddValue("$notes", notes);
        cmd.Parameters.AddValue("$source", SourceName);
        cmd.Parameters.AddValue("$payment_method", (int)FinancialPaymentMethod.Bank);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Works out an invoice's status again from its gross total, current status, sent flag and the
    /// sum of its payments that are not cancelled, including any inserted earlier in the same
    /// transaction. A missing invoice is left alone.
    /// </summary>
    private static void UpdatePaymentStatus(SqliteConnection con, SqliteTransaction tx, int invoiceId)
    {
        decimal gross;
        InvoiceStatus status;
        bool sent;
        using (var invoiceCmd = con.CreateCommand())
        {
            invoiceCmd.Transaction = tx;
            invoiceCmd.CommandText = "SELECT total_gross, status, sent_at FROM invoices WHERE id=$id";
            invoiceCmd.Parameters.AddValue("$id", invoiceId);
            using var r = invoiceCmd.ExecuteReader();
            if (!r.Read())
                return;
            gross = DbUtils.GetDecimalSafe(r, "total_gross");
            status = (InvoiceStatus)r.GetInt32(r.GetOrdinal("status"));
            sent = !r.IsDBNull(r.GetOrdinal("sent_at"));
        }

        decimal paid;
        string? lastDate;
        using (var paymentsCmd = con.CreateCommand())
        {
            paymentsCmd.Transaction = tx;
            // Only payments that are not cancelled count towards the paid amount.
            paymentsCmd.CommandText = "SELECT COALESCE(SUM(amount),0), MAX(payment_date) FROM payments WHERE invoice_id=$id AND COALESCE(is_cancelled,0)=0";
            paymentsCmd.Parameters.AddValue("$id", invoiceId);
            using var pr = paymentsCmd.ExecuteReader();
            // An aggregate query without GROUP BY always returns one row, so the result of Read
            // needs no check. With no payments, COALESCE gives 0 for the sum and MAX gives null.
            pr.Read();
            paid = pr.IsDBNull(0) ? 0m : Round2(pr.GetDecimal(0));
            lastDate = pr.IsDBNull(1) ? null : pr.GetString(1);
        }

        var transition = InvoicePaymentStatusCalculator.Calculate(
            gross,
            status,
            paid,
            lastDate,
            DateOnly.FromDateTime(DateTime.Today),
            sent);

        // No transition means the calculator sees nothing to change, so the invoice row is not
        // written.
        if (!transition.HasValue)
            return;

        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE invoices SET status=$status, paid_at=$paid_at, updated_at=CURRENT_TIMESTAMP WHERE id=$id";
        cmd.Parameters.AddValue("$status", (int)transition.Value.Status);
        cmd.Parameters.AddValue("$paid_at", transition.Value.PaidAt);
        cmd.Parameters.AddValue("$id", invoiceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the counters gathered by Count; InsertBatch has already set total_entries.
    /// </summary>
    private static void UpdateBatchCounts(SqliteConnection con, SqliteTransaction tx, CamtImportCommitResult result)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"UPDATE bank_import_batches
SET booked_entries=$booked, partial_entries=$partial, overpayment_entries=$overpayment, duplicate_entries=$duplicate,
    unmatched_entries=$unmatched, manual_review_entries=$manual, not_relevant_entries=$not_relevant
WHERE id=$id";
        cmd.Parameters.AddValue("$booked", result.BookedEntries);
        cmd.Parameters.AddValue("$partial", result.PartialEntries);
        cmd.Parameters.AddValue("$overpayment", result.OverpaymentEntries);
        cmd.Parameters.AddValue("$duplicate", result.DuplicateEntries);
        cmd.Parameters.AddValue("$unmatched", result.UnmatchedEntries);
        cmd.Parameters.AddValue("$manual", result.ManualReviewEntries);
        cmd.Parameters.AddValue("$not_relevant", result.NotRelevantEntries);
        cmd.Parameters.AddValue("$id", result.BatchId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Duplicate and PossibleDuplicatePayment both add to the duplicate counter. Statuses not
    /// listed here go into no counter, although TotalEntries still includes them.
    /// </summary>
    private static void Count(CamtImportCommitResult result, CamtImportEntryPreview entry)
    {
        switch (entry.Status)
        {
            case BankImportEntryStatus.Booked:
                result.BookedEntries++;
                break;
            case BankImportEntryStatus.PartiallyBooked:
                result.PartialEntries++;
                break;
            case BankImportEntryStatus.Overpayment:
                result.OverpaymentEntries++;
                break;
            case BankImportEntryStatus.Duplicate:
            case BankImportEntryStatus.PossibleDuplicatePayment:
                result.DuplicateEntries++;
                break;
            case BankImportEntryStatus.Unmatched:
                result.UnmatchedEntries++;
                break;
            case BankImportEntryStatus.ManualReview:
                result.ManualReviewEntries++;
                break;
            case BankImportEntryStatus.NotRelevant:
                result.NotRelevantEntries++;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// A copy made field by field, so changes made in Commit do not reach the preview the caller
    /// holds.
    /// </summary>
    private static CamtImportEntryPreview Copy(CamtImportEntryPreview e)
    {
        return new CamtImportEntryPreview
        {
            UniqueBankTransactionKey = e.UniqueBankTransactionKey,
            BookingDate = e.BookingDate,
            ValueDate = e.ValueDate,
            Amount = e.Amount,
            Currency = e.Currency,
            CreditDebitIndicator = e.CreditDebitIndicator,
            BankBookingStatus = e.BankBookingStatus,
            BankReference = e.BankReference,
            EndToEndId = e.EndToEndId,
            TransactionId = e.TransactionId,
            DebtorName = e.DebtorName,
            RemittanceReference = e.RemittanceReference,
            RemittanceText = e.RemittanceText,
            MatchedInvoiceId = e.MatchedInvoiceId,
            MatchedInvoiceNo = e.MatchedInvoiceNo,
            MatchedCustomerName = e.MatchedCustomerName,
            InvoiceOpenAmount = e.InvoiceOpenAmount,
            BookedAmount = e.BookedAmount,
            UnallocatedAmount = e.UnallocatedAmount,
            Status = e.Status,
            StatusReason = e.StatusReason,
            RawXmlFragment = e.RawXmlFragment
        };
    }

    /// <summary>
    /// Builds the payment note from the file name, each bank identifier that is present and the
    /// debtor, joined with "; ". Any unallocated remainder is noted, so an overpayment can be
    /// traced from the payment.
    /// </summary>
    private static string BuildPaymentNote(string fileName, CamtImportEntryPreview entry)
    {
        var parts = new List<string>
        {
            AppText.Format("CamtPaymentNoteImport", fileName)
        };
        if (!string.IsNullOrWhiteSpace(entry.BankReference)) parts.Add(AppText.Format("CamtPaymentNoteBankReference", entry.BankReference));
        if (!string.IsNullOrWhiteSpace(entry.TransactionId)) parts.Add(AppText.Format("CamtPaymentNoteTransactionId", entry.TransactionId));
        if (!string.IsNullOrWhiteSpace(entry.EndToEndId)) parts.Add(AppText.Format("CamtPaymentNoteEndToEndId", entry.EndToEndId));
        if (!string.IsNullOrWhiteSpace(entry.DebtorName)) parts.Add(AppText.Format("CamtPaymentNoteDebtor", entry.DebtorName));
        if (entry.UnallocatedAmount > 0m) parts.Add(AppText.Format("CamtPaymentNoteUnallocated", entry.Currency, entry.UnallocatedAmount));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole. The lowercase hex matches the
    /// form stored in file_hash.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        var bytes = SHA256.HashData(fs);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Pulls a structured reference out of free text after normalizing it. A run of 27 digits, the
    /// length of a QR reference, is preferred; otherwise the first creditor reference starting with
    /// RF is taken. Returns null when neither pattern appears.
    /// </summary>
    private static string? ExtractPaymentReference(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var normalized = SwissQrBillInputValidator.NormalizeReference(text);

        var qrReference = Regex.Match(normalized, @"\d{27}");
        if (qrReference.Success)
            return qrReference.Value;

        var creditorReference = Regex.Match(normalized, @"RF[A-Z0-9]{3,25}");
        return creditorReference.Success ? creditorReference.Value : null;
    }

    /// <summary>
    /// Returns an empty string instead of null, so the result can be checked with
    /// IsNullOrWhiteSpace and bound to SQL parameters directly.
    /// </summary>
    private static string NormalizeReference(string? reference) =>
        string.IsNullOrWhiteSpace(reference) ? string.Empty : SwissQrBillInputValidator.NormalizeReference(reference);

    /// <summary>
    /// A missing currency means CHF; otherwise the value is trimmed and uppercased, so " eur "
    /// becomes "EUR".
    /// </summary>
    private static string NormalizeCurrency(string? currency) =>
        string.IsNullOrWhiteSpace(currency) ? "CHF" : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.Select(Clean).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Midpoints round away from zero: 0.125 becomes 0.13, and -0.125 becomes -0.13.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// An invoice row as read by the matching queries; MapInvoiceMatch derives PaidAmount and
    /// OpenAmount.
    /// </summary>
    private sealed class InvoiceMatch
    {
        public int Id { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public InvoiceStatus Status { get; set; }
        public string Currency { get; set; } = "CHF";
        public decimal TotalGross { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal OpenAmount { get; set; }
        public string CustomerName { get; set; } = string.Empty;
    }
}

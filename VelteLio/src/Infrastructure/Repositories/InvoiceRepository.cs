/*
 * Stores and loads invoices, their lines and their payments in SQLite, and keeps the billing
 * status of linked quotes in step with them. Reads build Invoice objects through MapInvoice and
 * attach customers from the customer repository; a single-invoice read also loads lines and
 * payments, while list reads carry a paid total computed in SQL from non-cancelled payments. Each
 * method opens its own connection. Writes that touch amounts, dates or quote links run inside one
 * transaction that checks the financial period through FinancialPeriodGuard, and they call
 * UpdatePaymentStatus after lines or payments change. Audit entries are written only after the
 * database work succeeds, so a change that throws leaves no audit entry.
 */
using System.IO.Compression;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class InvoiceRepository : IInvoiceRepository
{
    /// <summary>
    /// Creates a fresh SQLite connection on each call. No connection is held between methods, so
    /// every public method opens, uses and disposes its own.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// Supplies the customer records attached to loaded invoices. List reads load all customers,
    /// inactive ones included, once per call rather than once per row.
    /// </summary>
    private readonly ICustomerRepository _customers;
    /// <summary>
    /// Receives one entry per successful invoice, payment or quote change, always after the
    /// database work has finished.
    /// </summary>
    private readonly IAuditLogRepository _audit;

    public InvoiceRepository(SqliteConnectionFactory factory, ICustomerRepository customers, IAuditLogRepository audit)
    {
        _factory = factory;
        _customers = customers;
        _audit = audit;
    }

    /// <summary>
    /// Returns invoices newest first, optionally filtered by status and by a substring search.
    /// Filters are collected as SQL fragments and joined with AND; when there are none, the WHERE
    /// clause is left out entirely. The search text is wrapped in percent signs, so "47" matches an
    /// invoice number, payment reference, source quote number or customer name that contains "47"
    /// anywhere. Values are bound as parameters; only the fixed fragments are spliced into the SQL.
    /// </summary>
    public IReadOnlyList<Invoice> GetInvoices(InvoiceStatus? status = null, string? search = null)
    {
        var invoices = new List<Invoice>();
        // Loading every customer up front into a dictionary keyed by id turns each row's customer
        // lookup into an in-memory lookup instead of a query. Inactive customers are included, so
        // invoices of deactivated customers still get one.
        var customers = _customers.GetAll(includeInactive: true).ToDictionary(c => c.Id);

        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        var conditions = new List<string>();
        if (status is not null)
        {
            conditions.Add("i.status = $status");
            cmd.Parameters.AddValue("$status", (int)status.Value);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(i.invoice_no LIKE $search OR i.payment_reference LIKE $search OR i.source_quote_no LIKE $search OR c.name LIKE $search)");
            cmd.Parameters.AddValue("$search", $"%{search}%");
        }

        // The paid_amount subquery sums only payments that are not cancelled, and it treats a NULL
        // is_cancelled as not cancelled. COALESCE turns an invoice without payments into 0 rather
        // than NULL. Because of the inner join to customers, an invoice whose customer row is
        // missing is not returned.
        cmd.CommandText = $"""
SELECT i.*, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
JOIN customers c ON c.id = i.customer_id
{(conditions.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", conditions))}
ORDER BY i.invoice_date DESC, i.id DESC
""";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var invoice = MapInvoice(r);
            // A missing dictionary entry leaves customer null, and the invoice is still added
            // without a customer attached.
            customers.TryGetValue(invoice.CustomerId, out var customer);
            invoice.Customer = customer;
            invoices.Add(invoice);
        }
        return invoices;
    }

    /// <summary>
    /// Lists unpaid invoices. The status set covers open, sent, partially paid, both reminder
    /// stages and collection, so drafts, paid invoices and cancelled invoices never appear. Sorting
    /// by due date ascending puts the earliest due first; ties fall back to the newest invoice
    /// date, then to the highest id.
    /// </summary>
    public IReadOnlyList<Invoice> GetOpenItems(string? search = null)
    {
        var invoices = new List<Invoice>();
        var customers = _customers.GetAll(includeInactive: true).ToDictionary(c => c.Id);
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        // The IN list is the fixed first condition, so the WHERE clause always exists and the
        // optional search is appended with AND.
        var conditions = new List<string> { "i.status IN ($open,$sent,$partial,$first,$second,$collection)" };
        cmd.Parameters.AddValue("$open", (int)InvoiceStatus.Open);
        cmd.Parameters.AddValue("$sent", (int)InvoiceStatus.Sent);
        cmd.Parameters.AddValue("$partial", (int)InvoiceStatus.PartiallyPaid);
        cmd.Parameters.AddValue("$first", (int)InvoiceStatus.FirstReminder);
        cmd.Parameters.AddValue("$second", (int)InvoiceStatus.SecondReminder);
        cmd.Parameters.AddValue("$collection", (int)InvoiceStatus.Collection);
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(i.invoice_no LIKE $search OR i.payment_reference LIKE $search OR i.source_quote_no LIKE $search OR c.name LIKE $search)");
            cmd.Parameters.AddValue("$search", $"%{search}%");
        }
        cmd.CommandText = $"""
SELECT i.*, c.name AS customer_name,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
JOIN customers c ON c.id = i.customer_id
WHERE {string.Join(" AND ", conditions)}
ORDER BY i.due_date ASC, i.invoice_date DESC, i.id DESC
""";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var invoice = MapInvoice(r);
            customers.TryGetValue(invoice.CustomerId, out var customer);
            invoice.Customer = customer;
            invoices.Add(invoice);
        }
        return invoices;
    }

    /// <summary>
    /// Loads one invoice with its customer, lines and payments, or returns null when no row has the
    /// id. All follow-up queries reuse the same connection.
    /// </summary>
    public Invoice? GetById(int id)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT i.*, COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
WHERE i.id=$id
""";
        cmd.Parameters.AddValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var invoice = MapInvoice(r);
        invoice.Customer = _customers.GetById(invoice.CustomerId);
        // The reader is closed before GetLines and GetPayments run further commands on the same
        // connection.
        r.Close();
        invoice.Lines = GetLines(con, id);
        invoice.Payments = GetPayments(con, id);
        // The paid_amount value read from SQL above is replaced by a sum over the loaded payments
        // that the Payment model counts for the invoice. That way the total and the payment list
        // shown with it come from the same rows.
        invoice.PaidAmount = invoice.Payments.Where(p => p.CountsForInvoice).Sum(p => p.Amount);
        return invoice;
    }

    /// <summary>
    /// Finds an invoice by payment reference with all spaces removed on both sides, so "12 345"
    /// matches a stored "12345". Rows with a blank or NULL reference are excluded first, so a blank
    /// argument never finds anything. Only the first hit is loaded, through GetById, so the result
    /// comes back fully populated.
    /// </summary>
    public Invoice? GetByPaymentReference(string paymentReference)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id FROM invoices WHERE TRIM(COALESCE(payment_reference,'')) <> '' AND REPLACE(payment_reference,' ','') = REPLACE($ref,' ','') LIMIT 1";
        cmd.Parameters.AddValue("$ref", paymentReference);
        var id = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches. Both null and DBNull map to a null
        // result instead of an exception.
        return id is null or DBNull ? null : GetById(Convert.ToInt32(id));
    }

    /// <summary>
    /// Returns a quote's non-cancelled invoices oldest first, the order in which they were billed.
    /// Each carries its paid total and customer, but not its lines or payments.
    /// </summary>
    public IReadOnlyList<Invoice> GetBySourceQuote(int quoteId)
    {
        var invoices = new List<Invoice>();
        var customers = _customers.GetAll(includeInactive: true).ToDictionary(c => c.Id);
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT i.*, COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id = i.id AND COALESCE(p.is_cancelled,0)=0), 0) AS paid_amount
FROM invoices i
WHERE i.source_quote_id=$quote_id AND i.status <> $cancelled
ORDER BY i.invoice_date ASC, i.id ASC
""";
        cmd.Parameters.AddValue("$quote_id", quoteId);
        cmd.Parameters.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var invoice = MapInvoice(r);
            customers.TryGetValue(invoice.CustomerId, out var customer);
            invoice.Customer = customer;
            invoices.Add(invoice);
        }
        return invoices;
    }

    /// <summary>
    /// Opens a connection only for the shared private overload. That overload lists cancelled
    /// payments too, after the active ones.
    /// </summary>
    public IReadOnlyList<Payment> GetPayments(int invoiceId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        return GetPayments(con, invoiceId);
    }

    /// <summary>
    /// Sums non-cancelled payments in SQL. An invoice with no payments, or an id that does not
    /// exist, yields 0.
    /// </summary>
    public decimal GetPaidAmount(int invoiceId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        return GetPaidAmount(con, invoiceId);
    }

    /// <summary>
    /// Loads the whole invoice to use its OpenAmount. An unknown id gives 0 rather than an
    /// exception.
    /// </summary>
    public decimal GetOpenAmount(int invoiceId) => GetById(invoiceId)?.OpenAmount ?? 0m;

    /// <summary>
    /// Inserts or updates an invoice with all its lines in one transaction and returns its id.
    /// PrepareInvoiceForSave runs first, so trimming and number validation happen before any
    /// connection is opened. If anything throws, disposing the uncommitted transaction undoes every
    /// statement, and no audit entry is written.
    /// </summary>
    public int Save(Invoice invoice)
    {
        PrepareInvoiceForSave(invoice);
        var isNew = invoice.Id == 0;
        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        // A new invoice whose save rolls back is set back to id 0, so a retry inserts it again.
        try { SaveInTransaction(con, tx, invoice); }
        catch { if (isNew) invoice.Id = 0; throw; }
        tx.Commit();
        // The action is chosen from isNew, captured before the save. SaveInTransaction sets
        // invoice.Id, so reading it afterwards would make every insert look like an update.
        _audit.Add("Invoice", invoice.Id, isNew ? "Created" : "Updated", invoice.InvoiceNo);
        return invoice.Id;
    }

    /// <summary>
    /// Creates a new invoice from a quote and moves the quote to InBilling or FullyBilled in one
    /// transaction. The caller passes the ids of the quote's active invoices it based its decision
    /// on. EnsureQuoteCanBeBilled rejects the call if that set no longer matches, so two callers
    /// working from the same snapshot cannot both bill. The order is: check, insert the invoice,
    /// update the quote, commit, then audit.
    /// </summary>
    public int SaveWithQuoteBilling(
        Invoice invoice,
        int quoteId,
        QuoteStatus targetQuoteStatus,
        IReadOnlyCollection<int> expectedActiveInvoiceIds)
    {
        PrepareInvoiceForSave(invoice);
        // An invoice that already has an id is rejected, and so is one whose SourceQuoteId points
        // at a different quote than the one being updated.
        if (invoice.Id != 0) throw new InvalidOperationException(AppText.T("ErrorQuoteBillingRequiresNewInvoice"));
        if (invoice.SourceQuoteId != quoteId) throw new InvalidOperationException(AppText.T("ErrorQuoteBillingSourceMismatch"));
        // Only the two billing states may be set here. Any other target value throws before a
        // connection is opened.
        if (targetQuoteStatus is not (QuoteStatus.InBilling or QuoteStatus.FullyBilled)) throw new ArgumentOutOfRangeException(nameof(targetQuoteStatus));

        using var con = _factory.CreateConnection();
        con.Open();
        // Immediate write lock prevents two callers from deriving different quote statuses from the same invoice snapshot.
        using var tx = con.BeginTransaction();
        // Runs inside the transaction before the insert, so its reads and the later writes work on
        // the same data.
        EnsureQuoteCanBeBilled(con, tx, quoteId, invoice.InvoiceType, invoice.InstallmentNo, expectedActiveInvoiceIds);
        SaveInTransaction(con, tx, invoice);
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            // The status guard in the WHERE clause repeats the check from EnsureQuoteCanBeBilled
            // at the moment of writing. The quote's converted_invoice_id is pointed at the new
            // invoice.
            cmd.CommandText = """
UPDATE quotes
SET status=$status, converted_invoice_id=$invoice_id, updated_at=CURRENT_TIMESTAMP
WHERE id=$id
  AND status NOT IN ($rejected,$expired,$converted,$cancelled,$fully_billed)
""";
            cmd.Parameters.AddValue("$status", (int)targetQuoteStatus);
            cmd.Parameters.AddValue("$invoice_id", invoice.Id);
            cmd.Parameters.AddValue("$id", quoteId);
            cmd.Parameters.AddValue("$rejected", (int)QuoteStatus.Rejected);
            cmd.Parameters.AddValue("$expired", (int)QuoteStatus.Expired);
            cmd.Parameters.AddValue("$converted", (int)QuoteStatus.Converted);
            cmd.Parameters.AddValue("$cancelled", (int)QuoteStatus.Cancelled);
            cmd.Parameters.AddValue("$fully_billed", (int)QuoteStatus.FullyBilled);
            // Any count other than one, such as for a quote that vanished or reached an excluded
            // status, throws. The transaction is then disposed uncommitted, so the inserted
            // invoice is undone as well.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(AppText.T("ErrorQuoteCannotBeBilledInCurrentStatus"));
        }
        tx.Commit();
        _audit.Add("Invoice", invoice.Id, "Created", invoice.InvoiceNo);
        // Two entries are written: one for the invoice creation and one for the quote's new
        // billing state, which names the invoice id.
        _audit.Add("Quote", quoteId, targetQuoteStatus == QuoteStatus.InBilling ? "InBilling" : "FullyBilled", $"InvoiceId={invoice.Id}");
        return invoice.Id;
    }

    /// <summary>
    /// Normalizes the invoice in place before either save path. The number and the payment
    /// reference are trimmed; a blank account IBAN becomes null, and any other value is passed
    /// through NormalizeIban. The number check comes after trimming, so "  " counts as missing.
    /// </summary>
    private static void PrepareInvoiceForSave(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        invoice.InvoiceNo = invoice.InvoiceNo.Trim();
        invoice.PaymentReference = invoice.PaymentReference.Trim();
        invoice.PaymentAccountIbanSnapshot = string.IsNullOrWhiteSpace(invoice.PaymentAccountIbanSnapshot)
            ? null
            : SwissQrBillInputValidator.NormalizeIban(invoice.PaymentAccountIbanSnapshot);
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNo))
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberRequired"));
    }

    /// <summary>
    /// Checks, inside the caller's transaction, whether a quote may receive another invoice of the
    /// given type. It first requires the quote to exist and not be rejected, expired, converted,
    /// cancelled or fully billed. It then reads the quote's non-cancelled invoices to learn which
    /// ids exist, whether a standard or final invoice is among them, and which akonto installment
    /// numbers are taken.
    /// </summary>
    private static void EnsureQuoteCanBeBilled(SqliteConnection con, SqliteTransaction tx, int quoteId,
        InvoiceType invoiceType, int? installmentNo, IReadOnlyCollection<int>? expectedActiveInvoiceIds)
    {
        using (var quoteCmd = con.CreateCommand())
        {
            quoteCmd.Transaction = tx;
            quoteCmd.CommandText = "SELECT status FROM quotes WHERE id=$id";
            quoteCmd.Parameters.AddValue("$id", quoteId);
            var quoteStatusValue = quoteCmd.ExecuteScalar();
            if (quoteStatusValue is null or DBNull) throw new InvalidOperationException(AppText.T("ErrorQuoteNotFound"));
            var quoteStatus = (QuoteStatus)Convert.ToInt32(quoteStatusValue);
            if (quoteStatus is QuoteStatus.Rejected or QuoteStatus.Expired or QuoteStatus.Converted or QuoteStatus.Cancelled or QuoteStatus.FullyBilled)
                throw new InvalidOperationException(AppText.T("ErrorQuoteCannotBeBilledInCurrentStatus"));
        }

        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT id, invoice_type, installment_no
FROM invoices
WHERE source_quote_id=$quote_id
  AND status <> $cancelled
""";
        cmd.Parameters.AddValue("$quote_id", quoteId);
        cmd.Parameters.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
        var hasActiveInvoice = false;
        var hasStandardOrFinal = false;
        var usedAkontoInstallments = new HashSet<int>();
        var activeInvoiceIds = new HashSet<int>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                hasActiveInvoice = true;
                activeInvoiceIds.Add(r.GetInt32(0));
                var type = (InvoiceType)r.GetInt32(1);
                if (type is InvoiceType.Standard or InvoiceType.Final) hasStandardOrFinal = true;
                // Akonto rows with a NULL installment number count as active but reserve no
                // installment.
                if (type == InvoiceType.Akonto && !r.IsDBNull(2)) usedAkontoInstallments.Add(r.GetInt32(2));
            }
        }

        // A null expectation counts as an empty set. Example: the caller saw invoices 5 and 7, but
        // 9 was added in the meantime. The set {5,7,9} differs from {5,7}, so the call fails with
        // a state-changed error instead of billing on stale data.
        var expectedIds = expectedActiveInvoiceIds is null ? [] : expectedActiveInvoiceIds.ToHashSet();
        if (!activeInvoiceIds.SetEquals(expectedIds)) throw new InvalidOperationException(AppText.T("ErrorQuoteBillingStateChanged"));

        // A standard invoice needs a quote with no active invoice at all. An akonto invoice is
        // refused once a standard or final invoice exists, and it needs a positive, unused
        // installment number, so using installment 2 twice fails. A final invoice is refused only
        // by an existing standard or final invoice, so it may follow akonto invoices. Any other
        // type passes with no type-specific check.
        switch (invoiceType)
        {
            case InvoiceType.Standard:
                if (hasActiveInvoice) throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasInvoices"));
                break;
            case InvoiceType.Akonto:
                if (hasStandardOrFinal)
                    throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasStandardOrFinalInvoiceNoAkonto"));
                if (installmentNo is null or <= 0)
                    throw new InvalidOperationException(AppText.T("ErrorQuoteInvalidAkontoInstallment"));
                if (usedAkontoInstallments.Contains(installmentNo.Value))
                    throw new InvalidOperationException(AppText.T("ErrorQuoteDuplicateAkontoInstallment"));
                break;
            case InvoiceType.Final:
                if (hasStandardOrFinal)
                    throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasStandardOrFinalInvoice"));
                break;
        }
    }

    /// <summary>
    /// Writes the invoice row and replaces all its lines within the caller's transaction. The
    /// financial period must be open for the new invoice date and, on update, also for the date
    /// currently stored, so an invoice cannot be moved into or out of a closed period. Updates also
    /// refuse any change to the number, payment reference, reference type or account IBAN.
    /// </summary>
    private static void SaveInTransaction(SqliteConnection con, SqliteTransaction tx, Invoice invoice)
    {
        var isNew = invoice.Id == 0;
        FinancialPeriodGuard.EnsureOpen(con, tx, invoice.InvoiceDate);
        if (!isNew)
        {
            using (var read = con.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText = "SELECT invoice_date FROM invoices WHERE id=$id";
                read.Parameters.AddValue("$id", invoice.Id);
                // If the stored date cannot be parsed, the check for the old date is skipped, and
                // only the new date has been guarded.
                if (DateOnly.TryParse(read.ExecuteScalar()?.ToString(), out var previousDate))
                    FinancialPeriodGuard.EnsureOpen(con, tx, previousDate);
                EnsureProtectedIdentifiersUnchanged(con, tx, invoice);
            }
        }
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Both branches end with a SELECT so that ExecuteScalar returns the id:
        // last_insert_rowid() for an insert, or the existing id echoed back for an update. Writing
        // that result to invoice.Id is what gives a new invoice its id.
        if (invoice.Id == 0)
        {
            cmd.CommandText = """
INSERT INTO invoices(invoice_no,customer_id,invoice_date,due_date,status,language,currency,vat_applied,payment_reference,payment_reference_type,payment_account_iban_snapshot,invoice_type,installment_no,source_quote_id,source_quote_no,title,notes,sent_at,paid_at,reminder_fee,dunning_blocked,dunning_block_reason,dunning_blocked_until,overall_discount_type,overall_discount_percent,overall_discount_amount,overall_discount_applied,subtotal_net,vat_amount,total_gross)
VALUES($invoice_no,$customer_id,$invoice_date,$due_date,$status,$language,$currency,$vat_applied,$payment_reference,$payment_reference_type,$payment_account_iban_snapshot,$invoice_type,$installment_no,$source_quote_id,$source_quote_no,$title,$notes,$sent_at,$paid_at,$reminder_fee,$dunning_blocked,$dunning_block_reason,$dunning_blocked_until,$overall_discount_type,$overall_discount_percent,$overall_discount_amount,$overall_discount_applied,$subtotal_net,$vat_amount,$total_gross);
SELECT last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
UPDATE invoices SET invoice_no=$invoice_no,customer_id=$customer_id,invoice_date=$invoice_date,due_date=$due_date,status=$status,
language=$language,currency=$currency,vat_applied=$vat_applied,payment_reference=$payment_reference,payment_reference_type=$payment_reference_type,payment_account_iban_snapshot=$payment_account_iban_snapshot,invoice_type=$invoice_type,installment_no=$installment_no,source_quote_id=$source_quote_id,source_quote_no=$source_quote_no,title=$title,notes=$notes,sent_at=$sent_at,paid_at=$paid_at,
reminder_fee=$reminder_fee,dunning_blocked=$dunning_blocked,dunning_block_reason=$dunning_block_reason,dunning_blocked_until=$dunning_blocked_until,overall_discount_type=$overall_discount_type,overall_discount_percent=$overall_discount_percent,
overall_discount_amount=$overall_discount_amount,overall_discount_applied=$overall_discount_applied,subtotal_net=$subtotal_net,vat_amount=$vat_amount,total_gross=$total_gross,updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
SELECT $id;
""";
            cmd.Parameters.AddValue("$id", invoice.Id);
        }
        AddInvoiceParameters(cmd, invoice);
        // Error code 19 is SQLite's constraint violation. It is translated into an
        // InvalidOperationException with a localized message, while other SQLite errors pass
        // through unchanged.
        try { invoice.Id = Convert.ToInt32(cmd.ExecuteScalar()); }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            var mapped = TranslateInvoiceConstraint(ex);
            AppLog.Error("SQLite rejected an invoice save constraint.", mapped);
            throw mapped;
        }

        // Lines are not compared one by one. All existing rows for the invoice are deleted and the
        // current list is inserted again, so line ids change on every save.
        using (var delete = con.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM invoice_lines WHERE invoice_id=$id";
            delete.Parameters.AddValue("$id", invoice.Id);
            delete.ExecuteNonQuery();
        }

        // Inserting in Position order keeps row ids ascending in display order. The stored
        // position column still decides the order when lines are read back.
        foreach (var line in invoice.Lines.OrderBy(l => l.Position))
        {
            using var lc = con.CreateCommand();
            lc.Transaction = tx;
            lc.CommandText = """
INSERT INTO invoice_lines(invoice_id,product_id,position,line_type,item_no,text,description,quantity,unit,unit_price,discount_type,discount_percent,discount_amount,vat_rate,line_net,line_vat,line_gross)
VALUES($invoice_id,$product_id,$position,$line_type,$item_no,$text,$description,$quantity,$unit,$unit_price,$discount_type,$discount_percent,$discount_amount,$vat_rate,$line_net,$line_vat,$line_gross)
""";
            lc.Parameters.AddValue("$invoice_id", invoice.Id);
            lc.Parameters.AddValue("$product_id", line.ProductId);
            lc.Parameters.AddValue("$position", line.Position);
            lc.Parameters.AddValue("$line_type", (int)line.LineType);
            lc.Parameters.AddValue("$item_no", line.ItemNo);
            lc.Parameters.AddValue("$text", line.Text);
            lc.Parameters.AddValue("$description", line.Description);
            lc.Parameters.AddValue("$quantity", line.Quantity);
            lc.Parameters.AddValue("$unit", line.Unit);
            lc.Parameters.AddValue("$unit_price", line.UnitPrice);
            lc.Parameters.AddValue("$discount_type", (int)line.DiscountMode);
            lc.Parameters.AddValue("$discount_percent", line.DiscountPercent);
            lc.Parameters.AddValue("$discount_amount", line.DiscountAmount);
            lc.Parameters.AddValue("$vat_rate", line.VatRate);
            lc.Parameters.AddValue("$line_net", line.LineNet);
            lc.Parameters.AddValue("$line_vat", line.LineVat);
            lc.Parameters.AddValue("$line_gross", line.LineGross);
            lc.ExecuteNonQuery();
        }
        // Recomputes the status from the stored total and the existing payments, so the status
        // matches a total_gross that this save may have changed.
        UpdatePaymentStatus(con, tx, invoice.Id);
    }

    /// <summary>
    /// Maps a constraint message to a user message by looking for index or column names in SQLite's
    /// text. Example: a message naming both invoices.source_quote_id and invoices.installment_no
    /// means a duplicate akonto installment. One naming only invoices.source_quote_id means the
    /// quote already has a standard or final invoice. Anything else, such as a repeated number,
    /// becomes the duplicate number-or-reference message. The original exception is kept as the
    /// inner exception.
    /// </summary>
    private static Exception TranslateInvoiceConstraint(SqliteException ex)
    {
        var message = ex.Message;
        var quoteInstallment = message.Contains("ux_invoices_quote_akonto_installment", StringComparison.OrdinalIgnoreCase)
            || (message.Contains("invoices.source_quote_id", StringComparison.OrdinalIgnoreCase)
                && message.Contains("invoices.installment_no", StringComparison.OrdinalIgnoreCase));
        var quoteTerminal = message.Contains("ux_invoices_quote_standard_or_final", StringComparison.OrdinalIgnoreCase)
            || (message.Contains("invoices.source_quote_id", StringComparison.OrdinalIgnoreCase) && !quoteInstallment);
        var mapped = new InvalidOperationException(
            quoteInstallment ? AppText.T("ErrorQuoteDuplicateAkontoInstallment")
            : quoteTerminal ? AppText.T("ErrorQuoteAlreadyHasStandardOrFinalInvoice")
            : AppText.T("ErrorInvoiceNumberOrReferenceDuplicate"), ex);
        AppLog.Error("SQLite rejected an invoice save constraint.", mapped);
        return mapped;
    }

    /// <summary>
    /// Removes an invoice in one of two ways. A draft that was never turned into a PDF and never
    /// sent is deleted outright, guarded by its own invoice date. Any other invoice is marked
    /// cancelled with a timestamp, guarded by today's date, which is the period the cancellation
    /// falls in. Unknown ids return silently; already cancelled invoices and invoices with active
    /// payments throw.
    /// </summary>
    public void Delete(int id)
    {
        var invoice = GetById(id);
        if (invoice is null) return;
        if (invoice.Status == InvoiceStatus.Cancelled) throw new InvalidOperationException(AppText.T("ErrorInvoiceAlreadyCancelled"));
        if (InvoicePaymentRules.HasActivePayments(invoice)) throw new InvalidOperationException(AppText.T("ErrorInvoiceHasActivePayments"));

        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();

        var draftCleanup = invoice.Status == InvoiceStatus.Draft && invoice.PdfCreatedAt is null && invoice.SentAt is null;
        var now = DateTime.Now;
        FinancialPeriodGuard.EnsureOpen(con, tx, draftCleanup ? invoice.InvoiceDate : DateOnly.FromDateTime(now));
        // An akonto invoice cannot be removed while an active final invoice of the same quote
        // exists. The error names that final invoice's number.
        if (invoice.InvoiceType == InvoiceType.Akonto && invoice.SourceQuoteId is not null)
        {
            var finalNo = FindActiveFinalInvoiceNo(con, tx, invoice.SourceQuoteId.Value);
            if (finalNo is not null)
                throw new InvalidOperationException(AppText.Format("ErrorAkontoReferencedByFinalInvoice", finalNo));
        }

        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            if (draftCleanup)
            {
                cmd.CommandText = "DELETE FROM invoices WHERE id=$id";
                cmd.Parameters.AddValue("$id", id);
            }
            else
            {
                cmd.CommandText = "UPDATE invoices SET status=$cancelled, cancelled_at=$cancelled_at, updated_at=CURRENT_TIMESTAMP WHERE id=$id";
                cmd.Parameters.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
                cmd.Parameters.AddValue("$cancelled_at", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                cmd.Parameters.AddValue("$id", id);
            }
            cmd.ExecuteNonQuery();
        }
        // After the row is deleted or cancelled, the quote's billing status is recomputed in the
        // same transaction. A non-null result means the status actually changed, and it is audited
        // after the commit.
        QuoteStatus? recomputedQuoteStatus = invoice.SourceQuoteId is { } quoteId
            ? RecomputeQuoteBillingStatus(con, tx, quoteId)
            : null;
        tx.Commit();
        _audit.Add("Invoice", id, draftCleanup ? "Deleted" : "Cancelled", invoice.InvoiceNo);
        if (recomputedQuoteStatus is { } nextStatus)
            _audit.Add("Quote", invoice.SourceQuoteId!.Value, "BillingStatusRecomputed", nextStatus.ToString());
    }

    /// <summary>
    /// Derives a quote's billing status from its remaining non-cancelled invoices and writes it,
    /// returning the new status only if it differs from the old one. Quotes that are missing, or
    /// not currently InBilling or FullyBilled, are left untouched and give null.
    /// </summary>
    internal static QuoteStatus? RecomputeQuoteBillingStatus(SqliteConnection con, SqliteTransaction tx, int quoteId)
    {
        QuoteStatus before;
        using (var read = con.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT status FROM quotes WHERE id=$id";
            read.Parameters.AddValue("$id", quoteId);
            var current = read.ExecuteScalar();
            if (current is null or DBNull) return null;
            before = (QuoteStatus)Convert.ToInt32(current);
            if (before is not (QuoteStatus.InBilling or QuoteStatus.FullyBilled)) return null; // never downgrade accepted / manually completed or terminal quotes
        }

        var active = new List<(int Id, InvoiceType Type)>();
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            // Ordered by id descending, so the first matches found below are the newest invoices.
            cmd.CommandText = "SELECT id, invoice_type FROM invoices WHERE source_quote_id=$quote AND status<>$cancelled ORDER BY id DESC";
            cmd.Parameters.AddValue("$quote", quoteId);
            cmd.Parameters.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
            using var r = cmd.ExecuteReader();
            while (r.Read()) active.Add((r.GetInt32(0), (InvoiceType)r.GetInt32(1)));
        }
        // The default tuple has Id 0, which stands for no standard or final invoice found, since
        // SQLite assigns row ids starting from 1.
        var terminalInvoice = active.FirstOrDefault(i => i.Type is InvoiceType.Standard or InvoiceType.Final);
        // Example: a quote with active akonto 12 and final 15 becomes FullyBilled, linked to 15.
        // Once 15 is cancelled it becomes InBilling, linked to 12. Once 12 is cancelled too, it
        // returns to Accepted with converted_invoice_id set to NULL.
        var next = terminalInvoice.Id != 0 ? QuoteStatus.FullyBilled : active.Count > 0 ? QuoteStatus.InBilling : QuoteStatus.Accepted;
        var invoiceId = terminalInvoice.Id != 0 ? terminalInvoice.Id : active.Count > 0 ? active[0].Id : (int?)null;

        using var update = con.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE quotes SET status=$status, converted_invoice_id=$invoice, updated_at=CURRENT_TIMESTAMP WHERE id=$id";
        update.Parameters.AddValue("$status", (int)next);
        update.Parameters.AddValue("$invoice", invoiceId);
        update.Parameters.AddValue("$id", quoteId);
        update.ExecuteNonQuery();
        return next != before ? next : null;
    }

    /// <summary>
    /// Public wrapper that runs the lookup on its own connection, without a transaction.
    /// </summary>
    public string? FindActiveFinalInvoiceNo(int quoteId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        return FindActiveFinalInvoiceNo(con, null, quoteId);
    }

    /// <summary>
    /// Returns the number of the lowest-id non-cancelled final invoice for the quote, or null. The
    /// as-cast also yields null when no row exists.
    /// </summary>
    private static string? FindActiveFinalInvoiceNo(SqliteConnection con, SqliteTransaction? tx, int quoteId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT invoice_no FROM invoices WHERE source_quote_id=$quote AND invoice_type=$final AND status<>$cancelled ORDER BY id LIMIT 1";
        cmd.Parameters.AddValue("$quote", quoteId);
        cmd.Parameters.AddValue("$final", (int)InvoiceType.Final);
        cmd.Parameters.AddValue("$cancelled", (int)InvoiceStatus.Cancelled);
        return cmd.ExecuteScalar() as string;
    }
    /// <summary>
    /// Records one payment against an open invoice and updates the invoice's status. Checks against
    /// the open amount use a snapshot loaded before the transaction starts. Example: on an open
    /// amount of 100, a payment of 40 is accepted and a payment of 120 is refused.
    /// </summary>
    public void RecordPayment(
        int invoiceId,
        decimal amount,
        DateOnly paymentDate,
        string reference,
        string? notes = null,
        string source = "manual",
        FinancialPaymentMethod paymentMethod = FinancialPaymentMethod.Bank)
    {
        // The amount must be in whole Rappen. For example, 12.345 rounds to 12.35, which differs
        // from the input, so it throws; 12.30 passes unchanged.
        if (decimal.Round(amount, 2, MidpointRounding.AwayFromZero) != amount)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "CHF-Beträge müssen auf Rappen (zwei Dezimalstellen) genau sein.");
        if (amount <= 0m)
            throw new InvalidOperationException(AppText.T("ErrorPaymentAmountPositive"));

        // Missing, cancelled and draft invoices are refused, as are invoices with nothing left
        // open and amounts above what remains open.
        var invoice = GetById(invoiceId) ?? throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        if (invoice.Status == InvoiceStatus.Cancelled)
            throw new InvalidOperationException(AppText.T("ErrorCancelledInvoiceCannotBePaid"));
        if (invoice.Status == InvoiceStatus.Draft)
            throw new InvalidOperationException(AppText.T("ErrorPaymentOnlyForOpenInvoice"));
        if (invoice.OpenAmount <= 0m)
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNoOpenAmount"));
        if (amount > invoice.OpenAmount)
            throw new InvalidOperationException(AppText.T("ErrorPaymentAmountExceedsOpenAmount"));

        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        // The period check uses the payment date, not the invoice date. A payment can therefore
        // land in an open period for an invoice dated in a closed one.
        FinancialPeriodGuard.EnsureOpen(con, tx, paymentDate);
        // The payment takes the invoice's currency, read inside the transaction.
        var currency = GetInvoiceCurrency(con, tx, invoiceId);
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO payments(invoice_id,payment_date,amount,currency,reference,notes,source,payment_method)
VALUES($invoice_id,$payment_date,$amount,$currency,$reference,$notes,$source,$payment_method)
""";
            cmd.Parameters.AddValue("$invoice_id", invoiceId);
            cmd.Parameters.AddValue("$payment_date", paymentDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddValue("$amount", amount);
            cmd.Parameters.AddValue("$currency", currency);
            cmd.Parameters.AddValue("$reference", reference);
            cmd.Parameters.AddValue("$notes", notes);
            cmd.Parameters.AddValue("$source", source);
            cmd.Parameters.AddValue("$payment_method", (int)paymentMethod);
            cmd.ExecuteNonQuery();
        }
        // Runs after the insert, so the new payment is part of the sum that decides between
        // partially paid and paid.
        UpdatePaymentStatus(con, tx, invoiceId);
        tx.Commit();
        _audit.Add("Invoice", invoiceId, "PaymentRecorded", $"Amount={amount:N2}; Reference={reference}");
    }

    /// <summary>
    /// Payments are never physically removed here; they are only flagged as cancelled, with a
    /// localized default reason.
    /// </summary>
    public void DeletePayment(int paymentId)
    {
        CancelPayment(paymentId, AppText.T("ManualPaymentCancellationReason"));
    }

    /// <summary>
    /// Flags a payment as cancelled instead of deleting it, stores the time and reason, then
    /// recomputes the invoice status. An unknown payment id rolls back and returns without error. A
    /// payment already cancelled, one whose invoice is cancelled, or one dated in a closed period
    /// throws. A blank reason falls back to the localized default; any other reason is trimmed.
    /// </summary>
    public void CancelPayment(int paymentId, string? reason = null)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        var payment = GetPaymentForUpdate(con, tx, paymentId);
        if (payment is null)
        {
            tx.Rollback();
            return;
        }
        if (payment.IsCancelled)
            throw new InvalidOperationException(AppText.T("ErrorPaymentAlreadyCancelled"));
        EnsureInvoicePaymentsCanChange(con, tx, payment.InvoiceId);
        FinancialPeriodGuard.EnsureOpen(con, tx, payment.PaymentDate);
        var cancelReason = string.IsNullOrWhiteSpace(reason)
            ? AppText.T("PaymentCancellationDefaultReason")
            : reason.Trim();
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE payments
SET is_cancelled=1, cancelled_at=$cancelled_at, cancel_reason=$reason
WHERE id=$id
""";
            cmd.Parameters.AddValue("$cancelled_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddValue("$reason", cancelReason);
            cmd.Parameters.AddValue("$id", paymentId);
            cmd.ExecuteNonQuery();
        }
        // The cancelled payment drops out of the paid sum here, so the status calculator sees the
        // reduced total.
        UpdatePaymentStatus(con, tx, payment.InvoiceId);
        tx.Commit();
        _audit.Add("Invoice", payment.InvoiceId, "PaymentCancelled",
            $"PaymentId={paymentId}; Amount={payment.Amount:N2}; Date={payment.PaymentDate:yyyy-MM-dd}; Source={payment.Source}; Reason={cancelReason}");
    }

    /// <summary>
    /// Pays whatever remains open and ignores the amount argument while something is open. Example:
    /// with 250.00 open and an amount of 300, the method records 250.00. When nothing is open, the
    /// amount argument is passed on, and RecordPayment refuses it because the invoice has no open
    /// amount.
    /// </summary>
    public void MarkAsPaid(int invoiceId, decimal amount, DateOnly paymentDate, string reference, string? notes = null)
    {
        var open = GetOpenAmount(invoiceId);
        var target = open > 0m ? open : amount;
        RecordPayment(invoiceId, target, paymentDate, reference, notes, "manual", FinancialPaymentMethod.Bank);
    }

    /// <summary>
    /// Sets or clears the dunning block outside any transaction. The reason is stored only when
    /// blocking and non-blank; otherwise NULL is stored. The until date is stored as given in
    /// either case. Zero updated rows means the id did not exist, and the method throws.
    /// </summary>
    public void SetDunningBlock(int invoiceId, bool blocked, string? reason, DateOnly? blockedUntil)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
UPDATE invoices
SET dunning_blocked=$blocked,dunning_block_reason=$reason,dunning_blocked_until=$until,updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
""";
        cmd.Parameters.AddValue("$blocked", blocked ? 1 : 0);
        cmd.Parameters.AddValue("$reason", blocked && !string.IsNullOrWhiteSpace(reason) ? reason.Trim() : null);
        cmd.Parameters.AddValue("$until", blockedUntil?.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$id", invoiceId);
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        _audit.Add("Invoice", invoiceId, blocked ? "DunningBlocked" : "DunningBlockRemoved", blocked ? $"Until={blockedUntil:yyyy-MM-dd}; Reason={reason}" : null);
    }

    /// <summary>
    /// Checks whether the trimmed number is taken, optionally ignoring one invoice so that an
    /// invoice being edited does not collide with itself. A blank number reports false without
    /// querying. The SQL comparison is exact, so case and inner spaces matter.
    /// </summary>
    public bool InvoiceNoExists(string invoiceNo, int? excludeInvoiceId = null)
    {
        var normalized = invoiceNo.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = excludeInvoiceId is null
            ? "SELECT COUNT(*) FROM invoices WHERE invoice_no=$no"
            : "SELECT COUNT(*) FROM invoices WHERE invoice_no=$no AND id<>$id";
        cmd.Parameters.AddValue("$no", normalized);
        if (excludeInvoiceId is not null) cmd.Parameters.AddValue("$id", excludeInvoiceId.Value);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Changes an invoice's number and payment details. Save refuses changes to these fields, but
    /// this method updates them directly, with its own checks. Inputs are trimmed first; the number
    /// must be non-blank and the reason at least three characters long, so "ok" fails. Inside one
    /// transaction, the invoice is checked for locks, the new values are checked for duplicates,
    /// and then both the invoice and the bank import entries matched to it are updated.
    /// </summary>
    public void ChangeInvoiceNumber(int invoiceId, string newInvoiceNo, string newPaymentReference,
        InvoicePaymentReferenceType paymentReferenceType, string? paymentAccountIbanSnapshot, string reason)
    {
        newInvoiceNo = newInvoiceNo.Trim();
        newPaymentReference = newPaymentReference.Trim();
        reason = reason.Trim();
        if (string.IsNullOrWhiteSpace(newInvoiceNo)) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberRequired"));
        if (reason.Length < 3) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberReasonRequired"));

        using var con = _factory.CreateConnection();
        con.Open();
        using var tx = con.BeginTransaction();
        string oldInvoiceNo;
        using (var read = con.CreateCommand())
        {
            read.Transaction = tx;
            // One read returns the stored number, status, sent and PDF timestamps, invoice date,
            // and two counts: active payments, and the dunning documents selected by status.
            read.CommandText = """
SELECT invoice_no,status,sent_at,pdf_created_at,invoice_date,
       (SELECT COUNT(*) FROM payments p WHERE p.invoice_id=i.id AND COALESCE(p.is_cancelled,0)=0) AS payment_count,
       (SELECT COUNT(*) FROM dunning_documents d WHERE d.invoice_id=i.id AND d.status=1) AS dunning_count
FROM invoices i
WHERE id=$id;
""";
            read.Parameters.AddValue("$id", invoiceId);
            using var r = read.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
            oldInvoiceNo = r.GetString(0);
            var status = (InvoiceStatus)r.GetInt32(1);
            // An invoice counts as sent if it has a sent timestamp or any status from sent through
            // collection. It counts as payment-locked if it has an active payment or a paid or
            // partially paid status.
            var sentLocked = !r.IsDBNull(2) || status is InvoiceStatus.Sent or InvoiceStatus.FirstReminder or InvoiceStatus.SecondReminder or InvoiceStatus.Collection;
            var pdfLocked = !r.IsDBNull(3);
            var invoiceDate = DateOnly.Parse(r.GetString(4));
            var paymentLocked = r.GetInt32(5) > 0 || status is InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid;
            var dunningLocked = r.GetInt32(6) > 0;
            // The closed-period check comes first, then the locks in fixed order. An invoice that
            // is both printed and sent therefore reports the PDF lock.
            FinancialPeriodGuard.EnsureOpen(con, tx, invoiceDate);
            if (pdfLocked) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberLockedPdf"));
            if (sentLocked) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberLockedSent"));
            if (paymentLocked) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberLockedPayments"));
            if (dunningLocked) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberLockedDunning"));
            if (status == InvoiceStatus.Cancelled) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberLockedCancelled"));
        }
        using (var duplicate = con.CreateCommand())
        {
            duplicate.Transaction = tx;
            // Code 1 means another invoice already has the number. Code 2 means another invoice
            // has the same reference once spaces are removed; this is checked only for a non-blank
            // reference. When both apply, the number check wins.
            duplicate.CommandText = """
SELECT CASE
 WHEN EXISTS(SELECT 1 FROM invoices WHERE invoice_no=$no AND id<>$id) THEN 1
 WHEN TRIM($reference)<>'' AND EXISTS(SELECT 1 FROM invoices WHERE REPLACE(payment_reference,' ','')=REPLACE($reference,' ','') AND id<>$id) THEN 2
 ELSE 0 END;
""";
            duplicate.Parameters.AddValue("$no", newInvoiceNo);
            duplicate.Parameters.AddValue("$reference", newPaymentReference);
            duplicate.Parameters.AddValue("$id", invoiceId);
            var duplicateCode = Convert.ToInt32(duplicate.ExecuteScalar());
            if (duplicateCode == 1) throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberAlreadyExists"));
            if (duplicateCode == 2) throw new InvalidOperationException(AppText.T("ErrorPaymentReferenceAlreadyExists"));
        }
        using (var update = con.CreateCommand())
        {
            update.Transaction = tx;
            // The second statement rewrites the stored number on bank import entries matched to
            // this invoice, so they show the new number. Both statements run in the same
            // transaction.
            update.CommandText = """
UPDATE invoices
SET invoice_no=$no,payment_reference=$reference,payment_reference_type=$reference_type,payment_account_iban_snapshot=$account_snapshot,updated_at=CURRENT_TIMESTAMP
WHERE id=$id;
UPDATE bank_import_entries SET matched_invoice_no=$no WHERE matched_invoice_id=$id;
""";
            update.Parameters.AddValue("$no", newInvoiceNo);
            update.Parameters.AddValue("$reference", newPaymentReference);
            update.Parameters.AddValue("$reference_type", (int)paymentReferenceType);
            update.Parameters.AddValue("$account_snapshot", string.IsNullOrWhiteSpace(paymentAccountIbanSnapshot) ? DBNull.Value : paymentAccountIbanSnapshot);
            update.Parameters.AddValue("$id", invoiceId);
            // A constraint failure not caught by the check above is reported as a duplicate number
            // or reference, and the transaction is disposed uncommitted.
            try { update.ExecuteNonQuery(); }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                var mapped = new InvalidOperationException(AppText.T("ErrorInvoiceNumberOrReferenceDuplicate"), ex);
                AppLog.Error("SQLite rejected an invoice-number or payment-reference correction.", mapped);
                throw mapped;
            }
        }
        tx.Commit();
        _audit.Add("Invoice", invoiceId, "InvoiceNumberChanged", $"Old={oldInvoiceNo}; New={newInvoiceNo}; Reason={reason}");
    }

    /// <summary>
    /// Returns the archived PDF after checking its stored SHA-256. The hash is recomputed and
    /// compared as hex, ignoring case; any mismatch throws InvalidDataException instead of
    /// returning the bytes. A missing row gives null.
    /// </summary>
    public InvoicePdfOriginal? GetOriginalPdf(int invoiceId)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT pdf, sha256, created_at FROM invoice_pdf_originals WHERE invoice_id=$id";
        cmd.Parameters.AddValue("$id", invoiceId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var pdf = (byte[])r["pdf"];
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(pdf)), r.GetString(1), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(AppText.T("ErrorInvoicePdfOriginalCorrupt"));
        return new InvoicePdfOriginal(pdf, DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Stores a PDF with its SHA-256 hex digest and creation time. INSERT OR IGNORE keeps the
    /// existing row when the insert conflicts with it, so such a call changes nothing and writes no
    /// audit entry. Only an actual insert is audited, with the byte count.
    /// </summary>
    public void ArchiveOriginalPdf(int invoiceId, byte[] pdf, DateTime createdAt)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO invoice_pdf_originals(invoice_id,pdf,sha256,created_at) VALUES($id,$pdf,$sha,$created)";
        cmd.Parameters.AddValue("$id", invoiceId); cmd.Parameters.AddValue("$pdf", pdf);
        cmd.Parameters.AddValue("$sha", Convert.ToHexString(SHA256.HashData(pdf)));
        cmd.Parameters.AddValue("$created", createdAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        if (cmd.ExecuteNonQuery() == 1) _audit.Add("Invoice", invoiceId, "OriginalPdfArchived", $"Bytes={pdf.Length}");
    }

    /// <summary>
    /// Sets the PDF timestamp only if none is set yet, so the first creation time is kept. Later
    /// calls update nothing and are not audited. Once the timestamp is set, ChangeInvoiceNumber
    /// refuses to change the number.
    /// </summary>
    public void MarkPdfCreated(int invoiceId, DateTime createdAt)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE invoices SET pdf_created_at=$created,updated_at=CURRENT_TIMESTAMP WHERE id=$id AND pdf_created_at IS NULL";
        cmd.Parameters.AddValue("$created", createdAt.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddValue("$id", invoiceId);
        if (cmd.ExecuteNonQuery() > 0) _audit.Add("Invoice", invoiceId, "PdfCreated", createdAt.ToString("O"));
    }

    /// <summary>
    /// Computes the next sequential number for a year as the highest existing suffix plus one,
    /// padded to four digits. SUBSTR from position 6 skips the year and the dash, and LENGTH up to
    /// 11 limits the suffix to six characters. Example: existing numbers ending in -0007 and -0012
    /// give 12 + 1, so the result ends in -0013; with none, COALESCE gives 0 and the result ends in
    /// -0001. Numbers above 9999 keep all their digits.
    /// </summary>
    public string NextInvoiceNo(int year)
    {
        using var con = _factory.CreateConnection();
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(CAST(SUBSTR(invoice_no, 6) AS INTEGER)),0)+1 FROM invoices WHERE invoice_no LIKE $prefix AND LENGTH(invoice_no) <= 11";
        cmd.Parameters.AddValue("$prefix", $"{year}-%");
        var next = Convert.ToInt64(cmd.ExecuteScalar());
        return $"{year}-{next:0000}";
    }

    /// <summary>
    /// Reads an invoice's lines, ordered by position, on the caller's connection.
    /// </summary>
    private static List<InvoiceLine> GetLines(SqliteConnection con, int invoiceId)
    {
        var lines = new List<InvoiceLine>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM invoice_lines WHERE invoice_id=$id ORDER BY position";
        cmd.Parameters.AddValue("$id", invoiceId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Only the stored document-discount value is recognized as a line type. Any other
            // value, or a missing line_type column, maps to a standard line.
            lines.Add(new InvoiceLine
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                InvoiceId = r.GetInt32(r.GetOrdinal("invoice_id")),
                ProductId = r.IsDBNull(r.GetOrdinal("product_id")) ? null : r.GetInt32(r.GetOrdinal("product_id")),
                Position = r.GetInt32(r.GetOrdinal("position")),
                LineType = HasColumn(r, "line_type") && r.GetInt32(r.GetOrdinal("line_type")) == (int)DocumentLineType.DocumentDiscount ? DocumentLineType.DocumentDiscount : DocumentLineType.Standard,
                ItemNo = DbUtils.GetStringOrEmpty(r, "item_no"),
                Text = DbUtils.GetStringOrEmpty(r, "text"),
                Description = DbUtils.GetStringOrEmpty(r, "description"),
                Quantity = DbUtils.GetDecimalSafe(r, "quantity"),
                Unit = DbUtils.GetStringOrEmpty(r, "unit"),
                UnitPrice = DbUtils.GetDecimalSafe(r, "unit_price"),
                DiscountMode = (DiscountType)r.GetInt32(r.GetOrdinal("discount_type")),
                DiscountPercent = DbUtils.GetDecimalSafe(r, "discount_percent"),
                DiscountAmount = DbUtils.GetDecimalSafe(r, "discount_amount"),
                VatRate = DbUtils.GetDecimalSafe(r, "vat_rate"),
                LineNet = DbUtils.GetDecimalSafe(r, "line_net"),
                LineVat = DbUtils.GetDecimalSafe(r, "line_vat"),
                LineGross = DbUtils.GetDecimalSafe(r, "line_gross")
            });
        }
        return lines;
    }

    /// <summary>
    /// Reads the payment row inside the transaction, so the later checks and the update work on the
    /// same state.
    /// </summary>
    private static Payment? GetPaymentForUpdate(SqliteConnection con, SqliteTransaction tx, int paymentId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT * FROM payments WHERE id=$id";
        cmd.Parameters.AddValue("$id", paymentId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapPayment(reader) : null;
    }

    /// <summary>
    /// Refuses payment changes when the invoice is missing or cancelled.
    /// </summary>
    private static void EnsureInvoicePaymentsCanChange(SqliteConnection con, SqliteTransaction tx, int invoiceId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT status FROM invoices WHERE id=$id";
        cmd.Parameters.AddValue("$id", invoiceId);
        var value = cmd.ExecuteScalar();
        if (value is null or DBNull) throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        if (Convert.ToInt32(value) == (int)InvoiceStatus.Cancelled)
            throw new InvalidOperationException(AppText.T("ErrorCancelledInvoicePaymentsCannotChange"));
    }

    /// <summary>
    /// Cancelled payments sort after active ones. Within each group, the latest payment date comes
    /// first, then the highest id.
    /// </summary>
    private static List<Payment> GetPayments(SqliteConnection con, int invoiceId)
    {
        var payments = new List<Payment>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM payments WHERE invoice_id=$invoice_id ORDER BY is_cancelled ASC, payment_date DESC, id DESC";
        cmd.Parameters.AddValue("$invoice_id", invoiceId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) payments.Add(MapPayment(r));
        return payments;
    }

    /// <summary>
    /// Maps a payment row with defaults: a blank currency becomes CHF, a blank source becomes
    /// manual, and an unknown or missing payment method becomes value 0. A missing created_at
    /// becomes the current time. Columns checked with HasColumn may be absent from the row; they
    /// then fall back to not cancelled and null.
    /// </summary>
    private static Payment MapPayment(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        InvoiceId = r.GetInt32(r.GetOrdinal("invoice_id")),
        PaymentDate = DbUtils.GetDateOnly(r, "payment_date"),
        Amount = DbUtils.GetDecimalSafe(r, "amount"),
        Currency = DbUtils.GetStringOrEmpty(r, "currency") is { Length: > 0 } c ? c : "CHF",
        Reference = DbUtils.GetNullableString(r, "reference"),
        Notes = DbUtils.GetNullableString(r, "notes"),
        Source = DbUtils.GetStringOrEmpty(r, "source") is { Length: > 0 } s ? s : "manual",
        PaymentMethod = (FinancialPaymentMethod)(HasColumn(r, "payment_method") && !r.IsDBNull(r.GetOrdinal("payment_method")) && Enum.IsDefined(typeof(FinancialPaymentMethod), r.GetInt32(r.GetOrdinal("payment_method")))
            ? r.GetInt32(r.GetOrdinal("payment_method")) : 0),
        IsCancelled = HasColumn(r, "is_cancelled") && !r.IsDBNull(r.GetOrdinal("is_cancelled")) && r.GetInt32(r.GetOrdinal("is_cancelled")) != 0,
        CancelledAt = HasColumn(r, "cancelled_at") ? DbUtils.GetNullableDateTime(r, "cancelled_at") : null,
        CancelReason = HasColumn(r, "cancel_reason") ? DbUtils.GetNullableString(r, "cancel_reason") : null,
        CreatedAt = DbUtils.GetNullableDateTime(r, "created_at") ?? DateTime.Now
    };

    private static decimal GetPaidAmount(SqliteConnection con, int invoiceId)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(amount),0) FROM payments WHERE invoice_id=$invoice_id AND COALESCE(is_cancelled,0)=0";
        cmd.Parameters.AddValue("$invoice_id", invoiceId);
        return Convert.ToDecimal(cmd.ExecuteScalar());
    }

    /// <summary>
    /// A missing row or a NULL currency throws instead of returning a default.
    /// </summary>
    private static string GetInvoiceCurrency(SqliteConnection con, SqliteTransaction tx, int invoiceId)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT currency FROM invoices WHERE id=$id";
        cmd.Parameters.AddValue("$id", invoiceId);
        var value = cmd.ExecuteScalar();
        if (value is null or DBNull)
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        return Convert.ToString(value) ?? "CHF";
    }

    /// <summary>
    /// Recomputes an invoice's status from its total and active payments, within the caller's
    /// transaction. The paid sum is rounded to two places, away from zero, before the comparison,
    /// so a sum such as 99.999 counts as 100.00. InvoicePaymentStatusCalculator also gets the
    /// latest payment date, today's date and whether the invoice was sent. It returns null when
    /// nothing should change, and then nothing is written. A missing invoice returns silently.
    /// </summary>
    private static void UpdatePaymentStatus(SqliteConnection con, SqliteTransaction tx, int invoiceId)
    {
        decimal total;
        InvoiceStatus current;
        bool hasBeenSent;
        using (var read = con.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT total_gross, status, sent_at FROM invoices WHERE id=$id";
            read.Parameters.AddValue("$id", invoiceId);
            using var r = read.ExecuteReader();
            if (!r.Read()) return;
            total = DbUtils.GetDecimalSafe(r, "total_gross");
            current = (InvoiceStatus)r.GetInt32(r.GetOrdinal("status"));
            hasBeenSent = !r.IsDBNull(r.GetOrdinal("sent_at"));
        }

        string? latestPaymentDate = null;
        decimal paid;
        using (var read = con.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT COALESCE(SUM(amount),0), MAX(payment_date) FROM payments WHERE invoice_id=$id AND COALESCE(is_cancelled,0)=0";
            read.Parameters.AddValue("$id", invoiceId);
            using var r = read.ExecuteReader();
            // An aggregate query always yields one row, so the result of Read is not checked. SUM
            // and MAX are NULL when there are no payments.
            r.Read();
            paid = r.IsDBNull(0) ? 0m : Math.Round(r.GetDecimal(0), 2, MidpointRounding.AwayFromZero);
            latestPaymentDate = r.IsDBNull(1) ? null : r.GetString(1);
        }

        var transition = InvoicePaymentStatusCalculator.Calculate(
            total,
            current,
            paid,
            latestPaymentDate,
            DateOnly.FromDateTime(DateTime.Today),
            wasSent: hasBeenSent);
        if (transition is null)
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
    /// Makes Save fail when the number, payment reference, reference type or account IBAN differs
    /// from what is stored. The number must match exactly. The reference is compared without
    /// whitespace and ignoring case, so "rf18 5390" equals "RF185390". IBANs are normalized on both
    /// sides, and a stored NULL is read as empty.
    /// </summary>
    private static void EnsureProtectedIdentifiersUnchanged(SqliteConnection con, SqliteTransaction tx, Invoice invoice)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT invoice_no,payment_reference,payment_reference_type,payment_account_iban_snapshot FROM invoices WHERE id=$id";
        cmd.Parameters.AddValue("$id", invoice.Id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        var number = r.GetString(0);
        var reference = r.IsDBNull(1) ? string.Empty : r.GetString(1);
        var type = (InvoicePaymentReferenceType)(r.IsDBNull(2) ? 0 : r.GetInt32(2));
        var account = r.IsDBNull(3) ? string.Empty : SwissQrBillInputValidator.NormalizeIban(r.GetString(3));
        if (!string.Equals(number, invoice.InvoiceNo, StringComparison.Ordinal))
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberProtected"));
        if (!string.Equals(NormalizeReference(reference), NormalizeReference(invoice.PaymentReference), StringComparison.OrdinalIgnoreCase)
            || type != invoice.PaymentReferenceType
            || !string.Equals(account, SwissQrBillInputValidator.NormalizeIban(invoice.PaymentAccountIbanSnapshot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(AppText.T("ErrorPaymentReferenceProtected"));
    }

    /// <summary>
    /// Drops every whitespace character, not only spaces; null becomes an empty string.
    /// </summary>
    private static string NormalizeReference(string? value) => new((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Builds an Invoice from the current row. Columns guarded by HasColumn get defaults when
    /// absent: VAT applied is true, discounts are 0, dunning is unblocked, and the invoice type and
    /// reference type are value 0. PaidAmount is read only when the query selected paid_amount.
    /// </summary>
    private static Invoice MapInvoice(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        InvoiceNo = DbUtils.GetStringOrEmpty(r, "invoice_no"),
        CustomerId = r.GetInt32(r.GetOrdinal("customer_id")),
        InvoiceDate = DbUtils.GetDateOnly(r, "invoice_date"),
        DueDate = DbUtils.GetDateOnly(r, "due_date"),
        Status = (InvoiceStatus)r.GetInt32(r.GetOrdinal("status")),
        Language = (CustomerLanguage)r.GetInt32(r.GetOrdinal("language")),
        Currency = DbUtils.GetStringOrEmpty(r, "currency"),
        VatApplied = HasColumn(r, "vat_applied") ? r.GetInt32(r.GetOrdinal("vat_applied")) != 0 : true,
        PaymentReference = DbUtils.GetStringOrEmpty(r, "payment_reference"),
        PaymentReferenceType = (InvoicePaymentReferenceType)(HasColumn(r, "payment_reference_type") && !r.IsDBNull(r.GetOrdinal("payment_reference_type")) ? r.GetInt32(r.GetOrdinal("payment_reference_type")) : 0),
        PaymentAccountIbanSnapshot = HasColumn(r, "payment_account_iban_snapshot") ? DbUtils.GetNullableString(r, "payment_account_iban_snapshot") : null,
        InvoiceType = (InvoiceType)(HasColumn(r, "invoice_type") ? r.GetInt32(r.GetOrdinal("invoice_type")) : 0),
        InstallmentNo = HasColumn(r, "installment_no") && !r.IsDBNull(r.GetOrdinal("installment_no")) ? r.GetInt32(r.GetOrdinal("installment_no")) : null,
        SourceQuoteId = r.IsDBNull(r.GetOrdinal("source_quote_id")) ? null : r.GetInt32(r.GetOrdinal("source_quote_id")),
        SourceQuoteNo = DbUtils.GetNullableString(r, "source_quote_no"),
        Title = DbUtils.GetNullableString(r, "title"),
        Notes = DbUtils.GetNullableString(r, "notes"),
        SentAt = DbUtils.GetNullableDateTime(r, "sent_at"),
        PaidAt = DbUtils.GetNullableDateTime(r, "paid_at"),
        PdfCreatedAt = HasColumn(r, "pdf_created_at") ? DbUtils.GetNullableDateTime(r, "pdf_created_at") : null,
        ReminderFee = DbUtils.GetDecimalSafe(r, "reminder_fee"),
        DunningBlocked = HasColumn(r, "dunning_blocked") && !r.IsDBNull(r.GetOrdinal("dunning_blocked")) && r.GetInt32(r.GetOrdinal("dunning_blocked")) != 0,
        DunningBlockReason = HasColumn(r, "dunning_block_reason") ? DbUtils.GetNullableString(r, "dunning_block_reason") : null,
        DunningBlockedUntil = HasColumn(r, "dunning_blocked_until") && !r.IsDBNull(r.GetOrdinal("dunning_blocked_until")) ? DbUtils.GetDateOnly(r, "dunning_blocked_until") : null,
        OverallDiscountMode = (DiscountType)(HasColumn(r, "overall_discount_type") ? r.GetInt32(r.GetOrdinal("overall_discount_type")) : 0),
        OverallDiscountPercent = HasColumn(r, "overall_discount_percent") ? DbUtils.GetDecimalSafe(r, "overall_discount_percent") : 0m,
        OverallDiscountAmount = HasColumn(r, "overall_discount_amount") ? DbUtils.GetDecimalSafe(r, "overall_discount_amount") : 0m,
        OverallDiscountApplied = HasColumn(r, "overall_discount_applied") ? DbUtils.GetDecimalSafe(r, "overall_discount_applied") : 0m,
        SubtotalNet = DbUtils.GetDecimalSafe(r, "subtotal_net"),
        VatAmount = DbUtils.GetDecimalSafe(r, "vat_amount"),
        TotalGross = DbUtils.GetDecimalSafe(r, "total_gross"),
        PaidAmount = HasColumn(r, "paid_amount") ? DbUtils.GetDecimalSafe(r, "paid_amount") : 0m
    };

    /// <summary>
    /// Scans the reader's column names linearly, ignoring case. It is called once per mapped field,
    /// so mapping cost grows with the column count.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Binds every invoice column shared by the insert and update statements, so both statements
    /// must use the same parameter names. Dates are written as yyyy-MM-dd, timestamps as yyyy-MM-dd
    /// HH:mm:ss, booleans as 1 or 0, and enums as integers; a blank IBAN snapshot becomes NULL.
    /// </summary>
    private static void AddInvoiceParameters(SqliteCommand cmd, Invoice i)
    {
        cmd.Parameters.AddValue("$invoice_no", i.InvoiceNo);
        cmd.Parameters.AddValue("$customer_id", i.CustomerId);
        cmd.Parameters.AddValue("$invoice_date", i.InvoiceDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$due_date", i.DueDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$status", (int)i.Status);
        cmd.Parameters.AddValue("$language", (int)i.Language);
        cmd.Parameters.AddValue("$currency", i.Currency);
        cmd.Parameters.AddValue("$vat_applied", i.VatApplied ? 1 : 0);
        cmd.Parameters.AddValue("$payment_reference", i.PaymentReference);
        cmd.Parameters.AddValue("$payment_reference_type", (int)i.PaymentReferenceType);
        cmd.Parameters.AddValue("$payment_account_iban_snapshot", string.IsNullOrWhiteSpace(i.PaymentAccountIbanSnapshot) ? DBNull.Value : i.PaymentAccountIbanSnapshot);
        cmd.Parameters.AddValue("$invoice_type", (int)i.InvoiceType);
        cmd.Parameters.AddValue("$installment_no", i.InstallmentNo);
        cmd.Parameters.AddValue("$source_quote_id", i.SourceQuoteId);
        cmd.Parameters.AddValue("$source_quote_no", i.SourceQuoteNo);
        cmd.Parameters.AddValue("$title", i.Title);
        cmd.Parameters.AddValue("$notes", i.Notes);
        cmd.Parameters.AddValue("$sent_at", i.SentAt?.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddValue("$paid_at", i.PaidAt?.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddValue("$reminder_fee", i.ReminderFee);
        cmd.Parameters.AddValue("$dunning_blocked", i.DunningBlocked ? 1 : 0);
        cmd.Parameters.AddValue("$dunning_block_reason", i.DunningBlockReason);
        cmd.Parameters.AddValue("$dunning_blocked_until", i.DunningBlockedUntil?.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$overall_discount_type", (int)i.OverallDiscountMode);
        cmd.Parameters.AddValue("$overall_discount_percent", i.OverallDiscountPercent);
        cmd.Parameters.AddValue("$overall_discount_amount", i.OverallDiscountAmount);
        cmd.Parameters.AddValue("$overall_discount_applied", i.OverallDiscountApplied);
        cmd.Parameters.AddValue("$subtotal_net", i.SubtotalNet);
        cmd.Parameters.AddValue("$vat_amount", i.VatAmount);
        cmd.Parameters.AddValue("$total_gross", i.TotalGross);
    }
}

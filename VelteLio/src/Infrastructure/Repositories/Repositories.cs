/*
 * Declares the repository contracts for the company profile, customers, invoices, products,
 * quotes, quote terms, bookkeeping and audit log. Besides reads, the interfaces carry domain
 * operations such as recording and cancelling payments, archiving original PDFs, renumbering
 * invoices, storing attachments and closing or reopening financial years. Save for customers,
 * invoices, products, quotes and financial entries returns an int, while the single-record profile
 * and quote terms save without a result. Optional parameters narrow reads through includeInactive,
 * status and search filters. Exclude ids on the uniqueness checks let a record being edited avoid
 * matching itself.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Licensing;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Security.Cryptography;

namespace VelteLio.Infrastructure.Repositories;

public interface ICompanyProfileRepository
{
    CompanyProfile Get();
    void Save(CompanyProfile profile);
}

public interface ICustomerRepository
{
    IReadOnlyList<Customer> GetAll(bool includeInactive = true);
    Customer? GetById(int id);
    Customer? GetByCustomerNo(string customerNo);
    /// <summary>
    /// When excludeCustomerId is null, every customer is checked; otherwise that customer's own
    /// number does not count as a clash.
    /// </summary>
    bool CustomerNoExists(string customerNo, int? excludeCustomerId = null);
    int Save(Customer customer);
    void Delete(int id);
    string NextCustomerNo();
}

public interface IInvoiceRepository
{
    IReadOnlyList<Invoice> GetInvoices(InvoiceStatus? status = null, string? search = null);
    IReadOnlyList<Invoice> GetOpenItems(string? search = null);
    Invoice? GetById(int id);
    Invoice? GetByPaymentReference(string paymentReference);
    IReadOnlyList<Invoice> GetBySourceQuote(int quoteId);
    IReadOnlyList<Payment> GetPayments(int invoiceId);
    decimal GetPaidAmount(int invoiceId);
    decimal GetOpenAmount(int invoiceId);
    int Save(Invoice invoice);
    /// <summary>
    /// Saves the invoice together with a target status for the source quote;
    /// expectedActiveInvoiceIds carries the invoice ids the caller counts as active for that quote.
    /// </summary>
    int SaveWithQuoteBilling(Invoice invoice, int quoteId, QuoteStatus targetQuoteStatus, IReadOnlyCollection<int> expectedActiveInvoiceIds);
    void Delete(int id);
    string? FindActiveFinalInvoiceNo(int quoteId);
    InvoicePdfOriginal? GetOriginalPdf(int invoiceId);
    void ArchiveOriginalPdf(int invoiceId, byte[] pdf, DateTime createdAt);
    /// <summary>
    /// The defaults describe a manual bank payment: source "manual" and method Bank, unless the
    /// caller passes others.
    /// </summary>
    void RecordPayment(int invoiceId, decimal amount, DateOnly paymentDate, string reference, string? notes = null, string source = "manual", FinancialPaymentMethod paymentMethod = FinancialPaymentMethod.Bank);
    void DeletePayment(int paymentId);
    /// <summary>
    /// Cancelling keeps an optional reason, while DeletePayment takes only the id.
    /// </summary>
    void CancelPayment(int paymentId, string? reason = null);
    void MarkAsPaid(int invoiceId, decimal amount, DateOnly paymentDate, string reference, string? notes = null);
    void SetDunningBlock(int invoiceId, bool blocked, string reason, DateOnly? blockedUntil);
    bool InvoiceNoExists(string invoiceNo, int? excludeInvoiceId = null);
    /// <summary>
    /// A new number comes with its payment reference, reference type, IBAN snapshot and a reason,
    /// all supplied together.
    /// </summary>
    void ChangeInvoiceNumber(int invoiceId, string newInvoiceNo, string newPaymentReference, InvoicePaymentReferenceType paymentReferenceType, string paymentAccountIbanSnapshot, string reason);
    void MarkPdfCreated(int invoiceId, DateTime createdAt);
    /// <summary>
    /// Invoice numbers are requested per year, as are quote numbers in NextQuoteNo.
    /// </summary>
    string NextInvoiceNo(int year);
}

public interface IProductRepository
{
    IReadOnlyList<Product> GetAll(bool includeInactive = true);
    Product? GetById(int id);
    Product? GetBySku(string sku);
    bool SkuExists(string sku, int? excludeProductId = null);
    int Save(Product product);
    void Delete(int id);
    IReadOnlyList<ProductTranslation> GetTranslations(int productId);
    IReadOnlyList<ProductTranslation> GetAllTranslations();
    void SaveTranslations(int productId, IEnumerable<ProductTranslation> translations);
    /// <summary>
    /// Localised lookups take a CustomerLanguage, so only DE, FR, IT or EN can be asked for.
    /// </summary>
    string GetLocalizedName(Product product, CustomerLanguage language);
    string GetLocalizedDescription(Product product, CustomerLanguage language);
}

public interface IQuoteRepository
{
    IReadOnlyList<Quote> GetQuotes(QuoteStatus? status = null, string? search = null);
    Quote? GetById(int id);
    int Save(Quote quote);
    void Delete(int id);
    string NextQuoteNo(int year);
    bool IsConverted(int quoteId);
}

public interface IQuoteTermsRepository
{
    QuoteTerms Get();
    void Save(QuoteTerms terms);
    void SetIncludeInQuotePdf(bool enabled);
}

public interface IFinancialRepository
{
    IReadOnlyList<CashbookRow> GetCashbook(int year);
    FinancialEntry? GetEntry(int id);
    int SaveEntry(FinancialEntry entry);
    int SaveEntryWithAttachments(FinancialEntry entry, IReadOnlyList<FinancialAttachmentContent> attachments);
    IReadOnlyList<int> SaveEntryBatch(IReadOnlyList<FinancialEntryFileImport> items);
    void CancelEntry(int id, string reason);
    IReadOnlyList<FinancialAttachmentInfo> GetAttachments(int financialEntryId, bool includeRemoved = false);
    /// <summary>
    /// The lookup key is a SHA-256 hash string of the attachment content, and the result is
    /// nullable.
    /// </summary>
    FinancialAttachmentDuplicate? FindAttachmentDuplicateBySha256(string sha256);
    int AddAttachment(int financialEntryId, FinancialAttachmentContent attachment);
    FinancialAttachmentContent? GetAttachmentContent(int attachmentId);
    void RemoveAttachment(int attachmentId, string reason);
    FinancialYearSummary GetYearSummary(int year);
    IReadOnlyList<OpenReceivableAtDate> GetOpenReceivablesAt(DateOnly date);
    FinancialYearClosing GetYearClosing(int year);
    void SaveYearClosing(FinancialYearClosing closing);
    void CloseYear(int year, string? notes = null);
    /// <summary>
    /// Reopening demands a reason, while CloseYear takes only optional notes.
    /// </summary>
    void ReopenYear(int year, string reason);
    bool IsYearClosed(int year);
}

public interface IAuditLogRepository
{
    void Add(string entity, int entityId, string action, string? details = null);
    /// <summary>
    /// The max parameter caps the entries returned and is 500 by default.
    /// </summary>
    IReadOnlyList<AuditLogEntry> GetLatest(int max = 500);
}

/*
 * Defines the data dunning reminders are built from and recorded with. DunningLevelRule configures
 * a level's trigger days, payment term, fee and body text per language. DunningDocumentSnapshot
 * gathers company, customer, amounts, localized labels and QR content for rendering one reminder.
 * DunningDocument describes one reminder tied to a run and an invoice, with its status, file
 * location and snapshot details. DunningDocumentReservation pairs a document id with two state
 * flags.
 */
using System;

namespace VelteLio.Domain;

public sealed class DunningLevelRule
{
    public DunningLevel Level { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public int TriggerDays { get; set; }

    /// <summary>
    /// Defaults to 10 days when no other value is assigned.
    /// </summary>
    public int PaymentTermDays { get; set; } = 10;

    public decimal Fee { get; set; }

    public string BodyDe { get; set; } = string.Empty;

    public string BodyFr { get; set; } = string.Empty;

    public string BodyIt { get; set; } = string.Empty;

    public string BodyEn { get; set; } = string.Empty;

    /// <summary>
    /// Picks the body for the given language and falls back to the German text when that
    /// translation is empty or whitespace; FR with BodyFr set to "  " returns BodyDe. Any language
    /// not listed here goes straight to BodyDe. There is no fallback beyond BodyDe, so an empty
    /// BodyDe gives an empty body.
    /// </summary>
    public string Body(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => string.IsNullOrWhiteSpace(BodyFr) ? BodyDe : BodyFr,
        CustomerLanguage.IT => string.IsNullOrWhiteSpace(BodyIt) ? BodyDe : BodyIt,
        CustomerLanguage.EN => string.IsNullOrWhiteSpace(BodyEn) ? BodyDe : BodyEn,
        _ => BodyDe
    };
}

public sealed class DunningDocumentSnapshot
{
    public int RendererVersion { get; set; } = 1;

    public string PdfFileName { get; set; } = string.Empty;

    public CustomerLanguage Language { get; set; }

    public DunningCompanySnapshot Company { get; set; } = new();

    public DunningCustomerSnapshot Customer { get; set; } = new();

    public string InvoiceNo { get; set; } = string.Empty;

    public string Currency { get; set; } = "CHF";

    public decimal InvoiceAmount { get; set; }

    public decimal PaidAmount { get; set; }

    /// <summary>
    /// Amounts are stored as assigned; nothing in this class derives TotalDue from
    /// OpenAmountBeforeFee and Fee, so whoever fills the snapshot must keep them consistent.
    /// </summary>
    public decimal OpenAmountBeforeFee { get; set; }

    public decimal Fee { get; set; }

    public decimal TotalDue { get; set; }

    public DunningLevel Level { get; set; }

    public DateOnly ReminderDate { get; set; }

    public DateOnly PaymentDeadline { get; set; }

    public string PaymentReference { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public DunningLocalizedSnapshotText Text { get; set; } = new();

    public string QrSvg { get; set; } = string.Empty;
}

public sealed class DunningCompanySnapshot
{
    public string CompanyName { get; set; } = string.Empty;

    public string ContactPerson { get; set; } = string.Empty;

    public string Street { get; set; } = string.Empty;

    public string HouseNo { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    public string CountryCode { get; set; } = "CH";

    public string Iban { get; set; } = string.Empty;

    public string? Website { get; set; }

    public string? Phone { get; set; }

    public string? Email { get; set; }

    /// <summary>
    /// The logo travels as Base64 text with its MIME type kept separately; both are nullable, so a
    /// snapshot can carry no logo at all.
    /// </summary>
    public string? LogoBase64 { get; set; }

    /// <summary>
    /// Hex RGB colour used when no other accent colour is assigned.
    /// </summary>
    public string PdfAccentColor { get; set; } = "#1565C0";

    public string? LogoMimeType { get; set; }

    public string? QrIban { get; set; }

    public RecipientAddressPosition RecipientAddressPosition { get; set; }
}

public sealed class DunningCustomerSnapshot
{
    public string Name { get; set; } = string.Empty;

    public string ContactPerson { get; set; } = string.Empty;

    public string Street { get; set; } = string.Empty;

    public string HouseNo { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    public string CountryCode { get; set; } = "CH";
}

/// <summary>
/// Keeps each label next to an already formatted value string, so values appear exactly as stored,
/// whatever culture is active when the snapshot is read.
/// </summary>
public sealed class DunningLocalizedSnapshotText
{
    public string InvoiceLabel { get; set; } = string.Empty;

    public string BalanceLabel { get; set; } = string.Empty;

    public string PaidAmountLabel { get; set; } = string.Empty;

    public string OpenAmountLabel { get; set; } = string.Empty;

    public string FeeLabel { get; set; } = string.Empty;

    public string NewAmountDueLabel { get; set; } = string.Empty;

    public string BalanceValue { get; set; } = string.Empty;

    public string PaidAmountValue { get; set; } = string.Empty;

    public string OpenAmountValue { get; set; } = string.Empty;

    public string FeeValue { get; set; } = string.Empty;

    public string TotalDueValue { get; set; } = string.Empty;

    public string PaymentRequest { get; set; } = string.Empty;

    public string Closing { get; set; } = string.Empty;

    public string QrMessage { get; set; } = string.Empty;
}

/// <summary>
/// Pairs a document id with flags saying whether that document is already completed or is still in
/// progress.
/// </summary>
public sealed record DunningDocumentReservation(
    int DocumentId,
    bool AlreadyCompleted,
    bool InProgress);

public sealed class DunningDocument
{
    public int Id { get; set; }

    public int RunId { get; set; }

    public int InvoiceId { get; set; }

    public string InvoiceNo { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string Currency { get; set; } = "CHF";

    public decimal InvoiceAmount { get; set; }

    public decimal PaidAmount { get; set; }

    public decimal OpenAmountBeforeFee { get; set; }

    public decimal Fee { get; set; }

    public decimal TotalDue { get; set; }

    public DunningLevel Level { get; set; }

    public DateOnly ReminderDate { get; set; }

    public DateOnly PaymentDeadline { get; set; }

    public string? PdfFileName { get; set; }

    public string? OutputDirectory { get; set; }

    public string? PdfHash { get; set; }

    /// <summary>
    /// Version and hash of the source snapshot are nullable and independent of HasSourceSnapshot;
    /// only the flag feeds CanRegenerate.
    /// </summary>
    public int? SourceSnapshotVersion { get; set; }

    public string? SourceSnapshotHash { get; set; }

    public bool HasSourceSnapshot { get; set; }

    public string? PdfOutputDirectory { get; set; }

    public DunningDocumentStatus Status { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// True only for a Completed document that also has a source snapshot; any other status, or a
    /// missing snapshot, blocks regeneration even when a PDF file name is set.
    /// </summary>
    public bool CanRegenerate =>
        Status == DunningDocumentStatus.Completed && HasSourceSnapshot;
}

namespace VelteLio.Domain;

public sealed class FinancialEntryVat
{
    public int Id { get; set; }
    public int FinancialEntryId { get; set; }
    /// <summary>
    /// A percentage, like QuoteLine.VatRate.
    /// </summary>
    public decimal VatRate { get; set; }
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
    /// <summary>
    /// Net, VAT and gross are stored separately; nothing here checks that NetAmount plus VatAmount
    /// equals GrossAmount.
    /// </summary>
    public decimal GrossAmount { get; set; }
}

/// <summary>
/// Attachment metadata without the stored bytes.
/// </summary>
public sealed class FinancialAttachmentInfo
{
    public int Id { get; set; }
    public int FinancialEntryId { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long StoredSize { get; set; }
    /// <summary>
    /// Content hash, which is what FinancialAttachmentDuplicate matches on.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public AttachmentStorageEncoding StorageEncoding { get; set; }
    /// <summary>
    /// Removal keeps the row and records RemovedAt and RemoveReason with it.
    /// </summary>
    public bool IsRemoved { get; set; }
    public DateTime? RemovedAt { get; set; }
    public string? RemoveReason { get; set; }
    /// <summary>
    /// Local time, taken when the object is created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// An active attachment with the same content hash, and the entry that holds it.
/// </summary>
public sealed class FinancialAttachmentDuplicate
{
    public int AttachmentId { get; set; }
    public int FinancialEntryId { get; set; }
    public DateOnly EntryDate { get; set; }
    public FinancialEntryType EntryType { get; set; }
    public string Counterparty { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public string OriginalFileName { get; set; } = string.Empty;
}

/// <summary>
/// An invoice still open on a given date, for the year-end closing.
/// </summary>
public sealed class OpenReceivableAtDate
{
    public int InvoiceId { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateOnly InvoiceDate { get; set; }
    public decimal InvoiceAmount { get; set; }
    public decimal PaidUntilDate { get; set; }
    /// <summary>
    /// Stored, not computed here. For example, 1000 invoiced and 400 paid by the date give 600.
    /// </summary>
    public decimal OpenAmount { get; set; }
    public string Currency { get; set; } = "CHF";
}

/*
 * Declares the domain enumerations: interface and customer languages, discounts, attachment
 * storage, bank import matching, invoice and quote lifecycles, payment references, bookkeeping
 * entries, categories and year-closing positions, and dunning levels, documents and runs.
 */
using System.Security.Cryptography;

namespace VelteLio.Domain;

/// <summary>
/// The interface offers seven languages, while customer-facing documents are limited to the four in
/// CustomerLanguage.
/// </summary>
public enum AppLanguage { DE, FR, IT, EN, ES, PT, SQ }

public enum CustomerLanguage { DE, FR, IT, EN }

public enum DiscountType { Percent, Amount }

/// <summary>
/// Marks whether stored attachment bytes are kept as is or Brotli-compressed, so readers know
/// whether to decompress.
/// </summary>
public enum AttachmentStorageEncoding
{
    None,
    Brotli
}

public enum BankImportEntryStatus
{
    NotRelevant,
    Unmatched,
    ManualReview,
    Booked,
    PartiallyBooked,
    Overpayment,
    Duplicate,
    PossibleDuplicatePayment,
    Error
}

public enum InvoiceStatus
{
    Draft,
    Open,
    Sent,
    Paid,
    FirstReminder,
    SecondReminder,
    Collection,
    Cancelled,
    PartiallyPaid
}

public enum InvoicePaymentReferenceType
{
    None,
    QrReference,
    Iso11649,
    Legacy
}

public enum InvoiceType { Standard, Akonto, Final }

public enum DocumentLineType
{
    Standard,
    DocumentDiscount
}

public enum QuoteStatus
{
    Draft,
    Sent,
    Accepted,
    Rejected,
    Expired,
    Converted,
    Cancelled,
    InBilling,
    FullyBilled
}

public enum FinancialEntryType
{
    OtherIncome,
    Expense,
    PrivateContribution,
    PrivateWithdrawal
}

public enum CashbookSource
{
    InvoicePayment,
    FinancialEntry
}

public enum FinancialPaymentMethod
{
    Unknown,
    Bank,
    Cash,
    Private,
    Other
}

public enum FinancialYearStatus
{
    Open,
    Closed
}

public enum FinancialYearPositionType
{
    Bank,
    Cash,
    Inventory,
    WorkInProgress,
    FixedAsset,
    OtherAsset,
    SupplierPayable,
    OtherLiability
}

/// <summary>
/// Numbers are explicit and leave gaps: income at 1, expense groups from 10 to 21, and 99 for other
/// expenses, so adding members does not shift existing values.
/// </summary>
public enum FinancialCategory
{
    None = 0,
    OtherIncome = 1,
    MaterialAndGoods = 10,
    ExternalServices = 11,
    Vehicle = 12,
    TravelAndExpenses = 13,
    RentAndRooms = 14,
    OfficeAndEquipment = 15,
    PhoneAndInternet = 16,
    Insurance = 17,
    Advertising = 18,
    Education = 19,
    BankAndFees = 20,
    Personnel = 21,
    OtherExpense = 99
}

public enum RecipientAddressPosition { Right, Left }

/// <summary>
/// None comes first, and the levels follow in escalation order from payment reminder up to
/// collection.
/// </summary>
public enum DunningLevel
{
    None,
    PaymentReminder,
    FirstReminder,
    SecondReminder,
    Collection
}

public enum DunningDocumentStatus
{
    Pending,
    Completed,
    Error
}

public enum DunningRunStatus
{
    Running,
    Completed,
    CompletedWithErrors,
    Failed
}

public enum DunningRunItemResult
{
    Pending,
    Created,
    Skipped,
    Error
}

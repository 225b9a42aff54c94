using VelteLio.Domain;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Maps a status to the tone bound to a status cell's Tag, which the theme styles colour:
/// "Success", "Info", "Warning", "Error" or "Neutral".
/// </summary>
internal static class StatusToneMapper
{
    public static string For(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Paid => "Success",
        InvoiceStatus.Open or InvoiceStatus.Sent => "Info",
        InvoiceStatus.PartiallyPaid or InvoiceStatus.FirstReminder => "Warning",
        InvoiceStatus.SecondReminder or InvoiceStatus.Collection => "Error",
        _ => "Neutral",
    };

    public static string For(DunningLevel level) => level switch
    {
        DunningLevel.None => "Neutral",
        DunningLevel.PaymentReminder => "Info",
        DunningLevel.FirstReminder => "Warning",
        _ => "Error",
    };

    public static string For(BankImportEntryStatus status) => status switch
    {
        BankImportEntryStatus.Booked => "Success",
        BankImportEntryStatus.PartiallyBooked or BankImportEntryStatus.Overpayment => "Info",
        BankImportEntryStatus.Unmatched or BankImportEntryStatus.ManualReview
            or BankImportEntryStatus.Duplicate or BankImportEntryStatus.PossibleDuplicatePayment => "Warning",
        BankImportEntryStatus.Error => "Error",
        _ => "Neutral",
    };

    /// <summary>
    /// A cancelled payment or entry is shown muted, an active one as booked.
    /// </summary>
    public static string ForFinancialState(bool isCancelled) => isCancelled ? "Neutral" : "Success";
}

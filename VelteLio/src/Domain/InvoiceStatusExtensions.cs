namespace VelteLio.Domain;

/// <summary>
/// Reine Domänen-Hilfen für den vollständigen deutschen Schweizer
/// Zahlungsstatus. Keine Abhängigkeit auf andere Projektschichten.
/// </summary>
public static class InvoiceStatusExtensions
{
    /// <summary>
    /// Deutsche Anzeigebezeichnung gemäß fixer Statusliste.
    /// <see cref="InvoiceStatus.FirstReminder"/>
    /// und <see cref="InvoiceStatus.SecondReminder"/> tragen hier
    /// bewusst <strong>nicht</strong> den Mahnstufenwert des
    /// <see cref="DunningLevel"/>-Enums, sondern den Zahlungsstatus-Wert
    /// aus der fixen Liste (Status = Zahlungsstatus, Mahnstufe getrennt).
    /// </summary>
    public static string ToGermanLabel(this InvoiceStatus status) => status switch
    {
        InvoiceStatus.Draft => "Entwurf",
        InvoiceStatus.Open => "Offen",
        InvoiceStatus.Sent => "Verschickt",
        InvoiceStatus.Paid => "Bezahlt",
        InvoiceStatus.FirstReminder => "1. Mahnung",
        InvoiceStatus.SecondReminder => "2. Mahnung",
        InvoiceStatus.Collection => "Inkasso",
        InvoiceStatus.Cancelled => "Storniert",
        InvoiceStatus.PartiallyPaid => "Teilbezahlt",
        _ => status.ToString(),
    };
}

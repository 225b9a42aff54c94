namespace VelteLio.Domain;

/// <summary>
/// Reine Zahlungsstandsberechnung: keine Datenbankzugriffe, damit
/// Teil-/Vollzahlung und Überzahlung direkt getestet werden.
/// </summary>
internal static class InvoicePaymentStatusCalculator
{
    public static InvoicePaymentStatusTransition? Calculate(
        decimal totalGross,
        InvoiceStatus currentStatus,
        decimal paidAmount,
        string? latestPaymentDate,
        DateOnly today,
        bool wasSent = false)
    {
        // Draft and cancelled invoices never change payment status here, whatever has been paid.
        if (currentStatus is InvoiceStatus.Draft or InvoiceStatus.Cancelled)
            return null;

        // Full payment needs a positive total, so a zero total with some payment counts as
        // partially paid. Overpayment also counts as paid. Without a payment date, today's date is
        // used as yyyy-MM-dd.
        if (totalGross > 0 && paidAmount >= totalGross)
            return new InvoicePaymentStatusTransition(InvoiceStatus.Paid, latestPaymentDate ?? today.ToString("yyyy-MM-dd"));
        // Reached only when the payment is below the total, or when the total is zero or less.
        if (paidAmount > 0)
            return new InvoicePaymentStatusTransition(InvoiceStatus.PartiallyPaid, null);

        // Wenn keine aktive Einzahlung mehr übrig ist, fällt eine bezahlte
        // oder teilbezahlte Rechnung auf den Offenen bzw. Verschickten Status zurück.
        if (currentStatus is InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid)
            return new InvoicePaymentStatusTransition(wasSent ? InvoiceStatus.Sent : InvoiceStatus.Open, null);

        // Null means the current status stays, for example an open invoice with nothing paid.
        return null;
    }
}

/// <summary>Reiner Saldoübergang einer Rechnung.</summary>
internal readonly record struct InvoicePaymentStatusTransition(InvoiceStatus Status, string? PaidAt);

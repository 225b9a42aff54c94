namespace VelteLio.Domain;

/// <summary>
/// Rechnet einen in der Erfassung eingegebenen Bruttobetrag in Netto und MWST
/// auf <b>genau zwei Dezimalstellen</b> auf. Die Gegenrechnung vom Netto (statt
/// unabhängigem Runden) hält das Ergebnis garantiert konsistent mit dem
/// vorausgefüllten Bruttobetrag.
/// </summary>
internal static class FinancialVatCalculation
{
    /// <summary>
    /// Clamps negative gross and rate to zero before rounding. Net is derived from gross and VAT is
    /// the remainder, so net plus VAT always equals gross. Example: 108.10 at 8.1 gives net 100.00
    /// and VAT 8.10.
    /// </summary>
    public static FinancialEntryVat CalculateFromGross(decimal grossAmount, decimal vatRate)
    {
        grossAmount = Round2(Math.Max(0m, grossAmount));
        vatRate = Round2(Math.Max(0m, vatRate));

        // A zero rate, or one that rounds to zero, returns the whole gross as net with no VAT.
        if (vatRate <= 0)
        {
            return new FinancialEntryVat
            {
                VatRate = 0,
                NetAmount = grossAmount,
                VatAmount = 0,
                GrossAmount = grossAmount,
            };
        }

        var netAmount = Round2(grossAmount / (1 + (vatRate / 100m)));
        // VAT is gross minus the rounded net, never rounded on its own, so a cent difference lands
        // in VAT.
        var vatAmount = Round2(grossAmount - netAmount);

        return new FinancialEntryVat
        {
            VatRate = vatRate,
            NetAmount = netAmount,
            VatAmount = vatAmount,
            GrossAmount = grossAmount,
        };
    }

    /// <summary>
    /// Rounds half away from zero, so 0.005 becomes 0.01, not the banker's 0.00.
    /// </summary>
    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

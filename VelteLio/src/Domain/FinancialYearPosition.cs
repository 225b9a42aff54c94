/*
 * Stores a labelled amount for one year and position type, with a flag marking demo data.
 */
namespace VelteLio.Domain;

/// <summary>
/// Festgeschriebene oder provisorische Position je Geschäftsjahr.
/// </summary>
public sealed class FinancialYearPosition
{
    public int Id { get; set; }
    public int Year { get; set; }
    public FinancialYearPositionType PositionType { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
    public bool IsDemo { get; set; }
}

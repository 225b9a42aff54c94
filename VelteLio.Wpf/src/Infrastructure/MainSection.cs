/*
 * Declares eleven section values as a plain enum, numbered from zero in declaration order.
 */
namespace VelteLio.Wpf.Infrastructure;

public enum MainSection
{
    Company,
    Customers,
    Products,
    Quotes,
    Invoices,
    Finances,
    Dunning,
    Terms,
    Assistant,
    News,
    PartnerProgram
}

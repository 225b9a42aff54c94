/*
 * Enumerates three choice values; Cancel comes first and so is the default zero value.
 */
namespace VelteLio.Wpf.Views;

internal enum QuoteAcceptedBillingChoice
{
    Cancel,
    StandardInvoice,
    AkontoInvoice
}

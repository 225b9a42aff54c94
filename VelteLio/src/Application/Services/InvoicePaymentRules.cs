/*
 * An invoice counts as paid when any payment counts for it, PaidAmount is positive, or its status
 * is Paid or PartiallyPaid.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class InvoicePaymentRules
{
    public static bool HasActivePayments(Invoice invoice) => invoice.Payments.Any(p => p.CountsForInvoice) || invoice.PaidAmount > 0m || invoice.Status is InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid;
}

/*
 * Recalculates an invoice's lines through the shared line calculation, then sets gross to net plus
 * VAT plus reminder fee.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public sealed class InvoiceCalculator
{
    public void Recalculate(Invoice invoice, bool isVatLiable = true)
    {
        DocumentLineCalculationService.Recalculate(invoice, isVatLiable);
        invoice.TotalGross = invoice.SubtotalNet + invoice.VatAmount + invoice.ReminderFee;
    }
}


/*
 * Declares the fields a receipt analysis extracts and the stages it reports while processing a
 * receipt.
 */
namespace VelteLio.Application.Services.Assistant;

internal enum ReceiptAnalysisField
{
    Date,
    Counterparty,
    Description,
    Amount,
    VatRate,
    VatAmount
}

internal enum ReceiptAnalysisStage
{
    Preparing,
    ReadingPdfText,
    RenderingPdf,
    Ocr,
    Evaluating,
    Completed
}

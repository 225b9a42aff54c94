/*
 * Imports camt.054 files built from a template and checks what gets booked against invoices. The
 * scenarios are a partly paid invoice, a file imported twice, an overpayment and an unknown
 * reference. Preview matches each entry to an invoice; Commit books the preview and records the
 * import as a batch.
 */
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class CamtJobsTests
{
    /// <summary>
    /// Builds one credited, booked entry with a single transaction that carries a QRR reference.
    /// The message, notification and bank reference ids are fixed, so calling this twice with the
    /// same arguments yields the same entry.
    /// </summary>
    private static string Camt054(string reference, string amount, DateOnly date) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Document xmlns="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04">
          <BkToCstmrDbtCdtNtfctn>
            <GrpHdr><MsgId>MSG-1</MsgId></GrpHdr>
            <Ntfctn>
              <Id>NTF-1</Id>
              <Acct><Id><IBAN>CH4431999123000889012</IBAN></Id></Acct>
              <Ntry>
                <Amt Ccy="CHF">{amount}</Amt>
                <CdtDbtInd>CRDT</CdtDbtInd>
                <Sts>BOOK</Sts>
                <BookgDt><Dt>{date:yyyy-MM-dd}</Dt></BookgDt>
                <ValDt><Dt>{date:yyyy-MM-dd}</Dt></ValDt>
                <AcctSvcrRef>BANK-0001</AcctSvcrRef>
                <NtryDtls><TxDtls>
                  <Refs><EndToEndId>E2E-1</EndToEndId></Refs>
                  <Amt Ccy="CHF">{amount}</Amt>
                  <CdtDbtInd>CRDT</CdtDbtInd>
                  <RltdPties><Dbtr><Nm>Muster AG</Nm></Dbtr></RltdPties>
                  <RmtInf><Strd><CdtrRefInf><Tp><CdOrPrtry><Prtry>QRR</Prtry></CdOrPrtry></Tp><Ref>{reference}</Ref></CdtrRefInf></Strd></RmtInf>
                </TxDtls></NtryDtls>
              </Ntry>
            </Ntfctn>
          </BkToCstmrDbtCdtNtfctn>
        </Document>
        """;

    [Fact]
    public void Camt054_books_the_rest_of_a_partly_paid_invoice_once_and_the_journal_lists_both_imports()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        // After the partial payment of 100, the open amount is 123.08. The file pays exactly that,
        // so the invoice ends up fully paid.
        var invoice = s.AddInvoice(s.AddCustomer(), 206.36m);
        s.Invoices.RecordPayment(invoice.Id, 100m, DateOnly.FromDateTime(DateTime.Today), "Teil");
        var file = Path.Combine(s.Directory, "camt054.xml");
        File.WriteAllText(file, Camt054(invoice.PaymentReference, "123.08", DateOnly.FromDateTime(DateTime.Today)));

        var preview = s.Camt.Preview(file);
        var entry = Assert.Single(preview.Entries);
        Assert.Equal((BankImportEntryStatus.Booked, invoice.Id, 123.08m), (entry.Status, entry.MatchedInvoiceId, entry.BookedAmount));
        var first = s.Camt.Commit(preview);

        Assert.Equal((1, 123.08m), (first.BookedEntries, first.BookedAmount));
        var paid = s.Invoices.GetById(invoice.Id)!;
        Assert.Equal((InvoiceStatus.Paid, "camt.054"), (paid.Status, paid.Payments.Single(p => p.Amount == 123.08m).Source));

        // Reading the same file again is recognised as a duplicate. Committing it books nothing
        // and counts its entry as a duplicate.
        var again = s.Camt.Preview(file);
        Assert.True(again.IsDuplicateFile);
        var second = s.Camt.Commit(again);

        Assert.Equal((0, 1, 0m), (second.BookedEntries, second.DuplicateEntries, second.BookedAmount));
        // The two payments are the manual partial one and the camt.054 one.
        Assert.Equal(2, s.Invoices.GetPayments(invoice.Id).Count);
        var batches = s.Camt.GetBatches();
        // The newer batch, the duplicate, comes first.
        Assert.Equal(new[] { "Duplicate", "Imported" }, batches.Select(b => b.Status));
        // The entries of the first batch show the number of the matched invoice.
        Assert.Equal(invoice.InvoiceNo, Assert.Single(s.Camt.GetEntries(first.BatchId)).MatchedInvoiceNo);
    }

    [Fact]
    public void Overpayment_books_the_open_amount_and_an_unknown_reference_stays_unmatched()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var invoice = s.AddInvoice(s.AddCustomer(), 100m);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var overpaid = Path.Combine(s.Directory, "over.xml");
        // The invoice of 100 stands at 108.10 open, as the booked amount below shows. So of the
        // 120.00 paid, 108.10 is booked and 11.90 is left over.
        File.WriteAllText(overpaid, Camt054(invoice.PaymentReference, "120.00", today));
        var unknown = Path.Combine(s.Directory, "unknown.xml");
        // A reference that no invoice carries, dated one day earlier.
        File.WriteAllText(unknown, Camt054("RF18539007547034", "50.00", today.AddDays(-1)));

        var result = s.Camt.Commit(s.Camt.Preview(overpaid));
        // This file is only previewed; its entry stays unmatched and has no invoice id.
        var entry = Assert.Single(s.Camt.Preview(unknown).Entries);

        Assert.Equal((1, 108.10m), (result.OverpaymentEntries, result.BookedAmount));
        // The surplus of 120.00 − 108.10 = 11.90 counts as an unassigned bank receipt for this
        // year.
        Assert.Equal(11.90m, s.FinancialRepository.GetYearSummary(today.Year).UnassignedBankReceipts);
        Assert.Equal((BankImportEntryStatus.Unmatched, (int?)null), (entry.Status, entry.MatchedInvoiceId));
    }
}

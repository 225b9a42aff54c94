/*
 * Runs the dunning workflow end to end on two overdue invoices, one of them blocked. It checks the
 * eligibility preview and a first run. It then checks the next level, run at its trigger date and
 * with its fee, and the regeneration of an earlier reminder PDF.
 */
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class DunningJobsTests
{
    [Fact]
    public void Dunning_run_writes_the_reminder_and_report_raises_the_level_and_skips_a_blocked_invoice()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var customer = s.AddCustomer();
        var overdue = s.AddInvoice(customer, 100m, dueInDays: -30);
        var blocked = s.AddInvoice(customer, 200m, dueInDays: -30);
        // Blocking the invoice with a reason makes it ineligible, and the run skips it.
        s.Invoices.SetDunningBlock(blocked.Id, true, "Streitfall", null);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var output = Path.Combine(s.Directory, "Mahnungen");

        var preview = s.DunningEligibility.BuildPreview(today);
        Assert.True(preview.Single(c => c.Invoice.Id == overdue.Id).IsEligible);
        Assert.False(preview.Single(c => c.Invoice.Id == blocked.Id).IsEligible);

        // The blocked id is passed as well and counts as skipped, not as an error.
        var result = s.DunningRun.Execute(today, [overdue.Id, blocked.Id], output);

        Assert.Equal((1, 1, 0), (result.GeneratedCount, result.SkippedCount, result.ErrorCount));
        Assert.True(File.Exists(result.Items.Single(i => i.InvoiceId == overdue.Id).PdfPath));
        Assert.True(File.Exists(result.ReportPath));
        Assert.Equal(DunningLevel.PaymentReminder, s.DunningRepository.GetStatusRows().Single(r => r.InvoiceId == overdue.Id).DunningLevel);
        var next = s.DunningEligibility.EvaluateCurrent(overdue.Id, today);
        // After the payment reminder, the next rule is FirstReminder, which is not yet due today.
        Assert.Equal((DunningLevel.PaymentReminder, DunningLevel.FirstReminder, false), (next.CurrentLevel, next.Rule.Level, next.IsEligible));

        // Runs on the date on which the next rule becomes due.
        var second = s.DunningRun.Execute(next.TriggerDate, [overdue.Id], output);
        Assert.Equal((DunningLevel.FirstReminder, 20m), (second.Items.Single().Level, second.Items.Single().Fee));
        // The fee of 20 is added to the gross amount: 108.10 + 20 = 128.10.
        Assert.Equal((20m, 128.10m), (s.Invoices.GetById(overdue.Id)!.ReminderFee, s.Invoices.GetById(overdue.Id)!.TotalGross));

        var document = s.DunningRepository.GetDocuments(overdue.Id).Single(d => d.Level == DunningLevel.PaymentReminder);
        var again = Path.Combine(s.Directory, "Neu");
        var regenerated = s.DunningRegeneration.Regenerate(document.Id, again, overwrite: false);
        Assert.True(File.Exists(regenerated.PdfPath));
        // The regenerated file now exists, so a second regeneration into the same folder without
        // overwrite throws IOException.
        Assert.Throws<IOException>(() => s.DunningRegeneration.Regenerate(document.Id, again, overwrite: false));
    }
}

/*
 * Turns a deserialized camt.054 version 08 document into the application's notification model,
 * with one Camt054Notification per Ntfctn and one Camt054Transaction per transaction detail. An
 * entry with no TxDtls becomes a single row built from the entry alone. Map walks notifications
 * and entries, MapTransaction builds each row from entry-level data overlaid with
 * transaction-level data, and ValidateEntryAmounts checks split entries against their booked
 * total. Parsing, normalization and XML serialization come from Camt054MappingHelpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelteLio.Application.Services;
using VelteLio.Infrastructure.Camt.Generated.V08;
using static VelteLio.Infrastructure.Camt.Camt054MappingHelpers;

namespace VelteLio.Infrastructure.Camt;

internal static class Camt054MapperV08
{
    /// <summary>
    /// Namespace given to each Ntry or TxDtls fragment serialized into RawXmlFragment.
    /// </summary>
    private const string NamespaceV08 = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08";

    internal static Camt054Document Map(Document source)
    {
        // A file without the notification root is rejected before anything is mapped.
        var root = source.BkToCstmrDbtCdtNtfctn
                   ?? throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"));

        var document = new Camt054Document
                       {
                           MessageId = NormalizeOrNull(root.GrpHdr?.MsgId),
                       };

        foreach (var notificationSource in root.Ntfctn)
        {
            var notification = new Camt054Notification
                               {
                                   Id = NormalizeOrNull(notificationSource.Id),
                                   AccountIban = NormalizeOrNull(notificationSource.Acct?.Id?.IBAN),
                               };

            foreach (var entry in notificationSource.Ntry)
            {
                // Transaction details from every NtryDtls block of the entry are flattened into
                // one list, so their order sets TransactionIndex later.
                var entryTransactions = entry.NtryDtls
                                             .SelectMany(detail => detail.TxDtls)
                                             .ToList();
                // Without any TxDtls the entry still yields one row, with its own amount, charges
                // and references, and it skips the amount check because nothing is split.
                if (entryTransactions.Count == 0)
                {
                    notification.Transactions.Add(MapTransaction(
                        document.MessageId,
                        notification,
                        entry,
                        null,
                        entry.NtryDtls.FirstOrDefault()?.Btch));
                    continue;
                }

                // Only the first NtryDtls block's batch data is attached to every transaction of
                // the entry, even when the details come from several blocks.
                var batch = entry.NtryDtls.FirstOrDefault()?.Btch;
                var mappedEntryTransactions = entryTransactions
                    .Select(transaction => MapTransaction(
                        document.MessageId,
                        notification,
                        entry,
                        transaction,
                        batch))
                    .ToList();
                // The rows of one entry are checked together before being added, since the check
                // may flag them or zero amounts that were only copied from the entry.
                ValidateEntryAmounts(mappedEntryTransactions);
                notification.Transactions.AddRange(mappedEntryTransactions);
            }

            document.Notifications.Add(notification);
        }

        // A notification with no entries still counts here; only a file without any Ntfctn element
        // fails.
        if (document.Notifications.Count == 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorCamt054NoNotifications"));
        }

        return document;
    }

    private static Camt054Transaction MapTransaction(
        string? messageId,
        Camt054Notification notification,
        ReportEntry10 entry,
        EntryTransaction10? transaction,
        BatchInformation2? batch)
    {
        // The transaction's own amount is preferred, then the amount inside AmtDtls; only when
        // both are missing does the entry amount stand in, and HasTransactionAmount records which
        // case applied.
        var transactionAmount = transaction?.Amt
                            ?? transaction?.AmtDtls?.TxAmt?.Amt;
        var amount = transactionAmount ?? entry.Amt;
        var refs = transaction?.Refs;
        var debtor = transaction?.RltdPties?.Dbtr;
        var remittance = transaction?.RmtInf;
        var bankTransactionCode = transaction?.BkTxCd ?? entry.BkTxCd;
        var entryCharges = entry.Chrgs;
        // Transaction-level charges are read only from the transaction itself; the entry's charges
        // are reused here only for an entry-only row, so a detail without Chrgs gets no
        // transaction charges.
        var transactionCharges = transaction?.Chrgs
                                 ?? (transaction == null ? entry.Chrgs : null);
        // The first structured remittance block whose creditor reference has non-blank text
        // supplies both the reference and its type.
        var structuredReference = remittance?.Strd
                                                 .Select(s => s.CdtrRefInf)
                                                 .FirstOrDefault(r => !string.IsNullOrWhiteSpace(r?.Ref));
        var returnInfo = transaction?.RtrInf;
        // The sub-family code is read once because it feeds both IsReturn and
        // BankTransactionSubFamily.
        var subFamilyCode = NormalizeOrNull(bankTransactionCode?.Domn?.Fmly?.SubFmlyCd);

        var result = new Camt054Transaction
                     {
                         MessageId = messageId,
                         NotificationId = notification.Id,
                         AccountIban = notification.AccountIban,
                         EntryReference = NormalizeOrNull(entry.NtryRef),
                         BookingDate = ParseDate(entry.BookgDt?.Dt, entry.BookgDt?.DtTm, "BookgDt"),
                         ValueDate = ParseDate(entry.ValDt?.Dt, entry.ValDt?.DtTm, "ValDt"),
                         Amount = ParseAmount(amount?.Value),
                         Currency = NormalizeCurrency(amount?.Ccy),
                         HasTransactionAmount = transactionAmount != null,
                         CreditDebitIndicator = NormalizeOrEmpty(FirstNonEmpty(
                                                        transaction?.CdtDbtInd,
                                                        entry.CdtDbtInd)).ToUpperInvariant(),
                         EntryAmount = entry.Amt == null ? null : ParseAmount(entry.Amt.Value),
                         EntryCurrency = entry.Amt == null ? null : NormalizeCurrency(entry.Amt.Ccy),
                         EntryCreditDebitIndicator = NormalizeOrNull(entry.CdtDbtInd)?.ToUpperInvariant(),
                         Status = FirstNonEmpty(entry.Sts?.Cd, entry.Sts?.Prtry),
                         IsReversal = ParseNullableBoolean(entry.RvslInd),
                         IsReturn = string.Equals(subFamilyCode, "RRTN", StringComparison.OrdinalIgnoreCase)
                             || returnInfo != null,
                         BankTransactionDomain = NormalizeOrNull(bankTransactionCode?.Domn?.Cd),
                         BankTransactionFamily = NormalizeOrNull(bankTransactionCode?.Domn?.Fmly?.Cd),
                         BankTransactionSubFamily = subFamilyCode,
                         BatchTransactionCount = ParseNullableInt(batch?.NbOfTxs),
                         BatchTotalAmount = ParseNullableAmount(batch?.TtlAmt?.Value),
                         BatchCurrency = batch?.TtlAmt == null ? null : NormalizeCurrency(batch.TtlAmt.Ccy),
                         BankReference = FirstNonEmpty(
                             refs?.AcctSvcrRef,
                             entry.AcctSvcrRef,
                             refs?.ClrSysRef,
                             entry.NtryRef),
                         PaymentInformationId = NormalizeOrNull(refs?.PmtInfId),
                         InstructionId = NormalizeOrNull(refs?.InstrId),
                         EndToEndId = NormalizeOrNull(refs?.EndToEndId),
                         TransactionId = NormalizeOrNull(refs?.TxId),
                         DebtorName = FirstNonEmpty(debtor?.Pty?.Nm, debtor?.Nm),
                         DebtorIban = NormalizeOrNull(transaction?.RltdPties?.DbtrAcct?.Id?.IBAN),
                         RemittanceReference = NormalizeOrNull(structuredReference?.Ref),
                         RemittanceReferenceType = FirstNonEmpty(
                             structuredReference?.Tp?.CdOrPrtry?.Cd,
                             structuredReference?.Tp?.CdOrPrtry?.Prtry),
                         RemittanceText = JoinUnstructured(remittance?.Ustrd),
                         EntryTotalCharges = ParseNullableAmount(entryCharges?.TtlChrgsAndTaxAmt?.Value),
                         EntryChargeCurrency = entryCharges?.TtlChrgsAndTaxAmt == null
                             ? null : NormalizeCurrency(entryCharges.TtlChrgsAndTaxAmt.Ccy),
                         EntryChargesIncluded = ReadCommonChargeIncluded(entryCharges?.Rcrd),
                         TotalCharges = ParseNullableAmount(transactionCharges?.TtlChrgsAndTaxAmt?.Value),
                         ChargeCurrency = transactionCharges?.TtlChrgsAndTaxAmt == null
                             ? null : NormalizeCurrency(transactionCharges.TtlChrgsAndTaxAmt.Ccy),
                         ChargesIncluded = ReadCommonChargeIncluded(transactionCharges?.Rcrd),
                         ReturnReasonCode = FirstNonEmpty(returnInfo?.Rsn?.Cd, returnInfo?.Rsn?.Prtry),
                         ReturnReasonText = JoinUnstructured(returnInfo?.AddtlInf),
                         AdditionalEntryInformation = NormalizeOrNull(entry.AddtlNtryInf),
                         RawXmlFragment = transaction == null
                             ? SerializeFragment(entry, "Ntry", NamespaceV08)
                             : SerializeFragment(transaction, "TxDtls", NamespaceV08),
                     };

        // Charge records are expanded after construction because the lists are filled in place on
        // the result.
        AddCharges(result.EntryCharges, entryCharges?.Rcrd);
        AddCharges(result.Charges, transactionCharges?.Rcrd);
        // Without an explicit total, the total is the plain sum of the record amounts, for example
        // 1.20 and 0.30 give 1.50; each record's indicator and currency play no part in it.
        if (!result.EntryTotalCharges.HasValue && result.EntryCharges.Count > 0)
        {
            result.EntryTotalCharges = result.EntryCharges.Sum(c => c.Amount);
        }
        // With no currency on the total, the first record's currency is used.
        if (string.IsNullOrWhiteSpace(result.EntryChargeCurrency) && result.EntryCharges.Count > 0)
        {
            result.EntryChargeCurrency = result.EntryCharges[0].Currency;
        }
        if (!result.TotalCharges.HasValue && result.Charges.Count > 0)
        {
            result.TotalCharges = result.Charges.Sum(c => c.Amount);
        }
        if (string.IsNullOrWhiteSpace(result.ChargeCurrency) && result.Charges.Count > 0)
        {
            result.ChargeCurrency = result.Charges[0].Currency;
        }

        return result;
    }

    /// <summary>
    /// Records with no Amt are skipped, and the rest are appended in their original order; a null
    /// sequence adds nothing.
    /// </summary>
    private static void AddCharges(List<Camt054Charge> target, IEnumerable<ChargesRecord3>? records)
    {
        if (records == null)
        {
            return;
        }

        foreach (var record in records.Where(c => c.Amt != null))
        {
            target.Add(new Camt054Charge
                       {
                           Amount = ParseAmount(record.Amt!.Value),
                           Currency = NormalizeCurrency(record.Amt.Ccy),
                           CreditDebitIndicator = NormalizeOrEmpty(record.CdtDbtInd).ToUpperInvariant(),
                           Included = ParseNullableBoolean(record.ChrgInclInd),
                       });
        }
    }

    /// <summary>
    /// A blank value gives null, but a non-blank value that is not a valid amount still throws
    /// through ParseAmount.
    /// </summary>
    private static decimal? ParseNullableAmount(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ParseAmount(value);

    /// <summary>
    /// A shared charge-included flag is reported only when every record that has a parseable
    /// indicator agrees; mixed values, or no parseable values at all, give null.
    /// </summary>
    private static bool? ReadCommonChargeIncluded(IEnumerable<ChargesRecord3>? records)
    {
        if (records == null)
        {
            return null;
        }

        var values = records
                     .Select(r => ParseNullableBoolean(r.ChrgInclInd))
                     .Where(v => v.HasValue)
                     .Select(v => v!.Value)
                     .Distinct()
                     .ToList();
        return values.Count == 1 ? values[0] : null;
    }
}

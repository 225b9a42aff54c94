/*
 * Converts a deserialized CAMT.054.001.04 notification message into the application's document
 * model, flattening notifications and entries into transaction rows the same way the version 02
 * mapper does. It also carries batch totals, charges, more references and the debtor IBAN onto
 * each row. Map passes the batch information of the first entry detail to every row of that entry.
 * MapTransaction fills a row in its initializer and then adds the charge records with AddCharges.
 * Where the message gives no charge totals or charge currencies, they are derived from those
 * records.
 */
using System.Linq;

namespace VelteLio.Infrastructure.Camt;

/// <summary>
/// Beschreibt das Mapping des CAMT.054.001.04-Zahlungsprofils.
/// </summary>
internal static class Camt054MapperV04
{
	/// <summary>
	/// Mappt eine deserialisierte CAMT.054.001.04-Nachricht in das generische Modell.
	/// </summary>
	/// <param name="source">Beschreibt das regenerierte XmlSerializer-Modell.</param>
	/// <returns>Beschreibt das fachliche CAMT.054-Dokument.</returns>
	internal static Application.Services.Camt054Document Map(Generated.V04.Document source)
	{
		// Without the notification root the file is rejected with the localized unsupported-file
		// error.
		Generated.V04.BankToCustomerDebitCreditNotificationV04 notificationRoot = source.BkToCstmrDbtCdtNtfctn
			?? throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"));
		// The message id is computed once and shared by every row produced below.
		Application.Services.Camt054Document result = new()
		{
			MessageId = Camt054MappingHelpers.NormalizeOrNull(notificationRoot.GrpHdr?.MsgId),
		};

		// The notification object exists before its rows so each row can copy its Id and
		// AccountIban.
		foreach (Generated.V04.AccountNotification sourceNotification in notificationRoot.Ntfctn)
		{
			Application.Services.Camt054Notification notification = new()
			{
				Id = Camt054MappingHelpers.NormalizeOrNull(sourceNotification.Id),
				AccountIban = Camt054MappingHelpers.NormalizeOrNull(sourceNotification.Acct?.Id?.IBAN),
			};

			foreach (Generated.V04.ReportEntry entry in sourceNotification.Ntry)
			{
				// Rows come from all TxDtls across all NtryDtls of the entry. Two details with 1
				// and 2 transactions give 3 rows.
				List<Generated.V04.EntryTransaction> transactions = [.. entry.NtryDtls.SelectMany(d => d.TxDtls)];
				// Only the first entry detail's Btch is read. The same batch values go onto every
				// row of the entry, including the fallback row.
				Generated.V04.BatchInformation? batch = entry.NtryDtls.FirstOrDefault()?.Btch;

				// An entry with no transaction details becomes one row built from entry data, and
				// it skips amount validation.
				if (transactions.Count == 0)
				{
					notification.Transactions.Add(MapTransaction(result.MessageId, notification, entry, null, batch));
					continue;
				}

				// All rows of one entry are built first so they can be validated together.
				List<Application.Services.Camt054Transaction> expanded = [.. transactions
					.Select(t => MapTransaction(result.MessageId, notification, entry, t, batch))];
				// If validation throws, none of this entry's rows are added and Map ends with that
				// exception.
				Camt054MappingHelpers.ValidateEntryAmounts(expanded);
				notification.Transactions.AddRange(expanded);
			}

			result.Notifications.Add(notification);
		}

		// An empty notification list is an error, but notifications without entries still count.
		if (result.Notifications.Count == 0)
		{
			throw new InvalidOperationException(AppText.T("ErrorCamt054NoNotifications"));
		}

		return result;
	}

	/// <summary>
	/// Mappt eine Ausgangszeile oder eine Einzeltransaktion auf das fachliche CAMT.054-Transaktionsmodell.
	/// </summary>
	/// <param name="messageId">Beschreibt die CAMT.054-Nachrichtenkennung.</param>
	/// <param name="notification">Beschreibt die bereits gemappte Erfassungsmeldung.</param>
	/// <param name="entry">Beschreibt den uebergeordneten Kontoauszugseintrag.</param>
	/// <param name="transaction">Beschreibt die Einzeltransaktion oder null fuer einen Sammelposten-Fallback.</param>
	/// <param name="batch">Beschreibt optionale Batch-Informationen aus der Kontoauszugszeile.</param>
	/// <returns>Beschreibt das fachliche CAMT.054-Transaktionsmodell.</returns>
	private static Application.Services.Camt054Transaction MapTransaction(string? messageId,
																		  Application.Services.Camt054Notification notification,
																		  Generated.V04.ReportEntry entry,
																		  Generated.V04.EntryTransaction? transaction,
																		  Generated.V04.BatchInformation? batch)
	{
		// A direct transaction Amt takes priority over AmtDtls/TxAmt/Amt. A null result marks the
		// row as lacking its own amount.
		Generated.V04.CurrencyAmount? amount = transaction?.Amt ?? transaction?.AmtDtls?.TxAmt?.Amt;
		// Rows without their own amount show the entry amount instead. For example, a 120.00 entry
		// with two amountless TxDtls gives two rows of 120.00 each.
		Generated.V04.CurrencyAmount? selectedAmount = amount ?? entry.Amt;
		Generated.V04.TransactionReferences? references = transaction?.Refs;
		Generated.V04.PartyIdentification? debtor = transaction?.RltdPties?.Dbtr;
		Generated.V04.RemittanceInformation? remittance = transaction?.RmtInf;
		Generated.V04.BankTransactionCode? bankTransactionCode = transaction?.BkTxCd ?? entry.BkTxCd;
		// Entry charges are read for every row and stored only in the Entry-prefixed charge
		// fields.
		Generated.V04.Charges? entryCharges = entry.Chrgs;
		// A transaction row uses only its own Chrgs. A transaction without charges gets null, not
		// the entry's. The fallback row has no transaction, so the entry charges fill its
		// transaction-level charge fields too.
		Generated.V04.Charges? transactionCharges = transaction?.Chrgs ?? (transaction is null ? entry.Chrgs : null);
		// The first structured remittance whose creditor reference has a non-blank Ref is chosen.
		// The reference and its type code therefore always come from the same record.
		Generated.V04.CreditorReferenceInformation? remittanceReference = remittance?.Strd
			.Select(s => s.CdtrRefInf)
			.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r?.Ref));
		Generated.V04.ReturnReasonInformation? returnReason = transaction?.RtrInf;
		// The sub-family code is needed twice, for BankTransactionSubFamily and for IsReturn,
		// which is also true when RtrInf exists.
		string? subFamilyCode = Camt054MappingHelpers.NormalizeOrNull(bankTransactionCode?.Domn?.Fmly?.SubFmlyCd);

		// The initializer reads every declared total directly. The charge lists on the row are
		// filled only afterwards, so derived totals must be computed after AddCharges.
		Application.Services.Camt054Transaction row = new()
		{
			MessageId = messageId,
			NotificationId = notification.Id,
			AccountIban = notification.AccountIban,
			EntryReference = Camt054MappingHelpers.NormalizeOrNull(entry.NtryRef),
			BookingDate = Camt054MappingHelpers.ParseDate(entry.BookgDt?.Dt, entry.BookgDt?.DtTm, "BookgDt"),
			ValueDate = Camt054MappingHelpers.ParseDate(entry.ValDt?.Dt, entry.ValDt?.DtTm, "ValDt"),
			Amount = Camt054MappingHelpers.ParseAmount(selectedAmount?.Value),
			Currency = Camt054MappingHelpers.NormalizeCurrency(selectedAmount?.Ccy),
			HasTransactionAmount = amount is not null,
			CreditDebitIndicator = Camt054MappingHelpers.NormalizeOrEmpty(
				Camt054MappingHelpers.FirstNonEmpty(transaction?.CdtDbtInd, entry.CdtDbtInd)).ToUpperInvariant(),
			EntryAmount = entry.Amt is null ? null : Camt054MappingHelpers.ParseAmount(entry.Amt.Value),
			EntryCurrency = entry.Amt is null ? null : Camt054MappingHelpers.NormalizeCurrency(entry.Amt.Ccy),
			EntryCreditDebitIndicator = Camt054MappingHelpers.NormalizeOrNull(entry.CdtDbtInd)?.ToUpperInvariant(),
			Status = Camt054MappingHelpers.NormalizeOrNull(entry.Sts),
			IsReversal = Camt054MappingHelpers.ParseNullableBoolean(entry.RvslInd),
			IsReturn = string.Equals(subFamilyCode, "RRTN", StringComparison.OrdinalIgnoreCase) || returnReason is not null,
			BankTransactionDomain = Camt054MappingHelpers.NormalizeOrNull(bankTransactionCode?.Domn?.Cd),
			BankTransactionFamily = Camt054MappingHelpers.NormalizeOrNull(bankTransactionCode?.Domn?.Fmly?.Cd),
			BankTransactionSubFamily = subFamilyCode,
			BatchTransactionCount = Camt054MappingHelpers.ParseNullableInt(batch?.NbOfTxs),
			BatchTotalAmount = ParseNullableAmount(batch?.TtlAmt?.Value),
			BatchCurrency = batch?.TtlAmt is null ? null : Camt054MappingHelpers.NormalizeCurrency(batch.TtlAmt.Ccy),
			BankReference = Camt054MappingHelpers.FirstNonEmpty(
				references?.AcctSvcrRef,
				entry.AcctSvcrRef,
				references?.ClrSysRef,
				entry.NtryRef),
			PaymentInformationId = Camt054MappingHelpers.NormalizeOrNull(references?.PmtInfId),
			InstructionId = Camt054MappingHelpers.NormalizeOrNull(references?.InstrId),
			EndToEndId = Camt054MappingHelpers.NormalizeOrNull(references?.EndToEndId),
			TransactionId = Camt054MappingHelpers.NormalizeOrNull(references?.TxId),
			DebtorName = Camt054MappingHelpers.FirstNonEmpty(debtor?.Nm, debtor?.Pty?.Nm),
			DebtorIban = Camt054MappingHelpers.NormalizeOrNull(transaction?.RltdPties?.DbtrAcct?.Id?.IBAN),
			RemittanceReference = Camt054MappingHelpers.NormalizeOrNull(remittanceReference?.Ref),
			RemittanceReferenceType = Camt054MappingHelpers.FirstNonEmpty(
				remittanceReference?.Tp?.CdOrPrtry?.Cd,
				remittanceReference?.Tp?.CdOrPrtry?.Prtry),
			RemittanceText = Camt054MappingHelpers.JoinUnstructured(remittance?.Ustrd),
			EntryTotalCharges = ParseNullableAmount(entryCharges?.TtlChrgsAndTaxAmt?.Value),
			EntryChargeCurrency = entryCharges?.TtlChrgsAndTaxAmt is null
				? null
				: Camt054MappingHelpers.NormalizeCurrency(entryCharges.TtlChrgsAndTaxAmt.Ccy),
			EntryChargesIncluded = ReadCommonChargeIncluded(entryCharges?.Rcrd),
			TotalCharges = ParseNullableAmount(transactionCharges?.TtlChrgsAndTaxAmt?.Value),
			ChargeCurrency = transactionCharges?.TtlChrgsAndTaxAmt is null
				? null
				: Camt054MappingHelpers.NormalizeCurrency(transactionCharges.TtlChrgsAndTaxAmt.Ccy),
			ChargesIncluded = ReadCommonChargeIncluded(transactionCharges?.Rcrd),
			ReturnReasonCode = Camt054MappingHelpers.FirstNonEmpty(returnReason?.Rsn?.Cd, returnReason?.Rsn?.Prtry),
			ReturnReasonText = Camt054MappingHelpers.JoinUnstructured(returnReason?.AddtlInf),
			AdditionalEntryInformation = Camt054MappingHelpers.NormalizeOrNull(entry.AddtlNtryInf),
			RawXmlFragment = transaction is null
				? Camt054MappingHelpers.SerializeFragment(
					entry,
					"Ntry",
					Camt054SchemaNamespaces.V04)
				: Camt054MappingHelpers.SerializeFragment(
					transaction,
					"TxDtls",
					Camt054SchemaNamespaces.V04),
		};

		// Entry and transaction charge records go into separate lists on the same row.
		AddCharges(row.EntryCharges, entryCharges?.Rcrd);
		AddCharges(row.Charges, transactionCharges?.Rcrd);

		// When no total was given, the amounts of the entry charge records are summed as they
		// stand, whatever their credit/debit indicator. For example, records of 1.50 and 0.25 give
		// 1.75.
		if (row.EntryTotalCharges is null && row.EntryCharges.Count > 0)
		{
			row.EntryTotalCharges = row.EntryCharges.Sum(c => c.Amount);
		}

		// A missing entry charge currency is taken from the first record only, even if later
		// records use other currencies.
		if (string.IsNullOrWhiteSpace(row.EntryChargeCurrency) && row.EntryCharges.Count > 0)
		{
			row.EntryChargeCurrency = row.EntryCharges[0].Currency;
		}

		// The transaction-level total is derived in the same way from its own records when
		// TtlChrgsAndTaxAmt is absent.
		if (row.TotalCharges is null && row.Charges.Count > 0)
		{
			row.TotalCharges = row.Charges.Sum(c => c.Amount);
		}

		// The currency of the first transaction charge record fills a missing transaction charge
		// currency.
		if (string.IsNullOrWhiteSpace(row.ChargeCurrency) && row.Charges.Count > 0)
		{
			row.ChargeCurrency = row.Charges[0].Currency;
		}

		return row;
	}

	/// <summary>
	/// Mappt Gebuehrenrecords auf das wiederverwendbare fachliche Gebuehrenmodell.
	/// </summary>
	/// <param name="target">Beschreibt die Zielliste.</param>
	/// <param name="records">Beschreibt die Gebuehrenrecords aus der CAMT-Zeile.</param>
	private static void AddCharges(List<Application.Services.Camt054Charge> target,
									 IEnumerable<Generated.V04.ChargeRecord>? records)
	{
		// With no records nothing is added, so the totals keep whatever the initializer parsed.
		if (records is null)
		{
			return;
		}

		// Records without an amount are skipped, which is why Amt can be dereferenced with the
		// null-forgiving operator inside the loop.
		foreach (Generated.V04.ChargeRecord record in records.Where(c => c.Amt is not null))
		{
			target.Add(new Application.Services.Camt054Charge
			{
				Amount = Camt054MappingHelpers.ParseAmount(record.Amt!.Value),
				Currency = Camt054MappingHelpers.NormalizeCurrency(record.Amt.Ccy),
				CreditDebitIndicator = Camt054MappingHelpers.NormalizeOrEmpty(record.CdtDbtInd).ToUpperInvariant(),
				Included = Camt054MappingHelpers.ParseNullableBoolean(record.ChrgInclInd),
			});
		}
	}

	/// <summary>
	/// Mappt einen optionalen Betrag auf null, wenn keine belastbare Eingabe vorhanden ist.
	/// </summary>
	/// <param name="value">Beschreibt den Rohwert.</param>
	/// <returns>Beschreibt den Betrag oder null.</returns>
	private static decimal? ParseNullableAmount(string? value)
	{
		// Null or whitespace input returns null without calling ParseAmount, so missing optional
		// totals stay null instead of being parsed.
		return string.IsNullOrWhiteSpace(value) ? null : Camt054MappingHelpers.ParseAmount(value);
	}

	/// <summary>
	/// Liefert die Gebuehrenzuweisung nur dann, wenn alle Gebuehrenrecords denselben Wert tragen.
	/// </summary>
	/// <param name="records">Beschreibt die Gebuehrenrecords einer CAMT-Zeile.</param>
	/// <returns>Beschreibt true, false oder null fuer eine unklare gemeinsame Zuweisung.</returns>
	private static bool? ReadCommonChargeIncluded(IEnumerable<Generated.V04.ChargeRecord>? records)
	{
		// No charge records means no common value can be stated.
		if (records is null)
		{
			return null;
		}

		// Records without a parseable indicator are ignored, and the rest are reduced to their
		// distinct values.
		List<bool> values = [.. records.Select(r => Camt054MappingHelpers.ParseNullableBoolean(r.ChrgInclInd))
			.Where(v => v.HasValue)
			.Select(v => v!.Value)
			.Distinct()];

		// One distinct value is returned and anything else gives null. For example, true, true and
		// a missing flag give true; true and false give null; all flags missing give null.
		return values.Count == 1 ? values[0] : null;
	}
}

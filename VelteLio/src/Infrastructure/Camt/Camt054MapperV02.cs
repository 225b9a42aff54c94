/*
 * Converts a deserialized CAMT.054.001.02 notification message into the application's document
 * model by flattening every notification's entries into transaction rows. Map walks the
 * notifications and then their entries. Each entry yields one row per transaction detail found
 * across all of its entry details, or a single fallback row built from the entry alone when there
 * are none. MapTransaction builds each row: it prefers transaction-level values, falls back to
 * entry-level ones, and copies the message id and the notification's id and IBAN onto every row.
 */
using System.Linq;

namespace VelteLio.Infrastructure.Camt;

/// <summary>
/// Beschreibt das Mapping des CAMT.054.001.02-Zahlungsprofils.
/// </summary>
internal static class Camt054MapperV02
{
	/// <summary>
	/// Mappt eine deserialisierte CAMT.054.001.02-Nachricht in das generische Modell.
	/// </summary>
	/// <param name="source">Beschreibt das regenerierte XmlSerializer-Modell.</param>
	/// <returns>Beschreibt das fachliche CAMT.054-Dokument.</returns>
	internal static Application.Services.Camt054Document Map(Generated.V02.Document source)
	{
		// A missing notification root means the document is not a debit/credit notification, so
		// mapping stops with the localized unsupported-file error.
		Generated.V02.BankToCustomerDebitCreditNotificationV02 notificationRoot = source.BkToCstmrDbtCdtNtfctn
			?? throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"));
		// The message id is normalized once here and then handed to every row, so all rows of the
		// file share the same value.
		Application.Services.Camt054Document result = new()
		{
			MessageId = Camt054MappingHelpers.NormalizeOrNull(notificationRoot.GrpHdr?.MsgId),
		};

		// The notification is created before its entries are mapped because MapTransaction reads
		// its Id and AccountIban for each row.
		foreach (Generated.V02.AccountNotification2 sourceNotification in notificationRoot.Ntfctn)
		{
			Application.Services.Camt054Notification notification = new()
			{
				Id = Camt054MappingHelpers.NormalizeOrNull(sourceNotification.Id),
				AccountIban = Camt054MappingHelpers.NormalizeOrNull(sourceNotification.Acct?.Id?.IBAN),
			};

			foreach (Generated.V02.ReportEntry2 entry in sourceNotification.Ntry)
			{
				// Transaction details are flattened across all entry details. For example, an
				// entry with two NtryDtls holding 2 and 1 TxDtls produces 3 rows.
				List<Generated.V02.EntryTransaction2> transactions = [.. entry.NtryDtls.SelectMany(d => d.TxDtls)];

				// An entry without any transaction details still produces one row, so its booking
				// is not lost.
				if (transactions.Count == 0)
				{
					// A null transaction makes MapTransaction take amount, codes and raw XML from
					// the entry itself. This fallback row is not passed to ValidateEntryAmounts.
					notification.Transactions.Add(MapTransaction(result.MessageId, notification, entry, null));
					continue;
				}

				List<Application.Services.Camt054Transaction> expanded = [.. transactions.Select(t => MapTransaction(result.MessageId, notification, entry, t))];
				// Validation runs on the complete set of rows for one entry before any of them is
				// added. If it throws, the exception leaves Map and none of this entry's rows
				// reach the notification.
				Camt054MappingHelpers.ValidateEntryAmounts(expanded);
				notification.Transactions.AddRange(expanded);
			}

			result.Notifications.Add(notification);
		}

		// The check counts notifications, not rows. A file whose notifications have no entries
		// passes, while an empty Ntfctn sequence raises the localized no-notifications error.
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
	/// <returns>Beschreibt das fachliche CAMT.054-Transaktionsmodell.</returns>
	private static Application.Services.Camt054Transaction MapTransaction(string? messageId,
																		  Application.Services.Camt054Notification notification,
																		  Generated.V02.ReportEntry2 entry,
																		  Generated.V02.EntryTransaction2? transaction)
	{
		// The transaction's own Amt wins over AmtDtls/TxAmt/Amt. This stays null for the fallback
		// row, which later sets HasTransactionAmount to false.
		Generated.V02.ActiveOrHistoricCurrencyAndAmount? amount = transaction?.Amt ?? transaction?.AmtDtls?.TxAmt?.Amt;
		// Without a transaction-level amount the entry amount is used. For example, a batch entry
		// of 300.00 whose TxDtls carry no amounts gives every row 300.00 with HasTransactionAmount
		// false, so consumers can tell these rows apart.
		Generated.V02.ActiveOrHistoricCurrencyAndAmount? selectedAmount = amount ?? entry.Amt;
		Generated.V02.TransactionReferences2? references = transaction?.Refs;
		Generated.V02.PartyIdentification32? debtor = transaction?.RltdPties?.Dbtr;
		Generated.V02.RemittanceInformation5? remittance = transaction?.RmtInf;
		// The bank transaction code of the transaction overrides the entry's code. The domain,
		// family and sub-family below therefore come from the same source.
		Generated.V02.BankTransactionCodeStructure4? bankTransactionCode = transaction?.BkTxCd ?? entry.BkTxCd;
		Generated.V02.ReturnReasonInformation10? returnReason = transaction?.RtrInf;
		// The sub-family code is kept in a local because it feeds both BankTransactionSubFamily
		// and the IsReturn test.
		string? subFamilyCode = Camt054MappingHelpers.NormalizeOrNull(bankTransactionCode?.Domn?.Fmly?.SubFmlyCd);

		// Fields prefixed Entry always come from the entry, even on expanded rows. The
		// credit/debit indicator takes the transaction's value first and is upper-cased.
		// BankReference checks the transaction AcctSvcrRef, then the entry AcctSvcrRef, then
		// ClrSysRef, then NtryRef. IsReturn is true when the sub-family is RRTN in any letter case
		// or when return information exists.
		return new Application.Services.Camt054Transaction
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
			ReturnReasonCode = Camt054MappingHelpers.FirstNonEmpty(returnReason?.Rsn?.Cd, returnReason?.Rsn?.Prtry),
			ReturnReasonText = Camt054MappingHelpers.JoinUnstructured(returnReason?.AddtlInf),
			BankReference = Camt054MappingHelpers.FirstNonEmpty(
				references?.AcctSvcrRef,
				entry.AcctSvcrRef,
				references?.ClrSysRef,
				entry.NtryRef),
			EndToEndId = Camt054MappingHelpers.NormalizeOrNull(references?.EndToEndId),
			TransactionId = Camt054MappingHelpers.NormalizeOrNull(references?.TxId),
			DebtorName = Camt054MappingHelpers.FirstNonEmpty(debtor?.Nm, debtor?.Pty?.Nm),
			RemittanceReference = remittance?.Strd.Select(s => Camt054MappingHelpers.NormalizeOrNull(s.CdtrRefInf?.Ref))
				.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)),
			RemittanceText = Camt054MappingHelpers.JoinUnstructured(remittance?.Ustrd),
			RawXmlFragment = transaction is null
				? Camt054MappingHelpers.SerializeFragment(
					entry,
					"Ntry",
					Camt054SchemaNamespaces.V02)
				: Camt054MappingHelpers.SerializeFragment(
					transaction,
					"TxDtls",
					Camt054SchemaNamespaces.V02),
		};
	}
}

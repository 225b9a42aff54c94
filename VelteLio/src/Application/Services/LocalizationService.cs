/*
 * Supplies translated label text for generated documents in four customer languages and builds two
 * ready-made payment phrases from those labels. All text lives in one nested dictionary that is
 * filled by its initializer and is not changed by any member of the class. T is the only lookup
 * path: it tries the requested language, then the German table, then returns the key itself.
 * PaymentTermsText and PaymentDueDate both read through T, so they follow the same fallback. Some
 * entries are composite-format templates with placeholders such as {0}, {1:0.##} and {2}, which
 * callers fill with string.Format in that argument order. No call order is required.
 */
using System.Globalization;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

/// <summary>Small label catalogue for document output.</summary>
public sealed class LocalizationService
{
	/// <summary>
	/// Catalogue keyed first by language and then by label key. Key lookups use the default string
	/// comparer, so they are case-sensitive: "invoice" does not find "Invoice". The initializer
	/// uses indexer assignment, so a key repeated within one table would silently overwrite the
	/// earlier value rather than throw. Several keys share the same text within a language, for
	/// example Discount, OverallDiscount and DocumentDiscounts. Template entries expect positional
	/// arguments. AkontoLinePercent takes a text, a number and a quote reference; its {1:0.##}
	/// shows at most two decimals, so 33.333 becomes "33.33" and 50 becomes "50". PaymentDueDate,
	/// DunningPaymentDeadline, CopyAsOf and AkontoDeductionLine each take one argument. The German
	/// table is the fallback target, so a key used by callers should exist there.
	/// </summary>
	private readonly Dictionary<CustomerLanguage, Dictionary<string, string>> _labels = new()
	{
		[CustomerLanguage.DE] = new()
		{
			["Invoice"] = "Rechnung", ["Quote"] = "Offerte", ["Reminder1"] = "1. Mahnung", ["Reminder2"] = "2. Mahnung",
			["InvoiceNo"] = "Rechnungs-Nr.", ["QuoteNo"] = "Offert-Nr.", ["Date"] = "Datum", ["DueDate"] = "Fällig am",
			["ValidUntil"] = "Gültig bis", ["CustomerNo"] = "Kunden-Nr.", ["Description"] = "Beschreibung", ["Qty"] = "Menge",
			["Unit"] = "Einheit", ["UnitPrice"] = "Einzelpreis", ["Discount"] = "Rabatt", ["OverallDiscount"] = "Rabatt", ["DocumentDiscounts"] = "Rabatt", ["NetAfterDiscount"] = "Netto nach Rabatt", ["SubtotalBeforeDiscount"] = "Zwischensumme vor Rabatt", ["Vat"] = "MWST", ["Total"] = "Total",
			["Subtotal"] = "Zwischensumme", ["ReminderFee"] = "Mahngebühr", ["Payable"] = "Zahlbar innert", ["PayableImmediately"] = "Zahlbar per sofort", ["PaymentDueDate"] = "Zahlbar bis: {0}",
			["Days"] = "Tagen", ["Reference"] = "Zahlungsreferenz", ["ThankYou"] = "Vielen Dank für Ihren Auftrag.", ["QuoteThankYou"] = "Vielen Dank für Ihre Anfrage.", ["QuoteValidityText"] = "Diese Offerte ist gültig bis", ["DunningLevelPaymentReminder"] = "Zahlungserinnerung", ["DunningLevelFirstReminder"] = "1. Mahnung", ["DunningLevelSecondReminder"] = "2. Mahnung", ["DunningLevelCollection"] = "Inkasso prüfen",
			["DunningBalance"] = "Rechnungs-/Mahnstand", ["DunningPaidAmount"] = "Bereits bezahlt", ["DunningOpenAmount"] = "Offener Betrag", ["DunningLevelFee"] = "Gebühr dieser Mahnstufe", ["DunningNewAmountDue"] = "Neu zu zahlender Betrag", ["DunningPaymentDeadline"] = "Neue Zahlungsfrist: {0}", ["DunningClosing"] = "Falls Sie die Zahlung zwischenzeitlich veranlasst haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.", ["DunningQrMessage"] = "Mahnung",
			["AkontoInvoiceTitle"] = "Akonto-Rechnung", ["FinalInvoiceTitle"] = "Schlussrechnung",
			["AkontoLinePercent"] = "{0} {1:0.##}% gemäss Offerte {2}",
			["AkontoLineAmount"] = "{0} gemäss Offerte {1}",
			["AkontoDeductionLine"] = "Abzug Akonto-Rechnung {0}",
			["FlatRateUnit"] = "Pauschal", ["Recipient"] = "Empfänger", ["PaymentRecipient"] = "Zahlungsempfänger",
			["PaymentInformation"] = "Zahlungsinformationen", ["RecipientName"] = "Empfänger", ["Amount"] = "Betrag",
			["Purpose"] = "Verwendungszweck", ["SwissQrInvoice"] = "Schweizer QR-Rechnung", ["BankConnection"] = "Bankverbindung",
			["QrBillOnNextPage"] = "QR-Zahlteil auf der Folgeseite", ["SourceQuote"] = "Aus Offerte",
			["AkontoOverview"] = "Akonto-/Schlussrechnungsübersicht", ["AkontoDeduction"] = "Bereits verrechnete Akonto-Rechnungen",
			["Paid"] = "Bezahlt", ["Open"] = "Offen",
			["Issuer"] = "Anbieter", ["QuoteInformation"] = "Offerteninformationen", ["QuoteAcceptance"] = "Annahme der Offerte",
			["CustomerSignature"] = "Kunde", ["Signature"] = "Unterschrift",
			["TermsAndConditions"] = "Allgemeine Geschäftsbedingungen", ["TermsAppendix"] = "Anhang · Allgemeine Geschäftsbedingungen",
			["QuoteAcceptanceIncludesTerms"] = "Mit der Unterschrift bestätigt der Kunde die Offerte einschliesslich der im Anhang dieses Dokuments enthaltenen AGB.",
			["CopyAsOf"] = "Kopie, Stand {0}", ["AlreadyPaid"] = "Bereits bezahlt", ["AmountDue"] = "Offener Betrag",
			["PaidInFull"] = "Vollständig bezahlt – bitte nicht mehr einzahlen."
		},
		[CustomerLanguage.FR] = new()
		{
			["Invoice"] = "Facture", ["Quote"] = "Offre", ["Reminder1"] = "1er rappel", ["Reminder2"] = "2e rappel",
			["InvoiceNo"] = "N° facture", ["QuoteNo"] = "N° offre", ["Date"] = "Date", ["DueDate"] = "Échéance",
			["ValidUntil"] = "Valable jusqu'au", ["CustomerNo"] = "N° client", ["Description"] = "Description", ["Qty"] = "Quantité",
			["Unit"] = "Unité", ["UnitPrice"] = "Prix unitaire", ["Discount"] = "Rabais", ["OverallDiscount"] = "Rabais", ["DocumentDiscounts"] = "Rabais", ["NetAfterDiscount"] = "Net après rabais", ["SubtotalBeforeDiscount"] = "Sous-total avant rabais", ["Vat"] = "TVA", ["Total"] = "Total",
			["Subtotal"] = "Sous-total", ["ReminderFee"] = "Frais de rappel", ["Payable"] = "Payable dans", ["PayableImmediately"] = "Payable immédiatement", ["PaymentDueDate"] = "Date limite de paiement : {0}",
			["Days"] = "jours", ["Reference"] = "Référence de paiement", ["ThankYou"] = "Merci pour votre commande.", ["QuoteThankYou"] = "Merci pour votre demande.", ["QuoteValidityText"] = "Cette offre est valable jusqu'au", ["DunningLevelPaymentReminder"] = "Rappel de paiement", ["DunningLevelFirstReminder"] = "1er rappel", ["DunningLevelSecondReminder"] = "2e rappel", ["DunningLevelCollection"] = "Vérifier le recouvrement",
			["DunningBalance"] = "Situation facture/rappel", ["DunningPaidAmount"] = "Déjà payé", ["DunningOpenAmount"] = "Montant impayé", ["DunningLevelFee"] = "Frais de ce niveau de rappel", ["DunningNewAmountDue"] = "Nouveau montant à payer", ["DunningPaymentDeadline"] = "Nouveau délai de paiement : {0}", ["DunningClosing"] = "Si votre paiement a entre-temps été effectué, veuillez ne pas tenir compte de ce courrier.", ["DunningQrMessage"] = "Rappel",
			["AkontoInvoiceTitle"] = "Facture d'acompte", ["FinalInvoiceTitle"] = "Facture finale",
			["AkontoLinePercent"] = "{0} {1:0.##}% selon l’offre {2}",
			["AkontoLineAmount"] = "{0} selon l’offre {1}",
			["AkontoDeductionLine"] = "Déduction facture d’acompte {0}",
			["FlatRateUnit"] = "Forfait", ["Recipient"] = "Destinataire", ["PaymentRecipient"] = "Bénéficiaire",
			["PaymentInformation"] = "Informations de paiement", ["RecipientName"] = "Bénéficiaire", ["Amount"] = "Montant",
			["Purpose"] = "Motif du paiement", ["SwissQrInvoice"] = "Facture QR suisse", ["BankConnection"] = "Coordonnées bancaires",
			["QrBillOnNextPage"] = "Section QR sur la page suivante", ["SourceQuote"] = "Selon offre",
			["AkontoOverview"] = "Aperçu des acomptes et facture finale", ["AkontoDeduction"] = "Factures d’acompte déjà facturées",
			["Paid"] = "Payé", ["Open"] = "Ouvert",
			["Issuer"] = "Émetteur", ["QuoteInformation"] = "Informations sur l’offre", ["QuoteAcceptance"] = "Acceptation de l’offre",
			["CustomerSignature"] = "Client", ["Signature"] = "Signature",
			["TermsAndConditions"] = "Conditions générales", ["TermsAppendix"] = "Annexe · Conditions générales",
			["QuoteAcceptanceIncludesTerms"] = "Par sa signature, le client accepte l’offre ainsi que les conditions générales figurant en annexe du présent document.",
			["CopyAsOf"] = "Copie, état au {0}", ["AlreadyPaid"] = "Déjà payé", ["AmountDue"] = "Montant dû",
			["PaidInFull"] = "Entièrement payé – merci de ne plus effectuer de versement."
		},
		[CustomerLanguage.IT] = new()
		{
			["Invoice"] = "Fattura", ["Quote"] = "Offerta", ["Reminder1"] = "1° sollecito", ["Reminder2"] = "2° sollecito",
			["InvoiceNo"] = "N. fattura", ["QuoteNo"] = "N. offerta", ["Date"] = "Data", ["DueDate"] = "Scadenza",
			["ValidUntil"] = "Valida fino al", ["CustomerNo"] = "N. cliente", ["Description"] = "Descrizione", ["Qty"] = "Quantità",
			["Unit"] = "Unità", ["UnitPrice"] = "Prezzo unitario", ["Discount"] = "Sconto", ["OverallDiscount"] = "Sconto", ["DocumentDiscounts"] = "Sconto", ["NetAfterDiscount"] = "Netto dopo lo sconto", ["SubtotalBeforeDiscount"] = "Subtotale prima dello sconto", ["Vat"] = "IVA", ["Total"] = "Totale",
			["Subtotal"] = "Subtotale", ["ReminderFee"] = "Spese di sollecito", ["Payable"] = "Pagabile entro", ["PayableImmediately"] = "Pagabile subito", ["PaymentDueDate"] = "Scadenza del pagamento: {0}",
			["Days"] = "giorni", ["Reference"] = "Riferimento di pagamento", ["ThankYou"] = "Grazie per il vostro ordine.", ["QuoteThankYou"] = "Grazie per la vostra richiesta.", ["QuoteValidityText"] = "Questa offerta è valida fino al", ["DunningLevelPaymentReminder"] = "Promemoria di pagamento", ["DunningLevelFirstReminder"] = "1° sollecito", ["DunningLevelSecondReminder"] = "2° sollecito", ["DunningLevelCollection"] = "Verifica recupero crediti",
			["DunningBalance"] = "Situazione fattura/sollecito", ["DunningPaidAmount"] = "Già pagato", ["DunningOpenAmount"] = "Importo aperto", ["DunningLevelFee"] = "Spese di questo livello", ["DunningNewAmountDue"] = "Nuovo importo da pagare", ["DunningPaymentDeadline"] = "Nuovo termine di pagamento: {0}", ["DunningClosing"] = "Se nel frattempo avete già effettuato il pagamento, vi preghiamo di ignorare questa comunicazione.", ["DunningQrMessage"] = "Sollecito",
			["AkontoInvoiceTitle"] = "Fattura d'acconto", ["FinalInvoiceTitle"] = "Fattura finale",
			["AkontoLinePercent"] = "{0} {1:0.##}% secondo l’offerta {2}",
			["AkontoLineAmount"] = "{0} secondo l’offerta {1}",
			["AkontoDeductionLine"] = "Detrazione fattura d’acconto {0}",
			["FlatRateUnit"] = "Forfait", ["Recipient"] = "Destinatario", ["PaymentRecipient"] = "Beneficiario",
			["PaymentInformation"] = "Informazioni di pagamento", ["RecipientName"] = "Beneficiario", ["Amount"] = "Importo",
			["Purpose"] = "Causale", ["SwissQrInvoice"] = "Fattura QR svizzera", ["BankConnection"] = "Coordinate bancarie",
			["QrBillOnNextPage"] = "Sezione QR nella pagina seguente", ["SourceQuote"] = "Da offerta",
			["AkontoOverview"] = "Panoramica acconti e fattura finale", ["AkontoDeduction"] = "Fatture d’acconto già fatturate",
			["Paid"] = "Pagato", ["Open"] = "Aperto",
			["Issuer"] = "Offerente", ["QuoteInformation"] = "Informazioni sull’offerta", ["QuoteAcceptance"] = "Accettazione dell’offerta",
			["CustomerSignature"] = "Cliente", ["Signature"] = "Firma",
			["TermsAndConditions"] = "Condizioni generali", ["TermsAppendix"] = "Allegato · Condizioni generali",
			["QuoteAcceptanceIncludesTerms"] = "Con la firma, il cliente accetta l’offerta e le condizioni generali riportate nell’allegato al presente documento.",
			["CopyAsOf"] = "Copia, stato al {0}", ["AlreadyPaid"] = "Già pagato", ["AmountDue"] = "Importo dovuto",
			["PaidInFull"] = "Interamente pagato – si prega di non effettuare altri versamenti."
		},
		[CustomerLanguage.EN] = new()
		{
			["Invoice"] = "Invoice", ["Quote"] = "Quote", ["Reminder1"] = "1st reminder", ["Reminder2"] = "2nd reminder",
			["InvoiceNo"] = "Invoice no.", ["QuoteNo"] = "Quote no.", ["Date"] = "Date", ["DueDate"] = "Due date",
			["ValidUntil"] = "Valid until", ["CustomerNo"] = "Customer no.", ["Description"] = "Description", ["Qty"] = "Qty",
			["Unit"] = "Unit", ["UnitPrice"] = "Unit price", ["Discount"] = "Discount", ["OverallDiscount"] = "Discount", ["DocumentDiscounts"] = "Discount", ["NetAfterDiscount"] = "Net after discount", ["SubtotalBeforeDiscount"] = "Subtotal before discount", ["Vat"] = "VAT", ["Total"] = "Total",
			["Subtotal"] = "Subtotal", ["ReminderFee"] = "Reminder fee", ["Payable"] = "Payable within", ["PayableImmediately"] = "Payable immediately", ["PaymentDueDate"] = "Payment due by: {0}",
			["Days"] = "days", ["Reference"] = "Payment reference", ["ThankYou"] = "Thank you for your business.", ["QuoteThankYou"] = "Thank you for your inquiry.", ["QuoteValidityText"] = "This quote is valid until", ["DunningLevelPaymentReminder"] = "Payment reminder", ["DunningLevelFirstReminder"] = "First reminder", ["DunningLevelSecondReminder"] = "Second reminder", ["DunningLevelCollection"] = "Review for collection",
			["DunningBalance"] = "Invoice/reminder balance", ["DunningPaidAmount"] = "Already paid", ["DunningOpenAmount"] = "Outstanding amount", ["DunningLevelFee"] = "Fee for this reminder level", ["DunningNewAmountDue"] = "New amount due", ["DunningPaymentDeadline"] = "New payment deadline: {0}", ["DunningClosing"] = "Please disregard this letter if payment has already been made in the meantime.", ["DunningQrMessage"] = "Reminder",
			["AkontoInvoiceTitle"] = "Deposit invoice", ["FinalInvoiceTitle"] = "Final invoice",
			["AkontoLinePercent"] = "{0} {1:0.##}% according to quote {2}",
			["AkontoLineAmount"] = "{0} according to quote {1}",
			["AkontoDeductionLine"] = "Deduction of deposit invoice {0}",
			["FlatRateUnit"] = "Flat rate", ["Recipient"] = "Customer", ["PaymentRecipient"] = "Payment recipient",
			["PaymentInformation"] = "Payment information", ["RecipientName"] = "Recipient", ["Amount"] = "Amount",
			["Purpose"] = "Payment purpose", ["SwissQrInvoice"] = "Swiss QR invoice", ["BankConnection"] = "Bank details",
			["QrBillOnNextPage"] = "QR payment section on the next page", ["SourceQuote"] = "From quote",
			["AkontoOverview"] = "Deposit/final invoice overview", ["AkontoDeduction"] = "Already invoiced deposit invoices",
			["Paid"] = "Paid", ["Open"] = "Open",
			["Issuer"] = "Issuer", ["QuoteInformation"] = "Quote information", ["QuoteAcceptance"] = "Quote acceptance",
			["CustomerSignature"] = "Customer", ["Signature"] = "Signature",
			["TermsAndConditions"] = "Terms and Conditions", ["TermsAppendix"] = "Appendix · Terms and Conditions",
			["QuoteAcceptanceIncludesTerms"] = "By signing, the customer accepts the quote together with the terms and conditions included in the appendix to this document.",
			["CopyAsOf"] = "Copy, as of {0}", ["AlreadyPaid"] = "Already paid", ["AmountDue"] = "Amount due",
			["PaidInFull"] = "Paid in full – please do not pay again."
		}
	};

	/// <summary>
	/// Resolves a label in up to three steps. First it looks in the requested language's table. If
	/// that language has no table, such as an enum value outside the four defined ones, or if the
	/// key is missing there, it tries the German table. If German also lacks the key, the key
	/// string itself is returned. For example, (FR, "Invoice") gives "Facture", and (EN, "Unknown")
	/// gives "Unknown". The direct _labels[DE] indexer relies on the German table always being
	/// present in the initializer. A null key makes Dictionary.TryGetValue throw
	/// ArgumentNullException.
	/// </summary>
	public string T(CustomerLanguage language, string key) =>
		_labels.TryGetValue(language, out var labels) && labels.TryGetValue(key, out var value) ? value :
		_labels[CustomerLanguage.DE].TryGetValue(key, out var fallback) ? fallback : key;

	/// <summary>
	/// Builds the payment-terms sentence shown on documents, using the catalogue through T.
	/// </summary>
	public string PaymentTermsText(CustomerLanguage language, int paymentTermsDays)
	{
		// Only exactly zero selects the single "payable immediately" phrase. Every other value,
		// whatever its sign, goes through the "within N days" form below.
		if (paymentTermsDays == 0)
			return T(language, "PayableImmediately");
		// Both fragments go through T, so a language missing one of them falls back to the German
		// fragment while keeping the requested language for the other.
		var payable = T(language, "Payable");
		// The unit word is a plain plural with no singular form, so a value of 1 reads "1 days" in
		// English.
		var days = T(language, "Days");
		// The word order is fixed as label, number, unit for every language. For example, (EN, 30)
		// gives "Payable within 30 days" and (DE, 30) gives "Zahlbar innert 30 Tagen". The integer
		// is formatted with the current culture through interpolation.
		return $"{payable} {paymentTermsDays} {days}";
	}

	/// <summary>
	/// Produces the "payment due by" line. It formats the date first and then inserts it into the
	/// language's PaymentDueDate template.
	/// </summary>
	public string PaymentDueDate(CustomerLanguage language, DateOnly dueDate)
	{
		// English uses a day, abbreviated month and year layout, and every other language uses a
		// dotted numeric layout. Because the date is formatted with the invariant culture, the
		// month abbreviation is always the English one. For example, day 5 of month 3 renders as
		// "05 Mar" followed by the four-digit year in English, and as "05.03." followed by the
		// year in German, French or Italian.
		var format = language == CustomerLanguage.EN ? "dd MMM yyyy" : "dd.MM.yyyy";
		// The date has already been turned into a string, so the invariant culture passed here
		// only affects formatting of the template itself. The template is used with a single
		// argument, so it may reference only {0}. A placeholder such as {1} would make
		// string.Format throw FormatException. If the language table has no PaymentDueDate entry,
		// the German template is used through T's fallback.
		return string.Format(CultureInfo.InvariantCulture, T(language, "PaymentDueDate"), dueDate.ToString(format, CultureInfo.InvariantCulture));
	}
}

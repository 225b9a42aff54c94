using Codecrete.SwissQRBill.Generator;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

/// <summary>
/// Validates Swiss QR bill inputs before PDF generation or QR overlay rendering.
/// </summary>
public static class SwissQrBillInputValidator
{
    /// <summary>
    /// Removes formatting and uppercases an IBAN for comparison and storage.
    /// </summary>
    public static string NormalizeIban(string? iban)
    {
        // Keeps only letters and digits, so spaces, dashes and dots vanish; null becomes an empty
        // string. Example: "ch93 0076-2011" becomes "CH9300762011".
        return new string((iban ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Removes formatting and uppercases a QR or creditor reference.
    /// </summary>
    public static string NormalizeReference(string? reference)
    {
        // Uses the same filtering as IBANs, so a lowercase "rf18 5390" becomes "RF185390" and null
        // yields an empty string.
        return new string((reference ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Checks whether an IBAN belongs to Switzerland or Liechtenstein.
    /// </summary>
    public static bool IsSupportedAccountIban(string? iban)
    {
        var normalized = NormalizeIban(iban);
        // The empty check comes first so blank input is rejected without reaching the library
        // check; the prefix test limits accounts to the two country codes the slip accepts.
        return normalized.Length > 0 &&
            (normalized.StartsWith("CH") || normalized.StartsWith("LI")) &&
            Payments.IsValidIban(normalized);
    }

    /// <summary>
    /// Checks whether an IBAN falls into the Swiss QR-IBAN assignment range.
    /// </summary>
    public static bool IsQrIban(string? iban)
    {
        var normalized = NormalizeIban(iban);
        return normalized.Length > 0 && Payments.IsQrIban(normalized);
    }

    /// <summary>
    /// Validates the supplier identity fields required by the Swiss QR standard.
    /// </summary>
    public static void ValidateCompanyProfile(CompanyProfile company)
    {
        var issues = new List<string>();
        var normalizedIban = NormalizeIban(company.Iban);
        var normalizedQrIban = NormalizeIban(company.QrIban);

        if (string.IsNullOrWhiteSpace(company.CompanyName))
        {
            issues.Add(AppText.T("ErrorQrCompanyNameRequired"));
        }

        // The three branches exclude each other, so one bad IBAN reports only its first problem.
        if (string.IsNullOrWhiteSpace(normalizedIban))
        {
            issues.Add(AppText.T("ErrorQrIbanRequired"));
        }
        else if (!IsSupportedAccountIban(normalizedIban))
        {
            issues.Add(AppText.T("ErrorQrIbanInvalid"));
        }
        else if (IsQrIban(normalizedIban))
        {
            // A QR-IBAN in the normal IBAN field is rejected, because the normal account must work
            // without a QR reference.
            issues.Add(AppText.T("ErrorQrIbanInNormalIbanField"));
        }

        // The QR-IBAN is optional; it is checked only when given, and then it must fall in the
        // QR-IBAN range.
        if (!string.IsNullOrWhiteSpace(normalizedQrIban) && !IsQrIban(normalizedQrIban))
        {
            issues.Add(AppText.T("ErrorQrIbanInvalidRange"));
        }

        if (issues.Count > 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorQrCompanyInvalid") + "\n\n- " + string.Join("\n- ", issues));
        }

        // Values are written back only after every check passes, so a failed validation leaves the
        // profile unchanged.
        company.Iban = normalizedIban;
        // A blank QR-IBAN is stored as null rather than as an empty string.
        company.QrIban = string.IsNullOrWhiteSpace(normalizedQrIban) ? null : normalizedQrIban;
        company.CountryCode = string.IsNullOrWhiteSpace(company.CountryCode) ? "CH" : company.CountryCode.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Validates amount, currency and payment reference before a Swiss QR bill is rendered.
    /// </summary>
    public static void ValidateInvoiceForQrBill(CompanyProfile company, Invoice invoice)
    {
        // The company check runs first and throws on its own, so invoice issues are reported only
        // for a valid profile.
        ValidateCompanyProfile(company);

        var issues = new List<string>();
        var normalizedReference = NormalizeReference(invoice.PaymentReference);
        // Payment data comes from the invoice snapshot or from the company, not from the current
        // profile alone, so old invoices keep their original account.
        var paymentData = ResolveInvoicePaymentData(company, invoice);

        // Zero counts as invalid; only strictly positive totals pass.
        if (invoice.TotalGross <= 0m)
        {
            issues.Add(AppText.T("ErrorQrInvoiceAmountPositive"));
        }

        if (!string.Equals(invoice.Currency, "CHF", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(invoice.Currency, "EUR", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(AppText.T("ErrorQrCurrencyInvalid"));
        }

        // When the account itself is invalid, the reference checks are skipped so no follow-on
        // errors are reported.
        if (!IsSupportedAccountIban(paymentData.AccountIban))
        {
            issues.Add(AppText.T("ErrorQrIbanInvalid"));
        }
        else if (paymentData.ReferenceType == InvoicePaymentReferenceType.QrReference)
        {
            if (!IsQrIban(paymentData.AccountIban))
            {
                issues.Add(AppText.T("ErrorQrIbanInvalidRange"));
            }

            if (string.IsNullOrWhiteSpace(paymentData.StructuredReference))
            {
                issues.Add(AppText.T("ErrorQrReferenceRequiredForQrIban"));
            }
            else if (!Payments.IsValidQrReference(paymentData.StructuredReference))
            {
                issues.Add(AppText.T("ErrorQrReferenceInvalid"));
            }
        }
        else if (paymentData.ReferenceType == InvoicePaymentReferenceType.Iso11649)
        {
            // A creditor reference must not be paired with a QR-IBAN; that pairing and a malformed
            // reference give the same message.
            if (IsQrIban(paymentData.AccountIban) || !Payments.IsValidIso11649Reference(paymentData.StructuredReference))
            {
                issues.Add(AppText.T("ErrorQrCreditorReferenceInvalid"));
            }
        }

        if (issues.Count > 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorQrInvoiceInvalid") + "\n\n- " + string.Join("\n- ", issues));
        }

        // Normalisation happens only after validation succeeds, so a rejected invoice keeps its
        // original text.
        invoice.Currency = invoice.Currency.ToUpperInvariant();
        invoice.PaymentReference = normalizedReference;
    }

    /// <summary>
    /// Derives the reference type from the stored payment reference value.
    /// </summary>
    public static InvoicePaymentReferenceType ClassifyPaymentReference(string? reference)
    {
        var normalized = NormalizeReference(reference);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return InvoicePaymentReferenceType.None;
        }

        // Checks run from most specific to least: a 27-digit QR reference, then an RF creditor
        // reference, and anything else counts as Legacy, which is never rejected here.
        if (normalized.Length == 27 && normalized.All(char.IsDigit) && Payments.IsValidQrReference(normalized))
        {
            return InvoicePaymentReferenceType.QrReference;
        }

        // The length range 5 to 25 covers the RF prefix and two check digits plus a payload, for
        // example "RF18539007547034" is 16 characters.
        if (normalized.Length is >= 5 and <= 25 &&
            normalized.StartsWith("RF", StringComparison.Ordinal) &&
            Payments.IsValidIso11649Reference(normalized))
        {
            return InvoicePaymentReferenceType.Iso11649;
        }

        return InvoicePaymentReferenceType.Legacy;
    }

    /// <summary>
    /// Repairs only the known ISO 11649 contradiction where the account is a QR-IBAN and the
    /// company profile still contains a compatible normal account.
    /// </summary>
    /// <param name="company">Current tenant supplier profile.</param>
    /// <param name="referenceType">Stored payment reference type.</param>
    /// <param name="snapshotAccount">Immutable account snapshot stored with the invoice.</param>
    public static string? RepairIso11649Snapshot(
        CompanyProfile company,
        InvoicePaymentReferenceType referenceType,
        string? snapshotAccount)
    {
        // Only an ISO 11649 reference paired with a QR-IBAN snapshot is changed; every other
        // combination is returned as it was.
        if (referenceType != InvoicePaymentReferenceType.Iso11649 || !IsQrIban(snapshotAccount))
        {
            return snapshotAccount;
        }

        var normalIban = NormalizeIban(company.Iban);
        // The snapshot is swapped only when the profile holds a usable non-QR IBAN; otherwise the
        // contradiction stays and validation reports it later.
        return IsSupportedAccountIban(normalIban) && !IsQrIban(normalIban) ? normalIban : snapshotAccount;
    }

    /// <summary>
    /// Resolves the immutable payment data for one invoice, including compatibility with
    /// pre-reference schema data that could contain a QR reference with either IBAN field.
    /// </summary>
    /// <param name="company">Tenant supplier profile.</param>
    /// <param name="invoice">Invoice whose immutable payment snapshot should be evaluated.</param>
    public static InvoiceQrPaymentData ResolveInvoicePaymentData(CompanyProfile company, Invoice invoice)
    {
        var referenceType = invoice.PaymentReferenceType;
        var normalizedReference = NormalizeReference(invoice.PaymentReference);
        if (referenceType == InvoicePaymentReferenceType.None && normalizedReference.Length > 0)
        {
            // Historical invoices may lack the new type column but still carry a valid reference.
            referenceType = ClassifyPaymentReference(normalizedReference);
        }

        // When a snapshot exists it wins over the current profile, so later edits to the company
        // IBANs do not change issued invoices.
        var snapshotAccount = RepairIso11649Snapshot(company, referenceType, NormalizeIban(invoice.PaymentAccountIbanSnapshot));
        if (!string.IsNullOrWhiteSpace(snapshotAccount))
        {
            return referenceType switch
            {
                InvoicePaymentReferenceType.QrReference => new InvoiceQrPaymentData(snapshotAccount, referenceType, normalizedReference, string.Empty),
                InvoicePaymentReferenceType.Iso11649 => new InvoiceQrPaymentData(snapshotAccount, referenceType, normalizedReference, string.Empty),
                InvoicePaymentReferenceType.Legacy => new InvoiceQrPaymentData(snapshotAccount, referenceType, string.Empty, normalizedReference),
                _ => new InvoiceQrPaymentData(snapshotAccount, InvoicePaymentReferenceType.None, string.Empty, string.Empty)
            };
        }

        // Without a snapshot, a QR reference needs the profile's QR-IBAN; if that is missing or
        // out of range, the invoice falls back to Legacy on the normal IBAN.
        if (referenceType == InvoicePaymentReferenceType.QrReference)
        {
            var qrIban = NormalizeIban(company.QrIban);
            if (IsQrIban(qrIban))
            {
                return new InvoiceQrPaymentData(qrIban, referenceType, normalizedReference, string.Empty);
            }

            AppLog.Warning(
                "Historical QR invoice has no stored QR-IBAN. Falling back to normal IBAN without structured reference. InvoiceNo=" + invoice.InvoiceNo);
            return new InvoiceQrPaymentData(NormalizeIban(company.Iban), InvoicePaymentReferenceType.Legacy, string.Empty, normalizedReference);
        }

        return referenceType switch
        {
            InvoicePaymentReferenceType.Iso11649 => new InvoiceQrPaymentData(NormalizeIban(company.Iban), referenceType, normalizedReference, string.Empty),
            InvoicePaymentReferenceType.Legacy => new InvoiceQrPaymentData(NormalizeIban(company.Iban), referenceType, string.Empty, normalizedReference),
            _ => new InvoiceQrPaymentData(NormalizeIban(company.Iban), InvoicePaymentReferenceType.None, string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// Selects the account that can be used when no invoice-specific reference is available.
    /// New invoices carry an immutable snapshot and should use <see cref="ResolveInvoicePaymentData"/>.
    /// </summary>
    /// <param name="company">Company profile containing the normal and optional QR-IBAN.</param>
    public static string GetQrBillAccount(CompanyProfile company)
    {
        var qrIban = NormalizeIban(company.QrIban);
        // A blank QR-IBAN falls back to the normal IBAN; this ignores the invoice's reference
        // type.
        return string.IsNullOrWhiteSpace(qrIban) ? NormalizeIban(company.Iban) : qrIban;
    }

    /// <summary>
    /// Selects the bank account that matches the actual reference type of one invoice.
    /// </summary>
    /// <param name="company">Company profile defining the QR-IBAN option.</param>
    /// <param name="reference">Normalised invoice payment reference.</param>
    public static string GetQrBillAccountForReference(CompanyProfile company, string? reference)
    {
        var qrIban = NormalizeIban(company.QrIban);
        // The QR-IBAN is used only when the reference really is a QR reference and the QR-IBAN is
        // in range, so other references never end up on a QR-IBAN.
        return ClassifyPaymentReference(reference) == InvoicePaymentReferenceType.QrReference && IsQrIban(qrIban)
            ? qrIban
            : NormalizeIban(company.Iban);
    }

    /// <summary>
    /// Formats an IBAN in four-character groups.
    /// </summary>
    public static string FormatIban(string iban)
    {
        var normalized = NormalizeIban(iban);
        return string.Join(" ", normalized.Chunk(4).Select(chunk => new string(chunk)));
    }

    /// <summary>
    /// Formats a QR or creditor reference in the grouping expected by banks and slips.
    /// </summary>
    public static string FormatReference(string? reference)
    {
        var normalized = NormalizeReference(reference);
        // RF references use groups of four, for example "RF18 5390 0754 7034".
        if (normalized.StartsWith("RF"))
        {
            return string.Join(" ", normalized.Chunk(4).Select(chunk => new string(chunk)));
        }

        if (normalized.Length == 27 && normalized.All(char.IsDigit))
        {
            // A 27-digit QR reference splits into 2 then five groups of 5: "21 00000 00003 13947
            // 14300 09017".
            return $"{normalized[..2]} {normalized.Substring(2, 5)} {normalized.Substring(7, 5)} {normalized.Substring(12, 5)} {normalized.Substring(17, 5)} {normalized.Substring(22, 5)}";
        }

        // Any other reference, including Legacy text, is grouped in fives.
        return string.Join(" ", normalized.Chunk(5).Select(chunk => new string(chunk)));
    }
}

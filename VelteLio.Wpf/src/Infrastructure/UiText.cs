/*
 * Holds the application's current display language and culture as static state. It turns keys and
 * enum values into text by calling AppText.T with that culture. Initialize is meant for startup:
 * it applies the language and fixes WPF's binding language once. SetLanguage only re-applies the
 * text culture and the thread cultures, so the binding language stays as the first Initialize set
 * it. CamtReasonLabel re-translates reason strings stored in any supported language into the
 * current one.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using VelteLio.Domain;

namespace VelteLio.Wpf.Infrastructure;

internal static class UiText
{
    /// <summary>
    /// The neutral "de" culture is used until Initialize or SetLanguage runs.
    /// </summary>
    private static readonly CultureInfo FallbackCulture = new("de");
    private static bool _wpfBindingCultureConfigured;
    public static AppLanguage AppLanguage { get; private set; } = AppLanguage.DE;
    public static CultureInfo Culture { get; private set; } = FallbackCulture;
    /// <summary>
    /// The binding culture differs from Culture only for ES, PT and SQ, which bind with en-CH.
    /// </summary>
    private static CultureInfo _bindingCulture = FallbackCulture;

    /// <summary>
    /// These cultures are searched to recognise reason text that was saved in any supported
    /// language.
    /// </summary>
    private static readonly CultureInfo[] SupportedTextCultures =
    [
        new("de-CH"),
        new("fr-CH"),
        new("it-CH"),
        new("en-CH"),
        new("es-ES"),
        new("pt-PT"),
        new("sq-AL"),
    ];

    private static readonly string[] CamtReasonKeys =
    [
        "CamtReasonDuplicateInFile",
        "CamtReasonAlreadyImportedNoSecondPayment",
        "CamtReasonReturnOrReversal",
        "CamtReasonNoIncomingPayment",
        "CamtReasonAlreadyImported",
        "CamtReasonInvoiceMatchedByMessage",
        "CamtReasonNoPaymentReference",
        "CamtReasonNoOpenInvoiceForReference",
        "CamtReasonInvoiceDraft",
        "CamtReasonInvoiceCancelled",
        "CamtReasonInvoiceAlreadyPaid",
        "CamtReasonPartialPayment",
        "CamtReasonFullPayment",
        "CamtReasonOverpayment",
        "CamtReasonEntryAmountMismatch",
        "ErrorInvoiceNotFound",
    ];

    /// <summary>
    /// Languages without a content counterpart (ES, PT, SQ) produce English content.
    /// </summary>
    public static CustomerLanguage CurrentLanguage => ContentLanguage(AppLanguage);

    public static void Initialize(AppLanguage language)
    {
        Apply(language);
        ConfigureWpfBindingCulture();
    }

    public static void SetLanguage(AppLanguage language)
    {
        Apply(language);
    }

    public static CustomerLanguage ContentLanguage(AppLanguage language) => language switch
    {
        AppLanguage.DE => CustomerLanguage.DE,
        AppLanguage.FR => CustomerLanguage.FR,
        AppLanguage.IT => CustomerLanguage.IT,
        _ => CustomerLanguage.EN,
    };

    public static string T(string key) => AppText.T(key, Culture);

    /// <summary>
    /// Enum labels use the key prefix plus the enum name, for example "Status_Paid" for a Paid
    /// value.
    /// </summary>
    public static string Status(InvoiceStatus status) => T("Status_" + status);

    public static string InvoiceTypeLabel(InvoiceType type) => T("InvoiceType_" + type);

    public static string QuoteStatusLabel(QuoteStatus status) => T("QuoteStatus_" + status);

    public static string BankImportStatusLabel(BankImportEntryStatus status) => T("BankImportStatus_" + status);

    /// <summary>
    /// "manual" in any letter case maps to the manual label, and any value starting with "camt"
    /// (such as "camt.054") maps to the camt label. Other values are returned unchanged, and null
    /// gives an empty string.
    /// </summary>
    public static string PaymentSourceLabel(string source)
    {
        if (string.Equals(source, "manual", System.StringComparison.OrdinalIgnoreCase))
        {
            return T("PaymentSourceManual");
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            if (source.StartsWith("camt", System.StringComparison.OrdinalIgnoreCase))
            {
                return T("PaymentSourceCamt");
            }
        }

        return source ?? string.Empty;
    }

    public static string CamtReasonLabel(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return string.Empty;
        }

        var value = reason.Trim();
        // The trimmed reason is matched against each key itself and then against that key's text
        // in every supported culture, in key order. A reason saved in French is therefore shown in
        // the current language.
        foreach (var key in CamtReasonKeys)
        {
            if (string.Equals(value, key, System.StringComparison.Ordinal))
            {
                return T(key);
            }

            foreach (var supported in SupportedTextCultures)
            {
                if (string.Equals(value, AppText.T(key, supported), System.StringComparison.Ordinal))
                {
                    return T(key);
                }
            }
        }

        // The currency-mismatch check only runs when the text contains at least two standalone
        // three-letter uppercase words.
        var currencyCodes = Regex.Matches(value, @"\b[A-Z]{3}\b")
            .Cast<Match>()
            .Select(match => match.Value)
            .Take(2)
            .ToArray();
        if (currencyCodes.Length == 2)
        {
            foreach (var supported in SupportedTextCultures)
            {
                var template = AppText.T("CamtReasonCurrencyMismatch", supported);
                // The escaped template has its {0} and {1} placeholders turned into named currency
                // captures and is anchored at both ends. If a template reads "X {0} Y {1}", then
                // "X CHF Y EUR" gives c0 = CHF and c1 = EUR, which are formatted into the current
                // template.
                var pattern = "^" + Regex.Escape(template)
                    .Replace("\\{0}", "(?<c0>[A-Z]{3})")
                    .Replace("\\{1}", "(?<c1>[A-Z]{3})") + "$";
                var match = Regex.Match(value, pattern);
                if (match.Success)
                {
                    return string.Format(
                        Culture,
                        T("CamtReasonCurrencyMismatch"),
                        match.Groups["c0"].Value,
                        match.Groups["c1"].Value);
                }
            }
        }

        // Unrecognised reasons are returned trimmed but untranslated.
        return value;
    }

    public static string RecipientAddressPositionLabel(RecipientAddressPosition position)
        => T("RecipientAddressPosition_" + position);

    public static string LanguageName(CustomerLanguage language) => language switch
    {
        CustomerLanguage.DE => "Deutsch",
        CustomerLanguage.FR => "Français",
        CustomerLanguage.IT => "Italiano",
        CustomerLanguage.EN => "English",
        _ => language.ToString(),
    };

    public static string LanguageName(AppLanguage language) => language switch
    {
        AppLanguage.DE => "Deutsch",
        AppLanguage.FR => "Français",
        AppLanguage.IT => "Italiano",
        AppLanguage.EN => "English",
        AppLanguage.ES => "Español",
        AppLanguage.PT => "Português",
        AppLanguage.SQ => "Shqip",
        _ => language.ToString(),
    };

    /// <summary>
    /// The guard keeps the metadata override to a single call, as WPF rejects a second override for
    /// the same type. The first call's binding culture therefore stays in effect.
    /// </summary>
    private static void ConfigureWpfBindingCulture()
    {
        if (_wpfBindingCultureConfigured)
        {
            return;
        }

        var xmlLanguage = XmlLanguage.GetLanguage(_bindingCulture.IetfLanguageTag);
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(xmlLanguage));
        _wpfBindingCultureConfigured = true;
    }

    private static void Apply(AppLanguage language)
    {
        AppLanguage = language;
        Culture = language switch
        {
            AppLanguage.FR => new CultureInfo("fr-CH"),
            AppLanguage.IT => new CultureInfo("it-CH"),
            AppLanguage.EN => new CultureInfo("en-CH"),
            AppLanguage.ES => SwissFormatted("es-ES"),
            AppLanguage.PT => SwissFormatted("pt-PT"),
            AppLanguage.SQ => SwissFormatted("sq-AL"),
            _ => new CultureInfo("de-CH"),
        };
        // ES, PT and SQ display their own texts but bind with en-CH.
        _bindingCulture = language is AppLanguage.ES or AppLanguage.PT or AppLanguage.SQ
            ? new CultureInfo("en-CH")
            : Culture;
        AppText.ConfigureApplicationCulture(Culture);
        // Both the process-wide defaults for new threads and the calling thread's cultures are
        // set, so formatting matches on every thread.
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
    }

    /// <summary>
    /// Builds a culture that keeps the named language's texts, such as month names, but uses de-CH
    /// number formatting and date and time patterns. The number format is a clone, so the two
    /// cultures do not share one NumberFormatInfo. The date settings are copied one by one into the
    /// new culture's own DateTimeFormat.
    /// </summary>
    private static CultureInfo SwissFormatted(string name)
    {
        var source = new CultureInfo("de-CH");
        return new CultureInfo(name)
        {
            NumberFormat = (NumberFormatInfo)source.NumberFormat.Clone(),
            DateTimeFormat =
            {
                ShortDatePattern = source.DateTimeFormat.ShortDatePattern,
                DateSeparator = source.DateTimeFormat.DateSeparator,
                ShortTimePattern = source.DateTimeFormat.ShortTimePattern,
                LongTimePattern = source.DateTimeFormat.LongTimePattern,
                TimeSeparator = source.DateTimeFormat.TimeSeparator,
            },
        };
    }
}

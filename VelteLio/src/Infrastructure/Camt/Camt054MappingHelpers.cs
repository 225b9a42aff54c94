/*
 * Shared conversion rules for camt.054 mapping: strict amount and date parsing that throws
 * localized errors, trimming helpers that turn blank text into null or empty, and serialization of
 * single XML elements. ValidateEntryAmounts numbers the rows of one entry and flags them for
 * review when their signed sum, with or without charges, does not reach the entry amount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using VelteLio.Application.Services;

namespace VelteLio.Infrastructure.Camt;

internal static class Camt054MappingHelpers
{
    /// <summary>
    /// Accepts only unsigned or plus-signed plain decimals such as "12", "12.", ".5" or "+3.40"; a
    /// minus sign, an exponent, thousands separators and a comma as the decimal mark are all
    /// rejected.
    /// </summary>
    private static readonly Regex XsDecimalAmount = new(
        @"^\+?(\d+(\.\d*)?|\.\d+)$",
        RegexOptions.CultureInvariant);

    internal static decimal ParseAmount(string? value)
    {
        var text = NormalizeOrEmpty(value);
        // The pattern runs before decimal.TryParse so forms the parser would accept are still
        // refused; a digit string too large for decimal fails the parse and throws as well.
        if (XsDecimalAmount.IsMatch(text)
            && decimal.TryParse(
                text,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return parsed;
        }

        throw new InvalidOperationException(AppText.Format("ErrorCamt054InvalidAmount", text));
    }

    internal static void ValidateEntryAmounts(IReadOnlyList<Camt054Transaction> entryTransactions)
    {
        // Indexes are set first, so every row gets its position even when the check below ends
        // early.
        for (var i = 0; i < entryTransactions.Count; i++)
        {
            entryTransactions[i].TransactionIndex = i;
        }

        if (entryTransactions.Count == 0)
        {
            return;
        }

        if (entryTransactions.Count == 1)
        {
            var only = entryTransactions[0];
            // A single row that fell back to the entry amount equals it by construction, so only a
            // row with its own amount is checked.
            if (only.HasTransactionAmount
                && only.EntryAmount is { } entryAmountForCheck
                && !TransactionSumMatchesEntry(entryTransactions, entryAmountForCheck))
            {
                only.AmountRequiresReview = true;
            }

            return;
        }

        var first = entryTransactions[0];
        if (entryTransactions.All(t => t.HasTransactionAmount)
            && first.EntryAmount is { } entryAmount
            && TransactionSumMatchesEntry(entryTransactions, entryAmount))
        {
            return;
        }

        // Either some row lacks its own amount or the sum does not match, so every row is flagged;
        // rows without their own amount are set to zero so the entry total is not repeated on
        // several rows.
        foreach (var transaction in entryTransactions)
        {
            transaction.AmountRequiresReview = true;
            if (!transaction.HasTransactionAmount)
            {
                transaction.Amount = 0m;
            }
        }
    }

    private static bool TransactionSumMatchesEntry(
        IReadOnlyList<Camt054Transaction> transactions,
        decimal entryAmount)
    {
        // The entry indicator and currency are taken from the first row, since each row of one
        // entry carries the same entry values.
        var entryIndicator = transactions[0].EntryCreditDebitIndicator;
        var entryCurrency = transactions[0].EntryCurrency;
        if (entryCurrency != null
            && transactions.Any(t => !string.Equals(t.Currency, entryCurrency, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Amounts are signed against the entry direction: with entry 100.00 CRDT, rows of 120.00
        // CRDT and 20.00 DBIT sum to 100.00; without an entry indicator all amounts add up.
        var baseSum = transactions.Sum(transaction =>
            string.IsNullOrEmpty(entryIndicator)
            || string.Equals(transaction.CreditDebitIndicator, entryIndicator, StringComparison.OrdinalIgnoreCase)
                ? transaction.Amount
                : -transaction.Amount);
        var roundedEntry = Round2(entryAmount);
        var entryCharges = transactions[0].EntryTotalCharges ?? 0m;
        var transactionCharges = transactions.Sum(t => t.TotalCharges ?? 0m);

        // The sum may match as it is, after taking off entry charges, or after taking off the
        // rows' charges; for example 101.50 less 1.50 of entry charges matches an entry of 100.00.
        return Round2(baseSum) == roundedEntry
               || Round2(baseSum - entryCharges) == roundedEntry
               || Round2(baseSum - transactionCharges) == roundedEntry;
    }

    private static decimal Round2(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    internal static DateOnly? ParseDate(string? date, string? dateTime, string fieldName)
    {
        var value = FirstNonEmpty(date, dateTime);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The date element is preferred over the date-time element, and any time of day is
        // dropped; a value with a zone offset is converted to local time before the date is taken.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return DateOnly.FromDateTime(parsed.Date);
        }

        throw new InvalidOperationException(
            AppText.Format("ErrorCamt054InvalidDate", fieldName, value));
    }

    /// <summary>
    /// A missing or blank currency becomes "CHF"; others are trimmed and upper-cased.
    /// </summary>
    internal static string NormalizeCurrency(string? currency) =>
        string.IsNullOrWhiteSpace(currency) ? "CHF" : currency.Trim().ToUpperInvariant();

    internal static bool? ParseNullableBoolean(string? value) =>
        bool.TryParse(NormalizeOrNull(value), out var parsed) ? parsed : null;

    internal static int? ParseNullableInt(string? value) =>
        int.TryParse(
            NormalizeOrNull(value),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : null;

    internal static string? NormalizeOrNull(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    internal static string NormalizeOrEmpty(string? value) =>
        NormalizeOrNull(value) ?? string.Empty;

    /// <summary>
    /// Returns the first value that is non-blank after trimming, in trimmed form, or null.
    /// </summary>
    internal static string? FirstNonEmpty(params string?[] values) =>
        values.Select(NormalizeOrNull).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    internal static string? JoinUnstructured(IEnumerable<string?>? values)
    {
        if (values == null)
        {
            return null;
        }

        var items = values.Select(NormalizeOrNull)
                          .Where(v => !string.IsNullOrWhiteSpace(v))
                          .Cast<string>()
                          .ToList();
        // Non-blank lines are kept in order and joined with " | "; all blank lines give null.
        return items.Count == 0 ? null : string.Join(" | ", items);
    }

    internal static string SerializeFragment<T>(T value, string rootName, string xmlNamespace)
    {
        var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(rootName)
                                                        {
                                                            Namespace = xmlNamespace,
                                                        });
        var namespaces = new XmlSerializerNamespaces();
        // Mapping the namespace to the empty prefix writes it as the default namespace, so the
        // fragment carries no prefixes.
        namespaces.Add(string.Empty, xmlNamespace);
        var settings = new XmlWriterSettings
                       {
                           OmitXmlDeclaration = true,
                           Indent = false,
                           Encoding = new UTF8Encoding(false),
                       };

        var builder = new StringBuilder();
        using var writer = XmlWriter.Create(builder, settings);
        serializer.Serialize(writer, value, namespaces);
        return builder.ToString();
    }
}

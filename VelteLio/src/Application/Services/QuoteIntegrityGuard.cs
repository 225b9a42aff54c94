// Core/Services/Quotes/QuoteIntegrityGuard.cs
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VelteLio.Application.Services;

/// <summary>
/// Stellt die Quotenhoheit gegenüber jedem Beleg-Neuaufbau und Speicherweg sicher.
/// </summary>
internal static class QuoteIntegrityGuard
{
    /// <summary>
    /// Status names here are matched case-insensitively. A quote in any of these states may not be
    /// created directly, nor left or entered through an ordinary save.
    /// </summary>
    private static readonly HashSet<string> SystemStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Converted", "InBilling", "FullyBilled"
    };

    /// <summary>
    /// Persisted is the stored quote, or null when the quote is new. The method returns quietly if
    /// the status change is allowed and throws InvalidOperationException otherwise.
    /// </summary>
    public static void EnsureCanSave(object? persisted, object candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        string candidateStatus = ReadStatus(candidate);

        if (persisted == null)
        {
            if (SystemStates.Contains(candidateStatus))
            {
                throw new InvalidOperationException(
                    AppText.T("ErrorQuoteBillingStatusAtomic"));
            }

            return;
        }

        string persistedStatus = ReadStatus(persisted);

        // For example, stored "InBilling" against candidate "Draft" throws, and the message names
        // the stored status. Keeping "inbilling" in any letter case passes.
        if (SystemStates.Contains(persistedStatus) &&
            !string.Equals(persistedStatus, candidateStatus, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                AppText.Format(
                    "ErrorQuoteSystemStatusStale",
                    AppText.T($"QuoteStatus_{persistedStatus}")));
        }

        // Moving from a non-system status into a system status is rejected here.
        if (!SystemStates.Contains(persistedStatus) && SystemStates.Contains(candidateStatus))
        {
            throw new InvalidOperationException(
                AppText.T("ErrorQuoteBillingStatusAtomic"));
        }
    }

    private static string ReadStatus(object value)
    {
        PropertyInfo? property = value
            .GetType()
            .GetProperty(
                "Status",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

        // If there is no public Status property or its value is null, the result is an empty
        // string, which never counts as a system state.
        return property?.GetValue(value)?.ToString() ?? string.Empty;
    }
}

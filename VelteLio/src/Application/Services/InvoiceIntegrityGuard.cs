/*
 * Blocks saves that would change an invoice's financial content or its status once the invoice has
 * left an editable state. Stored and candidate objects are compared through a SHA-256 fingerprint,
 * built by reflection from public properties whose names contain a financial name fragment,
 * walking nested objects and collections. A positive PaidAmount freezes the content regardless of
 * status. The listed states freeze both status and content, and any other status except Open and
 * Draft freezes only the status.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace VelteLio.Application.Services;

internal static class InvoiceIntegrityGuard
{
    private static readonly HashSet<string> ImmutableStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sent", "FirstReminder", "SecondReminder", "Collection", "Paid", "PartiallyPaid", "Cancelled", "Canceled"
    };

    private static readonly string[] FinancialNames =
    {
        "Number", "Date", "Due", "Customer", "Address", "Line", "Item", "Position", "Quantity", "UnitPrice",
        "Price", "Discount", "Net", "Vat", "Tax", "Gross", "Total", "Currency", "Iban", "Qr", "Reference",
        "SourceQuote", "Text", "Description", "Unit", "Title"
    };

    public static void EnsureCanSave(object? persisted, object candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // No stored version means a new record, so any content and status are allowed.
        if (persisted is null) return;
        var oldStatus = ReadStatus(persisted);
        var newStatus = ReadStatus(candidate);
        // The payment check runs first, so its message takes precedence over the status-based
        // ones.
        if (HasPayments(persisted) && !string.Equals(Fingerprint(persisted), Fingerprint(candidate), StringComparison.Ordinal))
            throw new InvalidOperationException(AppText.T("ErrorInvoicePaymentsFreezeContent"));
        if (ImmutableStates.Contains(oldStatus))
        {
            // Any status change from these states is rejected here, including moves such as Sent
            // to Paid.
            if (!string.Equals(oldStatus, newStatus, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(AppText.Format("ErrorInvoiceStatusRevert", StatusLabel(oldStatus), StatusLabel(newStatus)));
            if (!string.Equals(Fingerprint(persisted), Fingerprint(candidate), StringComparison.Ordinal))
                throw new InvalidOperationException(AppText.Format("ErrorInvoiceContentImmutable", StatusLabel(oldStatus)));
        }

        // Open and Draft may change status freely, and their content is frozen only by payments.
        if (string.Equals(oldStatus, "Open", StringComparison.OrdinalIgnoreCase) || string.Equals(oldStatus, "Draft", StringComparison.OrdinalIgnoreCase))
            return;
        // Other statuses, including an empty one, may still change content but must keep their
        // status.
        if (!string.Equals(oldStatus, newStatus, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(AppText.Format("ErrorInvoiceStatusChangeNotAllowed", StatusLabel(oldStatus), StatusLabel(newStatus)));
    }

    public static bool HasSameFinancialContent(object persisted, object candidate) =>
        string.Equals(Fingerprint(persisted), Fingerprint(candidate), StringComparison.Ordinal);

    private static string StatusLabel(string status) => AppText.T("Status_" + status);

    private static string ReadStatus(object value) => value.GetType().GetProperty("Status", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)?.GetValue(value)?.ToString() ?? string.Empty;

    private static bool HasPayments(object value)
    {
        // Only a decimal PaidAmount counts, and this lookup is case-sensitive, unlike Status.
        var paidAmount = value.GetType().GetProperty("PaidAmount", BindingFlags.Public | BindingFlags.Instance)?.GetValue(value);
        return paidAmount is decimal d && d > 0m;
    }

    private static string Fingerprint(object value)
    {
        var builder = new StringBuilder();
        // The visited set compares by reference, so cycles end instead of recursing forever.
        AppendObject(builder, value, 0, new HashSet<object>(ReferenceEqualityComparer.Instance));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static void AppendObject(StringBuilder builder, object? value, int depth, HashSet<object> visited)
    {
        // Values deeper than six levels print as "<null>", so changes there do not alter the
        // fingerprint.
        if (value is null || depth > 6)
        {
            builder.Append("<null>");
            return;
        }
        var type = value.GetType();
        if (type.IsPrimitive || type.IsEnum || value is string or decimal or DateTime or DateTimeOffset or Guid)
        {
            builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            return;
        }
        // A reference object seen before adds nothing, so a shared object counts only at its first
        // occurrence.
        if (!type.IsValueType && !visited.Add(value)) return;
        if (value is IEnumerable enumerable and not string)
        {
            // Every element is fingerprinted and followed by '|', so both the order and the count
            // of elements matter.
            foreach (var item in enumerable)
            {
                AppendObject(builder, item, depth + 1, visited);
                builder.Append('|');
            }
            return;
        }
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(p => FinancialNames.Any(n => p.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            builder.Append(property.Name).Append('=');
            AppendObject(builder, property.GetValue(value), depth + 1, visited);
            builder.Append(';');
        }
    }
}

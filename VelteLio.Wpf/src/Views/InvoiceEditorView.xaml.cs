/*
 * Bundles the customer, due date, notes and lines of a proposed invoice into one record.
 */
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Notes may be null, and Lines is typed as a read-only list.
/// </summary>
internal sealed record InvoiceAiDraftResult(
    int CustomerId,
    DateOnly DueDate,
    string? Notes,
    IReadOnlyList<InvoiceLine> Lines);

/*
 * Lets the user split one entry's gross amount into VAT rows, each with a rate, gross, net and VAT
 * amount, and returns the rows that still have a gross amount through Breakdown once saved. The
 * rows live in an observable collection bound to the grid. The constructor fills it from the
 * existing breakdown, or with one row at the default rate that covers the whole entry amount. A
 * committed cell edit goes either to RecalculateFormula, where net and VAT are derived by the
 * financial service, or to NormalizeExactVat, where a hand-typed VAT leaves net as the remainder.
 * UpdateAllocated shows the summed gross against the entry amount after every change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using SwissNumberParser = VelteLio.Application.Services.SwissNumberParser;

namespace VelteLio.Wpf.Views;

public partial class FinancialVatBreakdownWindow : Window
{
    private readonly ObservableCollection<VatRow> _rows = [];
    private readonly AppServices _services;
    private readonly decimal _entryAmount;

    /// <summary>
    /// Stays empty unless Save_Click passes the total check and sets DialogResult to true.
    /// </summary>
    public IReadOnlyList<FinancialEntryVat> Breakdown { get; private set; } = Array.Empty<FinancialEntryVat>();

    public FinancialVatBreakdownWindow(AppServices services, decimal entryAmount, IReadOnlyList<FinancialEntryVat> existing)
    {
        InitializeComponent();
        ApplyButton.Content = UiText.T("WpfApply");
        _services = services;
        _entryAmount = entryAmount;
        HintText.Text = AppText.Format("FinancialVatBreakdownDynamicHint", entryAmount);
        foreach (var item in existing)
        {
            _rows.Add(new VatRow
            {
                Rate = item.VatRate,
                Gross = item.GrossAmount,
                Net = item.NetAmount,
                Vat = item.VatAmount
            });
        }

        // With no stored breakdown, one row at the default rate holds the full entry amount, so
        // the dialog starts fully allocated.
        if (_rows.Count == 0)
        {
            var rate = services.Financial.DefaultVatRateForNewEntries();
            var first = new VatRow { Rate = rate, Gross = entryAmount };
            RecalculateFormula(first);
            _rows.Add(first);
        }
        else
        {
            // Stored rows keep their saved VAT instead of having it recomputed from the rate; they
            // are only clamped and rounded.
            foreach (var existingRow in _rows)
            {
                NormalizeExactVat(existingRow);
            }
        }

        Grid.ItemsSource = _rows;
        UpdateAllocated();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A new row starts with zero gross, so it adds nothing to the allocated total and is
        // dropped on save unless a gross amount is entered.
        _rows.Add(new VatRow { Rate = _services.Financial.DefaultVatRateForNewEntries() });
        UpdateAllocated();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is VatRow row) _rows.Remove(row);
        UpdateAllocated();
    }

    private void Grid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Only committed TextBox edits whose text parses as a number are applied; cancelled edits
        // and unparseable text leave the row as it was.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not VatRow row || e.EditingElement is not TextBox textBox || !TryDecimal(textBox.Text, out var parsed)) return;
        // The column's binding path selects the recalculation. Any other path, or a column without
        // a binding, matches no case and only refreshes the allocated total.
        switch ((e.Column as DataGridBoundColumn)?.Binding is Binding binding ? binding.Path.Path : "")
        {
            case "Rate":
                // The parsed value is written here because CellEditEnding fires before the binding
                // commits the edit to the row.
                row.Rate = parsed;
                RecalculateFormula(row);
                break;
            case "Gross":
                row.Gross = parsed;
                RecalculateFormula(row);
                break;
            case "Vat":
                row.Vat = parsed;
                NormalizeExactVat(row);
                break;
        }
        UpdateAllocated();
    }

    private static bool TryDecimal(string? text, out decimal value)
        => SwissNumberParser.TryParse(text, UiText.Culture, out value);

    /// <summary>
    /// Net and VAT amounts are derived from gross and rate so changing one cannot silently
    /// create a different monetary total.
    /// </summary>
    private void RecalculateFormula(VatRow row)
    {
        // Negative values clamp to zero, and values round half away from zero to two decimals,
        // e.g. a rate of 7.745 becomes 7.75.
        row.Rate = Math.Round(Math.Max(0, row.Rate), 2, MidpointRounding.AwayFromZero);
        row.Gross = Math.Round(Math.Max(0, row.Gross), 2, MidpointRounding.AwayFromZero);
        var vat = _services.Financial.CalculateVatFromGross(row.Gross, row.Rate);
        row.Net = vat.NetAmount;
        row.Vat = vat.VatAmount;
    }

    /// <summary>
    /// Manual VAT is the only equation with two independent money inputs; net is the exact remainder.
    /// </summary>
    private static void NormalizeExactVat(VatRow row)
    {
        row.Rate = Math.Round(Math.Max(0, row.Rate), 2, MidpointRounding.AwayFromZero);
        row.Gross = Math.Round(Math.Max(0, row.Gross), 2, MidpointRounding.AwayFromZero);
        // VAT is clamped to the range 0 to Gross so that net cannot go negative; e.g. gross 100.00
        // with VAT 120 gives VAT 100.00 and net 0.00.
        row.Vat = Math.Round(Math.Max(0, Math.Min(row.Gross, row.Vat)), 2, MidpointRounding.AwayFromZero);
        row.Net = Math.Round(row.Gross - row.Vat, 2, MidpointRounding.AwayFromZero);
    }

    private void UpdateAllocated()
    {
        // Negative gross counts as zero, which matches the clamp in the two recalculation methods.
        var allocated = _rows.Sum(x => Math.Max(0, x.Gross));
        AllocatedText.Text = AppText.Format("FinancialVatAllocated", allocated, _entryAmount);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits the pending cell edit and then the row edit, so that a value still being typed
        // passes through CellEditEnding before normalization and the total check.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var row in _rows)
        {
            // Re-normalizes each row from its stored VAT rather than from its rate.
            NormalizeExactVat(row);
        }

        var allocated = _rows.Sum(x => Math.Max(0, x.Gross));
        // Allows up to 0.02 above the entry amount for rounding; an entry of 100.00 accepts 100.02
        // allocated but rejects 100.03. Allocating less than the entry amount is accepted.
        if (allocated > _entryAmount + 0.02m)
        {
            WindowHelpers.Info(this, UiText.T("FinancialVatGrossExceeded"), UiText.T("Validation"));
            return;
        }
        // Rows with zero gross are left out of the result.
        Breakdown = _rows.Where(x => x.Gross > 0).Select(x => new FinancialEntryVat { VatRate = x.Rate, GrossAmount = x.Gross, NetAmount = x.Net, VatAmount = x.Vat }).ToList();
        DialogResult = true;
    }

    /// <summary>
    /// Each setter raises PropertyChanged with its own property name, so the grid redraws values
    /// that the recalculation methods rewrite.
    /// </summary>
    private sealed class VatRow : INotifyPropertyChanged
    {
        private decimal _rate, _gross, _net, _vat;

        public decimal Rate
        {
            get => _rate;
            set
            {
                _rate = value;
                OnChanged();
            }
        }

        public decimal Gross
        {
            get => _gross;
            set
            {
                _gross = value;
                OnChanged();
            }
        }

        public decimal Net
        {
            get => _net;
            set
            {
                _net = value;
                OnChanged();
            }
        }

        public decimal Vat
        {
            get => _vat;
            set
            {
                _vat = value;
                OnChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

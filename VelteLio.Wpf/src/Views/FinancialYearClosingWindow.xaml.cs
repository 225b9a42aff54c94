/*
 * Shows the closing state of one financial year. The user can edit the year-end positions, save
 * them, close the year, or reopen it with a reason. Receivables still open on 31 December of that
 * year are listed alongside. LoadData fetches the closing from the financial service and binds the
 * grid to copies of its positions, so edits do not touch the fetched objects until saved.
 * ApplyState then sets which controls are read-only, enabled or visible. Edit actions need write
 * permission and an open year, judged against the last loaded status. Every successful save, close
 * or reopen reloads all data from the service.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>In-app year closing and manual position capture.</summary>
public partial class FinancialYearClosingWindow : Window
{
    private readonly AppServices _services;
    private readonly int _year;
    private readonly bool _canWrite;
    /// <summary>
    /// Assigned in LoadData, which the constructor calls, so it is set before any handler can run.
    /// </summary>
    private FinancialYearClosing _closing = null!;
    private ObservableCollection<FinancialYearPosition> _positions = null!;

    public FinancialYearClosingWindow(AppServices services, int year, bool canWrite)
    {
        InitializeComponent();
        _services = services;
        _year = year;
        _canWrite = canWrite;
        Title = UiText.T("FinancialYearClosing");
        TitleText.Text = AppText.Format("FinancialYearClosingTitle", year);
        ReceivablesTitleText.Text = AppText.Format("FinancialReceivablesAt", year);
        // The sixth receivables column gets its localized header only if the grid defines at least
        // six columns.
        if (ReceivablesGrid.Columns.Count > 5)
        {
            ReceivablesGrid.Columns[5].Header = UiText.T("OpenAmount");
        }

        // Every value of the position type enum is offered in the type column with its display
        // label.
        PositionTypeColumn.ItemsSource = Enum.GetValues<FinancialYearPositionType>()
            .Select(x => new FinancialOption<FinancialYearPositionType>(x, FinancialUi.PositionTypeLabel(x))).ToList();
        LoadData();
    }

    private void LoadData()
    {
        _closing = _services.Financial.GetYearClosing(_year);
        // The grid holds copies, so unsaved edits and removals never reach the fetched closing.
        _positions = new ObservableCollection<FinancialYearPosition>(_closing.Positions.Select(ClonePosition));
        PositionsGrid.ItemsSource = _positions;
        // Receivables are queried as of the last day of the year.
        ReceivablesGrid.ItemsSource = _services.Financial.GetOpenReceivablesAt(new DateOnly(_year, 12, 31));
        ApplyState();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        // A new position defaults to type Bank with a localized bank label and exists only in the
        // grid until it is saved.
        var position = new FinancialYearPosition { Year = _year, PositionType = FinancialYearPositionType.Bank, Label = UiText.T("FinancialDefaultBankLabel") };
        _positions.Add(position);
        PositionsGrid.SelectedItem = position;
        PositionsGrid.ScrollIntoView(position);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit() || PositionsGrid.SelectedItem is not FinancialYearPosition position) return;
        _positions.Remove(position);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SavePositions(true);
    }

    private bool SavePositions(bool showConfirmation)
    {
        // Returns false without any message when editing is not allowed, which also stops
        // CloseYear_Click.
        if (!CanEdit()) return false;
        try
        {
            PositionsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            PositionsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Fetches the closing again before replacing its positions, so the save starts from
            // the currently stored record and not the one loaded earlier.
            _closing = _services.Financial.GetYearClosing(_year);
            // Builds new objects from the grid rows. Year is forced to this window's year, a null
            // label becomes an empty string, labels are trimmed, and blank notes are stored as
            // null.
            _closing.Positions = _positions.Select(x => new FinancialYearPosition
            {
                Id = x.Id,
                Year = _year,
                PositionType = x.PositionType,
                Label = (x.Label ?? string.Empty).Trim(),
                Amount = x.Amount,
                Notes = string.IsNullOrWhiteSpace(x.Notes) ? null : x.Notes.Trim(),
                IsDemo = x.IsDemo
            }).ToList();
            _services.Financial.SaveYearPositions(_closing);
            if (showConfirmation)
            {
                WindowHelpers.Info(this, UiText.T("FinancialYearPositionsSaved"), Title);
            }

            // Replaces the grid contents with fresh copies of whatever the service now returns.
            LoadData();
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported here and the method returns false, so a caller such as
            // CloseYear_Click stops.
            WindowHelpers.Error(this, ex, Title);
            return false;
        }
    }

    private void CloseYear_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit()) return;
        var confirm = AppText.Format("FinancialCloseYearConfirm", _year);
        if (!WindowHelpers.Confirm(this, confirm, Title)) return;
        // Positions are saved silently first, so the year closes with the grid's current contents;
        // if that save fails, the year is not closed.
        if (!SavePositions(false)) return;
        try
        {
            _services.Financial.CloseYear(_year);
            LoadData();
            var message = AppText.Format("FinancialYearClosedMessage", _year);
            WindowHelpers.Info(this, message, Title);
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex, Title); }
    }

    private void Reopen_Click(object sender, RoutedEventArgs e)
    {
        // Checks only write permission and not the status, because reopening applies to a closed
        // year and its button is shown only then.
        if (!_canWrite) return;
        var prompt = new TextPromptWindow(UiText.T("FinancialReopenYear"), UiText.T("FinancialReopenReasonPrompt"), true) { Owner = this };
        if (prompt.ShowDialog() != true) return;
        try
        {
            // The reason typed into the prompt is passed along with the year.
            _services.Financial.ReopenYear(_year, prompt.Value);
            LoadData();
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex, Title); }
    }

    /// <summary>
    /// Uses the status of the last loaded closing, which LoadData refreshes after each action.
    /// </summary>
    private bool CanEdit() => _canWrite && _closing.Status == FinancialYearStatus.Open;

    private void ApplyState()
    {
        var closed = _closing.Status == FinancialYearStatus.Closed;
        PositionsGrid.IsReadOnly = closed || !_canWrite;
        AddButton.IsEnabled = !closed && _canWrite;
        RemoveButton.IsEnabled = !closed && _canWrite;
        SaveButton.IsEnabled = !closed && _canWrite;
        CloseYearButton.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        // The close and reopen buttons swap visibility by status, while their enabled state
        // depends only on write permission.
        CloseYearButton.IsEnabled = _canWrite;
        ReopenButton.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
        ReopenButton.IsEnabled = _canWrite;

        // ClosedAt is shown in the UI culture's general short date and time pattern; with no
        // value, only the closed label appears.
        var closedAtText = _closing.ClosedAt.HasValue ? _closing.ClosedAt.Value.ToString("g", UiText.Culture) : string.Empty;
        StatusText.Text = closed
            ? (string.IsNullOrEmpty(closedAtText) ? UiText.T("FinancialYearClosedShort") : $"{UiText.T("FinancialYearClosedShort")} · {closedAtText}")
            : UiText.T("FinancialYearOpenStatus");

        // The read-only hint takes priority, then the closed hint, then the editable hint.
        StateHintText.Text = !_canWrite
            ? UiText.T("FinancialYearClosingReadOnlyHint")
            : closed
                ? UiText.T("FinancialYearClosingClosedHint")
                : UiText.T("FinancialYearClosingEditableHint");
    }

    /// <summary>
    /// Copies every field used by the grid and by SavePositions.
    /// </summary>
    private static FinancialYearPosition ClonePosition(FinancialYearPosition value) => new()
    {
        Id = value.Id,
        Year = value.Year,
        PositionType = value.PositionType,
        Label = value.Label,
        Amount = value.Amount,
        Notes = value.Notes,
        IsDemo = value.IsDemo
    };
}

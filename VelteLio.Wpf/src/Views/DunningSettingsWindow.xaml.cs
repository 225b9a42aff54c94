/*
 * Edits the dunning level rules and the tenant's dunning output directory. Rules are loaded from
 * the repository as copies and wrapped in rows that both the grid and the level combo box share.
 * The four language body texts of one current rule are shown in text boxes and written back into
 * that rule whenever another rule is selected or on save. Save commits the grid edits and
 * validates every rule before persisting anything, and read-only mode disables all editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;
using System.Collections.Generic;
using System.Linq;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using VelteLio.Application.Services;

namespace VelteLio.Wpf.Views;

public partial class DunningSettingsWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// One list is shared by the grid and the combo box, so both show the same row objects in
    /// repository order.
    /// </summary>
    private readonly List<RuleRow> _rows;
    /// <summary>
    /// The rule whose body texts are currently in the text boxes. It stays null only when there are
    /// no rules.
    /// </summary>
    private RuleRow _currentTextRow;
    /// <summary>
    /// Set while `SelectTextRow` changes a control's selection, so the resulting `SelectionChanged`
    /// events return early instead of recursing.
    /// </summary>
    private bool _changingSelection;

    public DunningSettingsWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // Edits go to the cloned rules, and only `SaveRules` hands them back to the repository.
        _rows = _services.DunningRepository.GetRules().Select(x => new RuleRow(Clone(x))).ToList();
        RulesGrid.ItemsSource = _rows;
        TextLevelBox.ItemsSource = _rows;
        OutputDirectoryBox.Text = string.IsNullOrWhiteSpace(_services.TenantPath)
            ? string.Empty
            : _services.Settings.LoadDunningOutputDirectory(_services.TenantPath);
        // The first rule is shown initially. With no rules, the text boxes stay empty and saving
        // commits no texts.
        if (_rows.Count > 0)
        {
            SetCurrentTextRow(_rows[0]);
            RulesGrid.SelectedItem = _rows[0];
            TextLevelBox.SelectedItem = _rows[0];
        }
        if (_services.IsReadOnly)
        {
            RulesGrid.IsReadOnly = true;
            TextLevelBox.IsEnabled = false;
            BodyDeBox.IsReadOnly = BodyFrBox.IsReadOnly = BodyItBox.IsReadOnly = BodyEnBox.IsReadOnly = true;
            ChooseDirectoryButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
        }
    }

    private void ChooseDirectory_Click(object sender, RoutedEventArgs e)
    {
        string directory = WindowHelpers.ChooseFolder(this, UiText.T("DunningFolderDialogDescription"));
        if (!string.IsNullOrWhiteSpace(directory))
            OutputDirectoryBox.Text = directory;
    }

    private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingSelection || RulesGrid.SelectedItem is not RuleRow row)
            return;

        SelectTextRow(row, updateGrid: false);
    }

    private void TextLevelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingSelection || TextLevelBox.SelectedItem is not RuleRow row)
            return;

        SelectTextRow(row, updateGrid: true);
    }

    /// <summary>
    /// Commits the old row's texts before loading the new row's texts, and leaves the boxes
    /// untouched when the row does not change. Example: the German text of level 1 is edited and
    /// level 2 is picked in the combo box. Level 1's `BodyDe` gets the trimmed text, the boxes then
    /// show level 2, and the grid moves to level 2.
    /// </summary>
    private void SelectTextRow(RuleRow row, bool updateGrid)
    {
        if (!ReferenceEquals(row, _currentTextRow))
        {
            CommitTextEditors();
            SetCurrentTextRow(row);
        }

        _changingSelection = true;
        try
        {
            if (!ReferenceEquals(TextLevelBox.SelectedItem, row))
                TextLevelBox.SelectedItem = row;
            // `updateGrid` is false when the grid itself started the change, so its selection is
            // not set again.
            if (updateGrid && !ReferenceEquals(RulesGrid.SelectedItem, row))
            {
                RulesGrid.SelectedItem = row;
                RulesGrid.ScrollIntoView(row);
            }
        }
        finally
        {
            _changingSelection = false;
        }
    }

    private void SetCurrentTextRow(RuleRow row)
    {
        _currentTextRow = row;
        BodyDeBox.Text = row.Rule.BodyDe;
        BodyFrBox.Text = row.Rule.BodyFr;
        BodyItBox.Text = row.Rule.BodyIt;
        BodyEnBox.Text = row.Rule.BodyEn;
    }

    private void CommitTextEditors()
    {
        if (_currentTextRow is null)
            return;
        // Texts are stored trimmed, so whitespace-only text becomes empty and fails the save
        // check.
        _currentTextRow.Rule.BodyDe = BodyDeBox.Text.Trim();
        _currentTextRow.Rule.BodyFr = BodyFrBox.Text.Trim();
        _currentTextRow.Rule.BodyIt = BodyItBox.Text.Trim();
        _currentTextRow.Rule.BodyEn = BodyEnBox.Text.Trim();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_services.IsReadOnly) return;
        try
        {
            // Cell and row edits are committed separately. A false result means the grid rejected
            // an edited value, for example text typed into a numeric column.
            if (!RulesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                || !RulesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
            {
                throw new InvalidOperationException(UiText.T("DunningInvalidLevelValues"));
            }
            // Only the current row needs committing here, because other rows were committed when
            // the selection moved away from them.
            CommitTextEditors();

            // The directory is required even though it is only stored when a tenant path exists.
            if (string.IsNullOrWhiteSpace(OutputDirectoryBox.Text))
                throw new InvalidOperationException(AppText.T("DunningOutputDirectoryRequired"));

            var rules = _rows.Select(x => x.Rule).ToList();
            foreach (DunningLevelRule rule in rules)
            {
                // Zero is allowed, and only negative days or fees are rejected.
                if (rule.TriggerDays < 0 || rule.PaymentTermDays < 0 || rule.Fee < 0m)
                    throw new InvalidOperationException(AppText.T("DunningNonNegativeValuesRequired"));
                if (string.IsNullOrWhiteSpace(rule.BodyDe) || string.IsNullOrWhiteSpace(rule.BodyFr)
                    || string.IsNullOrWhiteSpace(rule.BodyIt) || string.IsNullOrWhiteSpace(rule.BodyEn))
                    throw new InvalidOperationException(AppText.T("DunningAllLanguageTextsRequired"));
            }
            // Every rule is validated before any is saved, so one invalid rule saves nothing.
            _services.DunningRepository.SaveRules(rules);
            if (!string.IsNullOrWhiteSpace(_services.TenantPath))
                _services.Settings.SaveDunningOutputDirectory(_services.TenantPath, OutputDirectoryBox.Text);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A failure while logging is swallowed, so the user still sees the warning.
            try { VelteLio.Application.Services.AppLog.Error(ex); } catch { }
            WindowHelpers.Warning(this, ex.Message, UiText.T("DunningSettingsTitle"));
        }
    }

    private static DunningLevelRule Clone(DunningLevelRule x) => new()
    {
        Level = x.Level, Name = x.Name, IsEnabled = x.IsEnabled, TriggerDays = x.TriggerDays,
        PaymentTermDays = x.PaymentTermDays, Fee = x.Fee, BodyDe = x.BodyDe, BodyFr = x.BodyFr,
        BodyIt = x.BodyIt, BodyEn = x.BodyEn
    };

    /// <summary>
    /// Exposes the grid-editable fields, which write straight into the wrapped rule. `ToString`
    /// supplies the level label that the combo box displays.
    /// </summary>
    private sealed class RuleRow
    {
        public RuleRow(DunningLevelRule rule) => Rule = rule;
        public DunningLevelRule Rule { get; }
        public string LevelLabel => DunningText.Level(Rule.Level);
        public bool IsEnabled { get => Rule.IsEnabled; set => Rule.IsEnabled = value; }
        public int TriggerDays { get => Rule.TriggerDays; set => Rule.TriggerDays = value; }
        public int PaymentTermDays { get => Rule.PaymentTermDays; set => Rule.PaymentTermDays = value; }
        public decimal Fee { get => Rule.Fee; set => Rule.Fee = value; }
        public override string ToString() => LevelLabel;
    }
}

/*
 * Lets the user choose a folder for external backups from detected candidates, the existing
 * destination or a folder they browse to. It can also request deactivation. Every path goes
 * through Add, which turns it into a full path and drops case-insensitive duplicates, so each
 * folder appears once in DestinationBox. After a true dialog result, callers check
 * DeactivateRequested first, since deactivation leaves SelectedDestinationPath unset. Otherwise
 * SelectedDestinationPath holds the selected folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class ExternalBackupSetupWindow : Window
{
    /// <summary>
    /// A plain list backs DestinationBox and raises no change notifications, so a later addition
    /// needs an explicit Items.Refresh.
    /// </summary>
    private readonly List<DestinationItem> _items = new();
    public string? SelectedDestinationPath { get; private set; }
    public bool DeactivateRequested { get; private set; }

    public ExternalBackupSetupWindow(IReadOnlyList<BackupDestinationCandidate> candidates, ExternalBackupSettings current)
    {
        InitializeComponent();
        Title = UiText.T("ExternalBackupSetupTitle");
        HeadlineText.Text = UiText.T("ExternalBackupSetupHeadline");
        IntroText.Text = UiText.T("ExternalBackupSetupIntro");
        BrowseButton.Content = UiText.T("ExternalBackupBrowseButton");
        SetupButton.Content = UiText.T("ExternalBackupSetupButton");
        LaterButton.Content = UiText.T("ExternalBackupLaterButton");
        DeactivateButton.Content = UiText.T("ExternalBackupDeactivateButton");
        // Deactivation is offered only while external backups are currently enabled.
        DeactivateButton.Visibility = current.Enabled ? Visibility.Visible : Visibility.Collapsed;
        foreach (var candidate in candidates)
        {
            Add(candidate.ProviderName, candidate.Path);
        }
        // The current destination is added after the candidates. If it matches a candidate path,
        // Add drops it and the candidate's label is kept.
        if (!string.IsNullOrWhiteSpace(current.DestinationRoot) && Directory.Exists(current.DestinationRoot))
        {
            Add(UiText.T("ExternalBackupCurrentDestination"), current.DestinationRoot);
        }
        DestinationBox.ItemsSource = _items;
        if (_items.Count > 0)
        {
            DestinationBox.SelectedIndex = 0;
        }
        CurrentText.Text = string.IsNullOrWhiteSpace(current.DestinationRoot)
            ? UiText.T("ExternalBackupSetupHint")
            : UiText.T("ExternalBackupCurrentDestination") + ": " + current.DestinationRoot;
    }

    private void Add(string provider, string path)
    {
        // Relative or dotted paths are normalized, so "D:\Backup\..\Backup" and "d:\backup" count
        // as the same folder.
        var full = Path.GetFullPath(path);
        if (_items.Any(x => string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _items.Add(new DestinationItem($"{provider} — {full}", full));
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var path = WindowHelpers.ChooseFolder(this, UiText.T("ExternalBackupFolderDialogTitle"));
        if (path is null)
        {
            return;
        }

        // The browsed path is kept here too, so Ok can fall back to it if the box has no
        // selection.
        SelectedDestinationPath = Path.GetFullPath(path);
        Add(UiText.T("ExternalBackupChoiceCustom"), SelectedDestinationPath);
        DestinationBox.Items.Refresh();
        // This lookup cannot come up empty, because Add either inserted the path or found it
        // already present.
        DestinationBox.SelectedItem = _items.First(x => string.Equals(x.Path, SelectedDestinationPath, StringComparison.OrdinalIgnoreCase));
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        DeactivateRequested = true;
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The selected entry takes precedence over a previously browsed path. If neither exists,
        // the dialog stays open with a message.
        SelectedDestinationPath = (DestinationBox.SelectedItem as DestinationItem)?.Path ?? SelectedDestinationPath;
        if (string.IsNullOrWhiteSpace(SelectedDestinationPath))
        {
            WindowHelpers.Info(this, UiText.T("ExternalBackupDestinationRequired"), UiText.T("ExternalBackupSetupTitle"));
            return;
        }

        DialogResult = true;
    }

    private sealed record DestinationItem(string DisplayText, string Path)
    {
        /// <summary>
        /// The item's string form is its label, so a box showing items as plain text displays the
        /// provider and path.
        /// </summary>
        public override string ToString() => DisplayText;
    }
}

/*
 * Loads the news list from the news service into a grid sorted newest first. It shows the selected
 * item's content in a preview pane and opens a modal detail window when a row is double-clicked.
 * Every refresh cancels and replaces the previous load's token source, so a superseded load stops
 * before touching the grid. While the grid is being filled, a flag stops selection-change events
 * from rendering the preview, and the preview is then rendered once at the end. A notifications
 * check box saves its state to settings and raises an event, and unloading the view cancels any
 * load still running.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelteLio.Application.Services;
using VelteLio.Application.Services.News;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class NewsView : IRefreshableView
{
    private readonly AppServices _services;
    /// <summary>
    /// Token source of the most recent list load. It is replaced on each refresh and cancelled on
    /// unload, so an older load's results are discarded after its await.
    /// </summary>
    private CancellationTokenSource? _listLoadCts;
    /// <summary>
    /// True only while items, sort and selection are being set. SelectionChanged events raised
    /// during that time skip the preview, and RefreshNewsAsync renders it once afterwards.
    /// </summary>
    private bool _populatingGrid;

    public NewsView(AppServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        InitializeComponent();
        ApplyLocalizedText();
        Preview.ShowEmpty(UiText.T("NewsPreviewEmpty"));
        NotificationBar.Visibility = Visibility.Collapsed;
        // Hooked after the saved choice is shown, so showing it saves and announces nothing.
        NotificationCheck.IsChecked = _services.Settings.LoadNewsNotificationsEnabled();
        NotificationCheck.Checked += NotificationCheck_Changed;
        NotificationCheck.Unchecked += NotificationCheck_Changed;
        Unloaded += NewsView_Unloaded;
    }

    /// <summary>
    /// Raised with the new state after it has been saved. It is not raised for the value loaded in
    /// the constructor, because the handlers are attached after that value is shown.
    /// </summary>
    internal event Action<bool>? NotificationsEnabledChanged;

    public void RefreshData()
    {
        RefreshNews();
    }

    /// <summary>
    /// Text is reapplied first so a language change shows on refresh. The old source is cancelled
    /// and disposed before the new one is created. The task is not awaited, and RefreshNewsAsync
    /// handles its own exceptions.
    /// </summary>
    internal void RefreshNews()
    {
        ApplyLocalizedText();
        _listLoadCts?.Cancel();
        _listLoadCts?.Dispose();
        _listLoadCts = new CancellationTokenSource();
        _ = RefreshNewsAsync(_listLoadCts.Token);
    }

    private async Task RefreshNewsAsync(CancellationToken cancellationToken)
    {
        ShowGridState(UiText.T("NewsLoading"), showRetry: false);
        try
        {
            var apiItems = await _services.News.GetNewsAsync(cancellationToken);
            // The service may finish after a newer refresh cancelled this token, so its result is
            // dropped here instead of replacing newer data.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            var contentItems = apiItems
                .Select(item => NewsContentItem.FromList(item, UiText.CurrentLanguage))
                .ToList();
            // Set before ItemsSource and SelectedItem change, because both raise SelectionChanged.
            // The finally block clears it even if population throws.
            _populatingGrid = true;
            try
            {
                NewsGrid.ItemsSource = contentItems;
                var view = CollectionViewSource.GetDefaultView(NewsGrid.ItemsSource);
                view.SortDescriptions.Clear();
                // Sorting is applied to the default collection view, not the list. The column sort
                // arrows are set to match, and Title's arrow is cleared.
                view.SortDescriptions.Add(new SortDescription(nameof(NewsContentItem.PublishedAt), ListSortDirection.Descending));
                PublishedAtColumn.SortDirection = ListSortDirection.Descending;
                TitleColumn.SortDirection = null;
                // Selects the first item in sorted view order, not in list order. For example,
                // dates [Jan, Mar, Feb] select Mar. An empty list leaves nothing selected.
                NewsGrid.SelectedItem = contentItems.Count > 0 ? view.Cast<object>().FirstOrDefault() : null;
                if (NewsGrid.SelectedItem is not null)
                {
                    NewsGrid.ScrollIntoView(NewsGrid.SelectedItem);
                }
            }
            finally
            {
                _populatingGrid = false;
            }

            GridStateOverlay.Visibility = Visibility.Collapsed;
            // Notifications are offered once the news service has answered.
            NotificationBar.Visibility = Visibility.Visible;
            // Runs after the flag is cleared, so the preview matches the selection made above.
            // With no items it shows the empty message.
            ShowSelectedPreview();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer request owns the overlay and preview state.
        }
        catch (Exception ex)
        {
            // A cancellation not triggered by this view's token, such as one raised inside the
            // service, fails the filter above and is reported here as a failure with Retry.
            AppLog.Error("Could not load the public WPF news list.", ex);
            ShowGridState(UiText.T("NewsLoadFailed"), showRetry: true);
        }
    }

    private void ShowSelectedPreview()
    {
        // Skips while the grid is being populated, where each intermediate selection change would
        // otherwise render the preview.
        if (_populatingGrid)
        {
            return;
        }
        // The null-conditional checks let this run even when NewsGrid or Preview is null. No
        // selection, or an item of another type, shows the empty message.
        if (NewsGrid?.SelectedItem is not NewsContentItem item)
        {
            Preview?.ShowEmpty(UiText.T("NewsPreviewEmpty"));
            return;
        }

        Preview.ShowContent(item.Content);
    }

    private void NewsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ShowSelectedPreview();
    }

    private void NewsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the dialog only when the click landed inside a DataGridRow. Double-clicks on
        // headers or empty grid space find no row and are ignored.
        if (FindVisualParent<System.Windows.Controls.DataGridRow>(e.OriginalSource as System.Windows.DependencyObject) is null ||
            NewsGrid?.SelectedItem is not NewsContentItem detailItem)
        {
            return;
        }

        // GetWindow returns null when the view is not hosted in a window, and the dialog is then
        // shown without an owner.
        var owner = System.Windows.Window.GetWindow(this);
        var detail = new NewsDetailWindow(detailItem);
        if (owner is not null)
        {
            detail.Owner = owner;
        }
        detail.ShowDialog();
    }

    private void ApplyLocalizedText()
    {
        PageTitleText.Text = UiText.T("TabNews");
        PageSubtitleText.Text = UiText.T("WorkspaceNewsSubtitle");
        NotificationLabelText.Text = UiText.T("NewsNotifications");
        NotificationCheck.ToolTip = UiText.T("NewsNotifications");
        PublishedAtColumn.Header   = UiText.T("NewsColumnDate");
        TitleColumn.Header         = UiText.T("NewsColumnTitle");
        PreviewLabelText.Text      = UiText.T("NewsPreview");
        RetryButton.Content        = UiText.T("NewsRetry");
        RefreshButton.Content      = UiText.T("DunningRefresh");
    }

    /// <summary>
    /// Walks up the visual tree starting with child itself and returns the first element of type T.
    /// A null child or no match returns null.
    /// </summary>
    private static T? FindVisualParent<T>(System.Windows.DependencyObject? child)
        where T : System.Windows.DependencyObject
    {
        while (child is not null)
        {
            if (child is T match)
            {
                return match;
            }
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        RefreshNews();
    }

    private void RetryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        RefreshNews();
    }

    private void ShowGridState(string message, bool showRetry)
    {
        GridStateText.Text = message;
        RetryButton.Visibility = showRetry ? Visibility.Visible : Visibility.Collapsed;
        GridStateOverlay.Visibility = Visibility.Visible;
    }

    private void NotificationCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate (null) state is saved as disabled.
        var enabled = NotificationCheck.IsChecked == true;
        _services.Settings.SaveNewsNotificationsEnabled(enabled);
        NotificationsEnabledChanged?.Invoke(enabled);
    }

    private void NewsView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only cancels the load; the source is disposed by the next RefreshNews call.
        _listLoadCts?.Cancel();
    }
}

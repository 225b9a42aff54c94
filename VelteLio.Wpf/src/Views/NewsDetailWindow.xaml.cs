using System.Windows;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.News;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Shows one news article: the text from the list at once, then the full article once the news
/// service has sent it.
/// </summary>
public partial class NewsDetailWindow : Window
{
    private readonly CancellationTokenSource _cts = new();

    internal NewsDetailWindow(NewsContentItem item)
    {
        InitializeComponent();
        Title = item.Title;
        TitleText.Text = item.Title;
        DateText.Text = item.PublishedAt.ToLocalTime().ToString("d", UiText.Culture);
        CloseButton.Content = UiText.T("Close");
        ContentView.ShowContent(item.Content);
        Loaded += async (_, _) => await LoadDetailAsync(item.Id);
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task LoadDetailAsync(int id)
    {
        try
        {
            var detail = await App.Services.News.GetNewsDetailAsync(id, _cts.Token);
            // An article that is no longer known keeps the text from the list.
            if (detail is null || _cts.IsCancellationRequested)
                return;
            var item = NewsContentItem.FromDetail(detail, UiText.CurrentLanguage);
            Title = item.Title;
            TitleText.Text = item.Title;
            ContentView.ShowContent(item.Content);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not load the WPF news detail.", ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        e.Handled = true;
        Close();
    }
}

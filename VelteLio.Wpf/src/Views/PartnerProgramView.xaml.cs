/*
 * Hosts a WebView2 browser limited to one shop host and opens a partner-program page chosen by the
 * UI language. Initialization starts once the control is loaded, or on reload or retry. It creates
 * an environment with its own user-data folder, attaches settings and handlers once, then
 * navigates home. Navigations, new-window requests and completed pages that leave the host are
 * cancelled or redirected home, and a flag merges repeated redirects into one dispatcher call. An
 * overlay shows the loading or error state over the hidden browser, and a disposed flag stops
 * handlers and async continuations after Dispose.
 */
using System.Net.Http;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class PartnerProgramView : IDisposable
{
    /// <summary>
    /// Compared case-insensitively with a URI's IdnHost, so subdomains and other hosts do not
    /// match.
    /// </summary>
    internal const string AllowedHost = "shop.vendor.example";

    /// <summary>
    /// Computed once from the language at construction, so a later language change does not alter
    /// the home page.
    /// </summary>
    private readonly Uri _homeUri;
    /// <summary>
    /// Holds the running or completed initialization, so ??= starts at most one at a time. The
    /// finally block in InitializeBrowserAsync clears it when no CoreWebView2 resulted, which lets
    /// a later call try again.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// True from the moment a home navigation is queued until the dispatcher runs it. It blocks
    /// duplicate queuing and suppresses the error overlay for the navigation being replaced.
    /// </summary>
    private bool _homeNavigationQueued;
    private bool _browserConfigured;
    private bool _disposed;

    public PartnerProgramView()
    {
        InitializeComponent();
        _homeUri = BuildHomeUri(UiText.CurrentLanguage);
        Loaded += PartnerProgramView_Loaded;
        ShowLoadingState();
    }

    /// <summary>
    /// Any language other than FR, IT or EN falls back to "de". For example, IT builds the absolute
    /// URI ending in "/partner-program/it".
    /// </summary>
    internal static Uri BuildHomeUri(CustomerLanguage language)
    {
        var locale = language switch
        {
            CustomerLanguage.FR => "fr",
            CustomerLanguage.IT => "it",
            CustomerLanguage.EN => "en",
            _ => "de",
        };
        return new Uri("https://shop.vendor.example/partner-program/" + locale, UriKind.Absolute);
    }

    /// <summary>
    /// Accepts only absolute http or https URIs whose host equals AllowedHost. For example, http on
    /// that host passes, while https on a subdomain, a relative URI or null fails.
    /// </summary>
    internal static bool IsAllowedShopUri(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(uri.IdnHost, AllowedHost, StringComparison.OrdinalIgnoreCase);
    }

    internal void ReloadHomePage()
    {
        if (_disposed)
        {
            return;
        }

        // The browser is not ready yet, so this shows loading and tries to start initialization.
        // That call does nothing if the view is not loaded or an initialization task is already
        // stored.
        if (Browser.CoreWebView2 is null)
        {
            ShowLoadingState();
            StartInitialization();
            return;
        }

        NavigateHome();
    }

    private void PartnerProgramView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        StartInitialization();
    }

    private void StartInitialization()
    {
        // The IsLoaded check defers the start until the Loaded handler when this is called before
        // the view is loaded.
        if (_disposed || Browser.CoreWebView2 is not null || !IsLoaded)
        {
            return;
        }

        _initializationTask ??= InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        ShowLoadingState();

        try
        {
            // Gives this browser its own user-data folder under the application data root;
            // CreateDirectory does nothing if the folder already exists.
            var userDataFolder = Path.Combine(AppDataPaths.RootDirectory, "WebView2", "PartnerProgram");
            Directory.CreateDirectory(userDataFolder);

            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            // Checked after each await so that disposal or dispatcher shutdown ends the method
            // without touching the browser or the overlay.
            if (_disposed || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            await Browser.EnsureCoreWebView2Async(environment);
            if (_disposed || Dispatcher.HasShutdownStarted || Browser.CoreWebView2 is null)
            {
                return;
            }

            // Handlers are attached before the first navigation, so the host filter already
            // applies to the home page load.
            ConfigureBrowser(Browser.CoreWebView2);
            NavigateHome();
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not initialize the embedded WPF partner-program browser.", ex);
            if (!_disposed && !Dispatcher.HasShutdownStarted)
            {
                ShowErrorState();
            }
        }
        finally
        {
            // On success the completed task stays stored, so ??= never re-initializes. On failure
            // it is cleared so that Retry or ReloadHomePage can start over.
            if (!_disposed && Browser.CoreWebView2 is null)
            {
                _initializationTask = null;
            }
        }
    }

    private void ConfigureBrowser(CoreWebView2 core)
    {
        // Guards against attaching the event handlers twice.
        if (_browserConfigured)
        {
            return;
        }

        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = true;

        core.NavigationStarting += Browser_NavigationStarting;
        core.NavigationCompleted += Browser_NavigationCompleted;
        core.NewWindowRequested += Browser_NewWindowRequested;
        _browserConfigured = true;
    }

    private void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Allowed URIs proceed unchanged. Anything else, including strings that do not parse as
        // absolute URIs, is cancelled.
        if (TryParseAllowedUri(e.Uri, out _))
        {
            return;
        }

        // Keep the customer inside the shop by canceling and returning to its home page.
        e.Cancel = true;
        QueueHomeNavigation();
    }

    private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Catches a completed navigation whose current source is on another host and sends the
        // browser home instead of showing that page.
        var currentUri = Browser.Source;
        if (currentUri is not null && !IsAllowedShopUri(currentUri))
        {
            QueueHomeNavigation();
            return;
        }

        if (e.IsSuccess)
        {
            ShowBrowser();
        }
        else if (!_homeNavigationQueued)
        {
            ShowErrorState();
        }
    }

    private void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening a separate window. An allowed
        // target opens in this browser, and any other target sends it home.
        e.Handled = true;
        if (TryParseAllowedUri(e.Uri, out var uri))
        {
            Browser.CoreWebView2?.Navigate(uri!.AbsoluteUri);
        }
        else
        {
            QueueHomeNavigation();
        }
    }

    private static bool TryParseAllowedUri(string? value, out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed) && IsAllowedShopUri(parsed))
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    private void QueueHomeNavigation()
    {
        if (_homeNavigationQueued || _disposed || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        _homeNavigationQueued = true;
        // BeginInvoke runs the navigation later on the dispatcher instead of inside the current
        // WebView2 event. The flag is reset before navigating so a later redirect can queue again.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _homeNavigationQueued = false;
            NavigateHome();
        }));
    }

    private void NavigateHome()
    {
        if (_disposed || Browser.CoreWebView2 is null || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        ShowLoadingState();
        Browser.CoreWebView2.Navigate(_homeUri.AbsoluteUri);
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // If the browser exists, only the page is retried. Otherwise the stored task is cleared so
        // StartInitialization creates a fresh one.
        if (Browser.CoreWebView2 is not null)
        {
            NavigateHome();
            return;
        }

        _initializationTask = null;
        StartInitialization();
    }

    private void ShowLoadingState()
    {
        if (_disposed)
        {
            return;
        }

        StateTitle.Text = UiText.T("PartnerProgramLoading");
        StateMessage.Text = string.Empty;
        RetryButton.Visibility = Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the browser's layout space while the overlay is
        // shown.
        Browser.Visibility = Visibility.Hidden;
        StateOverlay.Visibility = Visibility.Visible;
    }

    private void ShowErrorState()
    {
        if (_disposed)
        {
            return;
        }

        StateTitle.Text = UiText.T("PartnerProgramLoadFailed");
        StateMessage.Text = UiText.T("PartnerProgramLoadFailedMessage");
        RetryButton.Content = UiText.T("PartnerProgramRetry");
        RetryButton.Visibility = Visibility.Visible;
        Browser.Visibility = Visibility.Hidden;
        StateOverlay.Visibility = Visibility.Visible;
    }

    private void ShowBrowser()
    {
        if (_disposed)
        {
            return;
        }

        StateOverlay.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that pending continuations, queued navigations and handlers that check it
        // stop acting.
        _disposed = true;
        Loaded -= PartnerProgramView_Loaded;

        var core = Browser.CoreWebView2;
        // Handlers were attached only by ConfigureBrowser, so they are detached only when it ran.
        if (core is not null && _browserConfigured)
        {
            core.NavigationStarting -= Browser_NavigationStarting;
            core.NavigationCompleted -= Browser_NavigationCompleted;
            core.NewWindowRequested -= Browser_NewWindowRequested;
        }

        Browser.Dispose();
        GC.SuppressFinalize(this);
    }
}

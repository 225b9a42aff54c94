/*
 * Hosts one view per MainSection, built together into a dictionary; the selected view is placed in
 * SectionHost and asked to reload each time it is shown. Startup runs in a fixed order: the
 * constructor builds the views, Loaded opens the startup data file and first section and settles
 * StartupInitialization, and CompleteStartup, called once the splash is gone, shows deferred
 * prompts and starts news polling. Every change of data file goes through SwitchTenant and
 * OpenTenant, which close the open file, its connections and its lock before opening another, and
 * reopen the earlier file when a switch leaves none open. A language change disposes and rebuilds
 * all views; news ids are polled on a timer and counted as read once the news section is shown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Application.Services.Licensing;
using VelteLio.Application.Services.Updates;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Hosts the section views and the menus for the data file, backups, settings and help.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Settled by MainWindow_Loaded; the Try calls keep the first outcome if they run again.
    /// </summary>
    private readonly TaskCompletionSource _startup = new();
    /// <summary>
    /// New news ids are looked for at start and then every half hour while notifications are on.
    /// </summary>
    private readonly DispatcherTimer _newsTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// ShowSection indexes this directly, so a section without an entry would throw there.
    /// </summary>
    private readonly Dictionary<MainSection, FrameworkElement> _views = new();
    /// <summary>
    /// Set until CompleteStartup; while set, HideSplash hides it before each modal prompt raised
    /// during startup.
    /// </summary>
    private StartupSplashWindow? _splash;
    /// <summary>
    /// Kept typed so OpenInvoice can call it; assigned in BuildViews during construction and
    /// replaced on each rebuild.
    /// </summary>
    private InvoicesView _invoicesView = null!;
    /// <summary>
    /// Not null while the assistant is detached into its own window.
    /// </summary>
    private Window? _assistantWindow;
    /// <summary>
    /// Ids from the last news check that are not in the stored known list; their count is shown
    /// beside the news entry.
    /// </summary>
    private IReadOnlyList<int> _unreadNewsIds = [];
    /// <summary>
    /// Starts at the enum's default value and survives the view rebuild in SetLanguage.
    /// </summary>
    private MainSection _section;
    private bool _startupCompleted;
    /// <summary>
    /// True while UpdateNavigation replaces the list, so the SelectionChanged raised then does not
    /// show the section again and reload its data.
    /// </summary>
    private bool _updatingNavigation;

    public MainWindow(AppServices services, StartupSplashWindow splash)
    {
        InitializeComponent();
        _services = services;
        _splash = splash;
        // A DispatcherTimer ticks on the UI thread; CheckNewsAsync catches its own failures, so
        // nothing escapes this async handler.
        _newsTimer.Tick += async (_, _) => await CheckNewsAsync();
        // Views exist before ApplyLocalizedText, which builds the navigation list and selects the
        // current section.
        BuildViews();
        ApplyLocalizedText();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Completes once the data file is open and the first section has loaded its data; a startup
    /// failure faults it.
    /// </summary>
    public Task StartupInitialization => _startup.Task;

    /// <summary>
    /// Runs once the main window is revealed and the splash is gone; prompts wait until then.
    /// </summary>
    public void CompleteStartup()
    {
        // From here HideSplash does nothing, and _startupCompleted lets OpenTenant offer the
        // backup setup for files opened later.
        _splash = null;
        _startupCompleted = true;
        // Queued at ApplicationIdle, so these prompts wait until higher-priority work such as
        // layout and rendering of the revealed window is done.
        Dispatcher.InvokeAsync(() =>
        {
            if (AppSettingsService.TakeCorruptSettingsBackupPath() is { } corruptPath)
                WindowHelpers.Warning(this, AppText.Format("SettingsCorruptSetAside", corruptPath));
            OfferExternalBackupSetup();
            if (_services.Settings.LoadNewsNotificationsEnabled())
                StartNewsPolling();
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Errors fault StartupInitialization instead of escaping the event handler, so the code
    /// awaiting startup decides what happens.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            OpenStartupTenant();
            _splash?.SetProgress(88);
            // The constructor's UpdateNavigation already selected this index while
            // _updatingNavigation was set, so Navigate calls ShowSection directly and the first
            // section loads its data here.
            Navigate(_section);
            _startup.TrySetResult();
        }
        catch (Exception exception)
        {
            _startup.TrySetException(exception);
        }
    }

    /// <summary>
    /// Stops polling, disposes the views and releases the file lock and pooled connections.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _newsTimer.Stop();
        DisposeViews();
        CloseTenant();
    }

    /// <summary>
    /// Also run by SetLanguage, so the view events are wired to each new set of views: quotes and
    /// finances ask to open an invoice, the assistant asks to detach, and news reports its
    /// notification switch.
    /// </summary>
    private void BuildViews()
    {
        _invoicesView = new InvoicesView(_services);
        var quotes = new QuotesView(_services);
        quotes.OpenInvoiceRequested += OpenInvoice;
        var finances = new FinancesView(_services);
        finances.OpenInvoiceRequested += OpenInvoice;
        var assistant = new AssistantView(_services);
        assistant.DetachRequested += (_, _) => DetachAssistant();
        // Removed models leave nothing to run in the separate window.
        assistant.AvailabilityChanged += (_, _) =>
        {
            if (!AssistantModelFiles.AreInstalled)
                _assistantWindow?.Close();
        };
        var news = new NewsView(_services);
        news.NotificationsEnabledChanged += News_NotificationsEnabledChanged;
        _views[MainSection.Company] = new CompanyView(_services);
        _views[MainSection.Customers] = new CustomersView(_services);
        _views[MainSection.Products] = new ProductsView(_services);
        _views[MainSection.Quotes] = quotes;
        _views[MainSection.Invoices] = _invoicesView;
        _views[MainSection.Finances] = finances;
        _views[MainSection.Dunning] = new DunningView(_services);
        _views[MainSection.Terms] = new TermsView(_services);
        _views[MainSection.Assistant] = assistant;
        _views[MainSection.News] = news;
        _views[MainSection.PartnerProgram] = new PartnerProgramView();
    }

    private void DisposeViews()
    {
        // Closing the detached window first lets its Closed handler run; if that handler puts the
        // assistant back into SectionHost, the next line removes it again before disposal.
        _assistantWindow?.Close();
        SectionHost.Content = null;
        // Only views that implement IDisposable are disposed.
        foreach (var view in _views.Values.OfType<IDisposable>())
            view.Dispose();
        // Emptied so BuildViews starts over and a late Closed handler finds none of the old views
        // here.
        _views.Clear();
    }

    private void ApplyLocalizedText()
    {
        FileMenu.Header = UiText.T("MenuFile");
        OpenTenantMenuItem.Header = UiText.T("MenuOpenTenant");
        NewTenantMenuItem.Header = UiText.T("MenuNewTenant");
        ManagedTenantMenuItem.Header = UiText.T("MenuOpenManagedTenant");
        AdoptTenantMenuItem.Header = UiText.T("MenuAdoptTenant");
        DefaultTenantMenuItem.Header = UiText.T("MenuDefaultTenant");
        BackupMenuItem.Header = UiText.T("MenuBackup");
        RestoreMenuItem.Header = UiText.T("MenuRestore");
        ExternalBackupMenuItem.Header = UiText.T("MenuExternalBackup");
        AuditLogMenuItem.Header = UiText.T("MenuAuditLog");
        DemoDataMenuItem.Header = UiText.T("MenuRemoveDemoData");
        ExitMenuItem.Header = UiText.T("MenuExit");
        SettingsMenu.Header = UiText.T("MenuSettings");
        LanguageMenuItem.Header = UiText.T("MenuLanguage");
        ThemeMenuItem.Header = UiText.T("MenuTheme");
        AssistantSetupMenuItem.Header = UiText.T("AssistantSetupMenu");
        HelpMenu.Header = UiText.T("MenuHelp");
        HelpMenuItem.Header = UiText.T("HelpWindowTitle");
        ManualMenuItem.Header = UiText.T("UserManualWindowTitle");
        UpdateMenuItem.Header = UiText.T("MenuCheckUpdates");
        LicenseMenuItem.Header = UiText.T("MenuLicense");

        // Both menus are rebuilt on every call so names and check marks follow the current
        // language and theme.
        LanguageMenuItem.Items.Clear();
        foreach (var language in Enum.GetValues<AppLanguage>())
            LanguageMenuItem.Items.Add(OptionItem(UiText.LanguageName(language), language == UiText.AppLanguage, () => SetLanguage(language)));
        ThemeMenuItem.Items.Clear();
        foreach (var theme in ThemeManager.AvailableThemes)
            ThemeMenuItem.Items.Add(OptionItem(theme.DisplayName, theme.Theme == ThemeManager.CurrentTheme, () =>
            {
                // Calls ApplyLocalizedText again to move the theme check mark to the new theme.
                ThemeManager.SetTheme(theme.Theme);
                ApplyLocalizedText();
            }));
        // Also refreshes the navigation labels and window title in the current language.
        UpdateNavigation();
        UpdateTitle();
    }

    private static MenuItem OptionItem(string header, bool isChecked, Action select)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked };
        item.Click += (_, _) => select();
        return item;
    }

    /// <summary>
    /// The default arm covers PartnerProgram and any value not listed.
    /// </summary>
    private static string SectionLabel(MainSection section) => section switch
    {
        MainSection.Company => UiText.T("TabCompany"),
        MainSection.Customers => UiText.T("TabCustomers"),
        MainSection.Products => UiText.T("TabProducts"),
        MainSection.Quotes => UiText.T("TabQuotes"),
        MainSection.Invoices => UiText.T("TabInvoices"),
        MainSection.Finances => UiText.T("TabFinances"),
        MainSection.Dunning => UiText.T("TabDunning"),
        MainSection.Terms => UiText.T("TabTerms"),
        MainSection.Assistant => UiText.T("TabLocalAiAssistant"),
        MainSection.News => UiText.T("TabNews"),
        _ => UiText.T("TabPartnerProgram"),
    };

    /// <summary>
    /// The list holds the sections in enum order, so an item's index is its section; unread news
    /// show their count next to the news entry.
    /// </summary>
    private void UpdateNavigation()
    {
        _updatingNavigation = true;
        // With three unread ids the news entry reads its label followed by "(3)"; without unread
        // ids it shows the plain label.
        NavigationList.ItemsSource = Enum.GetValues<MainSection>()
            .Select(section => section == MainSection.News && _unreadNewsIds.Count > 0
                ? $"{SectionLabel(section)} ({_unreadNewsIds.Count})"
                : SectionLabel(section))
            .ToArray();
        // Casting the section to an index relies on the enum values running from zero in list
        // order.
        NavigationList.SelectedIndex = (int)_section;
        _updatingNavigation = false;
    }

    private void UpdateTitle()
    {
        var title = LicenseHelper.ApplicationWindowTitle();
        if (_services.HasTenant)
            title += " - " + Path.GetFileName(_services.TenantPath);
        if (_services.IsReadOnly)
            title += " - " + UiText.T("ReadOnlyMode");
        Title = title;
    }

    private void Navigate(MainSection section)
    {
        // Setting SelectedIndex to its current value raises no SelectionChanged, so that case
        // shows the section directly; otherwise the selection handler shows it.
        if (NavigationList.SelectedIndex == (int)section)
            ShowSection(section);
        else
            NavigationList.SelectedIndex = (int)section;
    }

    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the list has no selection, which is ignored.
        if (!_updatingNavigation && NavigationList.SelectedIndex >= 0)
            ShowSection((MainSection)NavigationList.SelectedIndex);
    }

    private void ShowSection(MainSection section)
    {
        _section = section;
        // Looked up before the assistant check, so a missing section throws even when the
        // assistant is detached.
        var view = _views[section];
        // The assistant lives in its own window while detached; choosing it brings that forward.
        if (section == MainSection.Assistant && _assistantWindow is not null)
        {
            SectionHost.Content = null;
            _assistantWindow.Activate();
            return;
        }

        SectionHost.Content = view;
        // Every display reloads the view's data, including a repeat choice of the same section.
        if (view is IRefreshableView refreshable)
            refreshable.RefreshData();
        // Opening the news section records all unread ids as known.
        if (section == MainSection.News)
            MarkNewsRead();
    }

    private void RefreshCurrentView()
    {
        if (SectionHost.Content is IRefreshableView refreshable)
            refreshable.RefreshData();
    }

    private void OpenInvoice(int invoiceId)
    {
        // Switching first makes the invoices view reload its list before it is asked to open the
        // invoice.
        Navigate(MainSection.Invoices);
        _invoicesView.OpenInvoice(invoiceId);
    }

    private void DetachAssistant()
    {
        // A second request while detached only brings the existing window forward.
        if (_assistantWindow is null)
        {
            var view = (AssistantView)_views[MainSection.Assistant];
            // A WPF element can have only one logical parent, so the view leaves the host before
            // the new window takes it as content.
            if (ReferenceEquals(SectionHost.Content, view))
                SectionHost.Content = null;
            view.SetDetachedMode(true);
            var window = new Window { Title = UiText.T("TabLocalAiAssistant"), Content = view, Width = 760, Height = 760 };
            // Closing the separate window puts the assistant back into its section.
            window.Closed += (_, _) =>
            {
                // Content is cleared before the view goes back into SectionHost, for the same
                // single-parent reason.
                window.Content = null;
                _assistantWindow = null;
                view.SetDetachedMode(false);
                // After DisposeViews has emptied the dictionary, on a language change or on exit,
                // the old view is not put back.
                if (_section == MainSection.Assistant && _views.ContainsValue(view))
                    SectionHost.Content = view;
            };
            _assistantWindow = window;
            window.Show();
        }

        _assistantWindow.Activate();
    }

    private void News_NotificationsEnabledChanged(bool enabled)
    {
        // Enabling checks at once and restarts the timer; disabling stops it and clears the badge
        // while leaving the stored known ids unchanged.
        if (enabled)
        {
            StartNewsPolling();
            return;
        }

        _newsTimer.Stop();
        _unreadNewsIds = [];
        UpdateNavigation();
    }

    private void StartNewsPolling()
    {
        _newsTimer.Start();
        // The returned task is discarded because CheckNewsAsync logs its own failures; the
        // immediate check means the first result does not wait for the first half-hour tick.
        _ = CheckNewsAsync();
    }

    /// <summary>
    /// Ids not yet in the settings' known list count as unread. The first check of an empty list
    /// only records what exists, so nothing is announced on a fresh install.
    /// </summary>
    private async Task CheckNewsAsync()
    {
        try
        {
            var ids = await _services.News.GetNewsIdsAsync();
            var known = _services.Settings.LoadNewsNotificationKnownIds();
            if (known.Count == 0)
            {
                _services.Settings.SaveNewsNotificationKnownIds(ids);
                return;
            }

            // Known ids 1 and 2 with fetched ids 1, 2, 3 and 4 give unread ids 3 and 4, and the
            // news entry shows a count of 2.
            _unreadNewsIds = ids.Where(id => !known.Contains(id)).ToArray();
            UpdateNavigation();
            // While the news section is open, new ids are recorded at once and the badge clears
            // again.
            if (_section == MainSection.News)
                MarkNewsRead();
        }
        catch (Exception exception)
        {
            // A failed check is only logged; the timer keeps running and the earlier unread list
            // stays.
            AppLog.Warning("News notification check failed: " + exception.Message);
        }
    }

    private void MarkNewsRead()
    {
        if (_unreadNewsIds.Count == 0)
            return;

        // The new ids are added to the stored list rather than replacing it, so ids recorded
        // earlier stay known.
        _services.Settings.SaveNewsNotificationKnownIds(_services.Settings.LoadNewsNotificationKnownIds().Concat(_unreadNewsIds));
        _unreadNewsIds = [];
        UpdateNavigation();
    }

    /// <summary>
    /// UI tests name their data file; otherwise the default data file, then the last one opened,
    /// then the managed local data file.
    /// </summary>
    private void OpenStartupTenant()
    {
        if (UiTestRuntime.IsEnabled)
        {
            // The test file is opened directly, without SwitchTenant's fallback or the managed
            // data file.
            OpenTenant(UiTestRuntime.TenantPath);
            return;
        }

        var (defaultId, defaultPath) = _services.Settings.LoadDefaultTenant();
        // Candidates in priority order: the path stored for the default data file's id, the stored
        // default path, then the last opened path; File.Exists is false for null, so missing
        // entries are passed over.
        var path = new[]
        {
            defaultId is null ? null : _services.Settings.LoadKnownTenantPath(defaultId),
            defaultPath,
            _services.Settings.LoadLastTenantPath()
        }.FirstOrDefault(File.Exists);
        if (path is not null)
        {
            // If that open fails, for example when the file is locked and read-only is declined,
            // the managed data file is opened instead.
            SwitchTenant(() => OpenTenant(path));
            if (_services.HasTenant)
                return;
        }

        SwitchTenant(OpenManagedTenant);
    }

    /// <summary>
    /// A managed data file that does not exist yet can first be restored from an external backup
    /// found on this computer; a new one may be filled with demo data.
    /// </summary>
    private bool OpenManagedTenant()
    {
        // External backups are looked for only while the managed data file does not exist.
        if (!File.Exists(_services.ManagedTenant.TenantPath))
        {
            var backups = _services.ExternalBackup.DiscoverBackups();
            if (backups.Count > 0)
            {
                HideSplash();
                var restore = new ExternalBackupRestoreWindow(backups) { Owner = this };
                if (restore.ShowDialog() == true && restore.SelectedBackup is { } backup)
                    return OpenTenant(_services.ManagedTenant.RestoreManagedTenant(backup.BackupPath));
            }
        }

        // Checked again because a declined restore still leaves the file missing; only a new file
        // leads to the demo-data question.
        var seedDemoData = !File.Exists(_services.ManagedTenant.TenantPath) && AskSeedDemoData();
        return OpenTenant(_services.ManagedTenant.OpenOrCreateManagedTenant(seedDemoData));
    }

    /// <summary>
    /// Opens or creates a data file. A file another program writes to can be opened read-only; a
    /// file with an older schema is backed up before it is upgraded.
    /// </summary>
    private bool OpenTenant(string path, bool seedDemoData = false)
    {
        // The current file is closed before anything else, so a failed open leaves no file open
        // and SwitchTenant reopens the earlier one.
        CloseTenant();
        var readOnly = false;
        if (!_services.TenantLock.TryAcquireWriteLock(path, out var lockInfo))
        {
            HideSplash();
            // The lock holder's description, or an empty text, goes into the question; declining
            // returns with no data file open.
            if (!WindowHelpers.Confirm(this, AppText.Format("TenantLockedOpenReadOnlyQuestion", lockInfo ?? string.Empty)))
            {
                UpdateTitle();
                return false;
            }

            readOnly = true;
        }

        try
        {
            // The upgrade backup is taken only for an existing file opened for writing; new files
            // and read-only opens skip it.
            if (!readOnly && File.Exists(path) && _services.Tenant.InspectTenant(path).RequiresUpgrade)
                _services.Backup.CreateAutomaticBackup(path);
            _services.Tenant.OpenOrCreateTenant(path, readOnly, seedDemoData);
        }
        catch (Exception exception)
        {
            // Closing again releases the write lock taken above.
            CloseTenant();
            ShowError(exception);
            UpdateTitle();
            return false;
        }

        var tenantPath = _services.TenantPath;
        // The path is stored for the next start, and under the file's id when it has one, so the
        // default-file lookup finds it even if the stored default path is gone.
        _services.Settings.SaveLastTenantPath(tenantPath);
        if (_services.Tenant.CurrentTenantId is { } tenantId)
            _services.Settings.SaveKnownTenantPath(tenantId, tenantPath);
        if (!readOnly)
        {
            _services.ExternalBackup.RegisterTenantOpened(tenantPath);
            // The backup check runs on a thread-pool task and is not awaited, so opening does not
            // wait for it.
            _ = Task.Run(() => _services.ExternalBackup.BackupIfRequired(tenantPath, DateTimeOffset.Now));
        }

        var location = TenantLocationClassifier.Assess(tenantPath);
        // Network shares get one warning text; cloud folders get another that names the provider,
        // or an empty name when there is none.
        if (location.Risk != TenantLocationRisk.None)
        {
            HideSplash();
            WindowHelpers.Warning(this, location.Risk == TenantLocationRisk.NetworkShare
                ? UiText.T("TenantLocationNetworkWarning")
                : AppText.Format("TenantLocationCloudWarning", location.ProviderName ?? string.Empty));
        }

        UpdateTitle();
        // During startup this prompt waits for CompleteStartup instead.
        if (_startupCompleted)
            OfferExternalBackupSetup();
        return true;
    }

    /// <summary>
    /// Pooled connections are dropped too, so the file can be replaced by a restore.
    /// </summary>
    private void CloseTenant()
    {
        _services.ConnectionFactory.Clear();
        _services.TenantLock.Release();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// When a switch fails and no data file is left open, the one open before is opened again.
    /// </summary>
    private void SwitchTenant(Func<bool> open)
    {
        // Taken before open runs, since OpenTenant closes the current file first.
        var previous = _services.HasTenant ? _services.TenantPath : null;
        bool opened;
        try
        {
            opened = open();
        }
        catch (Exception exception)
        {
            ShowError(exception);
            opened = false;
        }

        // With file A open, choosing a locked file B and declining read-only leaves nothing open,
        // so A is opened again; a thrown error takes the same path.
        if (!opened && !_services.HasTenant && previous is not null)
            OpenTenant(previous);
        // Runs on every outcome so the shown section reads from whichever file is now open.
        RefreshCurrentView();
    }

    private void OfferExternalBackupSetup()
    {
        var path = _services.TenantPath;
        // Needs a writable open file, and the backup service has to report that a reminder is due.
        if (!_services.HasTenant || _services.IsReadOnly || !_services.ExternalBackup.ShouldOfferSetup(path, DateTimeOffset.Now))
            return;

        // Marked before the dialog opens, so closing the dialog without a choice still counts as a
        // shown reminder.
        _services.ExternalBackup.MarkSetupReminderShown(path, DateTimeOffset.Now);
        var setup = new ExternalBackupSetupWindow(_services.ExternalBackup.DetectDestinations(), _services.Settings.LoadExternalBackupSettings(path))
        {
            Owner = this
        };
        // A blank destination counts as a cancel.
        if (setup.ShowDialog() != true || string.IsNullOrWhiteSpace(setup.SelectedDestinationPath))
            return;

        try { _services.ExternalBackup.Configure(path, setup.SelectedDestinationPath); }
        catch (Exception exception) { WindowHelpers.Error(this, exception); }
    }

    private bool AskSeedDemoData()
    {
        HideSplash();
        return WindowHelpers.Confirm(this, UiText.T("DemoDataSeedQuestion"));
    }

    private void HideSplash() => _splash?.HideForModalDialog();

    private void ShowError(Exception exception)
    {
        HideSplash();
        WindowHelpers.Error(this, exception);
    }

    private bool EnsureWritable()
    {
        if (!_services.HasTenant)
        {
            WindowHelpers.Info(this, UiText.T("OpenTenantRequired"));
            return false;
        }

        if (_services.IsReadOnly)
        {
            WindowHelpers.Info(this, UiText.T("TenantReadOnlyShort"));
            return false;
        }

        return true;
    }

    private string? ChooseTenantFile() => WindowHelpers.ChooseOpenFile(this, UiText.T("TenantDatabaseOpenFilter"));

    private void FileMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        var writable = _services.HasTenant && !_services.IsReadOnly;
        DefaultTenantMenuItem.IsEnabled = _services.HasTenant;
        // The stored default path is compared with the full path of the open file, ignoring case.
        DefaultTenantMenuItem.IsChecked = _services.HasTenant && string.Equals(
            _services.Settings.LoadDefaultTenant().TenantPath, Path.GetFullPath(_services.TenantPath), StringComparison.OrdinalIgnoreCase);
        BackupMenuItem.IsEnabled = _services.HasTenant;
        AuditLogMenuItem.IsEnabled = _services.HasTenant;
        DemoDataMenuItem.IsEnabled = writable;
    }

    private void OpenTenant_Click(object sender, RoutedEventArgs e)
    {
        if (ChooseTenantFile() is { } path)
            SwitchTenant(() => OpenTenant(path));
    }

    private void NewTenant_Click(object sender, RoutedEventArgs e)
    {
        var path = WindowHelpers.ChooseSaveFile(this, UiText.T("TenantDatabaseSaveFilter"), UiText.T("NewTenantDefaultFileName"));
        if (path is not null)
            SwitchTenant(() => OpenTenant(path, AskSeedDemoData()));
    }

    private void ManagedTenant_Click(object sender, RoutedEventArgs e) => SwitchTenant(OpenManagedTenant);

    /// <summary>
    /// Replaces the managed local data with a copy of the chosen file and opens it.
    /// </summary>
    private void AdoptTenant_Click(object sender, RoutedEventArgs e)
    {
        if (ChooseTenantFile() is not { } path || !WindowHelpers.Confirm(this, UiText.T("AdoptTenantQuestion")))
            return;

        SwitchTenant(() =>
        {
            // Closes first so the managed data file is released if it is the one open when it is
            // replaced.
            CloseTenant();
            return OpenTenant(_services.ManagedTenant.AdoptExternalTenant(path));
        });
    }

    private void DefaultTenant_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant)
            return;

        if (DefaultTenantMenuItem.IsChecked)
            _services.Settings.SaveDefaultTenant(_services.Tenant.CurrentTenantId ?? Path.GetFileNameWithoutExtension(_services.TenantPath), _services.TenantPath);
        else
            _services.Settings.ClearDefaultTenant();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant)
            return;

        // The suggested name is the data file's name, an underscore, the current date and time as
        // yyyyMMdd_HHmmss in invariant culture, then the backup extension.
        var fileName = Path.GetFileNameWithoutExtension(_services.TenantPath) + "_"
            + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + BackupService.BackupExtension;
        var path = WindowHelpers.ChooseSaveFile(this, UiText.T("BackupFileFilter"), fileName);
        if (path is null)
            return;

        try { WindowHelpers.Info(this, AppText.Format("BackupCreated", _services.Backup.CreateManualBackup(path))); }
        catch (Exception exception) { WindowHelpers.Error(this, exception); }
    }

    /// <summary>
    /// Restores into a file the user names and opens it; the open data file is closed first,
    /// since it may be the one replaced.
    /// </summary>
    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var backupPath = WindowHelpers.ChooseOpenFile(this, UiText.T("BackupFileFilter"));
        if (backupPath is null)
            return;

        var targetPath = WindowHelpers.ChooseSaveFile(this, UiText.T("TenantDatabaseSaveFilter"),
            AppText.Format("TenantRestoreDefaultFileName", DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)));
        if (targetPath is null)
            return;

        SwitchTenant(() =>
        {
            CloseTenant();
            // Errors thrown here reach SwitchTenant, which shows them and reopens the earlier
            // file.
            var restored = BackupService.RestoreBackupPackage(backupPath, targetPath, out var safetyCopy);
            var message = AppText.Format("ExternalBackupRestoreCompleted", restored);
            // A safety copy is mentioned only when the restore reports that it made one.
            if (safetyCopy is not null)
                message += "\n\n" + AppText.Format("BackupRestoreSafetyCopyCreated", safetyCopy);
            WindowHelpers.Info(this, message);
            return OpenTenant(restored);
        });
    }

    private void ExternalBackup_Click(object sender, RoutedEventArgs e)
        => new ExternalBackupWindow(_services) { Owner = this }.ShowDialog();

    private void AuditLog_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant)
            return;

        new AuditLogWindow(_services.Audit.GetLatest()) { Owner = this, Title = UiText.T("MenuAuditLog") }.ShowDialog();
    }

    private void RemoveDemoData_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable())
            return;

        try
        {
            // Counted first, so the question states the number and a file without demo data gets
            // only a notice.
            var count = _services.DemoData.CountDemoRecords();
            if (count == 0)
            {
                WindowHelpers.Info(this, UiText.T("DemoDataNone"));
                return;
            }

            if (!WindowHelpers.Confirm(this, AppText.Format("DemoDataRemoveQuestion", count)))
                return;

            WindowHelpers.Info(this, AppText.Format("DemoDataRemoved", _services.DemoData.RemoveDemoData()));
            RefreshCurrentView();
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(this, exception);
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The views set their texts when built, so they are built anew in the new language.
    /// </summary>
    private void SetLanguage(AppLanguage language)
    {
        // The language is switched before the rebuild so the new views read texts in it.
        UiText.SetLanguage(language);
        WpfPresentationSettings.SaveLanguage(_services.Settings, language);
        // Closes a detached assistant window as well, since its view is disposed with the rest.
        DisposeViews();
        BuildViews();
        ApplyLocalizedText();
        // UpdateNavigation already selected the index while _updatingNavigation was set, so no
        // selection event follows and the section has to be shown directly, which also reloads the
        // new view.
        ShowSection(_section);
    }

    private void AssistantSetup_Click(object sender, RoutedEventArgs e)
        => ((AssistantView)_views[MainSection.Assistant]).OpenSetup();

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.ShowDialog();

    private void Manual_Click(object sender, RoutedEventArgs e)
        => new UserManualWindow(null, UiText.CurrentLanguage) { Owner = this }.ShowDialog();

    /// <summary>
    /// UI tests read releases from a local feed folder instead of the online feed.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        var service = UiTestRuntime.UpdateFeedDirectory is { } feedDirectory
            ? UpdateCheckService.CreateFromDirectory(feedDirectory)
            : UpdateCheckService.CreateOnline();
        new UpdateCheckWindow(service) { Owner = this }.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        LicenseStartupCoordinator.ShowLicense(this);
        // The title is built from the license state, so it is rebuilt after the license window
        // closes.
        UpdateTitle();
    }

    /// <summary>
    /// PreviewKeyDown sees F1 and F5 before the focused control does; setting Handled keeps the key
    /// from reaching it.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            Help_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.F5)
        {
            RefreshCurrentView();
            e.Handled = true;
        }
    }
}

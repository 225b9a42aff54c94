/*
 * Starts the WPF application in stages: it hooks global exception logging, loads settings,
 * language and theme, builds the shared services and checks the license, then shows a splash while
 * the main window is created hidden and initialized. The main window is revealed only after
 * rendered frames, and then the splash closes. During startup the shutdown mode is explicit, so
 * closing dialogs or the splash cannot end the process. A startup failure is logged, shown in a
 * message box and ends the app with code -1. On exit the shared assistant runtime is disposed and
 * logging is shut down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using VelteLio.Wpf.Views;
using QuestPDF.Infrastructure;

namespace VelteLio.Wpf;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the catch block in OnStartup can still hide and close the splash if
    /// startup fails after it was shown.
    /// </summary>
    private StartupSplashWindow? _startupSplash;

    /// <summary>
    /// Assigned once in OnStartup before the main window is built, so it is unset until then.
    /// </summary>
    internal static AppServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ResponsiveWindowLayout.Register();
        DataGridHeaderSizing.Register();

        AppLog.Initialize();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            AppLog.Error(
                args.ExceptionObject as Exception ?? new Exception("Unhandled non-Exception error."),
                nameof(OnStartup));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += static (_, args) =>
        {
            AppLog.Error(args.Exception, nameof(OnStartup));
            // Marks the exception as observed after logging it.
            args.SetObserved();
        };

        // Stops the app from ending when a license dialog or the splash closes before the main
        // window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            // The same settings instance feeds language, theme, data migration and AppServices.
            // UiText must be initialized before any UiText.T call.
            var CoreSettings = new AppSettingsService();
            UiText.Initialize(WpfPresentationSettings.LoadLanguage(CoreSettings));
            WpfLocalization.Register();
            ThemeManager.Initialize(CoreSettings);
            AppDataMigrationService.MigratePackagedTenantDataIfNeeded(CoreSettings);
            QuestPDF.Settings.License = LicenseType.Professional;
            Services = new AppServices(CoreSettings);
            // If this returns false the app exits with code -1 before any splash is shown.
            if (!LicenseStartupCoordinator.EnsureStartupLicense())
            {
                Shutdown(-1);
                return;
            }

            var splash = new StartupSplashWindow(UiText.T("StartupPreparing"));
            _startupSplash = splash;
            splash.Show();
            // Awaiting an empty Render-priority operation lets the splash paint before the
            // synchronous cleanup runs.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            TryCleanupObsoleteAssistantModels();
            splash.SetProgress(62);

            splash.SetProgress(UiText.T("StartupBuildingInterface"), progress: 70);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // Created transparent and kept off the taskbar, so it can load and lay out behind the
            // splash.
            var window = new MainWindow(Services, splash)
            {
                Opacity = 0,
                ShowInTaskbar = false
            };
            MainWindow = window;

            splash.SetProgress(UiText.T("StartupLoadingData"), progress: 78);
            window.Show();
            await window.StartupInitialization;
            splash.SetProgress(96);
            await Dispatcher.InvokeAsync(() => window.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Render);

            splash.PrepareForMainWindowReveal();
            splash.SetProgress(100);
            window.ShowInTaskbar = true;
            window.Opacity = 1;
            await Dispatcher.InvokeAsync(() => window.UpdateLayout(), System.Windows.Threading.DispatcherPriority.Render);

            // Waiting two Rendering callbacks gives the now-opaque window time to be composed
            // before the splash disappears.
            await WaitForRenderedFrameAsync();
            await WaitForRenderedFrameAsync();
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            splash.Close();
            _startupSplash = null;
            window.CompleteStartup();
            window.Activate();
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, nameof(OnStartup));
            // Each splash step has its own try, so a failing splash cannot block the error dialog
            // or Shutdown.
            try { _startupSplash?.HideForModalDialog(); }
            catch (Exception splashException)
            {
                AppLog.Error("Could not hide the WPF startup splash after a fatal startup error.", splashException);
            }
            ThemeMessageBox.Show(UserFacingErrorMessage.For(exception), "QR Faktura",
                MessageBoxButton.OK, MessageBoxImage.Error);
            try { _startupSplash?.Close(); }
            catch (Exception splashException)
            {
                AppLog.Error("Could not close the WPF startup splash after a fatal startup error.", splashException);
            }
            _startupSplash = null;
            Shutdown(-1);
        }
    }

    private static void TryCleanupObsoleteAssistantModels()
    {
        // Only failures the assistant policy counts as recoverable are logged here. Other
        // exceptions reach OnStartup's catch and abort startup.
        try
        {
            AssistantModelFiles.DeleteObsoleteSmallModels();
            AppLog.Info("Local AI Assistant startup cleanup completed; obsolete S/XS model files are removed.");
        }
        catch (Exception exception) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(exception))
        {
            AppLog.Error("Could not remove obsolete Local AI S/XS model files during startup.", exception);
        }
    }

    private static Task WaitForRenderedFrameAsync()
    {
        // Continuations run asynchronously, so awaiting code does not run inside the Rendering
        // event.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler? handler = null;
        // The handler removes itself on the first Rendering callback, so each call waits for
        // exactly one frame.
        handler = (_, _) =>
        {
            CompositionTarget.Rendering -= handler;
            completion.TrySetResult(true);
        };
        CompositionTarget.Rendering += handler;
        return completion.Task;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A dispose failure is logged, and finally still shuts down logging and runs the base
        // exit.
        try { AssistantRuntimeService.Instance.Dispose(); }
        catch (Exception exception)
        {
            AppLog.Error("Could not dispose the shared assistant runtime during WPF shutdown.", exception);
        }
        finally
        {
            AppLog.Shutdown();
            base.OnExit(e);
        }
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error(e.Exception);
        ThemeMessageBox.Show(UserFacingErrorMessage.For(e.Exception), "QR Faktura",
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message is shown.
        e.Handled = true;
    }
}

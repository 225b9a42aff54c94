/*
 * Switches the WPF application's colour theme at runtime by swapping one merged resource
 * dictionary. At startup, Initialize uses a saved theme id if one exists. Otherwise it follows the
 * Windows dark-mode setting and listens for system preference changes until the user picks a
 * theme. Apply is the single path that changes the theme: it replaces the active dictionary just
 * before Controls.xaml, remaps WPF system brush keys to the theme's semantic brushes, optionally
 * saves the id, and raises ThemeChanged. Static flags record whether the user has overridden the
 * theme and whether the system event is subscribed.
 */
using System.Windows;
using Microsoft.Win32;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Services;

/// <summary>
/// ToString returns DisplayName, so a combo box bound to these options shows the translated name
/// without a template.
/// </summary>
public sealed record AppThemeOption(AppTheme Theme, string Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public static class ThemeManager
{
    /// <summary>
    /// Each theme maps to a persisted id, a XAML file under Themes/, and a UiText key for its
    /// display name. The ids are what SaveThemeId writes and what Resolve matches first.
    /// </summary>
    private static readonly IReadOnlyDictionary<AppTheme, (string Id, string FileName, string DisplayNameKey)> Catalog =
        new Dictionary<AppTheme, (string Id, string FileName, string DisplayNameKey)>
        {
            [AppTheme.Light] = ("neutral", "Light.xaml", "ThemeNeutral"),
            [AppTheme.Dark] = ("dark", "Dark.xaml", "ThemeDark"),
            [AppTheme.HighContrast] = ("contrast", "HighContrast.xaml", "ThemeHighContrast"),
            [AppTheme.VelteLioBlue] = ("blue", "VelteLioBlue.xaml", "ThemeBlue")
        };

    /// <summary>
    /// Only the dictionary added by Apply is tracked, so the next Apply can remove exactly that
    /// one.
    /// </summary>
    private static ResourceDictionary? _activeDictionary;
    private static Application.Services.AppSettingsService? _settings;
    /// <summary>
    /// Once true, Windows dark-mode changes are ignored for the rest of the session.
    /// </summary>
    private static bool _hasUserThemeOverride;
    private static bool _systemPreferenceSubscribed;

    /// <summary>
    /// This stays VelteLioBlue until Initialize or SetTheme runs Apply.
    /// </summary>
    public static AppTheme CurrentTheme { get; private set; } = AppTheme.VelteLioBlue;
    public static string CurrentThemeId => Catalog[CurrentTheme].Id;
    /// <summary>
    /// A new array is built on each access, so display names reflect the UI language at that
    /// moment.
    /// </summary>
    public static IReadOnlyList<AppThemeOption> AvailableThemes => Catalog
        .Select(pair => new AppThemeOption(
            pair.Key,
            pair.Value.Id,
            UiText.T(pair.Value.DisplayNameKey)))
        .ToArray();

    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// Requires a running WPF Application, because Apply throws without one.
    /// </summary>
    public static void Initialize(Application.Services.AppSettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        var savedThemeId = WpfPresentationSettings.LoadThemeId(settings);
        // A blank saved id means the theme follows Windows, and because automatic themes are never
        // persisted, it stays blank on the next start.
        _hasUserThemeOverride = !string.IsNullOrWhiteSpace(savedThemeId);
        Apply(ResolveStartupTheme(savedThemeId, WindowsThemeDetector.IsDarkModeEnabled()), persist: false);
        if (!_hasUserThemeOverride)
        {
            SubscribeToWindowsThemeChanges();
        }
    }

    /// <summary>
    /// Choosing a theme explicitly stops the Windows tracking and saves the choice.
    /// </summary>
    public static void SetTheme(AppTheme theme)
    {
        _hasUserThemeOverride = true;
        UnsubscribeFromWindowsThemeChanges();
        Apply(theme, persist: true);
    }

    public static void SetThemeId(string themeId)
    {
        _hasUserThemeOverride = true;
        UnsubscribeFromWindowsThemeChanges();
        Apply(Resolve(themeId), persist: true);
    }

    /// <summary>
    /// The dark-mode flag is a parameter, so the result depends only on the inputs. Example: (null,
    /// true) gives Dark, (" ", false) gives VelteLioBlue, and ("dark", false) gives Dark.
    /// </summary>
    public static AppTheme ResolveStartupTheme(string? savedThemeId, bool windowsUsesDarkMode) =>
        string.IsNullOrWhiteSpace(savedThemeId)
            ? ResolveAutomaticTheme(windowsUsesDarkMode)
            : Resolve(savedThemeId);

    /// <summary>
    /// Matches catalog ids first, case-insensitive and trimmed, then a few alternative spellings;
    /// unknown, null or empty ids all give VelteLioBlue. Example: " Contrast " gives HighContrast,
    /// "light" gives Light.
    /// </summary>
    public static AppTheme Resolve(string? themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
        {
            return AppTheme.VelteLioBlue;
        }

        var normalized = themeId.Trim();
        foreach (var pair in Catalog)
        {
            if (string.Equals(pair.Value.Id, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Key;
            }
        }

        // These aliases catch spellings that differ from the catalog ids, such as "high-contrast".
        // Any other text falls back to VelteLioBlue.
        return normalized.ToLowerInvariant() switch
        {
            "light" => AppTheme.Light,
            "highcontrast" or "high-contrast" => AppTheme.HighContrast,
            "veltelioblue" or "veltelio-blue" => AppTheme.VelteLioBlue,
            _ => AppTheme.VelteLioBlue
        };
    }

    private static AppTheme ResolveAutomaticTheme(bool windowsUsesDarkMode) =>
        windowsUsesDarkMode ? AppTheme.Dark : AppTheme.VelteLioBlue;

    private static void SubscribeToWindowsThemeChanges()
    {
        // The flag prevents adding the same static handler twice.
        if (_systemPreferenceSubscribed || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
            if (System.Windows.Application.Current is { } application)
            {
                // Hooking Exit lets the static SystemEvents subscription be removed when the
                // application shuts down.
                application.Exit += Application_Exit;
            }
            // The flag is set only after the subscriptions succeed; on an exception the error is
            // logged and the flag stays false.
            _systemPreferenceSubscribed = true;
        }
        catch (Exception ex)
        {
            Application.Services.AppLog.Error("Could not subscribe to Windows theme changes.", ex);
        }
    }

    private static void Application_Exit(object sender, ExitEventArgs e)
    {
        UnsubscribeFromWindowsThemeChanges();
    }

    private static void UnsubscribeFromWindowsThemeChanges()
    {
        if (!_systemPreferenceSubscribed)
        {
            return;
        }

        SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
        if (System.Windows.Application.Current is { } application)
        {
            application.Exit -= Application_Exit;
        }
        _systemPreferenceSubscribed = false;
    }

    private static void SystemEvents_UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // This first check skips queuing any work once the user has chosen a theme.
        if (_hasUserThemeOverride)
        {
            return;
        }

        // Die Registry-Änderung kann von einem Hintergrundthread kommen; WPF-Ressourcen
        // dürfen erst im UI-Thread ausgetauscht werden. Nach dem Programmende dürfen
        // keine UI-Arbeiten mehr eingereiht werden.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }
        dispatcher.BeginInvoke(ApplyAutomaticWindowsTheme, System.Windows.Threading.DispatcherPriority.Normal);
    }

    private static void ApplyAutomaticWindowsTheme()
    {
        // Checked again because the user may pick a theme between queuing and running.
        if (_hasUserThemeOverride)
        {
            return;
        }

        // The registry is read again instead of inspecting the event arguments. Applying only when
        // the result differs avoids reloading resources and raising ThemeChanged for unrelated
        // preference changes.
        var automaticTheme = ResolveAutomaticTheme(WindowsThemeDetector.IsDarkModeEnabled());
        if (automaticTheme != CurrentTheme)
        {
            Apply(automaticTheme, persist: false);
        }
    }

    private static void Apply(AppTheme theme, bool persist)
    {
        // The theme file is loaded as a pack URI from this assembly's own resources.
        var application = System.Windows.Application.Current ?? throw new InvalidOperationException("WPF application is not initialized.");
        var dictionaries = application.Resources.MergedDictionaries;
        var entry = Catalog[theme];
        var themeAssemblyName = typeof(ThemeManager).Assembly.GetName().Name
            ?? throw new InvalidOperationException("Could not resolve the WPF presentation assembly name.");
        var source = new Uri($"/{themeAssemblyName};component/Themes/{entry.FileName}", UriKind.Relative);

        var newDictionary = new ResourceDictionary { Source = source };

        // Farbwörterbücher liefern die Ressourcen für die Stile. Controls.xaml muss
        // deshalb nach allen Farbwörterbüchern eingebunden bleiben.
        if (_activeDictionary is not null)
        {
            // The old dictionary is removed before the position of Controls.xaml is searched for,
            // so that index refers to the list without the old theme.
            dictionaries.Remove(_activeDictionary);
        }

        // If no merged dictionary ends with Styles/Controls.xaml, FirstOrDefault returns the
        // default tuple with Index 0.
        var controlsPosition = dictionaries
            .Select((dictionary, index) => (Dictionary: dictionary, Index: index))
            .FirstOrDefault(entry => entry.Dictionary.Source?.OriginalString
                .EndsWith("Styles/Controls.xaml", StringComparison.OrdinalIgnoreCase) == true)
            .Index;
        // Example: merged [Base, Controls] gives index 1, and Insert yields [Base, Theme,
        // Controls]. An index of 0, whether from no match or from Controls.xaml being first,
        // appends the theme at the end instead.
        if (controlsPosition <= 0 || controlsPosition > dictionaries.Count)
        {
            dictionaries.Add(newDictionary);
        }
        else
        {
            dictionaries.Insert(controlsPosition, newDictionary);
        }
        _activeDictionary = newDictionary;
        CurrentTheme = theme;

        // Standard-WPF-Oberflächen bilden ihre Farben bevorzugt aus systemeigenen
        // Schlüsseln. Diese an das VelteLio-Theme angleichen, statt pro Control
        // einen eigenen Stil zu benötigen.
        ApplySystemPalette(application);

        // Only SetTheme and SetThemeId pass persist true, and saving also requires that Initialize
        // has stored the settings.
        if (persist && _settings is not null)
        {
            WpfPresentationSettings.SaveThemeId(_settings, entry.Id);
        }

        // Raised synchronously with a null sender on the thread that called Apply.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void ApplySystemPalette(System.Windows.Application application)
    {
        SetSystemBrush(application, SystemColors.ControlBrushKey, "SurfaceSecondaryBrush");
        SetSystemBrush(application, SystemColors.ControlLightBrushKey, "SurfaceBrush");
        SetSystemBrush(application, SystemColors.ControlLightLightBrushKey, "ElevatedSurfaceBrush");
        SetSystemBrush(application, SystemColors.ControlDarkBrushKey, "BorderBrush");
        SetSystemBrush(application, SystemColors.ControlDarkDarkBrushKey, "BorderStrongBrush");
        SetSystemBrush(application, SystemColors.ControlTextBrushKey, "TextPrimaryBrush");
        SetSystemBrush(application, SystemColors.WindowBrushKey, "InputBackgroundBrush");
        SetSystemBrush(application, SystemColors.WindowTextBrushKey, "TextPrimaryBrush");
        SetSystemBrush(application, SystemColors.HighlightBrushKey, "SelectionBrush");
        SetSystemBrush(application, SystemColors.HighlightTextBrushKey, "SelectionTextBrush");
        SetSystemBrush(application, SystemColors.GrayTextBrushKey, "TextDisabledBrush");
        SetSystemBrush(application, SystemColors.MenuBrushKey, "MenuDropDownBackgroundBrush");
        SetSystemBrush(application, SystemColors.MenuTextBrushKey, "MenuDropDownTextBrush");
        SetSystemBrush(application, SystemColors.InfoBrushKey, "ElevatedSurfaceBrush");
        SetSystemBrush(application, SystemColors.InfoTextBrushKey, "TextPrimaryBrush");
        SetSystemBrush(application, SystemColors.ActiveBorderBrushKey, "FocusBrush");
        SetSystemBrush(application, SystemColors.InactiveBorderBrushKey, "BorderBrush");
        SetSystemBrush(application, SystemColors.HotTrackBrushKey, "AccentTextBrush");
    }

    /// <summary>
    /// If the semantic key is missing or is not a Brush, the system key keeps whatever it held
    /// before, possibly a brush from the previous theme.
    /// </summary>
    private static void SetSystemBrush(System.Windows.Application application, object systemKey, string semanticKey)
    {
        if (application.TryFindResource(semanticKey) is System.Windows.Media.Brush brush)
        {
            application.Resources[systemKey] = brush;
        }
    }
}

using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Wpf.Services;

/// <summary>
/// Interface language and theme, kept as user preferences in the application settings.
/// </summary>
internal static class WpfPresentationSettings
{
    private const string LanguageKey = "UiLanguage";
    private const string ThemeKey = "UiTheme";

    /// <summary>
    /// A missing or unknown stored value gives German.
    /// </summary>
    public static AppLanguage LoadLanguage(AppSettingsService settings)
        => Enum.TryParse<AppLanguage>(settings.LoadPreference(LanguageKey), ignoreCase: true, out var language)
           && Enum.IsDefined(language)
            ? language
            : AppLanguage.DE;

    public static void SaveLanguage(AppSettingsService settings, AppLanguage language)
        => settings.SavePreference(LanguageKey, language.ToString());

    public static string? LoadThemeId(AppSettingsService settings) => settings.LoadPreference(ThemeKey);

    public static void SaveThemeId(AppSettingsService settings, string themeId) => settings.SavePreference(ThemeKey, themeId);
}

/*
 * Resolves localized UI strings from an embedded resource set, with an optional process-wide
 * culture override that takes precedence over each thread's own culture. T tries the requested
 * culture, then the fixed fallback culture, and finally returns the key itself, so a missing entry
 * shows up as its key rather than as null. Format applies the same lookup and formats the
 * arguments with CurrentCulture.
 */
using System.Globalization;
using System.Resources;

namespace VelteLio;

public static class AppText
{
    private static readonly ResourceManager ResourceManager = new("VelteLio.Resources.Ui", typeof(AppText).Assembly);
    private static readonly CultureInfo FallbackCulture = new("de-CH");
    private static CultureInfo? _applicationCulture;

    public static void ConfigureApplicationCulture(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // A volatile write, so that threads reading CurrentCulture or CurrentUICulture afterwards
        // see the new override.
        Volatile.Write(ref _applicationCulture, culture);
    }

    public static CultureInfo CurrentCulture => Volatile.Read(ref _applicationCulture) ?? Thread.CurrentThread.CurrentCulture;

    public static CultureInfo CurrentUICulture => Volatile.Read(ref _applicationCulture) ?? Thread.CurrentThread.CurrentUICulture;

    public static string T(string key)
    {
        return T(key, CurrentUICulture);
    }

    public static string T(string key, CultureInfo culture)
    {
        return ResourceManager.GetString(key, culture)
            ?? ResourceManager.GetString(key, FallbackCulture)
            ?? key;
    }

    public static string Format(string key, params object[] args)
    {
        return string.Format(CurrentCulture, T(key, CurrentUICulture), args);
    }
}

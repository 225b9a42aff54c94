/*
 * Turns version text from the release feed or the running build into four integers and orders
 * them. TryParse runs one regex and folds either a fourth dotted number or a purely numeric dash
 * suffix into Build. Parse wraps it with an exception, CompareTo and the operators compare the
 * parts left to right, and ToString writes Build back as a dash suffix.
 */
using System.Text.RegularExpressions;
using System.Globalization;

namespace VelteLio.Application.Services.Updates;

/// <summary>Parsed build identity used for deterministic feed comparisons.</summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch, int Build) : IComparable<AppVersion>
{
    /// <summary>
    /// Accepts an optional leading "v" and surrounding whitespace; patch, fourth number, dash
    /// suffix and "+" metadata are each optional, so "v1.2" matches with only major and minor.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*v?(?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?(?:\.(?<revision>\d+))?(?:-(?<suffix>[0-9A-Za-z.\-]+))?(?:\+.*)?\s*$",
        RegexOptions.CultureInvariant);

    public static AppVersion Parse(string? text)
        => TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version.");

    /// <summary>Parses both SemVer suffixes (<c>1.0.15-5155</c>) and legacy MSI versions (<c>1.0.15.5150</c>).</summary>
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        // Null becomes empty text, which fails the match, so TryParse returns false instead of
        // throwing.
        var match = Pattern.Match(text ?? string.Empty);
        if (!match.Success)
        {
            return false;
        }

        // A legacy fourth component becomes Build, so "1.0.15.5150" gives 1.0.15 build 5150.
        // Otherwise a purely numeric pre-release suffix becomes Build. For example, "1.0.15-5155" gives
        // 1.0.15 build 5155. Any other suffix, such as "beta", gives 0, and build metadata after
        // "+" is ignored.
        var suffix = match.Groups["suffix"].Value;
        var revision = match.Groups["revision"].Success
            ? int.Parse(match.Groups["revision"].Value, CultureInfo.InvariantCulture)
            : suffix.Length > 0 && suffix.All(char.IsAsciiDigit)
                ? int.Parse(suffix, CultureInfo.InvariantCulture)
                : 0;
        // A missing patch defaults to 0, so "1.2" yields 1.2.0 build 0.
        version = new AppVersion(
            int.Parse(match.Groups["major"].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups["minor"].Value, CultureInfo.InvariantCulture),
            match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value, CultureInfo.InvariantCulture) : 0,
            revision);
        return true;
    }

    /// <summary>
    /// Parts are compared in the order major, minor, patch, build, so 1.0.15-5155 is above
    /// 1.0.15.5150, while 1.0.15-beta and 1.0.15 compare equal because both have build 0.
    /// </summary>
    public int CompareTo(AppVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0)
        {
            result = Minor.CompareTo(other.Minor);
        }

        if (result == 0)
        {
            result = Patch.CompareTo(other.Patch);
        }

        if (result == 0)
        {
            result = Build.CompareTo(other.Build);
        }

        return result;
    }

    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;

    /// <summary>
    /// A build of 0 is left out, so "1.0.15.5150" prints as "1.0.15-5150", which parses back to the
    /// same value.
    /// </summary>
    public override string ToString() => Build > 0
        ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}-{Build}")
        : string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}

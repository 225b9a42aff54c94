/*
 * Works out whether the application runs licensed or in trial mode, and manages the files and
 * markers behind that decision. Licenses are .lic files in a per-user directory, checked by the
 * signature verifier plus a product-name filter; activation also asks a server first and stores
 * only what it does not reject. When no valid license is found, the trial start comes from a
 * server answer if it is authoritative, otherwise from the earliest of three local markers (two
 * files and a registry value). The unlicensed result is cached under a lock until an activation or
 * removal clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VelteLio.Application.Services.Licensing;

internal static class LicenseHelper
{
    public const string ProductName = "veltelio";
    public const int TrialDays = 30;
    public const string LicenseFilePattern = "*.lic";

    private const string LicenseDirectoryName = "Licenses";
    private const string CanonicalLicenseFileName = ProductName + ".lic";
    private const string TrialPrimaryFileName = "trial.dat";
    private const string TrialMirrorFileName = "trial.state";
    private const string RegistryTrialValueName = "TrialStartUtc";
    private const string ProtectedTrialPrefix = "DPAPI:";
    private const string LegacyTrialPrefix = "B64:";

    /// <summary>
    /// Guards the cached unlicensed state, because GetLicenseState and ClearCachedTrialState may
    /// run on different threads.
    /// </summary>
    private static readonly object TrialStateSync = new();
    /// <summary>
    /// Holds only the trial result; a licensed result is never cached, so the license directory is
    /// read again on every GetLicenseState call.
    /// </summary>
    private static LicenseState? _cachedUnlicensedTrialState;

    /// <summary>
    /// Reports failures as null rather than throwing, so callers cannot tell an I/O error from
    /// having no license.
    /// </summary>
    public static LicenseModel? HasValidLicense()
    {
        try
        {
            return FindValidStoredLicense().License;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
            return null;
        }
    }

    /// <summary>
    /// Accepts either raw license text or a path to a license file and validates it without storing
    /// anything.
    /// </summary>
    public static LicenseModel? GetValidatedLicenseKey(string licenseDataOrPath)
    {
        try
        {
            return ValidateLicenseData(ReadLicenseDataOrPath(licenseDataOrPath));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
            return null;
        }
    }

    /// <summary>
    /// Unlike GetValidatedLicenseKey, this lets read errors propagate and throws
    /// InvalidOperationException for data that fails local validation.
    /// </summary>
    public static LicenseActivationResult ActivateLicense(string licenseDataOrPath, bool replaceExisting = false)
    {
        var licenseData = ReadLicenseDataOrPath(licenseDataOrPath);
        var license = ValidateLicenseData(licenseData)
            ?? throw new InvalidOperationException(AppText.T("LicenseInvalid"));

        // Only an explicit rejection stops activation; an unavailable server still lets the
        // locally validated license be stored.
        var serverResult = LicenseActivationServerService.VerifyActivation(license);
        if (serverResult.Kind == LicenseActivationServerResultKind.Rejected)
        {
            AppLog.Warning("License activation was not stored because the shop rejected it. Reason=" +
                           (serverResult.RejectionReason ?? LicenseActivationRejectionReason.Other));
            return new LicenseActivationResult(false,
                serverResult.RejectionReason ?? LicenseActivationRejectionReason.Other);
        }

        if (serverResult.Kind == LicenseActivationServerResultKind.Unavailable)
            AppLog.Warning("Shop license activation check was unavailable; continuing with locally validated offline activation.");

        // StoreLicenseFile already deletes every other .lic file, so this mainly also removes any
        // existing canonical file before the new one is written.
        if (replaceExisting)
            RemoveStoredLicense();

        StoreLicenseFile(licenseData);
        // Drops the cached trial state so the next GetLicenseState call sees the new license
        // instead of a stale trial result.
        ClearCachedTrialState();
        AppLog.Warning("License activated. Product=" + (license.Product ?? "-") + ", Licensee=" + license.Licensee);
        return new LicenseActivationResult(true, null);
    }

    public static void RemoveStoredLicense()
    {
        var directory = UserLicenseDirectory();
        if (!Directory.Exists(directory))
            return;

        try
        {
            var removed = 0;
            // The counter counts files attempted, not files deleted, because TryDeleteFile logs
            // and swallows its own failures.
            foreach (var file in Directory.EnumerateFiles(directory, LicenseFilePattern, SearchOption.TopDirectoryOnly))
            {
                TryDeleteFile(file);
                removed++;
            }

            ClearCachedTrialState();
            AppLog.Warning($"Stored licenses removed. FilesProcessed={removed}");
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
        }
    }

    /// <summary>
    /// Discards the activation result, so a server rejection is silent to callers of this method.
    /// </summary>
    public static void ActivateLicenseFile(string licenseFilePath)
    {
        ActivateLicense(licenseFilePath);
    }

    public static LicenseState GetLicenseState()
    {
        // Runs before the lock, so the file scan is repeated on every call and a newly stored
        // license wins even while a trial state is cached.
        var storedLicenseResult = FindValidStoredLicense();
        if (storedLicenseResult.License != null)
        {
            return new LicenseState
            {
                License = storedLicenseResult.License,
                HasStoredLicense = true,
                RemainingTrialDays = TrialDays
            };
        }

        lock (TrialStateSync)
        {
            if (_cachedUnlicensedTrialState != null)
                return _cachedUnlicensedTrialState;

            // HasStoredLicense reaching this point means .lic files exist but none validated,
            // which is carried into the trial state.
            _cachedUnlicensedTrialState = ResolveUnlicensedTrialState(storedLicenseResult.HasStoredLicense);
            return _cachedUnlicensedTrialState;
        }
    }

    /// <summary>
    /// Resolution order: an authoritative server start date, then a refusal when the server answer
    /// was invalid, then the local markers.
    /// </summary>
    private static LicenseState ResolveUnlicensedTrialState(bool hasStoredLicense)
    {
        var serverTrial = TrialServerService.ResolveTrialStart();
        if (serverTrial.Kind == TrialServerResultKind.Authoritative && serverTrial.TrialStartUtc.HasValue)
        {
            var authoritativeTrialStart = serverTrial.TrialStartUtc.Value.ToUniversalTime().Date;
            // Overwrites all local markers with the server date, so a later offline fallback
            // starts from the same day.
            WriteTrialMarkers(authoritativeTrialStart);
            var authoritativeRemainingDays = CalculateRemainingTrialDays(authoritativeTrialStart);
            AppLog.Info($"Authoritative server trial resolved. RemainingDays={authoritativeRemainingDays}, " +
                        $"RegisteredNow={serverTrial.RegisteredNow}");

            return new LicenseState
            {
                HasStoredLicense = hasStoredLicense,
                RemainingTrialDays = authoritativeRemainingDays
            };
        }

        // An invalid authoritative answer yields zero days rather than falling back, so the user
        // gets no trial for this run, because the state is cached.
        if (serverTrial.Kind == TrialServerResultKind.InvalidAuthoritativeResponse)
        {
            AppLog.Warning(
                "Authoritative trial response was invalid; local trial fallback is disabled for this startup.");
            return new LicenseState
            {
                HasStoredLicense = hasStoredLicense,
                RemainingTrialDays = 0
            };
        }

        var installationDate = GetOrCreateInstallationDate();
        var remainingTrialDays = CalculateRemainingTrialDays(installationDate);
        AppLog.Info($"Using local trial marker fallback. RemainingDays={remainingTrialDays}");

        return new LicenseState
        {
            HasStoredLicense = hasStoredLicense,
            RemainingTrialDays = remainingTrialDays
        };
    }

    /// <summary>
    /// Counts whole UTC calendar days. Example: a start of 10 days ago gives 30 - 10 = 20; a start
    /// in the future gives a negative difference, clamped to 0 days passed, so 30.
    /// </summary>
    private static int CalculateRemainingTrialDays(DateTime trialStartUtc)
    {
        var diff = (DateTime.UtcNow.Date - trialStartUtc.ToUniversalTime().Date).TotalDays;
        // With DateTime.MinValue as the start, roughly 739,000 days pass, which still fits an int
        // and clamps the result to 0.
        var daysPassed = Math.Max(0, (int)diff);
        return Math.Max(0, TrialDays - daysPassed);
    }

    private static void ClearCachedTrialState()
    {
        lock (TrialStateSync)
            _cachedUnlicensedTrialState = null;
    }

    public static string ApplicationWindowTitle()
    {
        var state = GetLicenseState();

        if (state.IsLicensed)
            return AppText.T("AppTitle");

        return state.TrialExpired
            ? AppText.Format("AppTitleTrialExpired", AppText.T("AppTitle"))
            : AppText.Format("AppTitleTrial", AppText.T("AppTitle"), state.RemainingTrialDays);
    }

    public static string LicenseText(LicenseModel? license)
    {
        return LicenseText(license, AppText.CurrentUICulture);
    }

    public static string LicenseText(LicenseModel? license, CultureInfo culture)
    {
        // The product label passed to the formatter is a fixed string, independent of the
        // license's Product field.
        return LicenseDisplayFormatter.Format(license, "QR Faktura", culture);
    }

    public static string TrialText(LicenseState state)
    {
        return TrialText(state, AppText.CurrentUICulture);
    }

    public static string TrialText(LicenseState state, CultureInfo culture)
    {
        var text = TrialText(state.RemainingTrialDays, culture);
        // Prepends a stored-invalid notice, separated by a blank line, when the state says a
        // stored license failed validation.
        return state.InvalidStoredLicense
            ? AppText.T("LicenseStoredInvalid", culture) + Environment.NewLine + Environment.NewLine + text
            : text;
    }

    public static string TrialText(int remainingDays)
    {
        return TrialText(remainingDays, AppText.CurrentUICulture);
    }

    public static string TrialText(int remainingDays, CultureInfo culture)
    {
        // Zero or negative days show the expired text; otherwise the count is formatted into the
        // localized template with the given culture.
        return remainingDays <= 0
            ? AppText.T("LicenseTrialExpired", culture)
            : string.Format(culture, AppText.T("LicenseTrialRemaining", culture), remainingDays);
    }

    private static LicenseModel? ValidateLicenseData(string licenseData)
    {
        var license = AquaticPrimeLicenseVerifier.Validate(licenseData);
        if (license == null)
            return null;

        // Accepts three product names, compared case-insensitively; a license whose Product is
        // null matches none of them and is rejected.
        return string.Equals(license.Product, ProductName, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(license.Product, "VelteLio", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(license.Product, "VelteLio KMU", StringComparison.OrdinalIgnoreCase)
            ? license
            : null;
    }

    /// <summary>
    /// Returns the first candidate that validates; HasStoredLicense is true either for a valid hit
    /// or when candidates existed but all failed.
    /// </summary>
    private static StoredLicenseResult FindValidStoredLicense()
    {
        var hasInvalidStoredLicense = false;
        foreach (var candidate in EnumerateLicenseCandidates())
        {
            // Set before validation, so even one unreadable-as-license file marks the result as
            // having a stored license.
            hasInvalidStoredLicense = true;
            var license = ValidateLicenseData(candidate.LicenseData);
            if (license != null)
                return new StoredLicenseResult(license, HasStoredLicense: true);
        }

        return new StoredLicenseResult(License: null, hasInvalidStoredLicense);
    }

    private static IEnumerable<LicenseCandidate> EnumerateLicenseCandidates()
    {
        var directory = UserLicenseDirectory();
        if (!Directory.Exists(directory))
            yield break;

        var canonicalPath = Path.Combine(directory, CanonicalLicenseFileName);
        // Sorting on a bool puts false first, so the canonical veltelio.lic is tried before the
        // rest, which follow by file name and then by full path for a stable order.
        var files = Directory
            .EnumerateFiles(directory, LicenseFilePattern, SearchOption.TopDirectoryOnly)
            .OrderBy(file => !string.Equals(Path.GetFullPath(file), Path.GetFullPath(canonicalPath), StringComparison.OrdinalIgnoreCase))
            .ThenBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
            .ThenBy(file => file, StringComparer.Ordinal);

        foreach (var file in files)
        foreach (var candidate in ReadReferenceCandidate(file))
            yield return candidate;
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
        }
    }

    /// <summary>
    /// Reads a real file when the trimmed, unquoted reference exists, and otherwise treats the
    /// reference itself as inline license XML.
    /// </summary>
    private static IEnumerable<LicenseCandidate> ReadReferenceCandidate(string reference)
    {
        var value = reference.Trim().Trim('"');
        if (File.Exists(value))
        {
            yield return new LicenseCandidate(Path.GetFullPath(value), File.ReadAllText(value, Encoding.UTF8));
            yield break;
        }

        if (LooksLikeXmlLicense(value))
            yield return new LicenseCandidate("inline:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))), value);
    }

    /// <summary>
    /// Surrounding whitespace and double quotes are stripped so pasted or dragged paths resolve;
    /// anything that is not an existing file is returned as license text.
    /// </summary>
    private static string ReadLicenseDataOrPath(string licenseDataOrPath)
    {
        var value = licenseDataOrPath.Trim().Trim('"');
        return File.Exists(value) ? File.ReadAllText(value, Encoding.UTF8) : value;
    }

    private static string StoreLicenseFile(string licenseData)
    {
        var directory = UserLicenseDirectory();
        Directory.CreateDirectory(directory);

        var filePath = Path.Combine(directory, CanonicalLicenseFileName);
        // Writes to a uniquely named temporary file first, so the canonical file is swapped in
        // whole by File.Replace or File.Move rather than rewritten in place.
        var tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        File.WriteAllText(tempPath, licenseData.Trim(), Encoding.UTF8);
        if (File.Exists(filePath))
            File.Replace(tempPath, filePath, null, ignoreMetadataErrors: true);
        else
            File.Move(tempPath, filePath);

        // Deletes every other .lic file, leaving the canonical file as the only stored license;
        // the .tmp suffix keeps the temporary file out of the pattern.
        foreach (var path in Directory.EnumerateFiles(directory, LicenseFilePattern, SearchOption.TopDirectoryOnly)
                     .Where(path => !string.Equals(Path.GetFullPath(path), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase)))
            TryDeleteFile(path);

        return filePath;
    }

    /// <summary>
    /// Uses the earliest decodable marker date, so deleting or editing one marker cannot move the
    /// trial start later.
    /// </summary>
    private static DateTime GetOrCreateInstallationDate()
    {
        var markers = ReadTrialMarkers().ToList();
        var existingStarts = markers
            .Where(marker => marker.StartUtc.HasValue)
            .Select(marker => marker.StartUtc!.Value.Date)
            .ToList();

        if (existingStarts.Count > 0)
        {
            var trialStart = existingStarts.Min();
            // Rewrites all three markers with that earliest date so missing or newer markers are
            // brought back in line.
            WriteTrialMarkers(trialStart);
            return trialStart;
        }

        // Markers that exist but cannot be decoded give DateTime.MinValue, which
        // CalculateRemainingTrialDays turns into 0 remaining days.
        if (markers.Any(marker => marker.Exists))
            return DateTime.MinValue;

        // Only when no marker exists at all does a new trial start today.
        var now = DateTime.UtcNow.Date;
        WriteTrialMarkers(now);
        return now;
    }

    private static IEnumerable<TrialMarker> ReadTrialMarkers()
    {
        yield return ReadTrialFileMarker(TrialPrimaryFilePath());
        yield return ReadTrialFileMarker(TrialMirrorFilePath());
        yield return ReadRegistryTrialMarker();
    }

    private static TrialMarker ReadTrialFileMarker(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new TrialMarker(Exists: false, StartUtc: null);

            var encoded = File.ReadAllText(path, Encoding.UTF8).Trim();
            return new TrialMarker(Exists: true, DecodeTrialStart(encoded));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
            // A file that exists but fails to read counts as present, so it blocks starting a
            // fresh trial.
            return new TrialMarker(Exists: true, StartUtc: null);
        }
    }

    private static TrialMarker ReadRegistryTrialMarker()
    {
        if (!OperatingSystem.IsWindows())
            return new TrialMarker(Exists: false, StartUtc: null);

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppDataPaths.UserRegistryRootKey, writable: false);
            var encoded = key?.GetValue(RegistryTrialValueName) as string;
            return string.IsNullOrWhiteSpace(encoded)
                ? new TrialMarker(Exists: false, StartUtc: null)
                : new TrialMarker(Exists: true, DecodeTrialStart(encoded));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
            // A registry read error counts as absent, unlike a file read error.
            return new TrialMarker(Exists: false, StartUtc: null);
        }
    }

    private static void WriteTrialMarkers(DateTime startUtc)
    {
        // Writes the same encoded value to all three places; each write logs and swallows its own
        // error, so one failure does not stop the others.
        var encoded = EncodeTrialStart(startUtc.Date);
        TryWriteTrialFile(TrialPrimaryFilePath(), encoded);
        TryWriteTrialFile(TrialMirrorFilePath(), encoded);
        TryWriteRegistryTrialMarker(encoded);
    }

    private static void TryWriteTrialFile(string path, string encoded)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, encoded, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
        }
    }

    private static void TryWriteRegistryTrialMarker(string encoded)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AppDataPaths.UserRegistryRootKey);
            key?.SetValue(RegistryTrialValueName, encoded, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
        }
    }

    /// <summary>
    /// On Windows the date is sealed with DPAPI for the current user plus fixed entropy; if that
    /// fails, or on other platforms, it falls back to the Base64 form with its own prefix.
    /// </summary>
    private static string EncodeTrialStart(DateTime startUtc)
    {
        startUtc = startUtc.ToUniversalTime().Date;
        var plain = startUtc.ToString("O", CultureInfo.InvariantCulture);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var protectedBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plain),
                    TrialEntropy(),
                    DataProtectionScope.CurrentUser);
                return ProtectedTrialPrefix + Convert.ToBase64String(protectedBytes);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex);
            }
        }

        return LegacyTrialPrefix + AquaticPrimeLicenseVerifier.Base64Encode(plain);
    }

    /// <summary>
    /// Handles three forms: the DPAPI prefix, the Base64 prefix, and unprefixed Base64. Any
    /// decoding error logs and returns null.
    /// </summary>
    private static DateTime? DecodeTrialStart(string encoded)
    {
        try
        {
            string plain;
            if (encoded.StartsWith(ProtectedTrialPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // DPAPI data cannot be opened off Windows, so the marker counts as existing but
                // undecodable.
                if (!OperatingSystem.IsWindows())
                    return null;

                var protectedBytes = Convert.FromBase64String(encoded[ProtectedTrialPrefix.Length..].Trim());
                var plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    TrialEntropy(),
                    DataProtectionScope.CurrentUser);
                plain = Encoding.UTF8.GetString(plainBytes);
            }
            else if (encoded.StartsWith(LegacyTrialPrefix, StringComparison.OrdinalIgnoreCase))
            {
                plain = AquaticPrimeLicenseVerifier.Base64Decode(encoded[LegacyTrialPrefix.Length..].Trim());
            }
            else
            {
                plain = AquaticPrimeLicenseVerifier.Base64Decode(encoded.Trim());
            }

            // The parsed value is normalized to a UTC date, matching how the start was stored.
            if (DateTime.TryParse(plain, out var date))
                return date.ToUniversalTime().Date;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
        }

        return null;
    }

    private static byte[] TrialEntropy()
    {
        // Must stay identical between encoding and decoding; changing it makes every existing
        // DPAPI marker undecodable.
        return Encoding.UTF8.GetBytes("veltelio:trial-start:v2");
    }

    private static string UserLicenseDirectory()
    {
        return Path.Combine(AppDataPaths.RootDirectory, LicenseDirectoryName);
    }

    private static string TrialPrimaryFilePath()
    {
        return Path.Combine(AppDataPaths.RootDirectory, TrialPrimaryFileName);
    }

    private static string TrialMirrorFilePath()
    {
        return Path.Combine(AppDataPaths.RootDirectory, TrialMirrorFileName);
    }

    /// <summary>
    /// A cheap shape test, not a parse. For example, "&lt;plist&gt;&lt;dict&gt;..." passes, while a
    /// mistyped file path does not.
    /// </summary>
    private static bool LooksLikeXmlLicense(string value)
    {
        return value.StartsWith("<", StringComparison.Ordinal) &&
               value.Contains("<dict", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identity is a full path or an "inline:" digest; only LicenseData is used for validation
    /// here.
    /// </summary>
    private sealed record LicenseCandidate(string Identity, string LicenseData);

    private sealed record StoredLicenseResult(LicenseModel? License, bool HasStoredLicense);

    /// <summary>
    /// Exists and StartUtc are separate so a present but unreadable marker can be told apart from a
    /// missing one.
    /// </summary>
    private sealed record TrialMarker(bool Exists, DateTime? StartUtc);
}

/*
 * Tests licence checks and trial handling against local files and a local HTTP server. The module
 * initializer points per-user data at a temporary folder before any test runs, and FreshState
 * clears the cached licence and, unless asked to keep them, the trial marker files before it reads
 * the state. ApexShopApiEndpoints.BaseUrl is a static setting, so each test that talks to a server
 * sets it first.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using LicenseServer;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Licensing;

namespace VelteLio.Tests;

/// <summary>
/// A ModuleInitializer runs when the test assembly loads, so the variable is set before any test
/// reads per-user paths.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>Per-user data (licences, trial markers, logs) goes to a temporary folder, never the user's own.</summary>
    [ModuleInitializer]
    internal static void IsolateUserData()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("veltelio-data-").FullName);
}

public sealed class LicensingTests
{
    /// <summary>
    /// The folder that StoredLicences lists to prove that nothing was written by a refused
    /// activation.
    /// </summary>
    private static readonly string Licenses = Path.Combine(AppDataPaths.RootDirectory, "Licenses");

    [Fact]
    public void A_licence_with_a_wrong_signature_is_refused_and_nothing_is_stored()
    {
        // A licence in the plist shape whose signature data does not match its fields.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "forged.lic");
        File.WriteAllText(file, """
            <plist version="1.0"><dict>
            <key>Product</key><string>VelteLio</string><key>Edition</key><string>Pro</string>
            <key>Name</key><string>Muster AG</string>
            <key>Signature</key><data>AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=</data>
            </dict></plist>
            """);

        // Validation reports the failure by returning null, whereas activation throws.
        Assert.Null(LicenseHelper.GetValidatedLicenseKey(file));
        Assert.Throws<InvalidOperationException>(() => LicenseHelper.ActivateLicense(file));
        Assert.Empty(StoredLicences());
    }

    [Fact]
    public void The_licence_server_stand_in_refuses_activation_and_trial()
    {
        using var server = new StandInServer();
        ApexShopApiEndpoints.BaseUrl = server.BaseAddress.AbsoluteUri;
        // A licence built straight from fields with no signature; the server rejects it as invalid
        // or unknown.
        var license = LicenseModel.FromAquaticPrimeDictionary(new Dictionary<string, string>
        {
            ["Product"] = "VelteLio", ["Edition"] = "Pro", ["LicenseId"] = "L-1", ["Order"] = "O-1"
        });

        var activation = LicenseActivationServerService.VerifyActivation(license);
        Assert.Equal(LicenseActivationServerResultKind.Rejected, activation.Kind);
        Assert.Equal(LicenseActivationRejectionReason.InvalidOrUnknown, activation.RejectionReason);
        Assert.Empty(StoredLicences());

        // With the server also refusing the trial, the state is unlicensed, has no days left and
        // counts as expired.
        var state = FreshState();
        Assert.False(state.IsLicensed);
        Assert.Equal(0, state.RemainingTrialDays);
        Assert.True(state.TrialExpired);
    }

    [Fact]
    public void Without_a_server_the_local_markers_give_the_trial_and_an_expired_marker_stays_expired()
    {
        // Binding port 0 lets the OS pick a free port; stopping the listener right away leaves
        // nothing listening there, so requests fail as if no server existed.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ApexShopApiEndpoints.BaseUrl = $"http://127.0.0.1:{closedPort}/";

        // With no server and no markers, the full trial period is granted.
        Assert.Equal(LicenseHelper.TrialDays, FreshState().RemainingTrialDays);

        // A trial marker in the "B64:" form holding a UTF-8 timestamp long past, so the trial it
        // records has run out.
        var expired = "B64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("2020-01-01T00:00:00.0000000Z"));
        File.WriteAllText(Path.Combine(AppDataPaths.RootDirectory, "trial.dat"), expired);
        // The markers are kept so that the trial.dat file just written is the one that gets read.
        var state = FreshState(keepMarkers: true);
        Assert.Equal(0, state.RemainingTrialDays);
    }

    /// <summary>
    /// Returns an empty list while the folder does not exist yet, so the check also holds before
    /// any licence was stored.
    /// </summary>
    private static IEnumerable<string> StoredLicences()
        => Directory.Exists(Licenses) ? Directory.EnumerateFiles(Licenses) : [];

    /// <summary>Clears the cached trial state (and, unless kept, the local markers) and reads it anew.</summary>
    private static LicenseState FreshState(bool keepMarkers = false)
    {
        // Creating the licences folder also creates RootDirectory, which File.Delete needs; it
        // throws only for a missing directory, not for a missing file.
        Directory.CreateDirectory(Licenses);
        if (!keepMarkers)
        {
            File.Delete(Path.Combine(AppDataPaths.RootDirectory, "trial.dat"));
            File.Delete(Path.Combine(AppDataPaths.RootDirectory, "trial.state"));
        }

        // The stored licence is removed so the state comes from the trial alone.
        LicenseHelper.RemoveStoredLicense();
        return LicenseHelper.GetLicenseState();
    }
}

/*
 * Derives licensing and trial status flags from three inputs: an optional validated license,
 * whether a license was stored, and the remaining trial days.
 */
namespace VelteLio.Application.Services.Licensing;

internal sealed class LicenseState
{
    public LicenseModel? License { get; init; }

    public bool IsLicensed => License != null;

    public bool HasStoredLicense { get; init; }

    /// <summary>
    /// A stored license that yielded no License object counts as invalid.
    /// </summary>
    public bool InvalidStoredLicense => HasStoredLicense && !IsLicensed;

    public int RemainingTrialDays { get; init; }

    public bool TrialActive => !IsLicensed && RemainingTrialDays > 0;

    /// <summary>
    /// Zero or negative days means expired, so when unlicensed exactly one of TrialActive and
    /// TrialExpired holds.
    /// </summary>
    public bool TrialExpired => !IsLicensed && RemainingTrialDays <= 0;
}

internal sealed record LicenseActivationResult(
    bool Activated,
    LicenseActivationRejectionReason? RejectionReason = null);

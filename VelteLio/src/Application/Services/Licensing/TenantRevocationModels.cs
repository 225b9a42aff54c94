/*
 * Models tenant license accounting: registry entries, usage measured against a tenant cap, and two
 * exceptions that keep the values that triggered them alongside a localized message.
 */
namespace VelteLio.Application.Services.Licensing;

// Immutable revision-controlled tenant registry entry.
internal sealed record TenantRegistryEntry(string TenantId, string CompanyName, TenantRegistrationStatus Status, long Revision, DateTime UpdatedUtc, string OperationId);
internal sealed record TenantLicenseUsage(int MaxTenants, IReadOnlyList<TenantRegistryEntry> RegisteredTenants)
{
    /// <summary>
    /// Every listed entry counts, whatever its Status.
    /// </summary>
    public int UsedTenants => RegisteredTenants.Count;
    /// <summary>
    /// A MaxTenants of zero means there is no cap, so limit checks should test this before
    /// comparing counts.
    /// </summary>
    public bool IsUnlimited => MaxTenants == 0;
}
internal sealed class TenantLimitExceededException : InvalidOperationException
{
    /// <summary>
    /// The message format receives the used count first and then the maximum, the reverse of the
    /// constructor's parameter order.
    /// </summary>
    public TenantLimitExceededException(int maxTenants, int usedTenants)
        : base(AppText.Format("ErrorTenantLicenseLimitReached", usedTenants, maxTenants))
    {
        MaxTenants = maxTenants;
        UsedTenants = usedTenants;
    }

    public int MaxTenants { get; }
    public int UsedTenants { get; }
}

// Thrown when the current company name differs from the licensed company name.
internal sealed class StandardTenantCompanyMismatchException : InvalidOperationException
{
    public StandardTenantCompanyMismatchException(string currentCompanyName, string licensedCompanyName)
        : base(AppText.Format("ErrorStandardTenantCompanyMismatch", currentCompanyName, licensedCompanyName))
    {
        CurrentCompanyName = currentCompanyName;
        LicensedCompanyName = licensedCompanyName;
    }

    public string CurrentCompanyName { get; }
    public string LicensedCompanyName { get; }
}

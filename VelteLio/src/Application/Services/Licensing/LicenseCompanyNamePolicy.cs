namespace VelteLio.Application.Services.Licensing;

/// <summary>
/// A Standard licence binds the program to the company name it was signed for; that name replaces
/// whatever is typed or stored. Other licences and the trial enforce no name (null).
/// </summary>
internal static class LicenseCompanyNamePolicy
{
    public static string? GetCurrentEnforcedCompanyName() => GetEnforcedCompanyName(LicenseHelper.HasValidLicense());

    /// <summary>A Standard licence without a signed company name cannot be used and throws.</summary>
    public static string? GetEnforcedCompanyName(LicenseModel? license)
    {
        if (license?.IsStandardEdition != true)
            return null;

        return license.LicensedCompanyName ?? throw new InvalidOperationException(AppText.T("LicenseInvalid"));
    }

    public static string EnforceForSave(string companyName) => EnforceForSave(companyName, GetCurrentEnforcedCompanyName);

    public static string EnforceForSave(string companyName, Func<string?> enforcedCompanyNameProvider)
        => enforcedCompanyNameProvider() ?? companyName;

    public static bool IsCurrentStandardLicense() => LicenseHelper.HasValidLicense()?.IsStandardEdition == true;
}

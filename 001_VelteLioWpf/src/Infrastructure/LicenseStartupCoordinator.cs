using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Licensing;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// The licence check at startup: a licence or a running trial lets the program start; an expired
/// trial or an invalid stored licence asks for a licence file until one is activated or the user
/// cancels.
/// </summary>
internal static class LicenseStartupCoordinator
{
    public static bool EnsureStartupLicense()
    {
        var state = LicenseHelper.GetLicenseState();
        if (state.IsLicensed)
            return true;

        var title = UiText.T("AppTitle");
        var message = LicenseHelper.TrialText(state, UiText.Culture);
        if (state.TrialActive && !state.InvalidStoredLicense)
        {
            ThemeMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        // OK opens the file chooser, Cancel ends the program; a refusal or an error is shown and
        // asked again.
        var filter = $"{LicenseHelper.ProductName} ({LicenseHelper.LicenseFilePattern})|{LicenseHelper.LicenseFilePattern}";
        while (ThemeMessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            var path = WindowHelpers.ChooseOpenFile(null!, filter, title: title);
            if (path is null)
                return false;

            try
            {
                var result = LicenseHelper.ActivateLicense(path);
                if (result.Activated)
                    return true;

                message = UiText.T("LicenseActivationRejected_" + result.RejectionReason);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex);
                message = UserFacingErrorMessage.For(ex);
            }
        }

        return false;
    }
}

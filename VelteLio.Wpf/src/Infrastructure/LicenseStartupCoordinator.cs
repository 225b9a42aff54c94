using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Licensing;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// The licence check at startup: a licence or a running trial lets the program start; an expired
/// trial or an invalid stored licence asks for a licence file until one is activated or the user
/// cancels. The main window's licence entry shows the licence or the trial and activates a file.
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
        while (ThemeMessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            var failure = ChooseAndActivate(null, title, replaceExisting: false);
            if (failure is null)
                return false;
            if (failure.Length == 0)
                return true;
            message = failure;
        }

        return false;
    }

    /// <summary>
    /// Shows the licence or the trial days left and offers to activate a licence file, which
    /// replaces a stored licence once it is accepted; a refusal or an error is shown and offered
    /// again.
    /// </summary>
    public static void ShowLicense(Window owner)
    {
        var title = UiText.T("MenuLicense");
        var state = LicenseHelper.GetLicenseState();
        var message = state.IsLicensed
            ? LicenseHelper.LicenseText(state.License, UiText.Culture)
            : LicenseHelper.TrialText(state, UiText.Culture);
        while (ThemeMessageBox.Show(owner, message + "\n\n" + UiText.T("LicenseActivateFileQuestion"), title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            var failure = ChooseAndActivate(owner, title, replaceExisting: true);
            if (failure is null)
                return;
            if (failure.Length == 0)
            {
                WindowHelpers.Info(owner, UiText.T("LicenseActivated") + "\n\n" + LicenseHelper.LicenseText(LicenseHelper.GetLicenseState().License, UiText.Culture), title);
                return;
            }
            message = failure;
        }
    }

    /// <summary>
    /// Asks for a licence file and activates it: null when no file was chosen, empty when the
    /// licence was activated, otherwise the refusal or error text.
    /// </summary>
    private static string? ChooseAndActivate(Window? owner, string title, bool replaceExisting)
    {
        var filter = $"{LicenseHelper.ProductName} ({LicenseHelper.LicenseFilePattern})|{LicenseHelper.LicenseFilePattern}";
        var path = WindowHelpers.ChooseOpenFile(owner!, filter, title: title);
        if (path is null)
            return null;

        try
        {
            var result = LicenseHelper.ActivateLicense(path, replaceExisting);
            return result.Activated ? string.Empty : UiText.T("LicenseActivationRejected_" + result.RejectionReason);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex);
            return UserFacingErrorMessage.For(ex);
        }
    }
}

using System.Windows;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Makes the local assistant ready before an AI action: missing models are offered for setup,
/// then the shared runtime is loaded in the interface language.
/// </summary>
internal static class AssistantFeatureGuard
{
    /// <summary>
    /// False when the user declines the setup, the models are still missing afterwards, or loading
    /// fails or is cancelled; a load failure is shown to the user.
    /// </summary>
    public static async Task<bool> EnsureReadyAsync(Window owner, string title, CancellationToken cancellationToken = default)
    {
        if (!AssistantModelFiles.AreInstalled)
        {
            if (!WindowHelpers.Confirm(owner, UiText.T("AssistantModelsMissingSetupQuestion"), title)) return false;
            new AssistantSetupWindow(App.Services, null) { Owner = owner }.ShowDialog();
            if (!AssistantModelFiles.AreInstalled) return false;
        }

        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await AssistantRuntimeService.Instance.EnsureLoadedAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                progress: null,
                cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not load the WPF Local AI runtime for an assistant action.", ex);
            WindowHelpers.Warning(owner, AssistantLoadPresentation.Message(ex), title);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }
}

using System.Windows;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Shown while the program starts; App drives its status text and progress until the main window
/// is revealed.
/// </summary>
public partial class StartupSplashWindow : Window
{
    public StartupSplashWindow(string status)
    {
        InitializeComponent();
        TitleText.Text = UiText.T("AppTitle");
        Title = TitleText.Text;
        StatusText.Text = status;
    }

    public void SetProgress(double progress) => Progress.Value = Math.Clamp(progress, 0, 100);

    public void SetProgress(string status, double progress)
    {
        StatusText.Text = status;
        SetProgress(progress);
    }

    /// <summary>
    /// Drops Topmost so the main window can come to the front before the splash closes.
    /// </summary>
    public void PrepareForMainWindowReveal() => Topmost = false;

    /// <summary>
    /// Hides the splash so a modal dialog shown during startup is not covered by it.
    /// </summary>
    public void HideForModalDialog()
    {
        Topmost = false;
        Hide();
    }
}

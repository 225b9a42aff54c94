/*
 * Shows a message box in the application's theme, or the standard WPF MessageBox when no theme
 * brush can be found. The public Show overloads all go through ShowCore, which checks for the
 * theme, picks an owner and runs the private dialog window modally. The window builds its controls
 * in code and records the clicked button in its result. If the window closes any other way, it
 * falls back to a neutral "safe" answer for the button set. NormalizeDefault is shared by both
 * paths, so the requested default is always one of the buttons on offer.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace VelteLio.Wpf.Infrastructure;

internal static partial class ThemeMessageBox
{
    public static MessageBoxResult Show(
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        // Without an explicit owner, the main window is used, but only while it is visible.
        return ShowCore(ResolveOwner(), messageBoxText, caption, button, icon, MessageBoxResult.None);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        return ShowCore(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon,
        MessageBoxResult defaultResult)
    {
        return ShowCore(owner, messageBoxText, caption, button, icon, defaultResult);
    }

    /// <summary>
    /// Returns null when there is no Application, no main window, or a hidden main window. ShowCore
    /// then centres the dialog on the screen.
    /// </summary>
    private static Window? ResolveOwner()
    {
        var owner = System.Windows.Application.Current?.MainWindow;
        return owner is { IsVisible: true } ? owner : null;
    }

    private static MessageBoxResult ShowCore(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        MessageBoxResult requestedDefault)
    {
        // The presence of the "TextPrimaryBrush" brush is the test for whether theme resources are
        // loaded. Without an Application, the test fails and the system box is used.
        var hasTheme = System.Windows.Application.Current?.TryFindResource("TextPrimaryBrush") is System.Windows.Media.Brush;

        if (!hasTheme)
        {
            // The system box gets the normalized default, so a default that does not fit the
            // button set is replaced before it reaches the system box.
            return owner is null
                ? System.Windows.MessageBox.Show(messageBoxText, caption, buttons, icon,
                    NormalizeDefault(buttons, requestedDefault))
                : System.Windows.MessageBox.Show(owner, messageBoxText, caption, buttons, icon,
                    NormalizeDefault(buttons, requestedDefault));
        }

        var dialog = new ThemeMessageBoxWindow(
            messageBoxText,
            caption,
            buttons,
            icon,
            requestedDefault);

        // The owner is checked again here because callers of the explicit-owner overloads may pass
        // a hidden window. Only a visible owner is attached and used for centring.
        if (owner is { IsVisible: true })
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog blocks until the window closes. By then either a button click, Escape or
        // OnClosing has set the result.
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// Keeps the requested result if ButtonsFor lists it for this button set. Otherwise it falls
    /// back to the first listed entry, so MessageBoxResult.None as a request always becomes a real
    /// button.
    /// </summary>
    internal static MessageBoxResult NormalizeDefault(MessageBoxButton buttons, MessageBoxResult requested)
    {
        var allowed = ButtonsFor(buttons);
        return allowed.Contains(requested) ? requested : allowed[0];
    }

    private sealed class ThemeMessageBoxWindow : Window
    {
        private readonly MessageBoxButton _buttons;
        private readonly MessageBoxResult _defaultResult;
        /// <summary>
        /// Stays None until a button, Escape or closing assigns it. None therefore means "not
        /// decided yet".
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;

        internal ThemeMessageBoxWindow(
            string message,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult requestedDefault)
        {
            _buttons = buttons;
            _defaultResult = NormalizeDefault(buttons, requestedDefault);
            // A blank or whitespace caption falls back to the localized application title.
            Title = string.IsNullOrWhiteSpace(caption) ? UiText.T("AppTitle") : caption;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // The width range keeps short messages from producing a tiny window and long ones from
            // growing past 720 pixels. Taller content is handled by the message's scroll viewer.
            MinWidth = 430;
            MaxWidth = 720;
            MaxHeight = 680;

            AutomationProperties.SetName(this, Title);
            AutomationProperties.SetAutomationId(this, AutomationIdForIcon(icon));
            // Preview handling catches Escape at window level before any focused button sees it.
            // The key is marked handled so it is not processed again.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape)
                {
                    return;
                }

                _result = SafeCloseResult(_buttons, _defaultResult);
                e.Handled = true;
                Close();
            };

            // A null message is shown as empty text.
            Content = BuildContent(message ?? string.Empty, icon);
        }

        /// <summary>
        /// Reading Result before the window has closed still yields a valid answer, the same one
        /// Escape would give.
        /// </summary>
        internal MessageBoxResult Result => _result != MessageBoxResult.None
            ? _result
            : SafeCloseResult(_buttons, _defaultResult);

        /// <summary>
        /// Closing from the title bar or Alt+F4 sets no result, so the safe result is filled in
        /// here. A result already set by a button or Escape is kept.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_result == MessageBoxResult.None)
            {
                _result = SafeCloseResult(_buttons, _defaultResult);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// The layout is a two-row grid inside a padded Border. The message, with an optional icon
        /// column, goes in row 0 and the right-aligned buttons in row 1. Surface and text colours
        /// are resource references, so they follow theme changes while the dialog is open.
        /// </summary>
        private UIElement BuildContent(string message, MessageBoxImage icon)
        {
            var border = new Border
            {
                Padding = new Thickness(24, 22, 24, 18),
                BorderThickness = new Thickness(0),
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            border.Child = root;

            var body = new Grid { Margin = new Thickness(0, 0, 0, 22) };
            // With an icon, a fixed 46-pixel column holds the 36-pixel badge and the text takes
            // the rest. Without one, the text spans the single column.
            if (icon != MessageBoxImage.None)
            {
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                body.Children.Add(CreateIcon(icon));
            }
            else
            {
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 21,
                MaxWidth = icon == MessageBoxImage.None ? 620 : 560,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            AutomationProperties.SetName(text, message);
            AutomationProperties.SetAutomationId(text, "Dialog_Message");
            Grid.SetColumn(text, icon == MessageBoxImage.None ? 0 : 1);
            // Messages taller than 420 pixels scroll vertically instead of stretching the window.
            // Horizontal scrolling is off so the text wraps. The viewer is not focusable, so
            // keyboard focus goes to the buttons.
            var messageScroll = new ScrollViewer
            {
                Content = text,
                MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
            };
            // The scroll viewer carries the same icon-based automation id as the window.
            AutomationProperties.SetAutomationId(messageScroll, AutomationIdForIcon(icon));
            Grid.SetColumn(messageScroll, icon == MessageBoxImage.None ? 0 : 1);
            body.Children.Add(messageScroll);
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };

            // The buttons are created in the order ButtonsFor gives, left to right.
            foreach (var result in ThemeMessageBox.ButtonsFor(_buttons))
            {
                actions.Children.Add(CreateButton(result));
            }

            Grid.SetRow(actions, 1);
            root.Children.Add(actions);

            return border;
        }

        private FrameworkElement CreateIcon(MessageBoxImage image)
        {
            // Information and any other non-None value share the "i" badge. None never reaches
            // here because BuildContent only calls this with an icon.
            var (glyph, foregroundKey, backgroundKey) = image switch
            {
                MessageBoxImage.Error => ("×", "ErrorBrush", "ErrorSubtleBrush"),
                MessageBoxImage.Warning => ("!", "WarningBrush", "WarningSubtleBrush"),
                MessageBoxImage.Question => ("?", "AccentTextBrush", "PrimarySubtleBrush"),
                _ => ("i", "InfoBrush", "InfoSubtleBrush"),
            };

            var glyphText = new TextBlock
            {
                Text = glyph,
                FontSize = glyph == "×" ? 27 : 22,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };
            glyphText.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);

            // A 36×36 border with corner radius 18 draws a circle behind the glyph.
            var badge = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = glyphText,
            };
            badge.SetResourceReference(Border.BackgroundProperty, backgroundKey);
            return badge;
        }

        private Button CreateButton(MessageBoxResult result)
        {
            var button = new Button
            {
                Content = ButtonText(result),
                MinWidth = 92,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = result == _defaultResult,
            };

            // The default button gets the "PrimaryButton" style and the others "SecondaryButton".
            // If a style resource is missing, the button keeps WPF's default look.
            if (TryFindResource(result == _defaultResult ? "PrimaryButton" : "SecondaryButton") is Style style)
            {
                button.Style = style;
            }

            AutomationProperties.SetName(button, ButtonText(result));
            // Ids take the enum name, for example "Dialog_Button_Yes".
            AutomationProperties.SetAutomationId(button, $"Dialog_Button_{result}");
            button.Click += (_, _) =>
            {
                // The result is stored before Close, so OnClosing sees it as set and does not
                // replace it with the safe result.
                _result = result;
                Close();
            };
            return button;
        }

        private static string AutomationIdForIcon(MessageBoxImage icon) => icon switch
        {
            MessageBoxImage.Error => "Dialog_Error",
            MessageBoxImage.Warning => "Dialog_Warning",
            MessageBoxImage.Question => "Dialog_Question",
            MessageBoxImage.Information => "Dialog_Information",
            _ => "Dialog_None",
        };

        /// <summary>
        /// Any result other than Yes, No or Cancel is labelled with the "Ok" text.
        /// </summary>
        private static string ButtonText(MessageBoxResult result) => result switch
        {
            MessageBoxResult.Yes => UiText.T("Yes"),
            MessageBoxResult.No => UiText.T("No"),
            MessageBoxResult.Cancel => UiText.T("Cancel"),
            _ => UiText.T("Ok"),
        };

        /// <summary>
        /// Closing without a choice maps to the least committing answer: OK when it is the only
        /// button, Cancel when one exists, otherwise No. Button sets outside these four fall back
        /// to the normalized default.
        /// </summary>
        private static MessageBoxResult SafeCloseResult(MessageBoxButton buttons, MessageBoxResult defaultResult)
        {
            return buttons switch
            {
                MessageBoxButton.OK => MessageBoxResult.OK,
                MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => defaultResult,
            };
        }
    }
}

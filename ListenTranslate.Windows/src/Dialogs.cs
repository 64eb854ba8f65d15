/*
 * Modal dialogs in the app's theme. Confirm asks before an action and returns true only when its
 * confirm button is chosen; Alert tells something with one button. Either centres on its owner,
 * or on the screen when there is none (the main window may be hidden in the tray).
 */
using System.Windows;
using System.Windows.Controls;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal static class Dialogs
{
    /// <summary>
    /// An instructive confirmation spells out a consequential action (recycle, quit, release the
    /// licence), so Enter picks cancel there and only a deliberate click confirms; otherwise Enter
    /// confirms.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message, string confirm, string cancel, bool instructive)
    {
        var yes = Ui.Button(confirm, () => { }, "PrimaryButton");
        var no = Ui.Button(cancel, () => { }, "SecondaryButton");
        yes.IsDefault = !instructive;
        no.IsDefault = instructive;
        no.IsCancel = true;
        var dialog = Build(owner, title, message, yes, no);
        yes.Click += (_, _) => dialog.DialogResult = true;
        return dialog.ShowDialog() == true;
    }

    public static void Alert(Window? owner, string title, string message)
    {
        var ok = Ui.Button(Localizer.T("确定"), () => { }, "PrimaryButton");
        ok.IsDefault = ok.IsCancel = true;
        Build(owner, title, message, ok).ShowDialog();
    }

    private static Window Build(Window? owner, string title, string message, params Button[] buttons)
    {
        var heading = Ui.Text(title, "type.title");
        heading.FontSize = 18;
        heading.FontWeight = FontWeights.SemiBold;
        var row = Ui.Row(8, buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        foreach (var button in buttons) button.MinWidth = 88;
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children = { heading, Ui.Spaced(Ui.Text(message, "type.body"), top: 10, bottom: 20), row },
            },
        };
        Theme.Attach(dialog);
        return dialog;
    }
}

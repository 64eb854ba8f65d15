/*
 * An inline message bar: a tinted card with the kind's glyph colour, a heading, an optional
 * detail line, a row of action buttons and, when a close action is given, a close button that
 * runs it. The callers remove the banner on their next render.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal sealed class Banner : Border
{
    public Banner(BannerKind kind, string glyph, string title, string? message = null,
        IEnumerable<(string Label, Action Run)>? actions = null, Action? close = null)
    {
        var (ground, ink) = kind switch
        {
            BannerKind.Danger => ("dangerSoft", "danger"),
            BannerKind.Warning => ("warningSoft", "warning"),
            _ => ("accentSoft", "accent"),
        };
        SetResourceReference(BackgroundProperty, ground);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(14, 10, 10, 10);
        Margin = new Thickness(0, 0, 0, 8);

        var heading = Ui.Text(title, "type.body");
        heading.FontWeight = FontWeights.SemiBold;
        var body = new StackPanel { Children = { heading } };
        if (!string.IsNullOrEmpty(message)) body.Children.Add(Ui.Ink(Ui.Text(message, "type.callout"), "textSecondary"));
        var buttons = (actions ?? []).Select(x => (UIElement)Ui.Button(x.Label, x.Run, "SecondaryButton")).ToArray();
        if (buttons.Length > 0) body.Children.Add(Ui.Spaced(Ui.Wrap(buttons), top: 8));

        var icon = Ui.Spaced(Ui.Icon(glyph, 16, ink), right: 12);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        var layout = new DockPanel { Children = { icon } };
        if (close is not null)
        {
            var dismiss = Ui.IconButton(Glyph.Close, Localizer.T("关闭"), close);
            dismiss.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(dismiss, Dock.Right);
            layout.Children.Add(dismiss);
        }
        layout.Children.Add(body);
        Child = layout;
        AutomationProperties.SetName(this, title);
    }

    /// <summary>A banner with a single action.</summary>
    public Banner(BannerKind kind, string glyph, string title, string? message, (string Label, Action Run) action, Action? close)
        : this(kind, glyph, title, message, [action], close) { }
}

/*
 * The small code-first kit every page builds its interface with: styled text, rows, wrapping rows,
 * icons, buttons, tooltips and margins, plus shell actions that open a link or folder or reveal a
 * file. Style and brush arguments are resource keys applied by resource reference, so a theme
 * change recolours what was built; a key with no resource leaves WPF's default look.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal static class Ui
{
    /// <summary>
    /// Wrapping text in a typographic style such as "type.body"; callers adjust size and weight
    /// afterwards.
    /// </summary>
    public static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        return block;
    }

    /// <summary>Replaces the text colour with the brush resource.</summary>
    public static TextBlock Ink(TextBlock text, string brush)
    {
        text.SetResourceReference(TextElement.ForegroundProperty, brush);
        return text;
    }

    public static T Spaced<T>(T element, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    /// <summary>
    /// A horizontal row; each child after the first that has no margin of its own starts
    /// spacing pixels after the one before.
    /// </summary>
    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            if (row.Children.Count > 0 && child is FrameworkElement { Margin: { Left: 0, Top: 0, Right: 0, Bottom: 0 } } element)
                element.Margin = new Thickness(spacing, 0, 0, 0);
            row.Children.Add(child);
        }
        return row;
    }

    /// <summary>A row that wraps onto further lines; children without a margin get an 8 px gap after them.</summary>
    public static WrapPanel Wrap(params UIElement[] children)
    {
        var wrap = new WrapPanel();
        foreach (var child in children)
        {
            if (child is FrameworkElement { Margin: { Left: 0, Top: 0, Right: 0, Bottom: 0 } } element)
                element.Margin = new Thickness(0, 0, 8, 0);
            wrap.Children.Add(child);
        }
        return wrap;
    }

    public static IconText Icon(string glyph, double size = 16, string? brush = null)
    {
        var icon = new IconText(glyph, size);
        if (brush is not null) icon.SetResourceReference(TextElement.ForegroundProperty, brush);
        return icon;
    }

    /// <summary>An icon-only button; name is its tooltip and screen-reader name.</summary>
    public static Button IconButton(string glyph, string name, Action click)
    {
        var button = new Button { Content = glyph, FontFamily = IconText.Font };
        button.Click += (_, _) => click();
        return Tip(button, name);
    }

    public static Button Button(string text, Action click, string style)
    {
        var button = Styled(new Button { Content = text }, style);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Sets the screen-reader name and the tooltip, which adds the shortcut in brackets; a second
    /// call replaces both.
    /// </summary>
    public static T Tip<T>(T element, string name, string? shortcut = null) where T : FrameworkElement
    {
        AutomationProperties.SetName(element, name);
        AutomationProperties.SetAcceleratorKey(element, shortcut ?? "");
        element.ToolTip = shortcut is null ? name : $"{name} ({shortcut})";
        ToolTipService.SetInitialShowDelay(element, 600);
        return element;
    }

    public static T Styled<T>(T element, string style) where T : FrameworkElement
    {
        element.SetResourceReference(FrameworkElement.StyleProperty, style);
        return element;
    }

    /// <summary>Right-to-left for Arabic and other right-to-left languages; a null code reads left to right.</summary>
    public static FlowDirection Direction(string? language) =>
        language is not null && Languages.IsRightToLeft(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// A translucent copy of the theme colour as it is now; callers re-render on a theme change.
    /// </summary>
    public static Brush Tint(string brush, double opacity)
    {
        var color = (Application.Current.Resources[brush] as SolidColorBrush)?.Color ?? Colors.Transparent;
        var tint = new SolidColorBrush(color) { Opacity = opacity };
        tint.Freeze();
        return tint;
    }

    /// <summary>Shows the file selected in Explorer.</summary>
    public static void Reveal(string path) => Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();

    /// <summary>
    /// Draws a shortcut as key caps: "Ctrl+Shift+L" gives three caps, " / " separates
    /// alternatives, and a trailing "+" is itself a key, as in "Ctrl++". Null for no keys.
    /// </summary>
    public static FrameworkElement? Keycap(string keys)
    {
        if (string.IsNullOrWhiteSpace(keys)) return null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
        foreach (var alternative in keys.Split(" / "))
        {
            if (row.Children.Count > 0) row.Children.Add(new TextBlock { Text = "/", Margin = new Thickness(2, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            foreach (var key in Regex.Split(alternative, @"\+(?!$)"))
            {
                var cap = new Border
                {
                    Child = new TextBlock { Text = key, FontSize = 12 },
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(0, 0, 4, 0),
                };
                cap.SetResourceReference(Border.BorderBrushProperty, "separator");
                cap.SetResourceReference(Border.BackgroundProperty, "surfaceSunken");
                row.Children.Add(cap);
            }
        }
        AutomationProperties.SetName(row, keys);
        return row;
    }

    /// <summary>Opens a web address, a folder or an ms-settings: page with the shell.</summary>
    public static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}

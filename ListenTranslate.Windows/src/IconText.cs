/*
 * The element Ui.Icon returns: one glyph of the icon font that Glyph names, at a given size,
 * centred in its row. The glyph takes the surrounding text colour unless a brush is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ListenTranslate.Windows;

internal sealed class IconText : TextBlock
{
    /// <summary>Segoe Fluent Icons, with its Windows 10 predecessor holding the same code points.</summary>
    public static readonly FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public IconText(string glyph, double size)
    {
        Text = glyph;
        FontSize = size;
        FontFamily = Font;
        VerticalAlignment = VerticalAlignment.Center;
    }
}

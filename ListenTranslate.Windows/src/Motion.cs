/*
 * Announcements and the one shared animation. Announce tells screen readers that a live region
 * changed. Spinner is an arc that turns once a second, or stands still when the system asks for
 * reduced motion; Stop halts a spinner's turning before its holder replaces it.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ListenTranslate.Windows;

internal static class Motion
{
    public static void Announce(UIElement element)
    {
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>An indeterminate ring of the given size drawn in the brush resource.</summary>
    public static FrameworkElement Spinner(string brush, double size)
    {
        const double Thickness = 2;
        // Dash lengths count in stroke thicknesses: the arc covers a third of the circle.
        var circle = Math.PI * (size - Thickness) / Thickness;
        var turn = new RotateTransform();
        var arc = new Ellipse
        {
            Width = size, Height = size, StrokeThickness = Thickness,
            StrokeDashArray = [circle / 3, circle], StrokeDashCap = PenLineCap.Round,
            RenderTransform = turn, RenderTransformOrigin = new Point(0.5, 0.5),
        };
        arc.SetResourceReference(Shape.StrokeProperty, brush);
        if (!Theme.ReduceMotion)
            turn.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        return arc;
    }

    /// <summary>Stops a spinner; any other content, or none, is left alone.</summary>
    public static void Stop(object? content)
    {
        if (content is Ellipse { RenderTransform: RotateTransform turn }) turn.BeginAnimation(RotateTransform.AngleProperty, null);
    }
}

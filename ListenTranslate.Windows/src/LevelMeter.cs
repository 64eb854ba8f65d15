/*
 * A small audio level meter of five rising bars: bars up to the level are drawn in the Active
 * brush, the rest in Idle. Step quantises a raw level to those visible steps, so a lane only
 * dispatches a change that can be seen.
 */
using System.Windows;
using System.Windows.Media;

namespace ListenTranslate.Windows;

internal sealed class LevelMeter : FrameworkElement
{
    private const int Bars = 5;
    private const double Bar = 3, Gap = 2, Tallest = 12;

    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register("Active", typeof(Brush), typeof(LevelMeter),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IdleProperty = DependencyProperty.Register("Idle", typeof(Brush), typeof(LevelMeter),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private double value;

    public LevelMeter() => VerticalAlignment = VerticalAlignment.Center;

    /// <summary>The level from 0 to 1.</summary>
    public double Value
    {
        get => value;
        set { if (this.value != value) { this.value = value; InvalidateVisual(); } }
    }

    /// <summary>Clamps to 0..1 and rounds to the nearest bar, half to even: 0.5 gives 0.4, 3 gives 1.</summary>
    public static double Step(double level) => Math.Round(Math.Clamp(level, 0, 1) * Bars) / Bars;

    protected override Size MeasureOverride(Size available) => new(Bars * (Bar + Gap) - Gap, Tallest);

    protected override void OnRender(DrawingContext context)
    {
        var lit = Math.Round(Math.Clamp(value, 0, 1) * Bars);
        for (var i = 0; i < Bars; i++)
        {
            var height = Tallest * (i + 2) / (Bars + 1);
            var brush = (Brush?)GetValue(i < lit ? ActiveProperty : IdleProperty);
            context.DrawRoundedRectangle(brush, null, new Rect(i * (Bar + Gap), Tallest - height, Bar, height), 1, 1);
        }
    }
}

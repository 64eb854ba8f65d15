/*
 * Builds one lane of the control bar as a five-column grid: a round status glyph, a stack holding
 * the label, a status line (status, elapsed time and level meter) and a detail link, and a row of
 * command buttons. The constructor creates the fixed elements once. Show takes each polled Model,
 * updates text, colours and glyph in place, then Apply rebuilds the button row. Form changes only
 * how shortcuts and detail are shown and reapplies the stored Model, so a width change never loses
 * state. Ideal returns the width the lane would take with no limit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

// A lane on the single control surface.
internal sealed class DeckLane : Grid
{
    /// <summary>
    /// Apply shows DetailFull for Full and DetailShort for Short.
    /// </summary>
    internal enum Detail { Full, Short }

    // An explicit button carries its shortcut and renders it at reduced opacity beside the label.
    internal sealed record Action(string Title, string Glyph, string Shortcut, bool Primary, System.Action Run,
        bool Enabled = true);
    // Model holds what the surface says.
    internal sealed record Model(string Label, string Status, bool Problem, string? Elapsed, double? Level,
        string DetailFull, string DetailShort, bool DetailWarning, string LiveGlyph, string OffGlyph,
        LaneState State, Action? Mute, IReadOnlyList<Action> Buttons);

    /// <summary>
    /// A resource key, not a colour; every use goes through SetResourceReference (meter, ground
    /// fill, ring stroke, live icon).
    /// </summary>
    private readonly string tint;
    /// <summary>
    /// Ground, ring and mark share this one cell in that order, so the mark draws on top.
    /// </summary>
    private readonly Grid glyph = new() { Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Center };
    private readonly Ellipse ground = new();
    private readonly Ellipse ring = new() { StrokeThickness = 1.5 };
    private readonly ContentControl mark = new()
        { Focusable = false, IsTabStop = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock label = new() { FontSize = 11, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock status = new() { FontSize = 14, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock elapsed = new() { FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock detail = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly LevelMeter meter = new() { Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button detailButton;
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Null until the first Show; Apply returns early while it is null.
    /// </summary>
    private Model? model;
    /// <summary>
    /// Form can run before the first Show; these values are kept and used once a Model arrives.
    /// </summary>
    private (bool Shortcuts, Detail Detail) form = (true, Detail.Full);
    /// <summary>
    /// Last "State|Theme.Version" key drawn; null makes the first Show always build the glyph.
    /// </summary>
    private string? glyphKey;

    public DeckLane(string tint, System.Action openInspector)
    {
        this.tint = tint;
        // Columns are glyph, 14-pixel gap, names, 14-pixel gap, actions; only the star column
        // gives up width, and the detail text trims with an ellipsis.
        foreach (var width in new[] { GridLength.Auto, new GridLength(14), new GridLength(1, GridUnitType.Star),
                                      new GridLength(14), GridLength.Auto })
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }

        glyph.Children.Add(ground);
        glyph.Children.Add(ring);
        glyph.Children.Add(mark);
        Children.Add(glyph);

        label.SetResourceReference(TextBlock.ForegroundProperty, "barSecondary");
        elapsed.SetResourceReference(TextBlock.ForegroundProperty, "barSecondary");
        // Tabular numerals give every digit the same width, so the elapsed time does not change
        // width as it ticks.
        elapsed.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        // The meter takes the lane's tint while audio is flowing through the app.
        meter.SetResourceReference(LevelMeter.ActiveProperty, tint);
        meter.SetResourceReference(LevelMeter.IdleProperty, "barDivider");

        var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        statusLine.Children.Add(status);
        statusLine.Children.Add(elapsed);
        statusLine.Children.Add(meter);

        // Underlined link rather than a chevron glyph.
        detailButton = Ui.Styled(new Button { Content = detail, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left }, "ToolLink");
        detailButton.Click += (_, _) => openInspector();
        Ui.Tip(detailButton, Localizer.T("音频设置"));

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(label);
        names.Children.Add(statusLine);
        names.Children.Add(detailButton);

        Grid.SetColumn(names, 2);
        Children.Add(names);
        Grid.SetColumn(actions, 4);
        Children.Add(actions);
        // Screen readers hear status changes politely; Show also calls Motion.Announce when the
        // status text changes.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
    }

    // The surface polls; this updates the existing elements in place.
    public void Show(Model value)
    {
        // Computed before the model is replaced; the first Show and polls with unchanged status
        // announce nothing.
        var announce = model is not null && model.Status != value.Status;
        model = value;
        label.Text = value.Label;
        status.Text = value.Status;
        status.SetResourceReference(TextBlock.ForegroundProperty, value.Problem ? "warning" : "barText");
        elapsed.Text = value.Elapsed ?? "";
        elapsed.Visibility = value.Elapsed is null ? Visibility.Collapsed : Visibility.Visible;
        // A null Level hides the meter and resets its value to 0.
        meter.Visibility = value.Level is null ? Visibility.Collapsed : Visibility.Visible;
        meter.Value = value.Level ?? 0;
        detail.SetResourceReference(TextBlock.ForegroundProperty, value.DetailWarning ? "warning" : "barSecondary");
        ShowGlyph(value);
        Apply();
        // For example, label "Mic" and status "Listening" give the name "Mic · Listening".
        AutomationProperties.SetName(this, $"{value.Label} · {value.Status}");
        if (announce)
        {
            Motion.Announce(status);
        }
    }

    // The form follows the width, the state stays.
    public void Form(bool shortcuts, Detail detailForm)
    {
        form = (shortcuts, detailForm);
        Apply();
    }

    // The width a lane wants before the bar shortens anyone else's first line.
    public double Ideal()
    {
        // Measuring with infinite space lets the lane report its full untrimmed width; the bar
        // passes the real size later.
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return DesiredSize.Width;
    }

    private void Apply()
    {
        if (model is null) { return; }
        // The link's text shortens, but its tooltip always carries DetailFull.
        detail.Text = form.Detail == Detail.Full ? model.DetailFull : model.DetailShort;
        // The settings affordance names where the adjustable values are; the path line above keeps the
        // health of the route.
        detailButton.ToolTip = $"{model.DetailFull} — {Localizer.T("音频设置")}";
        // The row is rebuilt on every Show and Form, so each click handler captures the current
        // Action.
        actions.Children.Clear();
        if (model.Mute is { } mute)
        {
            // Underlined ghost, not an accent control.
            var muteButton = Ui.Styled(new Button
                {
                    Content = new TextBlock { Text = mute.Title, FontSize = 12, FontWeight = FontWeights.SemiBold },
                    Margin = new Thickness(0, 0, 14, 0),
                }, "ToolLink");
            // The label's resting hue is pinned to barText.
            muteButton.SetResourceReference(Control.ForegroundProperty, "barText");
            muteButton.Click += (_, _) => mute.Run();
            // The mute link is added only when the model has one and always sits before the other
            // buttons.
            actions.Children.Add(Ui.Tip(muteButton, mute.Title, mute.Shortcut));
        }
        foreach (var button in model.Buttons)
        {
            // Only the visible shortcut text depends on form; the tooltip below always includes
            // the shortcut.
            actions.Children.Add(DeckButton(button, form.Shortcuts));
        }
    }

    private static Button DeckButton(Action action, bool showShortcut)
    {
        // Glyph before text, small.
        var face = Ui.Row(7,
            Ui.Icon(action.Glyph, 11),
            new TextBlock { Text = action.Title });
        // Shortcut text sits 8 pixels after the title at 60% opacity.
        if (showShortcut)
        {
            face.Children.Add(Ui.Spaced(new TextBlock { Text = action.Shortcut, FontSize = 11, FontWeight = FontWeights.Medium, Opacity = 0.6 }, left: 8));
        }
        var button = Ui.Styled(new Button { Content = face, IsEnabled = action.Enabled }, "DeckButton");
        // Primary buttons use cta and onCta with a transparent border; others use barChip, barText
        // and a barDivider border.
        button.SetResourceReference(Control.BackgroundProperty, action.Primary ? "cta" : "barChip");
        button.SetResourceReference(Control.ForegroundProperty, action.Primary ? "onCta" : "barText");
        if (action.Primary)
        {
            // Keep emphasis local to the real command; the border partner must not make it look tertiary.
            button.BorderBrush = Brushes.Transparent;
        }
        else
        {
            button.SetResourceReference(Control.BorderBrushProperty, "barDivider");
        }
        button.Click += (_, _) => action.Run();
        return Ui.Tip(button, action.Title, action.Shortcut);
    }

    // One visual per {State, Problem, glyphs, theme version}.
    // Keyed on the theme too because a theme flip re-colours the same state and the old freeze would outlive it.
    private void ShowGlyph(Model value)
    {
        // Listening and Speaking count as recognising, and Connecting and Finishing as running;
        // every other state is neither.
        var recognising = value.State is LaneState.Listening or LaneState.Speaking;
        var running = value.State is LaneState.Connecting or LaneState.Finishing;
        var key = $"{value.State}|{value.Problem}|{value.LiveGlyph}|{value.OffGlyph}|{Theme.Version}";
        // An unchanged key returns here, so repeated polls neither restart the spinner nor restart
        // the ring animation.
        if (key == glyphKey) { return; }
        glyphKey = key;
        ground.SetResourceReference(Shape.FillProperty, recognising ? tint : "barChip");
        ground.Opacity = recognising ? 0.16 : 1;
        ring.SetResourceReference(Shape.StrokeProperty, tint);
        // The ring animates its opacity from 1 to 0.35 over 0.8 seconds, reversing forever;
        // passing null clears any running animation.
        ring.Visibility = recognising ? Visibility.Visible : Visibility.Collapsed;
        // Motion on the old content is stopped before it is replaced.
        Motion.Stop(mark.Content);
        // Running shows a spinner. Otherwise Problem shows the warning icon. Otherwise LiveGlyph
        // is shown when recognising, when the state is Idle, or when both glyphs are equal, and
        // OffGlyph is shown in every other case; for example, Idle shows LiveGlyph in barSecondary.
        mark.Content = running
            ? Motion.Spinner("barText", 16)
            : (value.Problem
                ? Ui.Icon(Glyph.Warning, 15, "warning")
                : Ui.Icon(recognising || value.State == LaneState.Idle || value.LiveGlyph == value.OffGlyph
                    ? value.LiveGlyph : value.OffGlyph, 15, recognising ? tint : "barSecondary"));
        // The live-state ring breathes; the running ring is the spinner. Reduced motion holds a steady ring.
        ring.BeginAnimation(OpacityProperty, recognising && !Theme.ReduceMotion
            ? new DoubleAnimation(1, 0.35, System.TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }
}

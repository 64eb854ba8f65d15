/*
 * Renders a list of conversation items as a vertical timeline inside a scroll viewer, keeping one
 * ThreadEntry per caption line and reusing it across refreshes. Sync receives the whole current
 * item list each time; it matches items to existing entries by the identity of their caption line,
 * inserts or moves entries to follow list order, updates each one, and drops entries whose lines
 * vanished. ThreadEntry.Update rebuilds its visuals only when a signature built from every shaping
 * value changes. The following flag flows down to the entries: while the view sticks to the
 * bottom, older entries fade by age, and once the reader scrolls up a jump button appears and
 * every entry returns to full opacity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ListenTranslate.Core;

using static ListenTranslate.Windows.Ui;

namespace ListenTranslate.Windows;

/// <summary>The transcript as a chronological thread: one entry per caption
/// pair, the newest at the bottom. The view follows the latest line until the
/// reader scrolls away, then offers a button back to it.</summary>
internal sealed class ConversationThread : Grid
{
    /// <summary>
    /// Callback run by every entry when a caption is clicked or activated by key; it is handed
    /// unchanged to each ThreadEntry.
    /// </summary>
    private readonly Action<ConversationItem, CaptionLine?, MeetingTrack> inspect;
    private readonly ScrollViewer scroll;
    private readonly StackPanel entries;
    /// <summary>
    /// Keys compare by reference, so the lookup depends on the CaptionLine object itself and not on
    /// any Equals it may define.
    /// </summary>
    private readonly Dictionary<CaptionLine, ThreadEntry> views
        = new(ReferenceEqualityComparer.Instance);
    private readonly Button jump;
    private readonly TextBlock empty = Text("", "type.body");
    /// <summary>
    /// Starts true so that the first captions are scrolled into view.
    /// </summary>
    private bool following = true;

    public ConversationThread(Action<ConversationItem, CaptionLine?, MeetingTrack> inspect)
    {
        this.inspect = inspect;
        scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = true,
        };
        entries = new StackPanel { Margin = new Thickness(0, 26, 0, 12) };
        scroll.Content = entries;
        AutomationProperties.SetName(scroll, Localizer.T("我的字幕"));
        AutomationProperties.SetLiveSetting(scroll, AutomationLiveSetting.Polite);
        scroll.ScrollChanged += (_, e) =>
        {
            // A scroll with no change in content or viewport height comes from the reader, so
            // following is worked out again, with anything within 48 pixels of the bottom counting
            // as the end: ScrollableHeight 1000 and VerticalOffset 960 keeps following. Growth of
            // content or viewport instead pins the view to the end while following, so new
            // captions never break follow mode.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
                SetFollowing(scroll.VerticalOffset >= scroll.ScrollableHeight - 48);
            else if (following) scroll.ScrollToEnd();
        };
        // A resize changes the viewport, and pinning again here keeps the newest line in view.
        scroll.SizeChanged += (_, _) => { if (following) scroll.ScrollToEnd(); };
        Children.Add(scroll);

        // The canvas colour fades out at the top so scrolled content never
        // ends in a hard cut; repainted when the theme changes.
        var fade = new Rectangle
        {
            Height = 22,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Margin = new Thickness(0, 0, 12, 0),
        };
        fade.Loaded += (_, _) => PaintFade(fade);
        Theme.Changed += () => PaintFade(fade);
        Children.Add(fade);

        empty.FontSize = 17;
        Ink(empty, "textTertiary");
        empty.MaxWidth = 560;
        empty.HorizontalAlignment = HorizontalAlignment.Left;
        empty.VerticalAlignment = VerticalAlignment.Top;
        empty.Margin = new Thickness(0, 36, 0, 0);
        // Shares the grid cell with the scroll viewer as a top-left overlay; Sync sets its text
        // and shows it only when there are no items.
        Children.Add(empty);

        // Overlays the bottom-right corner and starts collapsed; SetFollowing shows it only while
        // the reader is away from the newest line.
        jump = Styled<Button>(new Button { Content = Row(6,
            Icon(Glyph.Down, 12, "onAccent"),
            new TextBlock { Text = Localizer.T("回到最新") }) }, "JumpButton");
        Tip(jump, Localizer.T("回到最新"), "Ctrl+↓");
        jump.HorizontalAlignment = HorizontalAlignment.Right;
        jump.VerticalAlignment = VerticalAlignment.Bottom;
        jump.Margin = new Thickness(0, 0, 16, 8);
        jump.Visibility = Visibility.Collapsed;
        jump.Click += (_, _) => Follow();
        Children.Add(jump);

        // Ctrl+Down does what the jump button does; being an input binding on this grid, it fires
        // only while focus is inside the thread.
        InputBindings.Add(new KeyBinding(new Command(Follow), Key.Down, ModifierKeys.Control));
    }

    private static void PaintFade(Rectangle fade)
    {
        // Falls back to white when the canvas resource is missing or is not a solid brush; the
        // gradient runs at 90 degrees from the opaque colour at the top to the same colour with
        // zero alpha.
        var canvas = (Application.Current.Resources["canvas"] as SolidColorBrush)?.Color
                     ?? Colors.White;
        fade.Fill = new LinearGradientBrush(canvas,
            Color.FromArgb(0, canvas.R, canvas.G, canvas.B), 90);
    }

    /// <summary>
    /// Repeated calls with the same value return early, so scroll events that do not cross the
    /// threshold cost no entry updates; a real change toggles the jump button and has every entry
    /// work out its fade again.
    /// </summary>
    private void SetFollowing(bool value)
    {
        if (following == value) return;
        following = value;
        jump.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        foreach (var entry in views.Values) entry.Recede(following);
    }

    /// <summary>
    /// Following is set first, so the button hides and entries fade by age at once; the scroll that
    /// follows lands at the bottom and keeps following true.
    /// </summary>
    private void Follow()
    {
        SetFollowing(true);
        scroll.ScrollToEnd();
    }

    /// <summary>
    /// Items must be in display order with the newest last; fontSize scales the lead caption size
    /// relative to 24.
    /// </summary>
    public void Sync(IReadOnlyList<ConversationItem> items, double fontSize,
                     bool showOriginal, bool traditional, string hint)
    {
        empty.Text = hint;
        empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The lead size is the width less 60, divided by 24, clamped to 22–46 and then scaled by
        // fontSize/24: width 900 gives 35, which fontSize 24 leaves unchanged. Before layout
        // ActualWidth is 0, so 300 is used, giving 10, which is clamped up to 22.
        var reference = Math.Max(300, ActualWidth);
        var idealFont = Math.Min(46, Math.Max(22, (reference - 60) / 24)) * fontSize / 24;
        var keep = new HashSet<CaptionLine>(ReferenceEqualityComparer.Instance);

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var seg = item.Segment;
            // The original line is the key, or the translation when there is no original; at least
            // one of the two must be non-null.
            var key = seg.Original ?? seg.Translation!;
            keep.Add(key);
            if (!views.TryGetValue(key, out var view))
            {
                view = new ThreadEntry(inspect);
                views[key] = view;
                // Inserting at i puts the new entry at its list position, and Math.Min keeps the
                // index within the panel's current count.
                entries.Children.Insert(Math.Min(i, entries.Children.Count), view);
                view.Appear();
            }
            else if (entries.Children.IndexOf(view) != i)
            {
                entries.Children.Remove(view);
                entries.Children.Insert(Math.Min(i, entries.Children.Count), view);
            }
            // The age passed below counts the items after this one, so the newest has age 0 and
            // the one before it age 1.
            var current = i == items.Count - 1;
            view.Update(item, current, i == 0, items.Count - 1 - i, idealFont,
                        showOriginal, traditional, following);
        }

        // Lines absent from this call lose both their panel child and their map entry; ToArray
        // snapshots the keys before the dictionary changes.
        foreach (var gone in views.Keys.Where(x => !keep.Contains(x)).ToArray())
        {
            entries.Children.Remove(views[gone]);
            views.Remove(gone);
        }
    }
}

/// <summary>One transcript line: a marker on the thread rail, a time stamp with
/// the speaker, and the caption pair with the original above the translation.
/// The live edge leads with a ring and a larger, bolder caption; earlier lines
/// recede in size and opacity. Either caption opens the word lookup.</summary>
internal sealed class ThreadEntry : Grid
{
    /// <summary>
    /// Set by Update; the click handlers read it at event time, so they always act on the latest
    /// segment.
    /// </summary>
    private ConversationItem? item;
    private readonly Rectangle line;
    private readonly Grid rail;
    private readonly TextBlock meta;
    private readonly TextBlock original;
    private readonly TextBlock translation;
    /// <summary>
    /// The translation is split into settled text followed by provisional text, which is drawn in a
    /// tertiary colour.
    /// </summary>
    private readonly Run stable, pending;
    private readonly TextBlock waiting, note;
    private readonly StackPanel content;
    private FrameworkElement? node;
    // Whether the rail holds the live ring, so the node is rebuilt only when that changes.
    private bool? wasCurrent;
    /// <summary>
    /// The number of newer items, set by Update and read by Recede.
    /// </summary>
    private int age;
    /// <summary>
    /// Null until the first Update, so the first call always builds.
    /// </summary>
    private string? signature;

    public ThreadEntry(Action<ConversationItem, CaptionLine?, MeetingTrack> inspect)
    {
        // The columns are the 16-wide rail, a 22-wide gap, and the caption content.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        ColumnDefinitions.Add(new ColumnDefinition());
        // The thread drawn down the rail; Update starts it lower on the first entry.
        line = new Rectangle { Width = 1, HorizontalAlignment = HorizontalAlignment.Center };
        line.SetResourceReference(Shape.FillProperty, "separator");
        rail = new Grid { Width = 16 };
        rail.Children.Add(line);
        Children.Add(rail);

        meta = new TextBlock { FontSize = 12 };
        original = new TextBlock { TextWrapping = TextWrapping.Wrap };
        translation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        translation.Inlines.Add(stable = new Run());
        translation.Inlines.Add(pending = new Run());
        AutomationProperties.SetLiveSetting(translation, AutomationLiveSetting.Polite);
        waiting = Text(Localizer.T("翻译中…"), "type.caption");
        Ink(waiting, "textTertiary");
        note = Text(Localizer.T("此段可能不完整"), "type.caption");
        Ink(note, "warning");

        content = new StackPanel();
        content.Children.Add(meta);
        content.Children.Add(original);
        content.Children.Add(translation);
        content.Children.Add(waiting);
        content.Children.Add(note);
        SetColumn(content, 2);
        Children.Add(content);

        // The original always belongs to the speaker's own track; the shown
        // line takes its track from whether it is the translation.
        MakeInspectable(original, () => item?.Segment.Original, MeetingTrack.Original, inspect);
        MakeInspectable(translation, () => item?.Segment.DisplayLine, null, inspect);
    }

    /// <summary>
    /// Fades the entry in from transparent while lifting it 6 pixels over 160 ms; under Reduce
    /// Motion nothing animates and the entry shows at once.
    /// </summary>
    public void Appear()
    {
        if (Theme.ReduceMotion) return;
        var rise = new TranslateTransform(0, 6);
        RenderTransform = rise;
        var t = TimeSpan.FromMilliseconds(160);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, t) { EasingFunction = ease });
        rise.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(6, 0, t) { EasingFunction = ease });
    }

    public void Recede(bool following)
    {
        // Older lines fade by age while the view follows the live edge; once the
        // reader scrolls back, or under high contrast, every line is fully opaque.
        var k = following && !SystemParameters.HighContrast ? age : 0;
        // At age 2 the translation is at 0.8 and the original at 0.9; the translation reaches its
        // 0.68 floor from age 4, and the original stays at 0.90 from age 2 on.
        translation.Opacity = Math.Max(0.68, 1 - 0.100 * k);
        original.Opacity = Math.Max(0.90, 1 - 0.050 * k);
    }

    public void Update(ConversationItem item, bool current, bool first, int age,
                       double lead, bool showOriginal, bool traditional, bool following)
    {
        this.item = item;
        var s = item.Segment;
        var multiple = item.MultipleSpeakers;
        var sourceLabel = item.SourceLabel;
        var mine = item.Mine;
        var target = item.TargetLanguage;
        var sourceLanguage = item.SourceLanguage;
        var streaming = item.Streaming;
        this.age = age;
        // Recede runs ahead of the signature check, so fading still follows age when the content
        // is unchanged; for that reason neither age nor following is part of the signature.
        Recede(following);
        var originalLine = s.Original; var translationLine = s.Translation; var display = s.DisplayLine;
        // The shown line is the original itself while no translation is shown.
        var sourceSide = display is not null && ReferenceEquals(display, originalLine);
        var completed = display?.IsFinal == true;
        // Every value that shapes this view joins the signature, so an unchanged
        // line skips the rebuild.
        var signature =
            $"{originalLine?.Stable}|{originalLine?.Provisional}|" +
            $"{translationLine?.Stable}|{translationLine?.Provisional}|" +
            $"{current}|{first}|{lead}|{showOriginal}|{multiple}|" +
            $"{originalLine?.Speaker ?? translationLine?.Speaker}|{streaming}|" +
            $"{completed}|{originalLine?.Interrupted}|{translationLine?.Interrupted}|" +
            $"{traditional}|{originalLine?.Language}|{translationLine?.Language}|" +
            $"{sourceLanguage}|{target}|{sourceLabel}|{s.Time}|{Theme.Version}";
        // Returning here skips all text and layout work, so any new value that affects the view
        // must join the string or the view goes stale.
        if (signature == this.signature) return;
        this.signature = signature;

        Margin = new Thickness(0, 0, 0, current ? 18 : 28);
        // On the first entry the rail line starts 11 pixels down instead of at the top.
        line.Margin = new Thickness(0, first ? 11 : 0, 0, 0);

        // The live edge gets a ring in its side's colour, earlier lines a small dot.
        if (wasCurrent != current)
        {
            wasCurrent = current;
            // The old marker is removed before the new one is added, so the rail holds the line
            // and at most one marker.
            if (node is not null) rail.Children.Remove(node);
            node = current
                ? LivePage.Ring(22, mine ? "speak" : "listen")
                : LivePage.Dot(7, 7.5);
            if (current) node.Margin = new Thickness(0);
            rail.Children.Add(node);
        }

        meta.Inlines.Clear();
        // Local time is formatted as 24-hour HH:mm with the invariant culture, whatever the user's
        // locale.
        var local = s.Time.ToLocalTime();
        var clock = new Run(local.ToString("HH:mm", CultureInfo.InvariantCulture))
        { FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal };
        clock.SetResourceReference(TextElement.ForegroundProperty,
            current ? (mine ? "speak" : "listen") : "textTertiary");
        meta.Inlines.Add(clock);
        // With several speakers the speaker id from the original, or else from the translation, is
        // shown; with no id, or with a single speaker, the source label is used.
        var speaker = multiple ? (originalLine?.Speaker ?? translationLine?.Speaker) is { } id
            ? Localizer.T("说话人 {0}", id) : sourceLabel
            : sourceLabel;
        // Appends the original-text marker when the shown line is the original, and the
        // recognising marker while the live line is still streaming and not final.
        var label = new Run(" · " + speaker + (sourceSide ? " · " + Localizer.T("原文") : "")
            + (current && streaming && !completed ? "  " + Localizer.T("正在识别") : ""));
        label.SetResourceReference(TextElement.ForegroundProperty, "textTertiary");
        meta.Inlines.Add(label);
        meta.Margin = new Thickness(0, 0, 0, current ? 10 : 6);

        // The original shows above the translation when asked for and when it
        // is not already the shown line.
        var oLanguage = originalLine?.LanguageOr(true, sourceLanguage) ?? sourceLanguage;
        original.Visibility = showOriginal && !sourceSide && originalLine?.Text is { Length: > 0 }
            ? Visibility.Visible : Visibility.Collapsed;
        original.Text = originalLine is null ? "" : ChineseScript.Display(originalLine.Text, oLanguage, traditional);
        // On the live line the original scales with the lead size, never below 15: lead 35 gives
        // 18.2. Earlier originals are fixed at 14.
        original.FontSize = current ? Math.Max(15, lead * 0.52) : 14;
        original.LineHeight = original.FontSize * 1.35;
        original.FontFamily = Theme.CaptionFont(oLanguage);
        original.FlowDirection = Direction(oLanguage);
        original.SetResourceReference(TextBlock.ForegroundProperty, "textSecondary");
        original.Margin = new Thickness(0, 0, 0, current ? 10 : 6);

        // When the shown line is the original, its language also serves as the shown language.
        var tLanguage = sourceSide ? oLanguage
                        : translationLine?.LanguageOr(false, target) ?? target;
        translation.Visibility = display?.Text is { Length: > 0 }
            ? Visibility.Visible : Visibility.Collapsed;
        stable.Text = display is null ? "" : ChineseScript.Display(display.Stable, tLanguage, traditional);
        pending.Text = display is null ? "" : ChineseScript.Display(display.Provisional, tLanguage, traditional);
        // Earlier translations take 60 percent of the lead size, at least 16: lead 35 gives 21.
        translation.FontSize = current ? lead : Math.Max(16, lead * 0.60);
        translation.LineHeight = translation.FontSize * (current ? 1.30 : 1.40);
        translation.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        translation.FontFamily = Theme.CaptionFont(tLanguage);
        translation.FlowDirection = Direction(tLanguage);
        translation.SetResourceReference(TextBlock.ForegroundProperty, "textPrimary");
        pending.SetResourceReference(TextElement.ForegroundProperty, "textTertiary");
        // Shows only while the original stands in for a translation that has not arrived: neither
        // side is final, the source language differs from the target, the item is still streaming,
        // and the original was not interrupted.
        waiting.Visibility = sourceSide && originalLine?.IsFinal != true && translationLine?.IsFinal != true
                             && oLanguage != target && streaming && originalLine?.Interrupted != true
            ? Visibility.Visible : Visibility.Collapsed;
        note.Visibility = originalLine?.Interrupted == true || translationLine?.Interrupted == true
            ? Visibility.Visible : Visibility.Collapsed;
        // Only the live line is announced, and only once its shown line is final; the signature
        // check keeps an unchanged final line from being announced on every Sync.
        if (current && display?.IsFinal == true) Motion.Announce(translation);

        // The live ring's halo pulses while the line is still being recognised;
        // under Reduce Motion it stays still.
        if (node is Grid pulse && pulse.Children.Count > 0
            && pulse.Children[0] is Ellipse halo)
        {
            if (current && streaming && !completed && !Theme.ReduceMotion)
                halo.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0.14, 0.05, TimeSpan.FromSeconds(1.1))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            else
            {
                // Passing null removes the pulse animation, so the local value 0.14 takes effect.
                halo.BeginAnimation(OpacityProperty, null);
                halo.Opacity = 0.14;
            }
        }
    }

    /// <summary>
    /// Wires a caption for lookup by mouse and keyboard; the line is read through a delegate each
    /// time an event fires.
    /// </summary>
    private void MakeInspectable(TextBlock text, Func<CaptionLine?> line, MeetingTrack? fixedTrack,
                      Action<ConversationItem, CaptionLine?, MeetingTrack> inspect)
    {
        text.Cursor = Cursors.Hand;
        text.Focusable = true;
        var help = Localizer.T("点击选词学习，实时字幕会继续。");
        text.ToolTip = help;
        AutomationProperties.SetHelpText(text, help);
        text.MouseLeftButtonUp += (_, e) =>
        {
            // With no fixed track, the track is Translation when the clicked line is the translation and
            // Original otherwise; an empty or missing line does nothing, but the click is still marked
            // handled.
            if (this.item is { } it && line() is { Text.Length: > 0 } value)
                inspect(it, value,
                        fixedTrack ?? (ReferenceEquals(value, it.Segment.Translation)
                                       ? MeetingTrack.Translation : MeetingTrack.Original));
            e.Handled = true;
        };
        text.KeyDown += (_, e) =>
        {
            // Space or Return activates the focused caption, and other keys pass through
            // unhandled.
            if (e.Key is Key.Space or Key.Return)
            {
                if (this.item is { } it && line() is { Text.Length: > 0 } value)
                    inspect(it, value, fixedTrack ?? (ReferenceEquals(value, it.Segment.Translation)
                        ? MeetingTrack.Translation : MeetingTrack.Original));
                e.Handled = true;
            }
        };
    }
}

/*
 * Pages through one intro panel per scenario by sliding a horizontal strip inside a clipped
 * viewport, driven by mouse drags, the wheel, Shift+wheel and Show calls from its owner. Gestures
 * never change the page themselves: Settle and Request raise Picked, and the page moves only when
 * the owner answers with Show, otherwise it snaps back. PageSwipe supplies the resistance and step
 * rules from the current index, page count and lock.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

// A horizontal pager of the three scenarios. Only the current page takes input;
// neighbours stay dimmed until a swipe commits.
sealed class ScenarioPager : Grid
{
    public event Action<Scenario>? Picked;
    public bool Locked { get; set; }

    readonly Grid viewport = new() { ClipToBounds = true, Background = Brushes.Transparent };
    readonly StackPanel strip = new() { Orientation = Orientation.Horizontal };
    readonly TranslateTransform shift = new();
    readonly Grid[] pages;
    readonly TextBlock hint = Ui.Text(Localizer.T("左右滑动切换场景"), "type.hint");
    /// <summary>
    /// Fires 160 ms after the last wheel event and ends the wheel gesture.
    /// </summary>
    readonly DispatcherTimer wheelQuiet = new() { Interval = TimeSpan.FromMilliseconds(160) };
    /// <summary>
    /// Stays -1 until the first Show, which Snap and Wheel treat as not yet placed.
    /// </summary>
    int index = -1;
    /// <summary>
    /// Offset added to the current page's resting position during a drag or wheel gesture.
    /// </summary>
    double drag;
    double wheelRaw;
    bool pressed;
    bool dragging;
    bool wheelCommitted;
    Point start;
    /// <summary>
    /// The last five (offset, tick) samples of a drag, used to estimate fling speed on release.
    /// </summary>
    readonly Queue<(double X, long T)> samples = new();
    /// <summary>
    /// Space to the right of each page. With an 800 px viewport the pitch is 848, so page 2 rests
    /// at x = -1696.
    /// </summary>
    const double Gap = 48;

    public ScenarioPager(FrameworkElement[] content, bool hintSeen)
    {
        RowDefinitions.Add(new());
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        pages = [.. content.Select(page => new Grid { Children = { page }, Margin = new(0, 0, Gap, 0) })];
        foreach (Grid page in pages) strip.Children.Add(page);
        strip.RenderTransform = shift;
        strip.HorizontalAlignment = HorizontalAlignment.Left;
        viewport.Children.Add(strip);
        Children.Add(viewport);
        hint.Margin = new(38, 8, 0, 0);
        hint.Visibility = hintSeen ? Visibility.Collapsed : Visibility.Visible;
        SetRow(hint, 1);
        Children.Add(hint);

        // Every page is as wide as the viewport; resizing re-snaps without animation so the
        // current page stays aligned.
        viewport.SizeChanged += (_, _) => { foreach (Grid page in pages) page.Width = viewport.ActualWidth; Snap(false); };
        viewport.PreviewMouseLeftButtonDown += Down;
        viewport.PreviewMouseMove += Move;
        viewport.PreviewMouseLeftButtonUp += Up;
        // If capture is lost mid-drag, the drag settles from its last offset as if released.
        viewport.LostMouseCapture += (_, _) =>
        {
            if (dragging) { dragging = pressed = false; Settle(drag); }
        };
        viewport.PreviewMouseWheel += (_, e) =>
        {
            // Shift+wheel steps a single page directly: wheel up asks for the previous page, wheel
            // down for the next.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { Request(index + (e.Delta > 0 ? -1 : 1)); e.Handled = true; }
        };
        wheelQuiet.Tick += (_, _) =>
        {
            wheelQuiet.Stop();
            // A wheel gesture that never crossed the commit distance is settled here with the
            // wheel step rule.
            if (!wheelCommitted) Settle(wheelRaw, wheel: true);
            wheelRaw = 0;
            wheelCommitted = false;
        };
    }

    /// <summary>
    /// Never below 1, so page math stays finite before layout.
    /// </summary>
    double PageWidth => Math.Max(1, viewport.ActualWidth);
    double Pitch => PageWidth + Gap;
    PageSwipe Rules => new(index, pages.Length, RightToLeft: false, Locked: Locked);

    public void HideHint() => hint.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The first call places the strip without animation; repeated calls for the current index do
    /// nothing.
    /// </summary>
    public void Show(int target)
    {
        if (target == index) return;
        bool first = index < 0;
        index = target;
        drag = 0;
        Snap(animate: !first);
    }

    void Request(int target)
    {
        // Locked, out-of-range or same-page requests only snap back.
        if (Locked || target < 0 || target >= pages.Length || target == index) { Snap(true); return; }
        Picked?.Invoke((Scenario)target);
        // The owner answers with Show from the render it queues; one that declines leaves the
        // index as it was, so once queued renders have run the strip snaps back.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => { if (index != target) Snap(true); });
    }

    void Snap(bool animate)
    {
        if (index < 0) return;
        // Pages other than the current one dim to 0.3, are marked offscreen for screen readers and
        // ignore hits.
        double destination = -index * Pitch + drag;
        if (animate && !Theme.ReduceMotion)
        {
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(destination, TimeSpan.FromMilliseconds(380))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }
        else
        {
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = destination;
        }

        for (int i = 0; i < pages.Length; i++)
        {
            bool current = i == index;
            pages[i].BeginAnimation(OpacityProperty, new DoubleAnimation(current ? 1 : 0.3, TimeSpan.FromMilliseconds(animate && !Theme.ReduceMotion ? 260 : 0)));
            AutomationProperties.SetIsOffscreenBehavior(pages[i], current ? IsOffscreenBehavior.Default : IsOffscreenBehavior.Offscreen);
            pages[i].IsHitTestVisible = current;
        }
    }

    void Follow(double offset)
    {
        // Any running snap animation is removed so the directly set position takes effect.
        drag = Rules.Resisted(offset, PageWidth);
        shift.BeginAnimation(TranslateTransform.XProperty, null);
        shift.X = -index * Pitch + drag;
    }

    void Settle(double moved, bool wheel = false)
    {
        // Wheel gestures judge the step against the smaller of the viewport width and a fixed cap.
        int direction = Rules.Step(moved, wheel ? Math.Min(PageWidth, 454.54545454545456) : PageWidth);
        drag = 0;
        if (direction != 0) Request(index + direction);
        else Snap(true);
    }

    /// <summary>
    /// Walks up from the event source; visual parents are used for visuals, logical parents for
    /// other elements such as text content.
    /// </summary>
    static bool Interactive(object? source)
    {
        for (DependencyObject? cursor = source as DependencyObject; cursor is not null;
             cursor = cursor is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(cursor) : LogicalTreeHelper.GetParent(cursor))
        {
            if (cursor is ButtonBase or TextBoxBase or ComboBox or System.Windows.Controls.Primitives.Thumb or Segmented) return true;
        }

        return false;
    }

    void Down(object sender, MouseButtonEventArgs e)
    {
        // A press on an interactive child (a button or text box) is not ours to drag.
        if (Interactive(e.OriginalSource)) return;
        pressed = true;
        dragging = false;
        start = e.GetPosition(viewport);
        samples.Clear();
    }

    void Move(object sender, MouseEventArgs e)
    {
        if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(viewport);
        double dx = position.X - start.X, dy = position.Y - start.Y;
        if (!dragging)
        {
            // A drag starts only after 14 px of horizontal movement that also exceeds the vertical
            // movement, so vertical scrolling and clicks pass through.
            if (Math.Abs(dx) < 14 || Math.Abs(dx) < Math.Abs(dy)) return;
            dragging = true;
            viewport.CaptureMouse();
        }
        samples.Enqueue((dx, Environment.TickCount64));
        while (samples.Count > 5) samples.Dequeue();
        Follow(dx);
        e.Handled = true;
    }

    void Up(object sender, MouseButtonEventArgs e)
    {
        if (!dragging) { pressed = false; return; }
        double dx = e.GetPosition(viewport).X - start.X;
        // Velocity is in px per ms over the sampled span. The release projects 200 ms ahead: dx
        // -150 at -1.2 px/ms settles as -390.
        double velocity = 0;
        if (samples.Count >= 2)
        {
            var first = samples.Peek();
            var last = samples.Last();
            long milliseconds = Math.Max(1, last.T - first.T);
            velocity = (last.X - first.X) / milliseconds;
        }
        dragging = pressed = false;
        viewport.ReleaseMouseCapture();
        Settle(dx + velocity * 200);
        e.Handled = true;
    }

    /// <summary>
    /// Returns false when the pointer is elsewhere or no page is shown. Once a gesture commits past
    /// half the width, further events only restart the quiet timer, so one continuous wheel
    /// movement moves at most one page.
    /// </summary>
    public bool Wheel(int delta)
    {
        if (!viewport.IsMouseOver || index < 0) return false;
        if (!wheelCommitted)
        {
            // The horizontal wheel's delta is not mirrored but the pager's coordinates are under
            // RTL, so the sign flips and the strip still moves the way the wheel tilts.
            double direction = FlowDirection == FlowDirection.RightToLeft ? -1 : 1;
            wheelRaw += -delta * direction;
            Follow(wheelRaw);
            if (Math.Abs(wheelRaw) > PageWidth * 0.5)
            {
                wheelCommitted = true;
                Settle(wheelRaw);
            }
        }
        wheelQuiet.Stop();
        wheelQuiet.Start();
        return true;
    }
}

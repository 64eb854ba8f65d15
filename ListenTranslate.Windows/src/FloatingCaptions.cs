/*
 * Shows the latest captions of one translation lane in a borderless, topmost, non-activating
 * window, in one of four forms: card, subtitles, transcript or ticker. Build creates the form's
 * elements, and Render fills them from the lane's transcript. Render skips all work while a
 * signature string of everything it depends on is unchanged, so any setting change clears that
 * signature to force a repaint. Placement is derived rather than dragged to size: Place fits the
 * window to the form and font, then snaps it to an edge or clamps a saved position. Saved
 * positions are keyed by the current monitor arrangement, and every change is persisted after a
 * one-second debounce.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ListenTranslate.Core;
using Forms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ListenTranslate.Windows;

/// <summary>
/// Hiding replaces closing until CloseForExit runs, so one instance lives for the whole session;
/// the caller must keep calling Render as captions change.
/// </summary>
sealed class FloatingCaptions : Window
{
    // Gap between the window edge and the panel, leaving room for its shadow.
    static readonly Thickness Outer = new(28, 16, 28, 40);
    /// <summary>
    /// Drop shadow under the scrim; ApplyOpacity removes it when the background is essentially
    /// invisible.
    /// </summary>
    static readonly DropShadowEffect panelShadow = Frozen(new DropShadowEffect
    { Color = Colors.Black, BlurRadius = 32, ShadowDepth = 12, Direction = 270, Opacity = 0.30 });
    // Per-letter contrast treatment, switched in step with the scrim's opacity.
    static readonly DropShadowEffect softShadow = Frozen(new DropShadowEffect
    { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 1, Direction = 270, Opacity = 0.35 });
    /// <summary>
    /// Zero-blur offsets pointing opposite ways (315 and 135 degrees); stacked on the two nested
    /// outline borders, they draw a hard dark edge on both sides of every glyph.
    /// </summary>
    static readonly DropShadowEffect hardDown = Frozen(new DropShadowEffect
    { Color = Colors.Black, BlurRadius = 0, ShadowDepth = 1.4, Direction = 315, Opacity = 0.90 });
    static readonly DropShadowEffect hardUp = Frozen(new DropShadowEffect
    { Color = Colors.Black, BlurRadius = 0, ShadowDepth = 1.4, Direction = 135, Opacity = 0.90 });
    static readonly DropShadowEffect softOutline = Frozen(new DropShadowEffect
    { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.70 });
    // Ticker spill gradient: most-recent edge (right) is the one that spills.
    static readonly LinearGradientBrush fade = Frozen(new LinearGradientBrush(
        new GradientStopCollection
        {
            new(Colors.Transparent, 0), new(Colors.Black, 0.08)
        }, 0));

    /// <summary>
    /// Owner of settings, lanes, meetings and the vocabulary tool; every setting read and write
    /// here goes through it.
    /// </summary>
    readonly MainWindow shell;
    /// <summary>
    /// Visual layers, back to front: ground is the scrim, edge a thin rim, and legible → outlineUp
    /// → outlineDown → form carries the shadow effects around the caption content.
    /// </summary>
    readonly Border ground = new();
    readonly Border edge = new() { BorderThickness = new Thickness(1), IsHitTestVisible = false };
    readonly Border form = new() { ClipToBounds = true };
    readonly Border legible = new();
    readonly Border outlineUp = new(), outlineDown = new();
    /// <summary>
    /// Hover bar holding all buttons; it starts invisible and ignores the mouse until ShowControls
    /// reveals it.
    /// </summary>
    readonly Border controls = new()
    {
        CornerRadius = new CornerRadius(10), Padding = new Thickness(4), Margin = new Thickness(8),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        Background = Frozen(new SolidColorBrush(MediaColor.FromArgb(0x9E, 0x00, 0x00, 0x00))),
        Opacity = 0, IsHitTestVisible = false
    };
    /// <summary>
    /// Delay before hiding the hover controls after the mouse leaves; restarting it on each leave
    /// means only the last leave counts.
    /// </summary>
    readonly DispatcherTimer hide = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// Debounce for saving preferences; Persist restarts it, so a burst of changes leads to one
    /// save a second after the last one.
    /// </summary>
    readonly DispatcherTimer save = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Control instances are rebuilt on each Localize call, so these fields always point at the
    /// current bar.
    /// </summary>
    Segmented mode;
    Slider opacity;
    Button styleButton, positionButton, smallerButton, largerButton, appearanceButton;
    ContextMenu menu;
    /// <summary>
    /// Form the current element tree was built for; Render compares it with the setting to rebuild
    /// after an outside change.
    /// </summary>
    OverlayStyle built;
    /// <summary>
    /// Only the elements belonging to the built form are non-null; Build clears the rest, and
    /// Render, Trim and the announcement depend on that.
    /// </summary>
    Tail source, previous, current;
    StackPanel thread;
    ScrollViewer scroller;
    DockPanel strip;
    Ellipse dot;
    Grid holder;
    TextBlock line, newest;
    ToggleButton lockButton;
    /// <summary>
    /// Key of the last painted state; null forces the next Render to repaint.
    /// </summary>
    string signature;
    // Caption announced last — drives one-shot announcement of new captions.
    CaptionLine announced;
    /// <summary>
    /// exiting lets Closing through for a real close; syncing keeps the slider's handler from
    /// writing back while ApplySettings sets the slider.
    /// </summary>
    bool exiting, syncing;

    /// <summary>
    /// Extended window style bits combined by SetStyle.
    /// </summary>
    const int WsExTransparent = 0x20;
    const int WsExToolWindow = 0x80;
    const int WsExLayered = 0x00080000;
    const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Settings live on the shell, so a change made in the main window is seen here on the next
    /// Render or ApplySettings.
    /// </summary>
    AppSettings Settings => shell.Settings;
    // Live under the dual-lane speech+caption arrangement: the incoming
    // caption lane owns the panel unless only the user is speaking.
    TranslationLane CurrentLane => Settings.EffectiveScenario == Scenario.InPerson
        && !shell.Incoming.Capturing
        && (shell.Outgoing.Capturing || shell.LastTurn == Turn.Mine)
        ? shell.Outgoing : shell.Incoming;
    /// <summary>
    /// While locked, the hover bar stays hidden, dragging and learning are refused, and the window
    /// lets mouse input through.
    /// </summary>
    public bool Locked { get; private set; }
    public event Action<bool> LockChanged;
    /// <summary>
    /// Zero until the native window exists; the placement helpers check for this and do nothing
    /// before the window is shown.
    /// </summary>
    nint Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    /// <summary>
    /// Frozen freezables are read-only and can be shared by many elements, which the static effects
    /// and brushes here rely on.
    /// </summary>
    static T Frozen<T>(T value) where T : System.Windows.Freezable
    { value.Freeze(); return value; }

    /// <summary>
    /// Only sets up state; nothing is placed until Open, because Place needs a native handle.
    /// </summary>
    public FloatingCaptions(MainWindow shell)
    {
        // Window setup: transparent, chromeless, topmost and never activated, so showing it does
        // not take focus from the program being captioned.
        this.shell = shell;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        Focusable = false;
        Theme.Attach(this);

        // The overlay sits over arbitrary content, so it is always dark with
        // light text — identical in Light and Dark application mode.
        foreach (var token in Theme.Tokens)
            if (Application.Current.Resources[$"Dark.{token}"] is MediaColor color)
            {
                // Each theme token present in the application's Dark set is copied as a frozen
                // brush into this window's own resources; lookups from inside the window find
                // these first.
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                Resources[token] = brush;
            }
        // A resource reference rather than a fixed brush, so the scrim follows the window's
        // overlay colour.
        ground.SetResourceReference(Border.BackgroundProperty, "overlayGround");
        outlineDown.Child = form;
        outlineUp.Child = outlineDown;
        legible.Child = outlineUp;

        // A small gap surrounds the panel so it reads as an independent card
        // rather than window chrome pinned to the screen edge.
        Content = new Grid { Margin = Outer, Children = { ground, edge, legible, controls } };
        // Build must come before Localize, because Localize reads the form to pick the style glyph
        // and which controls to show.
        Build();
        Localize();

        // Start size comes from the primary screen because no handle exists yet; Place refits once
        // the window is on its real monitor.
        var size = WindowSize(Forms.Screen.PrimaryScreen);
        Width = size.Width;
        Height = size.Height;
        // Tool-window and no-activate bits can only be set once the native window exists, which is
        // when SourceInitialized fires.
        SourceInitialized += (_, _) => SetStyle(WsExToolWindow | WsExNoActivate, true);
        MouseEnter += (_, _) => { hide.Stop(); ShowControls(true); };
        MouseLeave += (_, _) => { hide.Stop(); hide.Start(); };
        // The controls stay up while a menu from the bar is open or the mouse has come back.
        hide.Tick += (_, _) => { hide.Stop(); if (menu == null && !IsMouseOver) ShowControls(false); };
        save.Tick += (_, _) => { save.Stop(); shell.SavePreferences(); };
        MouseLeftButtonDown += Drag;
        // Monitor or resolution changes re-run Place through the dispatcher, so the position is
        // recomputed on the window's thread for the new screen layout.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged +=
            (_, _) => Dispatcher.BeginInvoke(() => { if (IsVisible) Place(); });
        // Closing is turned into hiding unless CloseForExit set exiting, so the window object and
        // its state survive being closed.
        Closing += (_, e) => { if (!exiting) { e.Cancel = true; Hide(); } };
    }

    /// <summary>
    /// Placement preset for the current monitor arrangement; the global setting is used only when
    /// this arrangement has no saved entry.
    /// </summary>
    FloatingPosition Position =>
        Settings.FloatingPlacements.TryGetValue(Arrangement(), out var placement)
            ? placement.Position : Settings.FloatingPosition;

    /// <summary>
    /// Menu title of each form, run through the localizer; the fallback arm covers the card form.
    /// </summary>
    internal static string StyleTitle(OverlayStyle style) => style switch
    {
        OverlayStyle.Subtitles => Localizer.T("字幕条"),
        OverlayStyle.Transcript => Localizer.T("滚动记录"),
        OverlayStyle.Ticker => Localizer.T("单行"),
        _ => Localizer.T("卡片")
    };

    internal static string StyleDetail(OverlayStyle style) => style switch
    {
        OverlayStyle.Subtitles => Localizer.T("像视频字幕，居中，背景可完全透明"),
        OverlayStyle.Transcript => Localizer.T("侧边长条，可回看最近几句"),
        OverlayStyle.Ticker => Localizer.T("一行细条，占用最少"),
        _ => Localizer.T("原文与最近两句译文")
    };

    /// <summary>
    /// Icon for each form, shown on the style button.
    /// </summary>
    static string StyleGlyph(OverlayStyle style) => style switch
    {
        OverlayStyle.Subtitles => Glyph.Subtitles,
        OverlayStyle.Transcript => "\uE90D",
        OverlayStyle.Ticker => "\uE738",
        _ => "\uE90E"
    };

    // Panel size by form: (width, height, corner radius).
    static (double Width, double Height, double Radius) Panel(OverlayStyle style) => style switch
    {
        OverlayStyle.Subtitles => (960, 160, 14),
        OverlayStyle.Transcript => (420, 560, 18),
        OverlayStyle.Ticker => (720, 56, 22),
        _ => (820, 190, 22)
    };

    // (Re)build the content for the selected form; the chosen form shows the
    // existing caption text.
    void Build()
    {
        // Everything from the old form is dropped first, so a field left null means that part is
        // absent from the new form.
        built = Settings.OverlayStyle;
        signature = null;     // force a repaint into the new form
        source = previous = current = null;
        thread = null; scroller = null; strip = null; dot = null; holder = null;
        line = newest = null;

        // The radius is applied to the clip border, the scrim and the rim together so their
        // corners line up.
        var (width, height, radius) = Panel(built);
        form.CornerRadius = ground.CornerRadius = edge.CornerRadius = new CornerRadius(radius);
        switch (built)
        {
            // Subtitles use two Tails, source and current, each capped at two lines, both centred.
            case OverlayStyle.Subtitles:
                // Bottom-anchored deck: full-speed line stacked over a dimmer
                // translation, conference-style.
                source = new Tail(2, TextAlignment.Center) { Margin = new Thickness(0, 0, 0, 6) };
                current = new Tail(2, TextAlignment.Center);
                form.Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(26, 14, 26, 14),
                    Children = { source, current }
                };
                break;
            case OverlayStyle.Transcript:
                // The top margin of 52 leaves room for the hover bar over the first entries.
                thread = new StackPanel { Margin = new Thickness(20, 52, 20, 16) };
                scroller = new ScrollViewer
                {
                    Content = thread,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Focusable = false
                };
                form.Child = scroller;
                break;
            case OverlayStyle.Ticker:
                // Ticker: a status dot docked left, then a clipping grid holding a single
                // unwrapped line that Trim aligns and masks.
                dot = new Ellipse
                {
                    Width = 7, Height = 7, Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                line = new TextBlock { TextWrapping = TextWrapping.NoWrap, FontWeight = FontWeights.Medium,
                    VerticalAlignment = VerticalAlignment.Center };
                line.SetResourceReference(TextBlock.ForegroundProperty, "overlayInk");
                holder = new Grid { ClipToBounds = true, Children = { line } };
                // Fade only what actually spills off the tail.
                holder.SizeChanged += (_, _) => Trim();
                DockPanel.SetDock(dot, Dock.Left);
                strip = new DockPanel { Margin = new Thickness(18, 0, 18, 0), Children = { dot, holder } };
                form.Child = strip;
                break;
            // Card, the fallback form: original, the previous caption, and the current caption
            // capped at three lines.
            default:
                source = new Tail(2, TextAlignment.Left) { Margin = new Thickness(0, 0, 0, 8) };
                previous = new Tail(2, TextAlignment.Left) { Margin = new Thickness(0, 0, 0, 8) };
                current = new Tail(3, TextAlignment.Left);
                form.Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(22, 16, 22, 16),
                    Children = { source, previous, current }
                };
                break;
        }

        // Marks the prominent caption text as a polite live region, so screen readers report
        // changes without interrupting.
        if (current != null)
            AutomationProperties.SetLiveSetting(current.Text, AutomationLiveSetting.Polite);
        if (line != null)
            AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
    }

    // Switch the overlay between Card, Subtitles, Transcript and Ticker,
    // rebuilding and refitting live.
    internal void SetForm(OverlayStyle style)
    {
        // The old form is read before it is overwritten, because Refit needs to know whether the
        // transcript was involved.
        var previous = Settings.OverlayStyle;
        Settings.OverlayStyle = style;
        // The free-drag middle anchor and the transcript's side anchor are
        // disjoint coordinate systems, so entering transcript starts it at the
        // default side position rather than dragging a middle position sideways.
        if (style == OverlayStyle.Transcript
            && Settings.FloatingPlacements.TryGetValue(Arrangement(), out var placement))
            placement.SideX = placement.SideY = null;
        // Order matters: rebuild elements, update controls, resize and reposition, then repaint
        // into the new elements and save.
        Build();
        ShowForm();
        // The bottom edge is kept only between non-transcript forms, because the transcript uses
        // its own side anchor instead of the shared one.
        Refit(keepBottom: previous != OverlayStyle.Transcript && style != OverlayStyle.Transcript);
        Render();
        Persist();
        // The shell repaints its own views too, so they reflect the changed form.
        shell.RequestRender();
    }

    // Live-apply the persisted style/opacity/size.
    internal void ApplySettings()
    {
        // syncing is cleared in finally so one failed assignment cannot leave the slider
        // permanently ignored.
        syncing = true;
        try { opacity.Value = Settings.FloatingOpacity; }
        finally { syncing = false; }
        ApplyOpacity();
        // SetForm runs only when the form actually changed, avoiding a rebuild and a save on every
        // settings sync.
        if (built != Settings.OverlayStyle) SetForm(Settings.OverlayStyle);
    }

    /// <summary>
    /// Builds a new control bar in the current UI language and resets the window title; safe to
    /// call again after a language change because every control is recreated.
    /// </summary>
    public void Localize()
    {
        Title = Localizer.T("悬浮字幕");
        // The style menu marks the current form as checked, and picking any entry calls SetForm.
        styleButton = Ui.IconButton(StyleGlyph(Settings.OverlayStyle),
            Localizer.T("悬浮字幕样式"), () => Choose(styleButton,
                Enum.GetValues<OverlayStyle>().Select(x => (StyleTitle(x), StyleDetail(x),
                    x == Settings.OverlayStyle, (Action)(() => SetForm(x))))));
        mode = new Segmented(Localizer.T("显示内容"),
            Localizer.T("我的字幕"), Localizer.T("双语"), Localizer.T("原文"));
        mode.Select((int)Settings.FloatingMode);
        // The segment index is cast straight to FloatingMode, so segment order must match the
        // enum's order.
        mode.Changed += index =>
        {
            Settings.FloatingMode = (FloatingMode)index;
            signature = null;
            Render();
            Persist();
        };
        // Font steps of 2 points; Resize clamps the result.
        smallerButton = Ui.IconButton(Glyph.Smaller, Localizer.T("缩小字幕"), () => Resize(-2));
        largerButton = Ui.IconButton(Glyph.Larger, Localizer.T("放大字幕"), () => Resize(2));
        appearanceButton = Ui.IconButton(Glyph.Equalizer, VocabularyText.Get("字幕与外观", "Captions and appearance"),
            ChooseAppearance);
        opacity = new Slider
        {
            Minimum = 0, Maximum = 1, Width = 72, Value = Settings.FloatingOpacity,
            // Fine steps for adjusting the background opacity.
            SmallChange = 0.05, LargeChange = 0.1,
            VerticalAlignment = VerticalAlignment.Center, Focusable = false
        };
        Ui.Tip(opacity, Localizer.T("背景不透明度"));
        // Values are rounded to two decimals before saving; a value set during ApplySettings is
        // ignored here, because syncing is true.
        opacity.ValueChanged += (_, e) =>
        {
            if (syncing) return;
            Settings.FloatingOpacity = Math.Round(e.NewValue, 2);
            ApplyOpacity();
            Persist();
            shell.RequestRender();
        };
        // Each entry is checked when it matches the current arrangement's preset; choosing one
        // records it and moves the window right away.
        positionButton = Ui.IconButton("\uE8CB", Localizer.T("位置"), () => Choose(positionButton,
            new[] { (FloatingPosition.Bottom, Localizer.T("屏幕底部")),
                    (FloatingPosition.Top, Localizer.T("屏幕顶部")),
                    (FloatingPosition.Free, Localizer.T("自由拖动")) }
            .Select(x => (x.Item2, (string)null, x.Item1 == Position, (Action)(() =>
            {
                Remember(x.Item1);
                Place();
            })))));
        // Locking lets clicks pass through to the window beneath.
        lockButton = Ui.Tip(Ui.Styled(new ToggleButton
        {
            Content = Glyph.Lock,
            Focusable = false,
            IsChecked = Locked
        }, "IconToggle"), Localizer.T("锁定：点击穿透到下方窗口"), "Ctrl+Shift+K");
        // The handler reads the toggle's new state, so the button and the Locked property stay in
        // step.
        lockButton.Click += (_, _) => SetLocked(lockButton.IsChecked == true);
        var learnButton = Ui.IconButton(Glyph.Dictionary,
            VocabularyText.Get("选词学习（翻译会继续）", "Learn an expression (translation continues)"),
            InspectLatest);
        var closeButton = Ui.IconButton(Glyph.Close, Localizer.T("关闭悬浮字幕（不会停止听译）"), Hide);
        // None of the bar's controls can take keyboard focus, in line with the window never being
        // activated.
        foreach (var button in new Control[]
        {
            styleButton, smallerButton, largerButton, appearanceButton, positionButton,
            learnButton, closeButton
        })
            button.Focusable = false;
        // Range(0, 3) matches the three options passed to Segmented above.
        foreach (var index in Enumerable.Range(0, 3)) mode.Option(index).Focusable = false;
        // All controls on one reflowing line inside the panel, independent of
        // the style's own corner radius so no container edge is clipped.
        var layout = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        foreach (FrameworkElement item in new FrameworkElement[]
        {
            styleButton, mode, smallerButton, largerButton, opacity, positionButton,
            appearanceButton, learnButton, lockButton, closeButton
        })
        {
            item.Margin = new Thickness(2);
            item.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(item);
        }
        controls.Child = layout;
        // The bar is laid out for the current form, and the scrim is applied again for the new
        // controls.
        ShowForm();
        ApplyOpacity();
        // Force a repaint so a new language does not keep the previous wording.
        signature = null;
    }

    // Compact forms hide the inline controls behind the appearance menu.
    void ShowForm()
    {
        // Transcript and ticker hide the mode, size, opacity and position controls and show only
        // the appearance button, which offers the same choices as one menu.
        styleButton.Content = StyleGlyph(Settings.OverlayStyle);
        var compact = Settings.OverlayStyle is OverlayStyle.Transcript or OverlayStyle.Ticker;
        foreach (var item in new FrameworkElement[] { mode, smallerButton, largerButton, opacity, positionButton })
            item.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        appearanceButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
    }

    // All secondary adjustments live behind one control. Each action is
    // one-shot: the menu closes after a choice.
    void ChooseAppearance()
    {
        // Entry order in the menu: display mode, font size, background strength, then position
        // presets.
        var items = new List<(string, string, bool, Action)>
        {
            (Localizer.T("我的字幕"), null, Settings.FloatingMode == FloatingMode.MyCaptions,
                () => Apply(FloatingMode.MyCaptions)),
            (Localizer.T("双语"), null, Settings.FloatingMode == FloatingMode.Both,
                () => Apply(FloatingMode.Both)),
            (Localizer.T("原文"), null, Settings.FloatingMode == FloatingMode.Original,
                () => Apply(FloatingMode.Original)),
            (Localizer.T("放大字幕"), null, false, () => Resize(2)),
            (Localizer.T("缩小字幕"), null, false, () => Resize(-2)),
            // Background transparency alone: darker dims it, lighter clears it
            // down to fully transparent.
            (VocabularyText.Get("背景更深", "Darker background"), null, false,
                () => Adjust(0.1)),
            (VocabularyText.Get("背景更透明", "More transparent background"), null, false,
                () => Adjust(-0.1))
        };
        // The transcript keeps its own side anchor, so it offers no presets.
        if (Settings.OverlayStyle != OverlayStyle.Transcript)
            items.AddRange(Enum.GetValues<FloatingPosition>().Select(value =>
                (value == FloatingPosition.Top ? Localizer.T("屏幕顶部")
                    : value == FloatingPosition.Bottom ? Localizer.T("屏幕底部") : Localizer.T("自由拖动"),
                (string)null, Position == value, (Action)(() =>
                {
                    Remember(value);
                    Place();
                }))));
        Choose(appearanceButton, items);
    }

    /// <summary>
    /// Keeps the segmented control in step when the mode changes from the appearance menu.
    /// </summary>
    void Apply(FloatingMode value)
    {
        Settings.FloatingMode = value;
        mode.Select((int)value);
        signature = null;
        Render();
        Persist();
    }

    /// <summary>
    /// Changes the slider rather than the setting, so its ValueChanged handler does the rounding,
    /// repaint and save; for example 0.95 + 0.1 becomes 1.
    /// </summary>
    void Adjust(double delta) =>
        opacity.Value = Math.Clamp(Settings.FloatingOpacity + delta, 0, 1);

    /// <summary>
    /// One menu helper for all pickers: each item runs its action on click, and the open menu is
    /// kept in menu so the hide timer keeps the controls visible meanwhile.
    /// </summary>
    void Choose(FrameworkElement target, IEnumerable<(string Title, string Detail, bool Checked, Action Run)> items)
    {
        var open = new ContextMenu
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom
        };
        foreach (var (title, detail, isChecked, run) in items)
        {
            var item = new MenuItem { Header = title, IsChecked = isChecked, ToolTip = detail };
            item.Click += (_, _) => run();
            open.Items.Add(item);
        }
        open.Closed += (_, _) =>
        {
            // Clears the field only if no newer menu has replaced this one, then starts the hide
            // delay if the mouse is already gone.
            if (menu == open) menu = null;
            if (!IsMouseOver) { hide.Stop(); hide.Start(); }
        };
        menu = open;
        open.IsOpen = true;
    }

    // Learn from the latest caption of the current lane; unavailable while
    // the overlay is locked.
    void InspectLatest()
    {
        // Picks the newest caption in the shown language; with no translation yet it falls back to
        // the newest original and flags it as original, so the right track and language are
        // captured.
        if (Locked) return;
        var transcript = CurrentLane.Transcript;
        var original = Settings.FloatingMode == FloatingMode.Original;
        var caption = (original ? transcript.Original : transcript.Translation).LastOrDefault();
        if (caption == null)
        {
            caption = transcript.Original.LastOrDefault();
            original = true;
        }
        if (caption != null) shell.Vocabulary.Inspect(Capture(transcript, caption, original));
    }

    VocabularySelection Capture(Transcript transcript, CaptionLine caption, bool original)
    {
        // The transcript's identity decides the direction, and the direction decides which
        // configured language and which speak/listen tag go with the selection.
        var outgoing = transcript == shell.Outgoing.Transcript;
        var configuration = Settings.Configuration;
        return VocabularySelection.Capture(transcript, caption,
            original ? MeetingTrack.Original : MeetingTrack.Translation,
            shell.Meetings.Active?.Id,
            original
                ? (outgoing ? configuration.OutgoingSource : configuration.IncomingSource)
                : (outgoing ? configuration.SpeechLanguage : configuration.CaptionLanguage),
            Settings.TraditionalChinese, outgoing ? "speak" : "listen");
    }

    // Right-click a caption: pin it and then learn a selected expression
    // from the row that opens. Unavailable while the overlay is locked.
    void LearnMenu(FrameworkElement target, CaptionLine caption, bool original, Transcript transcript)
    {
        // Blank captions get no menu, which also clears a menu left on a reused element from an
        // earlier render.
        if (caption == null || string.IsNullOrWhiteSpace(caption.Text))
        {
            target.ContextMenu = null;
            return;
        }
        // The snapshot is taken now, so the menu acts on the sentence that was shown even if newer
        // captions arrive before the click.
        var snapshot = Capture(transcript, caption, original);
        var learn = new MenuItem { Header = VocabularyText.Get("选词学习…", "Learn an expression…") };
        // Lock is checked at click time, since the overlay may be locked after the menu was
        // attached.
        learn.Click += (_, _) => { if (!Locked) shell.Vocabulary.Inspect(snapshot); };
        target.ContextMenu = new ContextMenu { Items = { learn } };
        target.ToolTip = VocabularyText.Get("右键固定这句，再选词收藏或解析。",
            "Right-click to hold this sentence, then save or explain an expression.");
    }

    /// <summary>
    /// Lock overrides any request to show, so the bar never appears over a click-through window.
    /// </summary>
    void ShowControls(bool show)
    {
        show = show && !Locked;
        controls.Opacity = show ? 1 : 0;
        controls.IsHitTestVisible = show;
    }

    // The scrim owns readability: content sits directly on it, with the
    // classic big-screen-caption shadow, not inside a frosted card.
    void ApplyOpacity()
    {
        // Worked example at 0.5: ground opacity 0.5, rim alpha round(255 × (0.05 + 0.04)) = 23,
        // and since 0.5 ≥ 0.45 the text gets only the soft shadow.
        var value = Settings.FloatingOpacity;
        var empty = value <= 0.02;
        // The scrim never goes below 0.01, so its area keeps some alpha; fully transparent pixels
        // of a per-pixel-alpha window pass the mouse through, which would stop hover and dragging.
        ground.Opacity = Math.Max(value, 0.01);
        ground.Effect = empty ? null : panelShadow;
        // At 0.02 or below the rim and panel shadow are removed, so a fully clear background
        // leaves no visible outline.
        edge.BorderBrush = empty ? null : Frozen(new SolidColorBrush(MediaColor.FromArgb(
            (byte)Math.Round(255 * (0.10 * value + 0.04)), 255, 255, 255)));
        // Over a thin scrim a hard dark outline keeps the text readable; a
        // denser scrim only needs a soft shadow.
        var thin = value < 0.45;
        // Thin scrims turn on both hard outlines plus the wider soft outline; denser ones clear
        // the hard outlines and use the small soft shadow.
        outlineDown.Effect = thin ? hardDown : null;
        outlineUp.Effect = thin ? hardUp : null;
        legible.Effect = thin ? softOutline : softShadow;
    }

    void Resize(double step)
    {
        // The font stays between 16 and 48 points; a step past either limit leaves the value
        // unchanged and the method stops before refitting or saving.
        var value = Math.Clamp(Settings.FloatingFontSize + step, 16, 48);
        if (value == Settings.FloatingFontSize) return;
        Settings.FloatingFontSize = value;
        signature = null;
        // The font size changes the window height, so the window is refitted keeping a free
        // position's bottom edge.
        Refit(keepBottom: true);
        Render();
        Persist();
    }

    // Position, size and style changes are saved after a short debounce, so
    // font-step zooms are coalesced.
    void Persist()
    {
        save.Stop();
        save.Start();
    }

    /// <summary>
    /// Used by the shell's toggle command; hiding leaves the lanes running.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible) Hide();
        else Open();
    }

    public void Open()
    {
        // Place and Render run on every call, so calling Open on a visible window re-snaps it and
        // refreshes it.
        if (!IsVisible)
        {
            Show();
            // Force a repaint so reopening never shows a stale frame.
            signature = null;
        }
        Place();
        Render();
    }

    public void CloseForExit()
    {
        // Must be set before Close, otherwise the Closing handler cancels the close and only hides
        // the window.
        exiting = true;
        Close();
    }

    public void SetLocked(bool locked)
    {
        // Locking a hidden overlay shows it first, so there is a native window to restyle.
        if (locked && !IsVisible) Open();
        Locked = locked;
        // Updates the toggle too, since locking may come from elsewhere, such as the shortcut
        // shown in its tooltip.
        lockButton.IsChecked = locked;
        // WS_EX_LAYERED is set before making the window transparent to input;
        // unlocking removes only WS_EX_TRANSPARENT.
        if (locked) SetStyle(WsExLayered, true);
        // The transparent bit is set or cleared on every call, while the layered bit, once set, is
        // left on.
        SetStyle(WsExTransparent, locked);
        ShowControls(false);
        // Subscribers hear about both locking and unlocking.
        LockChanged?.Invoke(locked);
    }

    public void Render()
    {
        // Hidden windows skip all work; Open clears the signature so the first render after
        // showing always paints.
        if (!IsVisible) return;
        // Rebuilds if the form setting was changed without going through SetForm.
        if (built != Settings.OverlayStyle)
        {
            Build();
            ShowForm();
        }

        var lane = CurrentLane;
        var transcript = lane.Transcript;
        var configuration = Settings.Configuration;
        // Chinese tunes to the chosen script variant; every other language
        // passes through untouched.
        var traditional = Settings.TraditionalChinese;
        // Caption languages follow the lane's direction.
        var sourceLanguage = lane.Outgoing ? configuration.OutgoingSource : configuration.IncomingSource;
        var targetLanguage = lane.Outgoing ? configuration.SpeechLanguage : configuration.CaptionLanguage;
        // A caption's own language wins, with the lane's configured language as fallback; a null
        // line yields null.
        string LanguageOf(CaptionLine line, bool isOriginal) =>
            line?.LanguageOr(isOriginal, isOriginal ? sourceLanguage : targetLanguage);
        string Shown(CaptionLine line, bool isOriginal) =>
            line == null ? "" : ChineseScript.Display(line.Text, LanguageOf(line, isOriginal), traditional);
        var mode = Settings.FloatingMode;
        var size = Settings.FloatingFontSize;
        var live = lane.Phase == LanePhase.Listening;
        // Signature of every input to the paint: form, mode, size, script, languages, the
        // transcript object's identity hash and revision, live state, UI language and theme
        // version. Matching the last one means nothing visible changed.
        var text = $"{built}|{mode}|{size}|{traditional}|{targetLanguage}|"
            + $"{sourceLanguage}|{RuntimeHelpers.GetHashCode(transcript)}:{transcript.Revision}|"
            + $"{live}|{Localizer.Language}|{Theme.Version}";
        if (text == signature) return;
        signature = text;

        // Original text becomes the prominent line in Original mode, and also when nothing has
        // been translated yet but originals exist.
        var original = mode == FloatingMode.Original
            || transcript.Translation.Count == 0 && transcript.Original.Count > 0;
        var captions = original ? transcript.Original : transcript.Translation;
        var latest = captions.LastOrDefault();
        // The line above becomes a lower-contrast translation of the same
        // line when a prominent caption is on screen with another language.
        var latestOriginal = mode == FloatingMode.Both && !original
            ? transcript.Original.LastOrDefault() : null;
        var placeholder = Localizer.T("开始听译后，字幕会显示在这里。");
        // The placeholder stands in only for the prominent line; secondary lines with no caption
        // render as "", which Tail.Show collapses.
        var latestText = latest == null ? placeholder : Shown(latest, original);

        switch (built)
        {
            case OverlayStyle.Subtitles:
                // Secondary original at 58% of the font size but never below 13, for example 15.08
                // at size 26, under a main line at 105%.
                source.Show(Shown(latestOriginal, true), LanguageOf(latestOriginal, true),
                    Math.Max(13, size * 0.58), FontWeights.Medium, 0.86);
                current.Show(latestText, LanguageOf(latest, original), size * 1.05,
                    FontWeights.SemiBold, 1);
                LearnMenu(source, latestOriginal, true, transcript);
                LearnMenu(current, latest, original, transcript);
                break;
            case OverlayStyle.Transcript:
                RenderTranscript(transcript, original, mode == FloatingMode.Both && !original, size,
                    Shown, LanguageOf, placeholder);
                break;
            case OverlayStyle.Ticker:
                // One line, spilling off the most-recent (right) tail; a dot
                // carries the speaking state since the line never pauses.
                strip.FlowDirection = Ui.Direction(LanguageOf(latest, original));
                line.Text = latestText;
                line.FontSize = Math.Max(14, size * 0.68);
                line.FontFamily = Theme.CaptionFont(LanguageOf(latest, original));
                // The dot uses the call-to-action colour at full opacity while the lane is
                // translating, otherwise the ink colour at 0.4.
                dot.SetResourceReference(Shape.FillProperty, live ? "cta" : "overlayInk");
                dot.Opacity = live ? 1.0 : 0.4;
                // Trim runs after the text and font are set, because it measures the new text.
                Trim();
                LearnMenu(line, latest, original, transcript);
                break;
            default:
                source.Show(Shown(latestOriginal, true), LanguageOf(latestOriginal, true),
                    Math.Max(13, size * 0.62), FontWeights.Normal, 0.72);
                var prior = original ? transcript.Original : transcript.Translation;
                // With fewer than two captions there is no earlier line, and that Tail collapses.
                var earlier = prior.Count > 1 ? prior[^2] : null;
                previous.Show(Shown(earlier, original), LanguageOf(earlier, original),
                    size * 0.8, FontWeights.Medium, 0.58);
                // The main card line gets a line height of 1.4 × size instead of Tail's default
                // 1.3.
                current.Show(latestText, LanguageOf(latest, original), size, FontWeights.SemiBold,
                    1, size * 1.4);
                LearnMenu(source, latestOriginal, true, transcript);
                LearnMenu(previous, earlier, original, transcript);
                LearnMenu(current, latest, original, transcript);
                break;
        }

        // Each finalised caption is announced once; an interim caption, or the same final caption
        // painted again, is not announced.
        if (latest != null && latest.IsFinal && latest != announced)
        {
            announced = latest;
            // The announced element is the first that exists for the built form: current caption
            // text, ticker line, or newest transcript entry.
            if ((current?.Text ?? line ?? newest) is { } target)
                Motion.Announce(target);
        }
    }

    void RenderTranscript(Transcript transcript, bool original, bool both, double size,
        Func<CaptionLine, bool, string> shown, Func<CaptionLine, bool, string> language, string placeholder)
    {
        // Keeps segments that have the prominent text, or in bilingual mode at least an original,
        // then only the last ten.
        var segments = transcript.Segments.Where(x =>
            (original ? x.Original : x.Translation) != null || both && x.Original != null)
            .TakeLast(10).ToList();
        // The list is rebuilt from scratch on each paint, and newest is reset so a stale element
        // is never announced.
        thread.Children.Clear();
        newest = null;
        if (segments.Count == 0)
            thread.Children.Add(Caption(placeholder, null, 15, FontWeights.Normal, 0.7));
        for (var index = 0; index < segments.Count; index++)
        {
            var item = segments[index];
            // Age 0 is the newest entry; opacity drops by 0.1 per step with a floor of 0.62, so
            // age 3 gives 0.7 and age 4 or older gives 0.62.
            var age = segments.Count - 1 - index;
            var block = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, age == 0 ? 0 : 14),
                Opacity = Math.Max(0.62, 1 - age * 0.1)
            };
            // Entry timestamp in local time, formatted with the invariant culture so it reads the
            // same in every UI language.
            block.Children.Add(Caption(item.Time.ToLocalTime().ToString("HH:mm",
                System.Globalization.CultureInfo.InvariantCulture),
                null, 11, FontWeights.Medium, 0.55));
            if (both && item.Original is { } source)
            {
                var caption = Caption(shown(source, true), language(source, true),
                    Math.Max(12, size * 0.5), FontWeights.Normal, 0.7);
                LearnMenu(caption, source, true, transcript);
                block.Children.Add(caption);
            }
            if ((original ? item.Original : item.Translation) is { } prominent)
            {
                // The newest entry's main line is larger and bolder: at size 26 it is 21.32 points
                // semibold, older ones 17.16 regular.
                var caption = Caption(shown(prominent, original), language(prominent, original),
                    age == 0 ? size * 0.82 : size * 0.66,
                    age == 0 ? FontWeights.SemiBold : FontWeights.Normal, 1);
                LearnMenu(caption, prominent, original, transcript);
                if (age == 0)
                {
                    AutomationProperties.SetLiveSetting(caption, AutomationLiveSetting.Polite);
                    newest = caption;
                }
                block.Children.Add(caption);
            }
            thread.Children.Add(block);
        }
        // Keeps the newest entry in view after the rebuild.
        scroller.ScrollToEnd();
    }

    static TextBlock Caption(string text, string language, double size, FontWeight weight, double opacity)
    {
        // Line height is 1.3 × size rounded, with block stacking, so every line in a caption gets
        // the same height.
        var block = new TextBlock
        {
            Text = text, FontSize = size, LineHeight = Math.Round(size * 1.3),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, FontWeight = weight,
            Opacity = opacity, TextWrapping = TextWrapping.Wrap,
            FontFamily = Theme.CaptionFont(language)
        };
        block.FlowDirection = Ui.Direction(language);
        block.SetResourceReference(TextBlock.ForegroundProperty, "overlayInk");
        return block;
    }

    // Ticker: mask only when the line actually spills; short lines stay
    // left-aligned, overflowing ones align right so the newest words show.
    void Trim()
    {
        // Does nothing outside the ticker form, where these fields are null; it is also called
        // from the holder's SizeChanged.
        if (line == null || holder == null) return;
        // Measures the line's unwrapped width with its own font, direction and screen DPI,
        // trailing spaces included.
        var natural = new FormattedText(line.Text,
            System.Globalization.CultureInfo.CurrentUICulture, line.FlowDirection,
            new Typeface(line.FontFamily, line.FontStyle, line.FontWeight, line.FontStretch),
            line.FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            .WidthIncludingTrailingWhitespace;
        // Width 0 means the holder has not been laid out yet, which counts as not overflowing; the
        // SizeChanged hook runs Trim again later.
        var overflowing = holder.ActualWidth > 0 && natural > holder.ActualWidth;
        line.HorizontalAlignment = overflowing ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The fade mask ramps opacity from zero at the left edge to full at 8% of the width,
        // hiding the cut edge of right-aligned overflowing text.
        holder.OpacityMask = overflowing ? fade : null;
    }

    /// <summary>
    /// Key for the monitor setup: each screen's device name and bounds, sorted so enumeration order
    /// does not matter, then joined with "|".
    /// </summary>
    static string Arrangement() => string.Join("|", Forms.Screen.AllScreens.Select(x =>
        $"{x.DeviceName}:{x.Bounds.X},{x.Bounds.Y},{x.Bounds.Width},{x.Bounds.Height}")
        .OrderBy(x => x));

    /// <summary>
    /// Falls back to the primary screen before the native window exists.
    /// </summary>
    Forms.Screen Screen() => Handle == IntPtr.Zero
        ? Forms.Screen.PrimaryScreen
        : Forms.Screen.FromHandle(Handle);

    /// <summary>
    /// Horizontal DPI factor, taken as 1 before the handle exists; it turns logical sizes into
    /// device pixels to match the native rectangles.
    /// </summary>
    double Scale => Handle == IntPtr.Zero ? 1 : VisualTreeHelper.GetDpi(this).DpiScaleX;

    // Size is derived (not user-dragged): grows with the font zoom so the
    // panel always fits its content. Expressed in logical pixels.
    Size WindowSize(Forms.Screen screen)
    {
        // Worked example: card at font 32 gives height 190 × (32 / 26) ≈ 233.8; on a 1920-wide
        // screen at scale 1 the width stays 820, so the window is 876 × 290 after adding the
        // margins of 56 each way.
        var style = Settings.OverlayStyle;
        var (panelWidth, panelHeight, _) = Panel(style);
        var height = style switch
        {
            OverlayStyle.Transcript => panelHeight,
            OverlayStyle.Ticker => Math.Max(panelHeight, Math.Ceiling(
                Math.Max(14, Settings.FloatingFontSize * 0.68) * 1.32 + 28)),
            _ => panelHeight * Math.Max(1, Settings.FloatingFontSize / 26)
        };
        var scale = Scale;
        var work = screen.WorkingArea;
        // The panel is capped at 80% of the working-area width and 90% of its height, converted to
        // logical pixels.
        panelWidth = Math.Min(panelWidth, work.Width / scale * 0.8);
        height = Math.Min(height, work.Height / scale * 0.9);
        return new Size(Math.Round(panelWidth + Outer.Left + Outer.Right),
            Math.Round(height + Outer.Top + Outer.Bottom));
    }

    /// <summary>
    /// Returns true only when the size changed by a pixel or more, which tells Place to wait a
    /// layout pass before positioning.
    /// </summary>
    bool Fit(Forms.Screen screen)
    {
        var wanted = WindowSize(screen);
        if (Math.Abs(Width - wanted.Width) < 1 && Math.Abs(Height - wanted.Height) < 1) return false;
        Width = wanted.Width;
        Height = wanted.Height;
        return true;
    }

    void Place()
    {
        // Without a native window there are no bounds to read or move.
        if (Handle == IntPtr.Zero) return;
        Settings.FloatingPlacements.TryGetValue(Arrangement(), out var remembered);
        // Prefers the monitor saved for this arrangement, if it is still attached, over the
        // monitor the window is on now.
        var screen = Forms.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == remembered?.Monitor)
            ?? Screen();
        if (Fit(screen))
        {
            // A new size must be applied as real layout state before its
            // position is computed from that new size.
            Dispatcher.InvokeAsync(Place, System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }
        // The transcript uses its side anchor; saved coordinates choose their own monitor, and
        // with none it snaps to the right edge.
        if (Settings.OverlayStyle == OverlayStyle.Transcript)
        {
            if (remembered is { SideX: { } x, SideY: { } y })
                MoveInside(x, y, Forms.Screen.FromPoint(new Point(x, y)));
            else Snap(screen);
            return;
        }
        // Only a saved Free placement keeps its coordinates; every other case, including no saved
        // entry, snaps to an edge.
        if (remembered is { Position: FloatingPosition.Free })
            MoveInside(remembered.X, remembered.Y, screen);
        else Snap(screen);
    }

    // The panel's width differs by form, so switching forms keeps its room:
    // a free position keeps its centre and bottom edge; presets re-snap.
    void Refit(bool keepBottom)
    {
        // Needs a visible native window, because it reads the current on-screen bounds.
        if (Handle == IntPtr.Zero || !IsVisible) return;
        if (keepBottom && Settings.OverlayStyle != OverlayStyle.Transcript
            && Settings.FloatingPlacements.TryGetValue(Arrangement(), out var remembered)
            && remembered.Position == FloatingPosition.Free)
        {
            var wanted = WindowSize(Screen());
            var scale = Scale;
            var bounds = Bounds();
            // Keep the centred horizontal anchor, but the bottom *edge* rather
            // than the middle point, so the panel grows upward not into the
            // screen's lower half.
            remembered.X = bounds.Left + (int)Math.Round((bounds.Width - wanted.Width * scale) / 2);
            remembered.Y = bounds.Bottom - (int)Math.Round(wanted.Height * scale);
        }
        // Place then moves to the rewritten coordinates, or snaps if the placement is not Free.
        Place();
    }

    // Snap to the requested screen edge, horizontally centered, or for the
    // transcript to the right edge, vertically centered.
    void Snap(Forms.Screen screen)
    {
        // Coordinates are in device pixels, because Bounds and the working area both come from
        // native screen values.
        if (Handle == IntPtr.Zero) return;
        var work = screen.WorkingArea;
        var bounds = Bounds();
        if (Settings.OverlayStyle == OverlayStyle.Transcript)
        {
            // Transcript goes flush to the right edge of the working area, centred vertically.
            Move(work.Right - bounds.Width, work.Top + (work.Height - bounds.Height) / 2);
            return;
        }
        // Other forms are centred horizontally at the top or bottom edge, chosen by the
        // arrangement's preset.
        Move(work.Left + (work.Width - bounds.Width) / 2,
            Position == FloatingPosition.Top ? work.Top : work.Bottom - bounds.Height);
    }

    // Keep a saved position usable when the screen arrangement, resolution or
    // font zoom changes — clamp so the panel always stays fully on the screen.
    void MoveInside(int x, int y, Forms.Screen screen)
    {
        // Each axis is clamped into the working area; when the window is larger than the area, the
        // upper limit falls back to the left or top edge. Example: x 1500 on a 1920 area with a
        // width of 876 becomes 1044.
        var work = screen.WorkingArea;
        var bounds = Bounds();
        Move(Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - bounds.Width)),
            Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - bounds.Height)));
    }

    // Set or clear extended window style bits on the native window.
    void SetStyle(int bits, bool on)
    {
        // Reads the style value, then ORs the bits in or masks them out, leaving all other bits as
        // they were.
        if (Handle == IntPtr.Zero) return;
        var current = GetWindowLong(Handle, -20);
        SetWindowLong(Handle, -20, on ? current | bits : current & ~bits);
    }

    /// <summary>
    /// Records the current monitor and top-left as the arrangement's placement and makes the preset
    /// the global default as well.
    /// </summary>
    void Remember(FloatingPosition value)
    {
        var bounds = Bounds();
        var arrangement = Arrangement();
        // Side anchor values are carried over so a preset change does not forget the transcript's
        // position.
        var previous = Settings.FloatingPlacements.GetValueOrDefault(arrangement);
        Settings.FloatingPosition = value;   // orientation preset
        Settings.FloatingPlacements[arrangement] = new FloatingPlacement
        {
            Monitor = Screen().DeviceName, Position = value, X = bounds.Left, Y = bounds.Top,
            SideX = previous?.SideX, SideY = previous?.SideY
        };
        Persist();
    }

    // The transcript's own remembered anchor, kept separate from the middle
    // position so free dragging there never overwrites either.
    void RememberSide()
    {
        // Creates an entry for this arrangement when none exists; a new entry never starts as
        // Free, taking Bottom instead, and only the side anchor is updated afterwards.
        var bounds = Bounds();
        var arrangement = Arrangement();
        if (!Settings.FloatingPlacements.TryGetValue(arrangement, out var placement))
            Settings.FloatingPlacements[arrangement] = placement = new FloatingPlacement
            {
                Monitor = Screen().DeviceName,
                Position = Position == FloatingPosition.Free ? FloatingPosition.Bottom : Position,
                X = bounds.Left, Y = bounds.Top
            };
        placement.SideX = bounds.Left;
        placement.SideY = bounds.Top;
        Persist();
    }

    // Dragging records where the window was dropped: the transcript keeps its
    // side anchor, other forms switch to free placement.
    void Drag(object sender, MouseButtonEventArgs e)
    {
        // Ignored while locked or when the event is not a press.
        if (Locked || e.ButtonState != MouseButtonState.Pressed) return;
        var before = Bounds();
        // DragMove throws InvalidOperationException when the left button is no longer down; the
        // drag is then simply dropped.
        try { DragMove(); }
        catch (InvalidOperationException) { return; }
        // A click that did not move the window leaves the saved placement as it was.
        if (Bounds() != before)
        {
            if (Settings.OverlayStyle == OverlayStyle.Transcript) RememberSide();
            else Remember(FloatingPosition.Free);
        }
    }

    /// <summary>
    /// Native window rectangle in device pixels; if the call fails it returns an empty rectangle.
    /// </summary>
    Rectangle Bounds() => GetWindowRect(Handle, out var rect) ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom) : default;

    /// <summary>
    /// Native move to device-pixel coordinates; the flag bits given keep the current size.
    /// </summary>
    void Move(int x, int y) => SetWindowPos(Handle, -1, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010);

    // A caption block that clips to a fixed number of lines, keeping the
    // most recent (bottom) text in view.
    sealed class Tail : Border
    {
        /// <summary>
        /// Number of lines shown; older lines above this limit are clipped off the top.
        /// </summary>
        readonly int lines;

        /// <summary>
        /// Bottom-aligned inside a clipping border, so when the text is taller than MaxHeight the
        /// newest lines stay visible.
        /// </summary>
        public TextBlock Text { get; } = new()
        {
            TextWrapping = TextWrapping.Wrap,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        public Tail(int lines, TextAlignment alignment)
        {
            this.lines = lines;
            ClipToBounds = true;
            Child = Text;
            Text.TextAlignment = alignment;
            Text.SetResourceReference(TextBlock.ForegroundProperty, "overlayInk");
        }

        public void Show(string text, string language, double size, FontWeight weight, double opacity,
            double? lineHeight = null)
        {
            // Empty text collapses the block, so a missing secondary line leaves no gap.
            Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            Text.Text = text;
            Text.FontSize = size;
            Text.FontWeight = weight;
            Opacity = opacity;
            // Example: size 26 with no override gives a line height of round(33.8) = 34; three
            // lines then allow a height of 102.
            Text.LineHeight = Math.Round(lineHeight ?? size * 1.3);
            MaxHeight = lines * Text.LineHeight;
            Text.FontFamily = Theme.CaptionFont(language);
            Text.FlowDirection = Ui.Direction(language);
        }
    }

    /// <summary>
    /// Sequential int fields in this order match the native rectangle layout filled by
    /// GetWindowRect.
    /// </summary>
    struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

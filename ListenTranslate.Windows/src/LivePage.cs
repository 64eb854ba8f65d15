/*
 * Builds the live session page as a seven-row grid: scenario tabs with tool links, a divider, a
 * title header with caption actions and the listening language route, problem banners, a surface
 * that swaps between the scenario pager and the conversation thread, the control deck, and a
 * footer with usage and actions. User edits go through Edit or Change, which write the shell's
 * settings, save preferences and ask the shell to re-render. Render then pushes shell state back
 * into every control. The shared syncing flag is raised while code sets controls, so the selection
 * and text handlers those sets fire do not write back into settings.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ListenTranslate.Core;
using Clipboard = System.Windows.Clipboard;
using AutomationProperties = System.Windows.Automation.AutomationProperties;

namespace ListenTranslate.Windows;

/// <summary>
/// The page keeps only view state of its own (what is shown, the last banner keys); lanes, the
/// active meeting document and settings are read through the shell on every render.
/// </summary>
sealed class LivePage : Grid
{
    readonly MainWindow shell;
    readonly ScenarioTabs tabs;
    readonly ToggleButton floating;
    readonly Button audio;
    readonly TextBlock floatingLabel;
    readonly TextBlock audioLabel;
    /// <summary>
    /// Audio settings popup anchored under the audio tool link; StaysOpen false closes it on any
    /// outside click, and its content is inspectorBody wrapped in a card.
    /// </summary>
    readonly Popup inspector = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.Fade };
    readonly TextBlock title = new() { FontSize = 24, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Naming popup opened from the title; it is anchored to the title button once that exists in
    /// the constructor.
    /// </summary>
    readonly Popup titleEditor = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
    readonly TextBox titleBox = new() { MaxLength = 80, Width = 300 };
    readonly IconText pencil;
    readonly ToggleButton originalToggle;
    readonly Button copy;
    readonly ComboBox listenSource = new();
    readonly ComboBox listenTarget = new();
    readonly Border routePill;
    readonly StackPanel laneBanners = new();
    readonly ScenarioPager pager;
    readonly Segmented classSource;
    readonly ConversationThread thread;
    readonly TextBlock usage = Ui.Text("", "type.hint");
    readonly TextBlock flagged = Ui.Text("", "type.hint");
    readonly TextBlock saving = Ui.Text("", "type.hint");
    readonly ControlDeck deck;
    readonly Button flag;
    readonly Button finish;
    readonly ComboBox speakSource = new();
    readonly ComboBox speakTarget = new();
    readonly ComboBox microphone = new();
    readonly ComboBox output = new();
    readonly ComboBox systemSource = new();
    readonly TextBlock guidance = Ui.Text("", "type.hint");
    /// <summary>
    /// Nullable only because BuildInspector creates them after field initialisation; the
    /// constructor always runs BuildInspector, so later code dereferences them with the
    /// null-forgiving operator.
    /// </summary>
    Segmented? inspectorSource;
    Segmented? voice;
    readonly StackPanel inspectorBody = new();
    /// <summary>
    /// Keys of the banners currently shown; RenderBanners rebuilds the banner panel only when this
    /// sequence changes.
    /// </summary>
    string[]? bannerKeys;
    /// <summary>
    /// Raised while code fills or selects controls, so that handlers reacting to those programmatic
    /// changes return early instead of saving them as user edits.
    /// </summary>
    bool syncing;
    bool compact;
    /// <summary>
    /// Starts true to match originalToggle, which is created checked.
    /// </summary>
    bool showOriginal = true;
    /// <summary>
    /// Scenario and caption input the audio popup was last built for; both start null so the first
    /// Render always builds it and loads devices.
    /// </summary>
    Scenario? shownScene;
    CaptionInput? shownInput;
    AppSettings Settings => shell.Settings;
    /// <summary>
    /// A session can be renamed only before a meeting document exists and while the shell is not
    /// ending a session.
    /// </summary>
    bool TitleEditable => shell.Meetings.Active is null && !shell.Ending;

    public LivePage(MainWindow shell)
    {
        this.shell = shell;
        // When a line in the thread is picked, the vocabulary selection is taken from the lane
        // that produced it: the outgoing lane for the user's own items, the incoming lane
        // otherwise. The caption language is the item's source language on the original track and
        // its target language on the translation track.
        thread = new((item, line, track) =>
        {
            var transcript = item.Mine ? shell.Outgoing.Transcript : shell.Incoming.Transcript;
            string caption = track is MeetingTrack.Original ? item.SourceLanguage : item.TargetLanguage;
            VocabularySelection selection = VocabularySelection.Capture(transcript, line, track,
                item.Mine ? shell.Outgoing.RecordId : shell.Incoming.RecordId, caption, Settings.TraditionalChinese,
                item.Mine ? "speak" : "listen");
            shell.Vocabulary.Inspect(selection);
        });
        // Rows in order: tabs and tools, divider, title header, banners, the star-sized surface
        // that takes the remaining height, the deck, and the footer.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            RowDefinitions.Add(new RowDefinition { Height = height });
        }

        tabs = new();
        tabs.Picked += Pick;
        (floating, floatingLabel) = ToolLink<ToggleButton>(Glyph.PiP, Localizer.T("悬浮字幕"), "Ctrl+Shift+F");
        floating.Click += (_, _) => shell.Floating.Toggle();
        (audio, audioLabel) = ToolLink<Button>(Glyph.Equalizer, Localizer.T("音频设置"));
        // The same button opens and closes the popup; an outside click also closes it because
        // StaysOpen is false.
        audio.Click += (_, _) => inspector.IsOpen = !inspector.IsOpen;
        var toolDivider = new Rectangle
        {
            Width = 1,
            Height = 16,
            Margin = new(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        toolDivider.SetResourceReference(Shape.FillProperty, "separator");
        var tools = Ui.Row(0, floating, toolDivider, audio);
        tools.HorizontalAlignment = HorizontalAlignment.Right;
        tools.VerticalAlignment = VerticalAlignment.Top;
        tools.Margin = new(16, 2, 0, 0);
        var tabRow = new Grid { Children = { tabs, tools } };
        // Re-runs on every resize so the tool labels collapse or return as the window narrows or
        // widens.
        tabRow.SizeChanged += (_, _) => FoldTools(tabRow, tools);
        Children.Add(tabRow);
        var divider = new Rectangle { Height = 1 };
        divider.SetResourceReference(Shape.FillProperty, "separator");
        SetRow(divider, 1);
        Children.Add(divider);

        pencil = Ui.Icon(Glyph.Edit, 12, "textTertiary");
        // Hidden rather than Collapsed keeps the pencil's space reserved, so the title does not
        // shift when hovering shows it.
        pencil.Visibility = Visibility.Hidden;
        pencil.Margin = new(8, 0, 0, 0);
        title.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        var titleButton = new Border
        {
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = Ui.Row(0, title, pencil)
        };
        titleButton.MouseEnter += (_, _) => { if (TitleEditable) pencil.Visibility = Visibility.Visible; };
        titleButton.MouseLeave += (_, _) => pencil.Visibility = Visibility.Hidden;
        titleButton.MouseLeftButtonUp += (_, _) =>
        {
            if (!TitleEditable) return;
            titleEditor.IsOpen = true;
            titleBox.Focus();
            titleBox.SelectAll();
        };
        Ui.Tip(titleButton, Localizer.T("为这次记录命名（可选）"));
        AutomationProperties.SetName(titleBox, Localizer.T("记录名称"));
        titleBox.TextChanged += (_, _) =>
        {
            // Render and ClearTitle set the box text with syncing raised; without this check those
            // sets would be written back into settings.
            if (syncing) return;
            // The title is stored on every keystroke and shown at once, while saving to disk waits
            // for Enter, Escape or the popup closing.
            Settings.SessionTitle = titleBox.Text;
            shell.RequestRender();
        };
        titleBox.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                titleEditor.IsOpen = false;
                _ = shell.SavePreferences();
            }
        };
        titleEditor.PlacementTarget = titleButton;
        titleEditor.Child = PopupCard(new StackPanel
        {
            Children =
            {
                Ui.Spaced(Ui.Text(Localizer.T("为这次记录命名（可选）"), "type.caption"), bottom: 6),
                titleBox,
            }
        }, 14);
        titleEditor.Closed += (_, _) => _ = shell.SavePreferences();
        // Created checked so it agrees with showOriginal's initial true.
        originalToggle = Ui.Tip(Ui.Styled(new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = "\uE8C1",
            IsChecked = true,
        }, "IconToggle"), Localizer.T("隐藏原文"));
        originalToggle.Click += (_, _) =>
        {
            // The tooltip names the action the next click will take, and only the thread is
            // redrawn rather than the whole page.
            showOriginal = originalToggle.IsChecked == true;
            Ui.Tip(originalToggle, showOriginal ? Localizer.T("隐藏原文") : Localizer.T("显示原文"));
            RenderThread();
        };
        copy = Ui.IconButton(Glyph.Copy, Localizer.T("复制字幕"), () => CopyCaptions());
        Ui.Styled(listenSource, "ChipCombo");
        Ui.Styled(listenTarget, "ChipCombo");
        Tip(listenSource, Localizer.T("对方说的语言"));
        Tip(listenTarget, Localizer.T("我的字幕语言"));
        // An empty selection falls back to automatic source detection; the target below falls back
        // to Chinese.
        listenSource.SelectionChanged += (_, _) => Change(c => c with { IncomingSource = Code(listenSource, "auto") });
        listenTarget.SelectionChanged += (_, _) => Change(c => c with { CaptionLanguage = Code(listenTarget, "zh") });
        routePill = Ui.Styled(new Border { Child = Ui.Row(2, listenSource, Ui.Icon(Glyph.Next, 11, "listen"), listenTarget) }, "RoutePill");
        var actions = Ui.Row(2, originalToggle, copy);
        actions.Margin = new(0, 0, 10, 0);
        var toolbar = Ui.Row(0, actions, routePill);
        toolbar.HorizontalAlignment = HorizontalAlignment.Right;
        var header = new DockPanel { Margin = new(0, 22, 0, 0), LastChildFill = true };
        DockPanel.SetDock(toolbar, Dock.Right);
        header.Children.Add(toolbar);
        header.Children.Add(titleButton);
        SetRow(header, 2);
        Children.Add(header);
        laneBanners.Margin = new(0, 12, 0, 0);
        SetRow(laneBanners, 3);
        Children.Add(laneBanners);

        // This selector is embedded in the lecture intro page; inspectorSource in the audio popup
        // edits the same setting, and Render keeps both showing the same index (0 microphone, 1
        // system audio).
        classSource = new Segmented(Localizer.T("课堂在哪里"), Localizer.T("现场 · 麦克风"), Localizer.T("网课 · 电脑声音"));
        classSource.Changed += index => Edit(() => Settings.CaptionInput = index == 0 ? CaptionInput.Microphone : CaptionInput.System);
        // One intro page per Scenario value, in enum order, which is also the order ScenarioTabs
        // uses, so a page index and a tab index name the same scenario.
        pager = new([.. Enum.GetValues<Scenario>().Select(Intro)], Settings.ScenarioSwipeHintSeen);
        pager.Picked += Pick;
        // The pager and the thread share one cell; Render makes exactly one of them visible.
        var surface = new Grid { Children = { pager, thread } };
        SetRow(surface, 4);
        Children.Add(surface);

        // The deck is created before RefreshDevices runs below, because RefreshDevices hands it
        // the device choices.
        deck = new(shell, () => inspector.IsOpen = true);
        deck.Margin = new(0, 16, 0, 0);
        SetRow(deck, 5);
        Children.Add(deck);

        flag = QuietAction(Glyph.Star, Localizer.T("标记此刻"), "Ctrl+B", shell.Flag);
        flag.SetResourceReference(Control.ForegroundProperty, "flag");
        // The returned task is discarded; the finish button is disabled during ending through
        // Render instead.
        finish = QuietAction(Glyph.Check, Localizer.T("结束并生成笔记"), "Ctrl+Shift+E", () => _ = shell.FinishAsync());
        Ui.Ink(flagged, "flag");
        Ui.Tip(usage, Localizer.T("服务报告的用量；价格以供应商为准，此处不估算费用。"));
        var state = Ui.Row(16, usage, flagged, saving);
        var actionsRow = Ui.Row(4, flag, finish);
        actionsRow.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = new Grid { MinHeight = 30, Margin = new(0, 8, 0, 0), Children = { state, actionsRow } };
        SetRow(footer, 6);
        Children.Add(footer);
        // Order matters: BuildInspector attaches the selection handlers, then FillLanguages and
        // RefreshDevices fill the combos with syncing raised so those handlers do not save
        // anything.
        BuildInspector();
        FillLanguages();
        RefreshDevices();
        // Subscribing only while loaded stops the shell's device event from reaching the page once
        // it leaves the visual tree.
        Loaded += (_, _) => shell.DevicesChanged += RefreshDevices;
        Unloaded += (_, _) => shell.DevicesChanged -= RefreshDevices;
        Layout(shell.Size);
    }

    /// <summary>
    /// Builds an icon-plus-label link of the given button type and returns the label separately so
    /// FoldTools can hide just the text.
    /// </summary>
    static (T Button, TextBlock Label) ToolLink<T>(string glyph, string name, string? shortcut = null) where T : ButtonBase, new()
    {
        var label = new TextBlock { Text = name, Margin = new(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var button = new T { Content = Ui.Row(0, Ui.Icon(glyph, 14), label) };
        return (Ui.Tip(Ui.Styled(button, "ToolLink"), name, shortcut), label);
    }

    /// <summary>
    /// Shows both labels first so the measurement reports the full width, then keeps them only if
    /// tabs, tools and a 16 px gap fit the row. Example: tabs 420 + tools 260 + 16 = 696 against a
    /// 690 px row does not fit, so only the icons remain.
    /// </summary>
    void FoldTools(Grid row, StackPanel tools)
    {
        floatingLabel.Visibility = audioLabel.Visibility = Visibility.Visible;
        tools.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        tabs.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        bool fits = tabs.DesiredSize.Width + tools.DesiredSize.Width + 16 <= row.ActualWidth;
        audioLabel.Visibility = floatingLabel.Visibility = fits ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The shortcut is only displayed in the content and tooltip; this method binds no key.
    /// </summary>
    static Button QuietAction(string glyph, string label, string shortcut, Action action)
    {
        Button button = new() { Content = Ui.Row(6, Ui.Icon(glyph, 12), new TextBlock { Text = label }, Ui.Text(shortcut, "type.hint")) };
        button = Ui.Tip(Ui.Styled(button, "QuietAction"), label, shortcut);
        button.Click += (_, _) => action();

        return button;
    }

    /// <summary>
    /// Shared card for both popups; the outer margin leaves room inside the transparent popup for
    /// the downward drop shadow.
    /// </summary>
    static Border PopupCard(UIElement content, double padding)
    {
        Border frame = new()
        {
            Child = content,
            Padding = new(padding),
            CornerRadius = new(12),
            BorderThickness = new(1),
            Margin = new(0, 6, 0, 12),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = .16, Color = Colors.Black },
        };
        frame.SetResourceReference(Border.BackgroundProperty, "surfaceRaised");
        frame.SetResourceReference(Border.BorderBrushProperty, "separator");

        return frame;
    }

    /// <summary>
    /// Gives the control the same text as its screen-reader name and tooltip, with a 600 ms delay
    /// before the tooltip appears.
    /// </summary>
    static void Tip(Control control, string name)
    {
        AutomationProperties.SetName(control, name);
        control.ToolTip = name;
        ToolTipService.SetInitialShowDelay(control, 600);
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the selected item is not a
    /// TranslationLanguage.
    /// </summary>
    static string Code(ComboBox box, string fallback) => (box.SelectedItem as TranslationLanguage)?.Code ?? fallback;

    /// <summary>
    /// Ignored while syncing; otherwise applies the change, starts a save without awaiting it, and
    /// requests a render.
    /// </summary>
    void Edit(Action change)
    {
        if (syncing) return;
        change();
        _ = shell.SavePreferences();
        shell.RequestRender();
    }

    /// <summary>
    /// Builds the candidate configuration from the current one and stores it only if its languages
    /// validate. On InvalidOperationException the message is toasted and FillLanguages reselects
    /// the combos from the unchanged stored configuration, undoing the user's pick on screen. A
    /// render is requested either way.
    /// </summary>
    void Change(Func<TranslationConfiguration, TranslationConfiguration> edit)
    {
        if (syncing) return;
        TranslationConfiguration next = edit(Settings.Configuration);
        try
        {
            next.Validate();
            Settings.Configuration = next;
            _ = shell.SavePreferences();
        }
        catch (InvalidOperationException error)
        {
            shell.Toast(error.Message);
            FillLanguages();
        }
        shell.RequestRender();
    }

    void CopyCaptions()
    {
        // Uses the same items the thread shows, so the copied text matches what is on screen.
        string text = ConversationTimeline.Text(ConversationItems(), Settings.TraditionalChinese);
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            Clipboard.SetText(text);
            shell.Toast(Localizer.T("已复制字幕"));
        }
        catch (System.Runtime.InteropServices.COMException) { shell.Toast(Localizer.T("剪贴板暂时不可用，请再试一次。")); }
    }

    void Pick(Scenario scene)
    {
        // Ignored while syncing and while any session, lane or ending is in progress, so the
        // scenario never changes under a running session.
        if (syncing || !CanSwitch) return;
        Edit(() =>
        {
            Settings.Scenario = scene;
            // The session kind follows the scenario, and devices are reloaded because the output
            // list depends on it: speakers for face-to-face, virtual devices otherwise.
            Settings.SessionKind = SessionPreferences.KindFor(scene);
            RefreshDevices();
            // The first scenario change also hides the swipe hint for good, since the flag is
            // saved with the other settings by Edit.
            if (!Settings.ScenarioSwipeHintSeen)
            {
                Settings.ScenarioSwipeHintSeen = true;
                pager.HideHint();
            }
        });
    }

    bool CanSwitch => shell.Meetings.Active is null && !shell.Incoming.Active && !shell.Outgoing.Active && !shell.Ending;

    /// <summary>
    /// Moves one scenario left or right, e.g. from keyboard shortcuts. Targets outside 0 to 2 or a
    /// locked page only beep: at index 2 a step of +1 gives 3 and nothing changes.
    /// </summary>
    internal void StepScenario(int delta)
    {
        int target = (int)Settings.EffectiveScenario + delta;
        if (!CanSwitch || target is < 0 or > 2)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        // Switches to the live page before picking, so the change is visible.
        shell.Navigate(Page.Live);
        Pick((Scenario)target);
    }

    /// <summary>
    /// Consumes the wheel only when the intro pager is showing and accepts it; the return value
    /// tells the caller whether it was handled.
    /// </summary>
    internal bool Wheel(int delta) => pager.IsVisible && pager.Wheel(delta);

    /// <summary>
    /// Creates the popup's reusable controls and wires their handlers once; which of them appear is
    /// decided by BuildInspectorBody.
    /// </summary>
    void BuildInspector()
    {
        inspectorSource = new(Localizer.T("课堂在哪里"), Localizer.T("现场 · 麦克风"), Localizer.T("网课 · 电脑声音"));
        inspectorSource.Changed += index => Edit(() => Settings.CaptionInput = index == 0 ? CaptionInput.Microphone : CaptionInput.System);
        voice = new(Localizer.T("声音"), Localizer.T("我的音色"), Localizer.T("预设声音"));
        voice.Changed += index => Edit(() => Settings.UseOwnVoice = index == 0);
        Tip(speakSource, Localizer.T("我说的语言"));
        Tip(speakTarget, Localizer.T("对方听到"));
        Tip(microphone, Localizer.T("麦克风"));
        Tip(output, Localizer.T("播放到"));
        Tip(systemSource, Localizer.T("电脑声音来源"));
        speakSource.SelectionChanged += (_, _) => Change(c => c with { OutgoingSource = Code(speakSource, "auto") });
        speakTarget.SelectionChanged += (_, _) => Change(c => c with { SpeechLanguage = Code(speakTarget, "en") });
        // Device handlers check syncing themselves as well, because an empty or replaced
        // ItemsSource can fire a change whose selected item is not a device.
        microphone.SelectionChanged += (_, _) => { if (!syncing && microphone.SelectedItem is AudioDeviceChoice choice) Edit(() => Settings.MicrophoneId = choice.Id); };
        systemSource.SelectionChanged += (_, _) => { if (!syncing && systemSource.SelectedItem is AudioDeviceChoice choice) Edit(() => Settings.SpeakersId = choice.Id); };
        output.SelectionChanged += (_, _) =>
        {
            if (syncing || output.SelectedItem is not AudioDeviceChoice choice) return;
            // The output choice is stored per scenario, matching the list RefreshDevices shows:
            // speakers for face-to-face, virtual devices for the others.
            Edit(() =>
            {
                if (Settings.EffectiveScenario == Scenario.InPerson) Settings.InPersonOutputId = choice.Id;
                else Settings.OutputId = choice.Id;
            });
        };
        foreach (var combo in new[] { speakSource, speakTarget, microphone, output, systemSource })
        {
            combo.MinWidth = 0;
            combo.Width = 200;
        }
        guidance.TextWrapping = TextWrapping.Wrap;
        guidance.MaxWidth = 340;
        inspector.PlacementTarget = audio;
        inspector.Child = PopupCard(inspectorBody, 18);
        BuildInspectorBody();
    }

    /// <summary>
    /// Rebuilds the popup content for the current scenario and caption input; Render calls it only
    /// when either changes.
    /// </summary>
    void BuildInspectorBody()
    {
        Scenario scene = Settings.EffectiveScenario;
        var speaking = scene is not Scenario.Class;
        // The same control instances are reused on each rebuild, and a WPF element can have only
        // one parent, so each is removed from the row panel it was last placed in before the body
        // is cleared.
        foreach (FrameworkElement element in new FrameworkElement[] { inspectorSource!, voice!, speakSource, speakTarget, microphone, output, systemSource, guidance })
            if (element.Parent is Panel host) host.Children.Remove(element);
        inspectorBody.Children.Clear();
        inspectorBody.Width = 380;
        inspectorBody.Children.Add(Ui.Spaced(Ui.Text(Localizer.T("音频"), "type.headline"), bottom: 12));
        Section(scene is Scenario.InPerson ? Localizer.T("对方说") : Localizer.T("收听"));
        // Lectures have no speaking section, so the listening section alone offers the microphone
        // or system audio choice.
        if (scene is Scenario.Class) Row(Localizer.T("来源"), inspectorSource!);
        // The microphone appears under listening when captions come from it, and otherwise under
        // speaking at the line marked below, so it is never listed twice.
        if (Settings.ListenInput == CaptionInput.Microphone) Row(Localizer.T("麦克风"), microphone);
        else Row(Localizer.T("来源"), systemSource);
        if (speaking)
        {
            Section(scene is Scenario.InPerson ? Localizer.T("我说") : Localizer.T("发言"));
            Row(Localizer.T("我说的语言"), speakSource);
            Row(Localizer.T("对方听到"), speakTarget);
            if (Settings.ListenInput != CaptionInput.Microphone) Row(Localizer.T("麦克风"), microphone);
            // In meetings the output is where translated speech is sent into the meeting; in
            // face-to-face it is the speaker that plays it.
            Row(scene is Scenario.OnlineMeeting ? Localizer.T("送入会议") : Localizer.T("播放到"), output);
            Row(Localizer.T("声音"), voice!);
            guidance.Margin = new(0, 6, 0, 0);
            inspectorBody.Children.Add(guidance);
        }

        var refresh = Ui.Button(Localizer.T("刷新设备"), shell.NotifyDevicesChanged, "SecondaryButton");
        var settingsLink = Ui.Button(Localizer.T("更多音频设置…"), () => { inspector.IsOpen = false; shell.Navigate(Page.Settings, "audio"); }, "PlainButton");
        var footer = new DockPanel { Margin = new(0, 14, 0, 0) };
        DockPanel.SetDock(settingsLink, Dock.Right);
        footer.Children.Add(settingsLink);
        footer.Children.Add(refresh);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        inspectorBody.Children.Add(footer);

        // The headline is always child 0, so a count above 1 means an earlier section exists; only
        // later sections get a divider above them.
        void Section(string heading)
        {
            if (inspectorBody.Children.Count > 1)
            {
                var divider = new Rectangle { Height = 1, Margin = new(0, 10, 0, 10) };
                divider.SetResourceReference(Shape.FillProperty, "separator");
                inspectorBody.Children.Add(divider);
            }
            var title = Ui.Text(heading, "type.caption");
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new(0, 0, 0, 6);
            inspectorBody.Children.Add(title);
        }

        // The control is docked right first so the label fills the space left of it.
        void Row(string label, FrameworkElement control)
        {
            var row = new DockPanel { Margin = new(0, 4, 0, 4) };
            control.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(control, Dock.Right);
            row.Children.Add(control);
            var text = Ui.Text(label, "type.body");
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            inspectorBody.Children.Add(row);
        }
    }

    /// <summary>
    /// Reselects all four language combos from the stored configuration with syncing raised. When
    /// only one source choice exists, the listening source tooltip explains that the provider
    /// detects the spoken language, with wording per provider.
    /// </summary>
    internal void FillLanguages()
    {
        syncing = true;
        try
        {
            var configuration = Settings.Configuration;
            Fill(listenSource, configuration.SourceChoices, configuration.IncomingSource);
            Fill(listenTarget, configuration.CaptionChoices, configuration.CaptionLanguage);
            Fill(speakSource, configuration.SourceChoices, configuration.OutgoingSource);
            Fill(speakTarget, configuration.SpeechChoices, configuration.SpeechLanguage);
            listenSource.ToolTip = configuration.SourceChoices.Count > 1 ? Localizer.T("对方说的语言")
                : configuration.LiveProvider == LiveProvider.OpenAI ? Localizer.T("OpenAI 翻译模型会自动识别说话语言。")
                : Localizer.T("Qwen 3.8 自动识别输入语言；要固定语言请在设置中选 Qwen 3.5。");
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Selects the item whose code matches, else the first item; an empty list leaves nothing
    /// selected.
    /// </summary>
    static void Fill(ComboBox box, IReadOnlyList<TranslationLanguage> choices, string code)
    {
        box.ItemsSource = choices;
        box.SelectedItem = choices.FirstOrDefault(x => x.Code == code) ?? choices.FirstOrDefault();
    }

    /// <summary>
    /// Reloads device lists and selections from settings with syncing raised so the selection
    /// handlers save nothing.
    /// </summary>
    internal void RefreshDevices()
    {
        // Render calls this with syncing already raised, so the earlier value is restored.
        var wasSyncing = syncing;
        syncing = true;
        try
        {
            AudioChoices choices = AudioChoices.Read(Settings);
            // When reading the devices filled in defaults, those are saved at once.
            if (choices.Defaulted) _ = shell.SavePreferences();
            microphone.ItemsSource = choices.Microphones;
            // Unlike the system source below, a stored microphone that is no longer present leaves
            // the microphone box empty instead of picking the first entry.
            microphone.SelectedItem = choices.Microphones.Find(x => x.Id == Settings.MicrophoneId);
            systemSource.ItemsSource = choices.System;
            systemSource.SelectedItem = choices.System.Find(x => x.Id == Settings.SpeakersId) ?? choices.System.FirstOrDefault();
            bool inPerson = Settings.EffectiveScenario is Scenario.InPerson;
            var outputs = inPerson ? choices.Speakers : choices.Virtual;
            output.ItemsSource = outputs;
            output.SelectedItem = outputs.Find(x => x.Id == (inPerson ? Settings.InPersonOutputId : Settings.OutputId));
            deck.Devices(choices);
            // Guidance depends on scenario and devices: a note about pausing capture during
            // playback for face-to-face, a warning when no virtual device exists, or setup steps
            // naming the selected device (or the first one if none is selected).
            guidance.Text = inPerson
                ? Localizer.T("用扬声器时，译音播放期间会暂停收音，避免把译音再翻译一次。")
                : outputs.Count == 0
                    ? Localizer.T("未找到虚拟麦克风。字幕可以单独使用；译音发言需要安装虚拟音频设备后刷新。")
                    : Localizer.T("在会议软件里把麦克风选为“{0}”的录音端，扬声器保持耳机。只有译音会送出，你的原声不会。", (output.SelectedItem as AudioDeviceChoice)?.Name ?? outputs[0].Name);
            guidance.SetResourceReference(TextBlock.ForegroundProperty, !inPerson && outputs.Count == 0 ? "warning" : "textTertiary");
        }
        finally { syncing = wasSyncing; }
    }

    /// <summary>
    /// Empties the box with syncing raised so TextChanged does not write the empty text into
    /// settings.
    /// </summary>
    internal void ClearTitle()
    {
        syncing = true;
        titleBox.Text = "";
        syncing = false;
    }

    internal void CloseSheet()
    {
        inspector.IsOpen = false;
        titleEditor.IsOpen = false;
    }

    /// <summary>
    /// Compact windows get narrower outer margins.
    /// </summary>
    internal void Layout(SizeClass value)
    {
        compact = value == SizeClass.Compact;
        Margin = compact ? new(20, 10, 20, 12) : new(36, 12, 36, 14);
    }

    /// <summary>
    /// Pushes shell state into every control. All of it runs with syncing raised because setting
    /// selections, texts and checks fires handlers that would otherwise save.
    /// </summary>
    internal void Render()
    {
        syncing = true;
        try
        {
        TranslationLane incoming = shell.Incoming, outgoing = shell.Outgoing;
        MeetingDocument? document = shell.Meetings.Active;
        bool live = incoming.Active || outgoing.Active;
        Scenario scene = Settings.EffectiveScenario;
        tabs.Show(scene, CanSwitch);
        // Devices and the popup layout are rebuilt only when scenario or caption input changed
        // since the last build.
        if (shownScene != scene || shownInput != Settings.CaptionInput)
        {
            shownScene = scene;
            shownInput = Settings.CaptionInput;
            RefreshDevices();
            BuildInspectorBody();
        }

        // The intro pager shows only when nothing is running, no meeting document exists and both
        // lanes' transcripts are empty; any caption switches the surface to the thread.
        bool pagerVisible = !live && document is null
            && incoming.Transcript.Original.Count + incoming.Transcript.Translation.Count == 0
            && outgoing.Transcript.Original.Count + outgoing.Transcript.Translation.Count == 0;
        pager.Visibility = pagerVisible ? Visibility.Visible : Visibility.Collapsed;
        thread.Visibility = pagerVisible ? Visibility.Collapsed : Visibility.Visible;
        // The pager follows CanSwitch, the same rule that gates Pick.
        pager.Locked = !CanSwitch;
        pager.Show((int)scene);
        classSource.Select(Settings.CaptionInput == CaptionInput.Microphone ? 0 : 1);
        classSource.IsEnabled = incoming.Active is false;
        inspectorSource!.Select(Settings.CaptionInput == CaptionInput.Microphone ? 0 : 1);
        inspectorSource!.IsEnabled = incoming.Active is false;
        var meetingTitle = document?.Title;
        // Title precedence: the meeting document's title, then the session title, then the
        // scenario name. A whitespace-only session title still falls back to the scenario name.
        string heading = !string.IsNullOrEmpty(meetingTitle) ? meetingTitle : Settings.SessionTitle;
        title.Text = string.IsNullOrWhiteSpace(heading) ? ScenarioName(scene) : heading;
        if (titleBox.Text != Settings.SessionTitle) titleBox.Text = Settings.SessionTitle;
        originalToggle.Visibility = copy.Visibility = pagerVisible ? Visibility.Collapsed : Visibility.Visible;

        // A source combo with one or no entries stays disabled, since there is nothing to choose.
        listenSource.IsEnabled = incoming.Active is false && listenSource.Items.Count > 1;
        listenTarget.IsEnabled = incoming.Active is false;
        floating.IsChecked = shell.Floating.IsVisible;
        speakSource.IsEnabled = outgoing.Active is false && speakSource.Items.Count > 1;
        // Device and voice choices are locked while either lane runs, language choices only while
        // their own lane runs.
        voice!.IsEnabled = systemSource.IsEnabled = output.IsEnabled = microphone.IsEnabled = speakTarget.IsEnabled = outgoing.Active is false && incoming.Active is false;
        voice!.Select(Settings.UseOwnVoice ? 0 : 1);
        RenderBanners();
        RenderThread();
        deck.Render();
        // Usage shows only when the meeting reports tokens, formatted with group separators for
        // the current culture (12345 shows as 12,345 under en-US).
        long tokens = document?.Usage?.Total ?? 0;
        usage.Text = tokens > 0 ? Localizer.T("本次用量 {0} tokens", tokens.ToString("N0", CultureInfo.CurrentCulture)) : "";
        usage.Visibility = tokens > 0 ? Visibility.Visible : Visibility.Collapsed;
        int bookmarks = document?.Bookmarks?.Count ?? 0;
        flagged.Text = bookmarks == 0 ? "" : Localizer.T("已标记 {0} 处", bookmarks);
        flagged.Visibility = bookmarks == 0 ? Visibility.Collapsed : Visibility.Visible;
        saving.Text = document is null ? "" : Localizer.T("正在保存到这台电脑");
        saving.Visibility = document is null ? Visibility.Collapsed : Visibility.Visible;
        // Flagging needs both a running lane and a meeting document; finishing needs only the
        // document and is disabled while ending or quitting.
        flag.Visibility = live && document is not null ? Visibility.Visible : Visibility.Collapsed;
        finish.Visibility = document is not null ? Visibility.Visible : Visibility.Collapsed;
        finish.IsEnabled = !shell.Ending && !shell.Quitting;
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Values outside the three known scenarios are named as lectures.
    /// </summary>
    internal static string ScenarioName(Scenario scene) => scene switch
    {
        Scenario.Class => Localizer.T("课堂 / 线下会议"),
        Scenario.InPerson => Localizer.T("面对面"),
        Scenario.OnlineMeeting => Localizer.T("线上会议"),
        _ => Localizer.T("课堂 / 线下会议")
    };

    static string ScenarioSummary(Scenario scene) => scene switch
    {
        Scenario.InPerson => Localizer.T("轮流说：对方的话变成你的字幕，你的话译成对方的语言播放出来。"),
        Scenario.OnlineMeeting => Localizer.T("会议声音变成你的字幕；轮到你发言时，你的话会译好送进会议。"),
        _ => Localizer.T("老师或发言人的话实时变成你的字幕，结束后整理成笔记。")
    };

    /// <summary>
    /// Collects each banner as a key and a factory, and builds banners only when the key list
    /// differs from the last render, so banners already on screen are not recreated on every
    /// render.
    /// </summary>
    void RenderBanners()
    {
        var banners = new List<(string Key, Func<Banner> Make)>();
        // The activation banner comes first and shows while activation is required but not yet
        // done.
        if (shell.Activation.IsRequired && !shell.Activation.IsActive)
        {
            banners.Add(("activation", () => new(BannerKind.Info, "\uE946", Localizer.T("输入邀请码后即可开始"), Localizer.T("这个版本用邀请码激活；激活后使用你自己的 API Key 翻译。"), [(Localizer.T("输入邀请码"), () => shell.Navigate(Page.Settings, "activation"))], null)));
        }
        TranslationLane[] lanes = [shell.Incoming, shell.Outgoing];
        foreach (TranslationLane lane in lanes)
        {
            string who = lane.Outgoing ? Localizer.T("发言") : Localizer.T("收听");
            LaneState state = lane.State;
            string error = lane.Error;
            // Each lane in a problem state gets one banner whose severity, icon, heading and
            // actions depend on the state; any other problem state is treated as a startup failure
            // with a link to the API settings.
            if (LaneStates.IsProblem(state))
            {
                var (kind, glyph, heading, actions) = state switch
                {
                    LaneState.Disconnected => (BannerKind.Warning, Glyph.Disconnected, Localizer.T("连接中断，已识别的内容都已保存"), new List<(string, Action)> { (Localizer.T("检查网络"), () => Ui.Open("ms-settings:network-status")) }),
                    LaneState.NeedsPermission => (BannerKind.Danger, Glyph.Permission, Localizer.T("需要麦克风权限"), new List<(string, Action)> { (Localizer.T("打开 Windows 隐私设置"), () => Ui.Open("ms-settings:privacy-microphone")) }),
                    LaneState.DeviceProblem => (BannerKind.Warning, Glyph.Route, Localizer.T("音频设备有变化"), new List<(string, Action)> { (Localizer.T("选择设备"), () => inspector.IsOpen = true), (Localizer.T("刷新"), shell.NotifyDevicesChanged) }),
                    _ => (BannerKind.Danger, Glyph.Error, Localizer.T("无法启动"), new List<(string, Action)> { (Localizer.T("打开 API 设置"), () => shell.Navigate(Page.Settings, "api")) })
                };
                // The key includes the lane direction, state and error text, so a new error
                // message on the same lane produces a new banner.
                string key = $"{lane.Outgoing}|{state}|{error}";
                // The heading is prefixed with the lane's label, and closing the banner clears the
                // lane's problem.
                banners.Add((key, () => new Banner(kind, glyph, who + " · " + heading, error, actions, lane.ClearProblem)));
            }
            if (lane.Notice is { } notice)
            {
                banners.Add(($"{lane.Outgoing}|notice|{notice}", () => new Banner(BannerKind.Warning, Glyph.Info, who, notice, [], lane.ClearNotice)));
            }
        }

        string[] keys = banners.Select(x => x.Key).ToArray();
        if (bannerKeys is not null && bannerKeys.SequenceEqual(keys)) return;
        bannerKeys = keys;
        laneBanners.Children.Clear();
        foreach (var item in banners) laneBanners.Children.Add(item.Make());
    }

    /// <summary>
    /// Builds the thread items from the lanes' transcripts. Lectures show only the incoming lane;
    /// other scenarios merge the user's outgoing items with incoming ones. A lane in the working
    /// phase is flagged so its items can be shown as still in progress.
    /// </summary>
    IReadOnlyList<ConversationItem> ConversationItems()
    {
        Scenario scene = Settings.EffectiveScenario;
        TranslationConfiguration configuration = Settings.Configuration;
        // Speaker label for incoming lines: the other side in face-to-face, otherwise meeting
        // audio or computer audio when listening to system sound, or the live room when listening
        // through a microphone.
        string incomingSpeaker = scene == Scenario.InPerson ? Localizer.T("对方说") : Settings.ListenInput == CaptionInput.System ? scene == Scenario.OnlineMeeting ? Localizer.T("会议声音") : Localizer.T("电脑声音") : Localizer.T("现场");
        var incoming = ConversationTimeline.Items(shell.Incoming.Transcript, false, incomingSpeaker,
            configuration.IncomingSource, configuration.CaptionLanguage, shell.Incoming.Phase == LanePhase.Listening);
        if (scene == Scenario.Class) return incoming;
        var outgoing = ConversationTimeline.Items(shell.Outgoing.Transcript, true, Localizer.T("我说"),
            configuration.OutgoingSource, configuration.SpeechLanguage, shell.Outgoing.Phase == LanePhase.Listening);
        return ConversationTimeline.Merge(incoming, outgoing);
    }

    void RenderThread()
    {
        Scenario scene = Settings.EffectiveScenario;
        // System audio input always gets the system-sound placeholder; otherwise face-to-face and
        // lecture get their own.
        string placeholder = Settings.ListenInput == CaptionInput.System
            ? Localizer.T("开始后，电脑播放的网课、会议或视频声音会在这里变成字幕。")
            : scene == Scenario.InPerson
                ? Localizer.T("轮到对方时，他们说的话会在这里显示为你的语言；轮到你时，这里显示给对方看的译文。")
                : Localizer.T("开始后，教室里的声音会在这里变成字幕。坐近讲台或使用外接麦克风效果更好。");
        thread.Sync(ConversationItems(), Settings.FontSize, showOriginal, Settings.TraditionalChinese, placeholder);
    }

    /// <summary>
    /// Builds one intro page: a large summary and three steps. The last lecture step carries
    /// classSource so the input can be chosen before starting.
    /// </summary>
    FrameworkElement Intro(Scenario scene)
    {
        var summary = Ui.Text(ScenarioSummary(scene), "type.display");
        summary.FontSize = 26;
        summary.LineHeight = 36;
        summary.MaxWidth = 640;
        summary.HorizontalAlignment = HorizontalAlignment.Left;
        (string, string)[] steps = scene switch
        {
            Scenario.InPerson =>
            [
                (Localizer.T("对方说话时"), Localizer.T("按「对方说」（Ctrl+L），对方的话会实时变成你的字幕。")),
                (Localizer.T("轮到你时"), Localizer.T("按「我说」（Ctrl+T），你的话会译好从扬声器播放给对方。")),
                (Localizer.T("准备好了"), Localizer.T("建议戴耳机，或把音量调低，避免把译音再翻译一次。")),
            ],
            Scenario.OnlineMeeting =>
            [
                (Localizer.T("开始后"), Localizer.T("会议里的声音会实时出现在这里：上面是原声，下面是你的语言。")),
                (Localizer.T("需要发言时"), Localizer.T("按下方「开始发言」，你的话会译好送进会议；在会议软件里把麦克风选为虚拟麦克风。")),
                (Localizer.T("准备好了"), Localizer.T("按「开始听译」或 Ctrl+L。")),
            ],
            _ =>
            [
                (Localizer.T("开始后"), Localizer.T("老师或发言人的话会实时出现在这里：上面是原声，下面是你的语言。")),
                (Localizer.T("结束后"), Localizer.T("资料库里会整理好笔记，标记过的地方会重点解释。")),
                (Localizer.T("准备好了"), Localizer.T("选好收音方式，按「开始听译」或 Ctrl+L。")),
            ],
        };
        var stepsPanel = new StackPanel { Margin = new(0, 36, 0, 0) };
        for (int i = 0; i < steps.Length; i++)
        {
            stepsPanel.Children.Add(IntroStep(steps[i].Item1, steps[i].Item2, i == 0, i == steps.Length - 1,
                i == steps.Length - 1 && scene == Scenario.Class ? classSource : null));
        }

        var page = new StackPanel { Margin = new(0, 34, 0, 0), Children = { summary, stepsPanel } };
        AutomationProperties.SetName(page, ScenarioName(scene));
        return page;
    }

    /// <summary>
    /// Draws one step with a vertical rail in the left column and text in the widest column, capped
    /// at 560 px wide.
    /// </summary>
    static FrameworkElement IntroStep(string heading, string detail, bool first, bool last, FrameworkElement? extra)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(16) });
        grid.ColumnDefinitions.Add(new() { Width = new(22) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MaxWidth = 560 });
        // The rail starts 11 px down on the first step and is 11 px tall on the last, so it runs
        // between marker centres: a dot of 8 px with a 7 px top margin centres at 11, as does a 22
        // px ring.
        var line = new Rectangle
        {
            Width = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, first ? 11 : 0, 0, 0),
            VerticalAlignment = last ? VerticalAlignment.Top : VerticalAlignment.Stretch,
            Height = last ? 11 : double.NaN,
        };
        line.SetResourceReference(Shape.FillProperty, "separator");
        FrameworkElement mark = last ? Ring(22) : Dot(8, 7);
        var railCell = new Grid { Children = { line, mark } };
        grid.Children.Add(railCell);
        var label = Ui.Text(heading, "type.caption");
        Ui.Ink(label, last ? "listen" : "textTertiary");
        if (last) label.FontWeight = FontWeights.SemiBold;
        var body = Ui.Text(detail, "type.body");
        body.FontSize = 16;
        body.LineHeight = 23;
        Ui.Ink(body, "textSecondary");
        body.Margin = new(0, 6, 0, 0);
        var content = new StackPanel { Margin = new(0, 0, 0, last ? 0 : 24), Children = { label, body } };
        if (extra is not null)
        {
            extra.Margin = new(0, 10, 0, 0);
            extra.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(extra);
        }
        Grid.SetColumn(content, 2);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Stacks three centred circles: a faint halo of the given size, a 14 px outlined ring filled
    /// with the canvas colour so the rail behind it is hidden, and a 6 px core; the tint names a
    /// brush resource.
    /// </summary>
    internal static Grid Ring(double halo, string tint = "listen")
    {
        var backing = new Ellipse { Width = halo, Height = halo, Opacity = .14 };
        backing.SetResourceReference(Shape.FillProperty, tint);
        var ring = new Ellipse { Width = 14, Height = 14, StrokeThickness = 2 };
        ring.SetResourceReference(Shape.StrokeProperty, tint);
        ring.SetResourceReference(Shape.FillProperty, "canvas");
        var core = new Ellipse { Width = 6, Height = 6 };
        core.SetResourceReference(Shape.FillProperty, tint);
        var container = new Grid { Width = halo, Height = halo, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        container.Children.Add(backing);
        container.Children.Add(ring);
        container.Children.Add(core);
        return container;
    }

    /// <summary>
    /// A half-transparent tertiary-coloured dot, top-aligned with the given offset.
    /// </summary>
    internal static Ellipse Dot(double size, double top)
    {
        var dot = new Ellipse { Width = size, Height = size, Opacity = .5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, top, 0, 0) };
        dot.SetResourceReference(Shape.FillProperty, "textTertiary");

        return dot;
    }

    /// <summary>
    /// Scenario tabs built as grouped radio buttons with an underline that slides to the checked
    /// tab; only user checks raise Picked.
    /// </summary>
    sealed class ScenarioTabs : Grid
    {
        readonly StackPanel row = new() { Orientation = Orientation.Horizontal };
        readonly Border underline = new() { Height = 2, CornerRadius = new(1), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left };
        readonly TranslateTransform slide = new();
        readonly RadioButton[] items;
        bool syncing;
        bool placed;

        public event Action<Scenario>? Picked;

        public ScenarioTabs()
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            underline.SetResourceReference(Border.BackgroundProperty, "listen");
            underline.RenderTransform = slide;
            // A unique group name per instance keeps these buttons from grouping with any other
            // radio buttons that share a name.
            string group = "scenario" + Guid.NewGuid().ToString("N");
            items = [.. Enum.GetValues<Scenario>().Select(scene =>
            {
                var button = new RadioButton
                {
                    GroupName = group,
                    Content = Ui.Row(7, Ui.Icon(scene switch { Scenario.InPerson => Glyph.People, Scenario.OnlineMeeting => Glyph.Video,
                        _ => Glyph.Education }, 14), new TextBlock { Text = ScenarioName(scene) }),
                    Margin = new(0, 0, 30, 0),
                };
                Ui.Styled(button, "Tab");
                AutomationProperties.SetName(button, ScenarioName(scene));
                button.Checked += (_, _) =>
                {
                    // The underline moves on every check, while Picked is raised only for checks
                    // that did not come from Show.
                    Place(true);
                    if (!syncing) Picked?.Invoke(scene);
                };
                row.Children.Add(button);
                return button;
            })];
            Children.Add(row);
            Children.Add(underline);
            AutomationProperties.SetName(this, Localizer.T("场景"));
            // Layout changes re-place the underline without animation.
            row.SizeChanged += (_, _) => Place(false);
        }

        /// <summary>
        /// Checks the given tab without raising Picked. When switching is not allowed, every tab
        /// except the checked one is disabled, so the current scenario stays readable.
        /// </summary>
        public void Show(Scenario scene, bool enabled)
        {
            syncing = true;
            try { items[(int)scene].IsChecked = true; }
            finally { syncing = false; }
            foreach (RadioButton button in items) button.IsEnabled = enabled || button.IsChecked == true;
            ToolTip = enabled ? Localizer.T("场景") + " (Ctrl+[ / Ctrl+])" : Localizer.T("结束当前记录后才能切换场景");
        }

        /// <summary>
        /// Does nothing until the checked tab has been laid out. The underline takes the tab's x
        /// position and the width of its icon and text, excluding its 30 px right margin. It
        /// animates only after a first placement and when motion is allowed; otherwise any running
        /// animation is removed first, since an active animation would override the directly set
        /// values.
        /// </summary>
        void Place(bool animate)
        {
            var selected = items.FirstOrDefault(x => x.IsChecked == true);
            if (selected is null || selected.ActualWidth <= 0) return;
            double x = selected.TranslatePoint(new(), row).X;
            var content = (FrameworkElement)selected.Content;
            content.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            double width = content.DesiredSize.Width;
            if (animate && placed && !Theme.ReduceMotion)
            {
                var motion = new CubicEase { EasingMode = EasingMode.EaseOut };
                var duration = TimeSpan.FromMilliseconds(260);
                slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, duration) { EasingFunction = motion });
                underline.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(width, duration) { EasingFunction = motion });
            }
            else
            {
                slide.BeginAnimation(TranslateTransform.XProperty, null);
                slide.X = x;
                underline.BeginAnimation(FrameworkElement.WidthProperty, null);
                underline.Width = width;
            }
            placed = true;
        }
    }
}

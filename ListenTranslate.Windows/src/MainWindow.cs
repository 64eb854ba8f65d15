/*
 * Hosts the app's main window and coordinates its parts: two linked translation lanes (incoming
 * listening and outgoing speaking), meetings, activation, floating captions, vocabulary, updates
 * and the tray icon. Every service change, and a quarter-second clock, calls RequestRender. That
 * call folds many requests into one background-priority Render, which refreshes the live page,
 * floating captions, banners, tray and whichever page is showing. Starting, switching turns,
 * muting, finishing, quitting and system pauses share startGeneration. An awaited start gives up
 * if another of these actions has run in the meantime. Closing the window only hides it to the
 * tray; the app exits only through QuitAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ListenTranslate.Core;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ListenTranslate.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each tick asks the outgoing lane to check its output, adds up elapsed time, and requests a
    /// render.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(.25) };
    /// <summary>
    /// Never started on its own; Count restarts it on every call, so Elapsed reads the time since
    /// the previous Count.
    /// </summary>
    private readonly Stopwatch tick = new();
    private readonly Forms.NotifyIcon tray = new();
    /// <summary>
    /// Kept so RenderTray can update the menu texts and states without rebuilding the menu; they
    /// stay null until BuildTray first runs.
    /// </summary>
    private Forms.ToolStripMenuItem? listenItem, floatingItem, unlockItem, muteItem;
    private readonly Grid root = new();
    private readonly StackPanel navigation = new();
    private readonly Grid host = new();
    private readonly StackPanel banners = new() { Margin = new Thickness(24, 16, 24, 0) };
    private readonly Border toast = new();
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Dictionary<Page, RadioButton> navItems = [];
    /// <summary>
    /// Keys of banners the user has closed. Update and storage keys include the build or error
    /// text, so a newer build or a different error shows its banner again.
    /// </summary>
    private readonly HashSet<string> dismissed = [];
    private LivePage? live;
    private LibraryPage? library;
    private GlossaryPage? glossary;
    private VocabularyPage? vocabulary;
    private SettingsPage? settingsPage;
    /// <summary>
    /// Kept across BuildShell, so rebuilding the shell for a language change reopens the same page.
    /// </summary>
    private Page page = Page.Live;
    /// <summary>
    /// MuteAsync, FinishAsync, QuitAsync and PauseForSystem increment this. StartAsync and
    /// SwitchToAsync read it before awaiting and return if it changed, so a start still waiting on
    /// a dialog cannot resume capture the user has since stopped.
    /// </summary>
    private int startGeneration;
    /// <summary>
    /// Meeting id that Elapsed belongs to; when the active meeting changes, Count resets Elapsed to
    /// zero.
    /// </summary>
    private Guid? elapsedRecord;
    /// <summary>
    /// Lanes that were capturing when sleep, lock or logoff paused them; while not null and both
    /// lanes are idle, a resume banner shows.
    /// </summary>
    private (bool Incoming, bool Outgoing)? systemPause;
    private bool exiting, renderQueued, hotkeyRegistered;

    internal AppSettings Settings { get; }
    internal MeetingService Meetings { get; } = new();
    internal TranslationLane Incoming { get; }
    internal TranslationLane Outgoing { get; }
    internal FloatingCaptions Floating { get; }
    internal ActivationService Activation { get; }
    internal VocabularyService Vocabulary { get; }
    internal AppUpdateService Updates { get; } = new();
    internal Turn? LastTurn { get; private set; }
    internal bool Ending { get; private set; }
    internal bool Quitting { get; private set; }
    internal SizeClass Size { get; private set; } = SizeClass.Regular;
    internal TimeSpan Elapsed { get; private set; }

    internal event Action? DevicesChanged;

    /// <summary>
    /// The lanes are built and linked as partners before any handler that uses them, and Content is
    /// set to root before BuildShell fills it.
    /// </summary>
    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        Settings = settings;
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        // Keeps the minimum size no larger than the work-area maximum set just above.
        MinHeight = Math.Min(MinHeight, MaxHeight);
        MinWidth = Math.Min(MinWidth, MaxWidth);
        Incoming = new TranslationLane(false, settings, Meetings, Dispatcher);
        Outgoing = new TranslationLane(true, settings, Meetings, Dispatcher);
        Incoming.Partner = Outgoing;
        Outgoing.Partner = Incoming;
        Activation = new ActivationService(settings);
        // Once activation is required but no longer active, both lanes stop immediately rather
        // than finishing gracefully.
        Activation.Changed += () => { if (Activation.IsRequired && !Activation.IsActive) { Incoming.StopAsync(true); Outgoing.StopAsync(true); } RequestRender(); };
        Meetings.CanUseProvider = () => !Activation.IsRequired || Activation.IsActive;
        // Both lanes share one start gate: not ending or quitting, data-flow disclosure accepted,
        // and activation satisfied when it is required.
        Incoming.CanStart = Outgoing.CanStart = () => !Ending && !Quitting && Settings.ProviderDisclosureAccepted && (!Activation.IsRequired || Activation.IsActive);
        Vocabulary = new VocabularyService(this);
        Vocabulary.OpenLibraryRequested += () => Navigate(Page.Vocabulary);
        Updates.Changed += RequestRender;
        Incoming.Changed += RequestRender; Outgoing.Changed += RequestRender; Meetings.Changed += RequestRender; Theme.Changed += RequestRender;
        Theme.Attach(this);
        Floating = new FloatingCaptions(this);
        Floating.LockChanged += locked => { SetHotkey(locked); RequestRender(); };
        Floating.IsVisibleChanged += (_, _) => RequestRender();
        Content = root;
        BuildShell();
        BindKeys();
        tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Dispatcher.Invoke(ShowPanel); };
        toastTimer.Tick += (_, _) => HideToast();
        clock.Tick += (_, _) => { Outgoing.CheckOutput(); Count(); RequestRender(); };
        clock.Start();
        SizeChanged += (_, _) => Resize();
        PreviewKeyDown += OnPreviewKeyDown;
        // The window handle exists only from SourceInitialized on, so the message hook for the
        // global hotkey and horizontal wheel is added here.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessage);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        System.Windows.Application.Current.SessionEnding += (_, _) => EndSession();
        // The update check is not awaited, so a slow network does not hold up loading.
        Loaded += async (_, _) => { Resize(); RequestRender(); await Activation.LoadAsync(); Updates.CheckAsync(false); };
    }

    /// <summary>
    /// Can run again, from ApplyLanguage. WPF lets an element have only one parent, so reused
    /// elements are detached from their old parents first. Every page except the live page is
    /// dropped and later recreated by Navigate.
    /// </summary>
    private void BuildShell()
    {
        root.Children.Clear(); root.ColumnDefinitions.Clear(); navigation.Children.Clear(); navItems.Clear(); host.Children.Clear();
        foreach (var element in new FrameworkElement[] { navigation, host, banners, toast }) (element.Parent as Panel)?.Children.Remove(element);
        // Clearing the tag makes RenderBanners rebuild its banners, so they appear in the new
        // language.
        banners.Tag = null; Title = Localizer.T("听译"); Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.ico"));
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); root.ColumnDefinitions.Add(new ColumnDefinition());
        var title = Ui.Text(Localizer.T("听译"), "type.title"); title.FontSize = 18; title.FontWeight = FontWeights.Bold;
        var brand = Ui.Spaced(Ui.Row(10, new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.png")), Width = 28, Height = 28 }, title), 20, 18, 12, 22);
        brand.Tag = "brand"; navigation.Children.Add(brand);
        // Each entry holds the target page, a glyph, a label, and a shortcut shown in the tooltip.
        var items = new (Page, string, string, string)[]
        {
            (Page.Live, "\uE9D9", Localizer.T("实时"), "Ctrl+1"), (Page.Library, Glyph.Library, Localizer.T("资料库"), "Ctrl+2"),
            (Page.Glossary, Glyph.Dictionary, Localizer.T("术语表"), "Ctrl+3"), (Page.Vocabulary, "\uE8F1", Localizer.T("生词库"), "Ctrl+4"), (Page.Settings, Glyph.Settings, Localizer.T("设置"), "Ctrl+,")
        };
        foreach (var (target, icon, text, shortcut) in items)
        {
            var item = Ui.Styled(new RadioButton { GroupName = "navigation", Content = Ui.Row(12, Ui.Icon(icon), new TextBlock { Text = text }) }, "NavItem");
            // Checking a navigation item is what triggers navigation, whether from a click or from
            // Navigate setting IsChecked.
            Ui.Tip(item, text, shortcut); item.Checked += (_, _) => Navigate(target);
            navItems[target] = item; navigation.Children.Add(item);
        }
        var side = new Border { Width = 216, BorderThickness = new Thickness(0, 0, 1, 0), Child = new DockPanel { Children = { navigation } } };
        side.SetResourceReference(Border.BackgroundProperty, "sidebar"); side.SetResourceReference(Border.BorderBrushProperty, "separator");
        root.Children.Add(side); var content = new Grid(); content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); content.RowDefinitions.Add(new RowDefinition());
        banners.Margin = new Thickness(24, 16, 24, 0);
        content.Children.Add(banners); Grid.SetRow(host, 1); content.Children.Add(host);
        Grid.SetRow(toast, 1); toast.Visibility = Visibility.Collapsed; Panel.SetZIndex(toast, 20); content.Children.Add(toast);
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Polite); Grid.SetColumn(content, 1); root.Children.Add(content);
        live = new LivePage(this); library = null; glossary = null; vocabulary = null; settingsPage = null;
        // Brings back the page that was open before the rebuild.
        host.Children.Add(live); Navigate(page);
    }

    internal void ApplyLanguage()
    {
        Localizer.Language = Settings.InterfaceLanguage;
        Theme.ApplyLanguage(Settings.InterfaceLanguage);
        BuildShell(); BuildTray(); Floating.Localize(); Resize(); RequestRender();
    }

    /// <summary>
    /// Pages are created on first visit, added to host once through ??=, then only shown or hidden,
    /// so each keeps its state. Setting IsChecked fires the Checked handler, which calls Navigate
    /// again once; that inner call finds the item already checked, and the outer call reuses the
    /// same view.
    /// </summary>
    internal void Navigate(Page target, string? section = null)
    {
        page = target;
        if (navItems.TryGetValue(target, out var item) && item.IsChecked != true) item.IsChecked = true;
        var view = target switch
        {
            Page.Library => library ??= Add(new LibraryPage(this)),
            Page.Glossary => glossary ??= Add(new GlossaryPage(this)),
            Page.Vocabulary => vocabulary ??= Add(new VocabularyPage(this)),
            Page.Settings => settingsPage ??= Add(new SettingsPage(this)),
            _ => (FrameworkElement)live!
        };
        foreach (FrameworkElement child in host.Children) child.Visibility = ReferenceEquals(child, view) ? Visibility.Visible : Visibility.Collapsed;
        if (target == Page.Settings && section is not null) settingsPage?.Reveal(section);
        // Entering the library asks for a full render (true); the periodic Render passes false.
        if (target == Page.Library) library?.Render(true);
        RequestRender();
    }

    private T Add<T>(T view) where T : FrameworkElement { host.Children.Add(view); return view; }
    internal void FocusLibrarySearch() { Navigate(Page.Library); library?.FocusSearch(); }
    internal void ShowRecord(Guid id) { Navigate(Page.Library); library?.Select(id); }

    /// <summary>
    /// Size breakpoints: a width of 900 gives Compact, 1200 gives Regular, 1400 gives Wide. Before
    /// layout ActualWidth is 0, so the requested Width is used. In Compact the sidebar narrows from
    /// 216 to 64 and the text labels are hidden.
    /// </summary>
    private void Resize()
    {
        var width = ActualWidth > 0 ? ActualWidth : Width;
        Size = width < 1000 ? SizeClass.Compact : width < 1360 ? SizeClass.Regular : SizeClass.Wide;
        if (root.Children.Count > 0 && root.Children[0] is Border side)
        {
            var compact = Size == SizeClass.Compact; side.Width = compact ? 64 : 216;
            foreach (var item in navigation.Children.OfType<FrameworkElement>())
            {
                // The second child of a navigation row is its text label; the glyph stays visible.
                if (item is RadioButton radio && radio.Content is StackPanel panel && panel.Children.Count > 1) panel.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                if (item.Tag as string == "brand" && item is StackPanel brand) brand.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        banners.Margin = Size == SizeClass.Compact ? new Thickness(16, 12, 16, 0) : new Thickness(24, 16, 24, 0);
        live!.Layout(Size);
    }

    /// <summary>
    /// Folds a burst of requests into one Render queued at Background priority. Render clears the
    /// flag before working, so a request made during rendering queues another pass.
    /// </summary>
    internal void RequestRender()
    {
        if (renderQueued) return; renderQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => Render());
    }

    private void Render()
    {
        renderQueued = false;
        // Skips renders queued before initialization or after Exit has begun tearing things down.
        if (!IsInitialized || exiting) return;
        Count();
        live!.Render(); Floating.Render(); RenderBanners(); RenderTray();
        // Only the page being shown is re-rendered; hidden pages refresh when Navigate shows them.
        if (page == Page.Library) library?.Render(false);
        if (page == Page.Settings) settingsPage?.Render();
        if (page == Page.Glossary) glossary?.Render();
    }

    /// <summary>
    /// Adds the time since the previous call only while at least one lane is listening, so paused
    /// spans are dropped. Example: two calls 0.25 s apart while listening add 0.25 s. The first
    /// call, or a change of active meeting, adds nothing or resets to zero.
    /// </summary>
    private void Count()
    {
        var id = Meetings.Active?.Id;
        if (elapsedRecord != id) { elapsedRecord = id; Elapsed = TimeSpan.Zero; }
        var sinceLast = tick.Elapsed; tick.Restart();
        if (Incoming.Phase == LanePhase.Listening || Outgoing.Phase == LanePhase.Listening) Elapsed += sinceLast;
    }

    /// <summary>
    /// Collects candidate banners as keys with factories, in the order update, storage, API key,
    /// pause. If the visible keys match those stored in banners.Tag, nothing is rebuilt, so the
    /// banners and their buttons are not recreated on every clock tick.
    /// </summary>
    private void RenderBanners()
    {
        var list = new List<(string Key, Func<Banner> Make)>();
        var update = Updates.Available;
        if (update is not null) list.Add(($"update:{update.Build}", () => new Banner(BannerKind.Info, Glyph.Info,
            Localizer.T("有新版本 {0}（{1}）可用。", update.Version, update.Build), Localizer.T("先结束并保存当前记录，再下载更新。你的设置和记录会保留。"),
            (Localizer.T("下载更新"), () => Ui.Open(update.DownloadUrl.AbsoluteUri)), () => Dismiss($"update:{update.Build}"))));
        // A meeting storage error takes precedence over a settings load error.
        var storage = Meetings.Error ?? Settings.LoadError;
        if (storage is not null) list.Add(($"storage:{storage}", () => new Banner(BannerKind.Danger, Glyph.Error, Localizer.T("记录保存遇到问题"), storage, (Localizer.T("打开记录文件夹"), () => Ui.Open(Meetings.Repository.DirectoryPath)), () => Dismiss($"storage:{storage}"))));
        // Hidden on the settings page, where the key is entered; it has no close action, so it
        // stays until a key is set.
        if (string.IsNullOrWhiteSpace(Settings.LiveKey) && page is not Page.Settings) list.Add(("key", () => new Banner(BannerKind.Info, Glyph.Info, Localizer.T("连接你的 API 后即可开始"), Settings.Configuration.LiveProvider == LiveProvider.OpenAI ? Localizer.T("听译使用你自己的 OpenAI API Key，用量由 OpenAI 计费。") : Localizer.T("听译使用你自己的阿里云百炼 API Key，用量由阿里云计费。"), (Localizer.T("设置 API"), () => Navigate(Page.Settings, "api")), null)));
        // Shown only once both lanes are inactive; closing it clears systemPause, which forgets
        // which lanes to resume.
        if (systemPause is { } paused && !Incoming.Active && !Outgoing.Active) list.Add(("pause", () => new Banner(BannerKind.Info, Glyph.Pause, Localizer.T("电脑休眠或锁屏时已暂停并保存"), Localizer.T("已识别的内容都已保存，可以继续。"), (Localizer.T("继续听译"), () => { _ = ResumeAfterPauseAsync(paused); }), () => { systemPause = null; RequestRender(); })));
        var keys = list.Where(x => !dismissed.Contains(x.Key)).Select(x => x.Key).ToArray();
        if (banners.Tag is string[] existing && existing.SequenceEqual(keys)) return;
        banners.Tag = keys; banners.Children.Clear();
        foreach (var banner in list.Where(x => keys.Contains(x.Key))) banners.Children.Add(banner.Make());
    }

    private void Dismiss(string key) { dismissed.Add(key); RequestRender(); }

    /// <summary>
    /// One toast at a time: a new call replaces the content and restarts the 5-second hide timer.
    /// With reduced motion, null removes any running fade.
    /// </summary>
    internal void Toast(string message, Action? undo = null)
    {
        var panel = Ui.Row(12, Ui.Text(message, "type.body"));
        if (undo is not null) panel.Children.Add(Ui.Spaced(Ui.Button(Localizer.T("撤销"), () => { undo(); HideToast(); }, "PlainButton"), 12, 0, 0, 0));
        toast.Child = panel; toast.Visibility = Visibility.Visible; AutomationProperties.SetName(toast, message);
        toast.BeginAnimation(OpacityProperty, Theme.ReduceMotion ? null : new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        Motion.Announce(toast); toastTimer.Stop(); toastTimer.Start();
    }

    private void HideToast() { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; }

    internal Task ToggleListenAsync() => Toggle(Incoming);
    internal Task ToggleSpeakAsync() => Toggle(Outgoing);

    /// <summary>
    /// Connecting cancels the connection at once, Listening stops gracefully, and an idle lane
    /// starts. Any other phase while the lane is active, such as stopping, does nothing.
    /// </summary>
    private async Task Toggle(TranslationLane lane)
    {
        if (lane.Phase == LanePhase.Connecting) await lane.StopAsync(true);
        else if (lane.Phase == LanePhase.Listening) await lane.StopAsync(false);
        else if (!lane.Active) await StartAsync(lane);
    }

    /// <summary>
    /// Shows the data-flow disclosure once and saves its acceptance. The last line checks again
    /// because Ending, Quitting or activation can change while the dialog or save is pending.
    /// </summary>
    private async Task<bool> EnsureCanStartAsync()
    {
        if (Ending || Quitting) return false;
        if (Activation.IsRequired && !Activation.IsActive)
        {
            Toast(Activation.Busy ? Localizer.T("正在联网验证授权，请稍候。") : Activation.Message ?? Localizer.T("请先在设置中输入邀请码激活。"));
            Navigate(Page.Settings, "activation"); return false;
        }
        if (!Settings.ProviderDisclosureAccepted)
        {
            if (!Dialogs.Confirm(this, Localizer.T("开始前了解数据流向"), Localizer.T("开始后，所选音源会发送给你配置的模型服务商进行翻译；结束记录时会用笔记模型整理文字。文字记录保存在这台电脑，API 用量由服务商另行计费。请在参与者知情的场景使用。"), Localizer.T("了解并继续"), Localizer.T("取消"), false)) return false;
            Settings.ProviderDisclosureAccepted = true; await SavePreferences();
        }
        return !Ending && !Quitting && (!Activation.IsRequired || Activation.IsActive);
    }

    /// <summary>
    /// In face-to-face, starting a lane while its partner captures becomes a turn switch. Floating
    /// captions open only for the incoming lane, and only if the start made it active before the
    /// await. The task is taken before the render, so the UI already shows the starting phase.
    /// </summary>
    internal async Task StartAsync(TranslationLane lane)
    {
        var generation = startGeneration;
        if (!await EnsureCanStartAsync() || generation != startGeneration) return;
        lane.ClearProblem();
        if (Settings.EffectiveScenario == Scenario.InPerson && lane.Partner is { Capturing: true }) { await SwitchToAsync(lane); return; }
        systemPause = null; if (Settings.EffectiveScenario == Scenario.InPerson) LastTurn = lane.Outgoing ? Turn.Mine : Turn.Theirs;
        var task = lane.StartAsync(); RequestRender();
        if (!lane.Outgoing && Settings.FloatingOnStart && lane.Active) Floating.Open();
        await task;
    }

    internal async Task SwitchTurnAsync()
    {
        if (Settings.EffectiveScenario != Scenario.InPerson) { Toast(Localizer.T("轮流说话只用于面对面场景。")); return; }
        await SwitchToAsync(TurnTaking.Next(Incoming.Capturing, Outgoing.Capturing, LastTurn) == Turn.Theirs ? Incoming : Outgoing);
    }

    /// <summary>
    /// A starting partner is cancelled and awaited; a capturing partner is stopped gracefully
    /// without waiting, and the method waits for the target to become idle. The final check
    /// compares LastTurn, so a later switch to the other lane wins over this one.
    /// </summary>
    private async Task SwitchToAsync(TranslationLane target)
    {
        var generation = startGeneration;
        if (!await EnsureCanStartAsync() || generation != startGeneration) return;
        var other = target.Partner!; LastTurn = target.Outgoing ? Turn.Mine : Turn.Theirs; systemPause = null; RequestRender();
        if (other.Phase == LanePhase.Connecting) await other.StopAsync(true);
        else if (other.Capturing) _ = other.StopAsync(false);
        await target.WhenIdle();
        if (generation == startGeneration && !Ending && !Quitting && !target.Active && LastTurn == (target.Outgoing ? Turn.Mine : Turn.Theirs)) { target.ClearProblem(); await target.StartAsync(); }
    }

    /// <summary>
    /// Increments the generation so pending starts are dropped, then cuts the outgoing lane off
    /// immediately.
    /// </summary>
    internal Task MuteAsync() { startGeneration++; return Outgoing.StopAsync(true); }

    /// <summary>
    /// The undo closure captures the meeting, so undo removes the bookmark from that meeting even
    /// if another has started since.
    /// </summary>
    internal void Flag()
    {
        if (!Meetings.AddBookmark()) { Toast(Localizer.T("开始听译后才能标记。")); return; }
        var meeting = Meetings.Active!; Toast(Localizer.T("已标记，笔记会解释这里"), () => Meetings.RemoveLastBookmark(meeting));
    }

    /// <summary>
    /// Ending blocks re-entry and new starts. Both lanes stop gracefully before the meeting ends.
    /// Note generation is started but not awaited. The finally clears Ending even if saving throws.
    /// </summary>
    internal async Task FinishAsync()
    {
        if (Ending || Meetings.Active is null) return; Ending = true; startGeneration++; RequestRender();
        try { await Task.WhenAll([Incoming.StopAsync(false), Outgoing.StopAsync(false)]); var record = await Meetings.EndAsync(); Settings.SessionTitle = ""; systemPause = null; live!.ClearTitle(); if (record is not null) { ShowRecord(record.Id); Meetings.GenerateAsync(record, Settings); } }
        finally { Ending = false; RequestRender(); }
    }

    /// <summary>
    /// Each step changes the size by 2 points within 16 to 48. Example: 46 plus one step gives 48,
    /// and a further step stays at 48.
    /// </summary>
    internal void CaptionSize(int step) { Settings.FontSize = Math.Clamp(Settings.FontSize + step * 2, 16, 48); _ = SavePreferences(); RequestRender(); }
    /// <summary>
    /// A failed save is reported as a toast instead of being thrown to callers, which often do not
    /// await this.
    /// </summary>
    internal async Task SavePreferences() { try { await Settings.SaveAsync(); } catch (Exception error) { Toast(Localizer.T("设置未能保存：") + error.Message); } }
    internal void NotifyDevicesChanged() { DevicesChanged?.Invoke(); RequestRender(); }
    internal void ConfigurationChanged() { live!.FillLanguages(); RequestRender(); }

    /// <summary>
    /// Main-row and numpad keys are bound to the same actions. Ctrl+F focuses library search, while
    /// Ctrl+Shift+F toggles the floating captions.
    /// </summary>
    private void BindKeys()
    {
        void Bind(Key key, ModifierKeys modifiers, Action action) => InputBindings.Add(new KeyBinding(new Command(action), key, modifiers));
        Bind(Key.L, ModifierKeys.Control, () => _ = ToggleListenAsync());
        Bind(Key.L, ModifierKeys.Control | ModifierKeys.Shift, () => _ = ToggleSpeakAsync());
        Bind(Key.T, ModifierKeys.Control, () => _ = SwitchTurnAsync());
        Bind(Key.OemPeriod, ModifierKeys.Control, () => _ = MuteAsync());
        Bind(Key.Decimal, ModifierKeys.Control, () => _ = MuteAsync());
        Bind(Key.B, ModifierKeys.Control, Flag);
        Bind(Key.F, ModifierKeys.Control | ModifierKeys.Shift, Floating.Toggle);
        Bind(Key.K, ModifierKeys.Control | ModifierKeys.Shift, () => Floating.SetLocked(!Floating.Locked));
        Bind(Key.OemPlus, ModifierKeys.Control, () => CaptionSize(1));
        Bind(Key.Add, ModifierKeys.Control, () => CaptionSize(1));
        Bind(Key.OemPlus, ModifierKeys.Control | ModifierKeys.Shift, () => CaptionSize(1));
        Bind(Key.OemMinus, ModifierKeys.Control, () => CaptionSize(-1));
        Bind(Key.Subtract, ModifierKeys.Control, () => CaptionSize(-1));
        Bind(Key.E, ModifierKeys.Control | ModifierKeys.Shift, () => _ = FinishAsync());
        Bind(Key.D1, ModifierKeys.Control, () => Navigate(Page.Live)); Bind(Key.D2, ModifierKeys.Control, () => Navigate(Page.Library));
        Bind(Key.D3, ModifierKeys.Control, () => Navigate(Page.Glossary)); Bind(Key.D4, ModifierKeys.Control, () => Navigate(Page.Vocabulary));
        Bind(Key.NumPad1, ModifierKeys.Control, () => Navigate(Page.Live)); Bind(Key.NumPad2, ModifierKeys.Control, () => Navigate(Page.Library));
        Bind(Key.NumPad3, ModifierKeys.Control, () => Navigate(Page.Glossary)); Bind(Key.NumPad4, ModifierKeys.Control, () => Navigate(Page.Vocabulary));
        Bind(Key.OemComma, ModifierKeys.Control, () => Navigate(Page.Settings)); Bind(Key.F, ModifierKeys.Control, FocusLibrarySearch);
        Bind(Key.OemOpenBrackets, ModifierKeys.Control, () => live!.StepScenario(-1));
        Bind(Key.OemCloseBrackets, ModifierKeys.Control, () => live!.StepScenario(1));
        Bind(Key.PageUp, ModifierKeys.Control, () => live!.StepScenario(-1));
        Bind(Key.PageDown, ModifierKeys.Control, () => live!.StepScenario(1));
    }

    /// <summary>
    /// WPF reports Alt+F4 as Key.System with F4 in SystemKey. Alt+F4 is handled here: it hides to
    /// the tray while floating captions are visible, and otherwise asks to quit.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.SystemKey == Key.F4 && e.Key == Key.System && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) { e.Handled = true; if (Floating.IsVisible) HideToTray(); else _ = QuitAsync(); return; }
        if (e.Key == Key.Escape) live!.CloseSheet();
    }

    /// <summary>
    /// Registers a system-wide Ctrl+Shift+K while the floating captions are locked, so they can be
    /// unlocked from outside this window. hotkeyRegistered records whether registration
    /// succeeded. With no window handle yet, nothing is done.
    /// </summary>
    private void SetHotkey(bool on)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero || on == hotkeyRegistered) return;
        hotkeyRegistered = on && RegisterHotKey(handle, HotkeyId, ModNoRepeat | ModControl | ModShift, VkK);
        if (!on) UnregisterHotKey(handle, HotkeyId);
    }

    /// <summary>
    /// For horizontal wheel messages, the high word of wParam is the signed tilt amount. Example:
    /// 0xFF880000 gives high word 0xFF88, which is -120 as a short. The message counts as handled
    /// only when the live page uses it.
    /// </summary>
    private nint WindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotKey && wParam.ToInt32() == HotkeyId) { Floating.SetLocked(false); handled = true; }
        if (message == WmMouseHWheel && page == Page.Live && live!.Wheel((short)((wParam.ToInt64() >> 16) & 0xffff))) handled = true;
        return nint.Zero;
    }

    /// <summary>
    /// Rebuilt on language change; the old menu is disposed only after the new one is attached.
    /// Clicks are posted to the dispatcher rather than run inside the menu event.
    /// </summary>
    private void BuildTray()
    {
        var menu = new Forms.ContextMenuStrip();
        Item(Localizer.T("显示听译"), ShowPanel); listenItem = Item(Localizer.T("开始听译"), () => _ = ToggleListenAsync());
        floatingItem = Item(Localizer.T("悬浮字幕"), Floating.Toggle); unlockItem = Item(Localizer.T("解锁悬浮字幕"), () => Floating.SetLocked(false));
        muteItem = Item(Localizer.T("立即静音译音"), () => _ = MuteAsync()); menu.Items.Add(new Forms.ToolStripSeparator()); Item(Localizer.T("退出听译"), () => _ = QuitAsync());
        var old = tray.ContextMenuStrip; tray.ContextMenuStrip = menu; old?.Dispose(); RenderTray(); tray.Visible = true;
        Forms.ToolStripMenuItem Item(string text, Action action) { var item = new Forms.ToolStripMenuItem(text); item.Click += (_, _) => Dispatcher.BeginInvoke(action); menu.Items.Add(item); return item; }
    }

    /// <summary>
    /// Builds the tray menu on first use. The tooltip text is cut to at most 63 characters, so a
    /// 70-character summary keeps its first 63. The speaking lane is added to the summary only when
    /// active or in a problem state.
    /// </summary>
    private void RenderTray()
    {
        if (listenItem is null) BuildTray();
        listenItem!.Text = Incoming.Phase == LanePhase.Listening ? Localizer.T("暂停听译") : Incoming.Phase == LanePhase.Connecting ? Localizer.T("取消连接") : Localizer.T("开始听译");
        listenItem.Enabled = Incoming.Phase != LanePhase.Stopping && !Quitting; floatingItem!.Checked = Floating.IsVisible; unlockItem!.Visible = Floating.Locked;
        muteItem!.Enabled = Outgoing.Active;
        var listen = Incoming.State; var speak = Outgoing.State;
        var summary = Localizer.T("听译") + " · " + StatusPill.Label(listen) + ((Outgoing.Active || LaneStates.IsProblem(speak)) ? " · " + Localizer.T("我说话") + " " + StatusPill.Label(speak) : "");
        tray.Text = summary.Length <= 63 ? summary : summary[..63];
        tray.Icon = TrayIcons.For(listen, speak);
    }

    /// <summary>
    /// If the window's rectangle meets no screen's working area, for example after a monitor is
    /// removed, it is centred in the primary work area. The 1-pixel minimum keeps the test
    /// rectangle non-empty before the first layout.
    /// </summary>
    internal void ShowPanel()
    {
        Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        var bounds = new Drawing.Rectangle((int)Left, (int)Top, (int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight));
        if (!Forms.Screen.AllScreens.Any(x => x.WorkingArea.IntersectsWith(bounds))) { var area = SystemParameters.WorkArea; Left = area.Left + Math.Max(0, (area.Width - ActualWidth) / 2); Top = area.Top + Math.Max(0, (area.Height - ActualHeight) / 2); }
        Activate();
    }

    /// <summary>
    /// Unless Exit has set exiting, closing is cancelled and the window hides to the tray.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { if (exiting) base.OnClosing(e); else { e.Cancel = true; HideToTray(); } }

    /// <summary>
    /// If a lane is still active, floating captions open so output stays visible, and a one-time
    /// balloon explains that translation continues.
    /// </summary>
    private void HideToTray()
    {
        Hide(); if (!Incoming.Active && !Outgoing.Active) return;
        Floating.Open(); if (Settings.HideNoticeShown) return;
        tray.ShowBalloonTip(4000, Localizer.T("听译仍在运行"), Localizer.T("关闭窗口不会停止听译；只有退出才会停止，退出前会保存。"), Forms.ToolTipIcon.Info); Settings.HideNoticeShown = true; _ = SavePreferences();
    }

    /// <summary>
    /// Asks for confirmation only while a lane is active. If the meeting fails to save, the quit is
    /// undone: the clock restarts, the window comes back, and the app stays open.
    /// </summary>
    internal async Task QuitAsync()
    {
        if (Quitting) return;
        if ((Incoming.Active || Outgoing.Active) && !Dialogs.Confirm(IsVisible ? this : null, Localizer.T("停止并退出？"), Localizer.T("目前为止的内容都已保存。退出会停止收音，再保存一次。"), Localizer.T("退出并保存"), Localizer.T("继续听译"), true)) return;
        Quitting = true; startGeneration++; clock.Stop(); RequestRender();
        await Task.WhenAll([Incoming.StopAsync(true), Outgoing.StopAsync(true)]);
        if (!await Meetings.ShutdownAsync()) { Quitting = false; clock.Start(); ShowPanel(); RequestRender(); Dialogs.Alert(this, Localizer.T("记录尚未保存"), Localizer.T("记录尚未保存，应用保持打开并自动重试。请检查磁盘空间或记录目录后再退出。")); return; }
        await Vocabulary.FlushAsync(); Exit();
    }

    /// <summary>
    /// exiting is set first so OnClosing lets Close through and Render stops running.
    /// </summary>
    private void Exit()
    {
        exiting = true; SystemEvents.PowerModeChanged -= OnPowerModeChanged; SystemEvents.SessionSwitch -= OnSessionSwitch;
        SetHotkey(false); tray.Visible = false; tray.Dispose(); Vocabulary.Dispose(); Updates.Dispose(); Activation.Dispose(); Floating.CloseForExit(); Close(); System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Runs as Windows ends the session: lane stops are fired without waiting, and the meeting is
    /// saved synchronously.
    /// </summary>
    private void EndSession() { exiting = true; _ = Incoming.StopAsync(true); _ = Outgoing.StopAsync(true); Meetings.SaveNow(); tray.Visible = false; }
    /// <summary>
    /// Suspend uses Invoke, which waits for the pause and save to finish before the handler
    /// returns; lock and logoff only queue the pause.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Suspend) Dispatcher.Invoke(() => PauseForSystem(true)); }
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e) { if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.SessionLogoff or SessionSwitchReason.SessionLock) Dispatcher.BeginInvoke(() => PauseForSystem(false)); }

    /// <summary>
    /// The lanes to resume are merged with any earlier pause: a lane counts if it is capturing now
    /// or was already recorded. Example: a stored (true, false) plus the speaking lane now
    /// capturing gives (true, true). Removing the dismissal brings the resume banner back.
    /// </summary>
    private void PauseForSystem(bool immediate)
    {
        startGeneration++; var incoming = Incoming.Capturing; var outgoing = Outgoing.Capturing;
        if (!incoming && !outgoing) { Meetings.SaveNow(); return; }
        systemPause = ((incoming ? true : systemPause?.Incoming == true), (outgoing ? true : systemPause?.Outgoing == true)); dismissed.Remove("pause");
        _ = Incoming.StopAsync(immediate); _ = Outgoing.StopAsync(immediate); Meetings.SaveNow(); RequestRender();
    }

    /// <summary>
    /// In face-to-face only the lane of the last turn restarts; otherwise each recorded lane
    /// restarts, incoming first.
    /// </summary>
    private async Task ResumeAfterPauseAsync((bool Incoming, bool Outgoing) lanes)
    {
        systemPause = null; RequestRender();
        if (Settings.EffectiveScenario == Scenario.InPerson) await StartAsync(LastTurn == Turn.Mine ? Outgoing : Incoming);
        else { if (lanes.Incoming) await StartAsync(Incoming); if (lanes.Outgoing) await StartAsync(Outgoing); }
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
    private const int HotkeyId = 0x4c54;
    private const uint ModControl = 0x0002, ModShift = 0x0004, ModNoRepeat = 0x4000, VkK = 0x4B;
    private const int WmHotKey = 0x0312, WmMouseHWheel = 0x020E;
}

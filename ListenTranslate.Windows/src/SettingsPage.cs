/*
 * Builds the whole settings screen in code. The constructor creates every control, wires its
 * handlers and appends titled groups to one column through Group and Row, so the order of Group
 * calls is the order on screen. Ordinary preferences go through Edit, which writes the shared
 * AppSettings, saves and asks the shell to re-render. The syncing flag stops that path while the
 * page itself pushes values into controls. Service keys and models stay in the controls until
 * SaveApi commits a draft, and provider choices drive row visibility through ShowProvider,
 * ShowNotes and ShowKeys.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ListenTranslate.Core;

namespace ListenTranslate.Windows {
	/// <summary>
	/// The page is a ScrollViewer whose Content is the single panel, so all groups scroll together
	/// as one column.
	/// </summary>
	internal sealed class SettingsPage : ScrollViewer {
		private readonly MainWindow shell;
		/// <summary>
		/// Every group stack, the liveNote warning and the save/test button strip are appended here
		/// in constructor order.
		/// </summary>
		private readonly StackPanel panel = new() { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(24, 12, 24, 32) };
		/// <summary>
		/// Maps a group id to its header so Reveal can scroll to it; a repeated id in Group would
		/// replace the earlier entry.
		/// </summary>
		private readonly Dictionary<string, FrameworkElement> sections = new();
		/// <summary>
		/// Kept as fields because handlers, Draft and the Show methods read their selections long
		/// after construction.
		/// </summary>
		private readonly ComboBox microphones = new(), system = new(), meeting = new(), inPerson = new(), provider = new(), region = new(), model = new(), openAIModel = new(), notesService = new(), summaryModel = new(), overlayStyle = new();
		/// <summary>
		/// These hold only newly typed keys. They are cleared after a successful save, and when
		/// empty the connection tests fall back to the stored key.
		/// </summary>
		private readonly PasswordBox qwenKey = new() { MinWidth = 260 }, openAIKey = new() { MinWidth = 260 }, notesKey = new() { MinWidth = 260 };
		/// <summary>
		/// code is limited to 32 characters; the Activate button also needs InviteCode.Normalize to
		/// accept the text.
		/// </summary>
		private readonly TextBox workspace = new() { MinWidth = 260 }, notesModel = new() { MinWidth = 220, MaxWidth = 284 }, notesEndpoint = new() { MinWidth = 260, MaxWidth = 320 }, code = new() { Width = 170, MaxLength = 32 };
		/// <summary>
		/// The 0–1 range maps directly onto Settings.FloatingOpacity, which ShowFloating shows as a
		/// percentage.
		/// </summary>
		private readonly Slider overlayOpacity = new() { Minimum = 0, Maximum = 1, Width = 180, SmallChange = 0.05, LargeChange = 0.1, VerticalAlignment = VerticalAlignment.Center };
		private readonly TextBlock meetingStatus = Ui.Text("", "type.hint"), audioMessage = Ui.Text("", "type.callout"), apiMessage = Ui.Text("", "type.callout"), modelHelp = Ui.Text("", "type.hint"), permission = Ui.Text("", "type.callout"), liveNote = Ui.Ink(Ui.Text("", "type.callout"), "warning"), sent = Ui.Text("", "type.callout"), styleHint = Hint(), opacityValue = Ui.Text("", "type.mono"), qwenKeyHint = Hint(), openAIKeyHint = Hint(), catalogStatus = Hint(), notesKeyHint = Hint(), updateMessage = Hint(), activeHint = Hint(), entryHint = Hint(), notesExample = Ui.Text("", "type.body");
		/// <summary>
		/// Each holder shows either nothing, a spinner or, for catalogMark, the refresh button;
		/// Spin and FillOpenAIModels swap the content.
		/// </summary>
		private readonly ContentControl catalogMark = Holder(), activeBusy = Holder(), entryBusy = Holder();
		private readonly Border inviteNote = new() { Margin = new Thickness(0, 8, 0, 0) };
		private readonly StackPanel usage = new();
		/// <summary>
		/// Debounces opacity saves. Each slider move restarts the one-second interval, so
		/// preferences are written once dragging pauses.
		/// </summary>
		private readonly System.Windows.Threading.DispatcherTimer saveLater = new() { Interval = TimeSpan.FromSeconds(1) };
		private readonly Button save, test, checkSystem, checkMicrophone, refresh, suggest, checkNow, release, activate;
		/// <summary>
		/// Rows are kept so visibility can be toggled later; Separate must then redraw the dividers
		/// for the rows still visible.
		/// </summary>
		private readonly Border activeRow, entryRow, regionRow, qwenKeyRow, modelRow, workspaceRow, qwenGuideRow, openAIKeyRow, openAIModelRow, notesEndpointRow, notesKeyRow;
		private readonly FrameworkElement openNotesModel;
		/// <summary>
		/// Each Section exposes its row list for separators, its footer text block for rewriting
		/// and its outer box for hiding the whole group.
		/// </summary>
		private readonly Section inviteGroup, apiGroup, notesGroup, guideGroup;
		/// <summary>
		/// The last inputs rendered for usage and activation; an unchanged signature lets Render
		/// skip rebuilding those areas.
		/// </summary>
		private string? usageSignature, inviteSignature, inviteMessage;
		/// <summary>
		/// syncing marks code-driven control updates so change handlers ignore them. busy is shared
		/// by save, both tests and the audio check, so only one runs at a time.
		/// </summary>
		private bool syncing, busy;

		/// <summary>
		/// Read through the shell on every access, so the page always follows whatever objects the
		/// shell currently holds.
		/// </summary>
		private AppSettings Settings => shell.Settings;
		private ActivationService Activation => shell.Activation;
		private OpenAIModelCatalog Catalog => Settings.OpenAICatalog;

		public SettingsPage(MainWindow shell) {
			this.shell = shell;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			Content = panel;
			panel.Children.Add(Ui.Text(Localizer.T("设置"), "type.title"));
			liveNote.Text = Localizer.T("正在听译：修改将在下次开始时生效");
			liveNote.Margin = new Thickness(4, 8, 4, 0);
			panel.Children.Add(liveNote);
			// CheckAsync is not awaited here; the page shows its progress the next time
			// RenderInvite reads Activation.Busy and Message.
			checkNow = Ui.Button(Localizer.T("立即检查"), () => Activation.CheckAsync(), "SecondaryButton");
			release = Ui.Button(Localizer.T("解除本机激活"), () => {
				var confirmed = Dialogs.Confirm(shell, Localizer.T("解除本机激活？"), Localizer.T("请先妥善保管激活码。解除后，这台电脑需要重新激活才能继续使用。"), Localizer.T("解除本机激活"), Localizer.T("取消"), true);
				// Release starts only after the confirmation dialog returns true, and it runs
				// without being awaited.
				if (confirmed) _ = Activation.ReleaseAsync();
			}, "SecondaryButton");
			activate = Ui.Button(Localizer.T("激活"), () => _ = Activate(), "PrimaryButton");
			code.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
			AutomationProperties.SetName(code, Localizer.T("输入邀请码"));
			// Enablement is recomputed on every keystroke because CanActivate depends on the
			// normalised text.
			code.TextChanged += (_, _) => activate.IsEnabled = CanActivate;
			// Enter activates only under the same test as the button, and marks the key handled so
			// the box does nothing further with it.
			code.KeyDown += (_, e) => { if (e.Key == Key.Return && CanActivate) { e.Handled = true; _ = Activate(); } };
			// RenderInvite shows exactly one of activeRow and entryRow, depending on whether a
			// licence is stored.
			activeRow = Row(Localizer.T("本机授权"), Ui.Wrap(checkNow, release, activeBusy), null, activeHint);
			var codeExample = Ui.Text("XXXX-XXXX-XXXX", "type.body");
			codeExample.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
			entryRow = Row(Localizer.T("输入邀请码"), Ui.Wrap(Placeholder(code, codeExample), activate, entryBusy), null, entryHint);
			inviteGroup = Group("activation", Localizer.T("方案与购买"), Localizer.T("一个邀请码可以在有限台数的设备上激活；更换电脑前，请先在旧电脑上解除激活。激活信息使用 Windows 当前用户加密保存在本机；联网检查时只发送设备标识的哈希，从不发送录音或文字。"), activeRow, entryRow);
			// The message banner goes into the group's outer box rather than its row list, so
			// Separate never draws a divider on it.
			inviteGroup.Box.Children.Add(inviteNote);
			Group("help", Localizer.T("首次使用"), Localizer.T("软件授权不包含 API 用量。先配好 API，再分别测试字幕、笔记和对外译音。"),
				Row(Localizer.T("1. 激活软件并保管激活码"), Ui.Button(Localizer.T("打开官网"), () => Ui.Open("https://trans.example/"), "PlainButton")),
				Row(Localizer.T("2. 开通百炼并填写 API Key"), Ui.Button(Localizer.T("配置教程"), () => Ui.Open("https://trans.example/support#api"), "PlainButton"), Localizer.T("密钥地域要与这里的地域一致。实时翻译和笔记是不同模型，需分别开通。")),
				Row(Localizer.T("3. 设置收音与虚拟麦克风"), Ui.Button(Localizer.T("声音教程"), () => Ui.Open("https://trans.example/support#audio"), "PlainButton"), Localizer.T("只看字幕不需要虚拟麦克风。发送译音时，听译输出选 CABLE Input，会议麦克风选 CABLE Output。")));

			// IndexOf gives -1 for an unknown stored language, and Picker clamps that to the first
			// entry. SelectedIndex is set before the handler is attached, so construction triggers
			// no save.
			var language = Picker(UiLanguages.All.Select(x => UiLanguages.NativeName(x)), UiLanguages.All.ToList().IndexOf(Settings.InterfaceLanguage), Localizer.T("界面语言"));
			language.SelectionChanged += (_, _) => Edit(() => {
				Settings.InterfaceLanguage = UiLanguages.All[language.SelectedIndex];
				// Deferred so this selection handler finishes before the shell applies the new
				// language and navigates back to settings.
				Dispatcher.BeginInvoke(new Action(() => { shell.ApplyLanguage(); shell.Navigate(Page.Settings); }));
			});
			var notes = Picker(UiLanguages.All.Select(x => UiLanguages.NativeName(x)), UiLanguages.All.ToList().IndexOf(Settings.MinutesLanguage), Localizer.T("新记录的笔记语言"));
			notes.SelectionChanged += (_, _) => Edit(() => Settings.MinutesLanguage = UiLanguages.All[notes.SelectedIndex]);
			var appearance = new Segmented(Localizer.T("外观"), Localizer.T("跟随系统"), Localizer.T("浅色"), Localizer.T("深色"));
			// Selected before Changed is subscribed, so the initial value triggers no save.
			appearance.Select((int)Settings.Appearance);
			// The segment index is cast straight to Appearance, so the label order (system, light,
			// dark) must match the enum order.
			appearance.Changed += index => Edit(() => { Settings.Appearance = (Appearance)index; Theme.Apply(Settings.Appearance); });
			var traditional = Switch(Settings.TraditionalChinese, Localizer.T("中文字幕用繁体字"), value => Settings.TraditionalChinese = value);
			var floating = Switch(Settings.FloatingOnStart, Localizer.T("开始听译时打开悬浮字幕"), value => Settings.FloatingOnStart = value);
			// One item per enum value, in enum order, so the selected index casts straight back to
			// OverlayStyle.
			overlayStyle.ItemsSource = Enum.GetValues<OverlayStyle>().Select(FloatingCaptions.StyleTitle).ToList();
			overlayStyle.SelectedIndex = (int)Settings.OverlayStyle;
			overlayStyle.MinWidth = 200;
			AutomationProperties.SetName(overlayStyle, Localizer.T("悬浮字幕样式"));
			overlayStyle.SelectionChanged += (_, _) => Edit(() => {
				// Max(0, …) keeps a cleared selection (-1) from becoming an invalid enum value.
				Settings.OverlayStyle = (OverlayStyle)Math.Max(0, overlayStyle.SelectedIndex);
				shell.Floating.ApplySettings();
				ShowFloating();
			});
			overlayOpacity.Value = Settings.FloatingOpacity;
			AutomationProperties.SetName(overlayOpacity, Localizer.T("背景不透明度"));
			// Applied at once for a live preview, but saved through the timer rather than Edit.
			// For example, 0.456 is rounded to 0.46 and shown as 46%.
			overlayOpacity.ValueChanged += (_, e) => { if (syncing) return; Settings.FloatingOpacity = Math.Round(e.NewValue, 2); shell.Floating.ApplySettings(); ShowFloating(); saveLater.Stop(); saveLater.Start(); };
			// Stopping first makes each burst of slider moves end in exactly one save.
			saveLater.Tick += (_, _) => { saveLater.Stop(); shell.SavePreferences(); };
			Group("general", Localizer.T("通用"), Localizer.T("缺少的界面文字会以英文显示，繁体中文缺少时显示简体。字幕语言在“实时”页选择。"),
				Row(Localizer.T("界面语言"), language), Row(Localizer.T("新记录的笔记语言"), notes), Row(Localizer.T("外观"), appearance), Row(Localizer.T("中文字幕用繁体字"), traditional, Localizer.T("显示和保存都转换为繁体（逐字转换）。")), Row(Localizer.T("开始听译时打开悬浮字幕"), floating),
				Row(Localizer.T("悬浮字幕样式"), overlayStyle, null, styleHint), Row(Localizer.T("背景不透明度"), Ui.Row(8, overlayOpacity, opacityValue), Localizer.T("调到 0 时完全透明，文字带描边，适合放在视频上。")));

			foreach (var (box, name) in new[] { (microphones, Localizer.T("麦克风")), (system, Localizer.T("电脑声音来源")), (meeting, Localizer.T("送入会议的虚拟麦克风")), (inPerson, Localizer.T("面对面：译音播放到")) }) {
				AutomationProperties.SetName(box, name);
				box.MinWidth = 260;
				box.MaxWidth = 320;
			}
			// Each box writes the chosen device's Id into its own setting through Device.
			microphones.SelectionChanged += (_, _) => Device(microphones, id => Settings.MicrophoneId = id);
			system.SelectionChanged += (_, _) => Device(system, id => Settings.SpeakersId = id);
			meeting.SelectionChanged += (_, _) => Device(meeting, id => Settings.OutputId = id);
			inPerson.SelectionChanged += (_, _) => Device(inPerson, id => Settings.InPersonOutputId = id);
			// true checks loopback capture of computer sound using SpeakersId; false checks the
			// microphone.
			checkSystem = Ui.Button(Localizer.T("检查电脑声音"), () => _ = Check(true), "SecondaryButton");
			checkMicrophone = Ui.Button(Localizer.T("检查麦克风"), () => _ = Check(false), "SecondaryButton");
			var vbcable = Ui.Button(Localizer.T("设置指南 ↗"), () => Ui.Open("https://vb-audio.com/Cable/"), "PlainButton");
			var open = Ui.Button(Localizer.T("打开 Windows 隐私设置"), () => Ui.Open("ms-settings:privacy-microphone"), "SecondaryButton");
			Group("audio", Localizer.T("声音与设备"), Localizer.T("设备断开时会停止并提示，不会自动换到别的设备。VB-CABLE：听译输出选 CABLE Input，会议软件的麦克风选 CABLE Output，扬声器仍选耳机。"),
				Row(Localizer.T("麦克风"), microphones, Localizer.T("课堂、面对面和译音发言使用的真实麦克风。")), Row(Localizer.T("电脑声音来源"), system, Localizer.T("网课和线上会议的字幕从这里收音。")),
				Row(Localizer.T("送入会议的虚拟麦克风"), meeting, null, meetingStatus, vbcable), Row(Localizer.T("面对面：译音播放到"), inPerson, Localizer.T("真实的扬声器或耳机，不是虚拟设备。")),
				Row(Localizer.T("检查收音"), Ui.Wrap(checkSystem, checkMicrophone), null, audioMessage), Row(Localizer.T("麦克风权限"), open, null, permission), Row(Localizer.T("刷新设备"), Ui.Button(Localizer.T("刷新"), () => { RefreshDevices(); shell.NotifyDevicesChanged(); }, "SecondaryButton")));

			// A snapshot of the saved configuration seeds the controls; later edits go into a new
			// draft built by Draft.
			var profile = Settings.Configuration;
			provider.ItemsSource = new[] { Localizer.T("阿里云百炼 · Qwen（推荐）"), Localizer.T("OpenAI（实验性）") };
			// Index 1 means OpenAI and every other index means Qwen; Providers uses the same
			// mapping.
			provider.SelectedIndex = profile.LiveProvider == LiveProvider.OpenAI ? 1 : 0;
			region.ItemsSource = new[] { Localizer.T("中国 · 北京"), Localizer.T("国际 · 新加坡") };
			region.SelectedIndex = profile.Region == ServiceRegion.Singapore ? 1 : 0;
			model.ItemsSource = TranslationConfiguration.Models;
			// If the stored model is not in Models nothing is selected, and Draft then falls back
			// to Models[0].
			model.SelectedItem = profile.Model;
			workspace.Text = profile.Workspace;
			foreach (var (control, name) in new (Control, string)[] { (provider, Localizer.T("服务商")), (region, Localizer.T("服务地域")), (model, Localizer.T("实时模型")), (qwenKey, Localizer.T("百炼 API Key")), (workspace, Localizer.T("业务空间 ID（可选）")), (openAIKey, "OpenAI API Key"), (openAIModel, Localizer.T("实时模型")) }) {
				AutomationProperties.SetName(control, name);
				control.MinWidth = 260;
				control.MaxWidth = 320;
			}
			// The help text is tied to the selected Qwen model, so it updates on every model
			// change.
			model.SelectionChanged += (_, _) => Help();
			// A forced refresh bypasses the staleness check that RefreshCatalog(false) relies on.
			refresh = Ui.IconButton(Glyph.Refresh, Localizer.T("从 OpenAI 刷新模型列表"), () => RefreshCatalog(true));
			regionRow = Row(Localizer.T("服务地域"), region, Localizer.T("需与 API Key 的地域一致。"));
			qwenKeyRow = Row(Localizer.T("百炼 API Key"), qwenKey, null, qwenKeyHint);
			modelRow = Row(Localizer.T("实时模型"), model, null, modelHelp);
			workspaceRow = Row(Localizer.T("业务空间 ID（可选）"), workspace);
			qwenGuideRow = Row(Localizer.T("如何创建 API Key ↗"), Ui.Button(Localizer.T("打开"), () => Ui.Open("https://help.aliyun.com/zh/model-studio/get-api-key"), "PlainButton"));
			// Local helper for the numbered guide rows; each row only opens its address.
			Border Guide(string title, string url) => Row(title, Ui.Button(Localizer.T("打开"), () => Ui.Open(url), "PlainButton"));
			openAIKeyRow = Row("OpenAI API Key", openAIKey, null, openAIKeyHint);
			openAIModelRow = Row(Localizer.T("实时模型"), Ui.Row(4, openAIModel, catalogMark), null, catalogStatus);
			// An empty footer, not null, makes Group create a footer block; ShowProvider
			// dereferences Footer with ! and rewrites it.
			apiGroup = Group("api", Localizer.T("翻译与 API"), "",
				Row(Localizer.T("服务商"), provider), regionRow, qwenKeyRow, modelRow, workspaceRow, qwenGuideRow,
				openAIKeyRow, openAIModelRow);
			// Filled before openAIModel.SelectionChanged is attached, so this first fill does not
			// trigger ShowProvider.
			FillOpenAIModels(profile.OpenAIModel);
			Help();
			notesService.ItemsSource = new[] { Localizer.T("阿里云百炼 · Qwen"), "OpenAI", Localizer.T("其他兼容 OpenAI 的服务") };
			// Items are in NotesProvider order (Qwen, OpenAI, Other), so the index casts to the
			// enum here, in ShowNotes and in Providers.
			notesService.SelectedIndex = (int)profile.NotesProvider;
			summaryModel.ItemsSource = TranslationConfiguration.SummaryModels;
			summaryModel.SelectedItem = profile.EffectiveSummaryModel;
			notesModel.Text = profile.NotesModel;
			notesEndpoint.Text = profile.NotesEndpoint;
			foreach (var (control, name) in new (Control, string)[] { (notesService, Localizer.T("服务")), (summaryModel, Localizer.T("笔记模型")), (notesKey, Localizer.T("笔记服务的 API Key")) }) {
				AutomationProperties.SetName(control, name);
				control.MinWidth = 260;
				control.MaxWidth = 320;
			}
			AutomationProperties.SetName(notesModel, Localizer.T("模型"));
			AutomationProperties.SetName(notesEndpoint, Localizer.T("接口地址"));
			suggest = Ui.IconButton(Glyph.Down, Localizer.T("OpenAI 当前可用的模型"), Suggest);
			openNotesModel = Ui.Row(4, Placeholder(notesModel, notesExample), suggest);
			// Both editors share one grid cell; ShowNotes makes exactly one visible, the fixed
			// list for Qwen and the free-text model otherwise.
			var notesModelPanel = new Grid();
			notesModelPanel.Children.Add(summaryModel);
			notesModelPanel.Children.Add(openNotesModel);
			var notesModelRow = Row(Localizer.T("模型"), notesModelPanel);
			notesEndpointRow = Row(Localizer.T("接口地址"), Placeholder(notesEndpoint, Ui.Text("https://…/v1", "type.body")));
			notesKeyRow = Row(Localizer.T("笔记服务的 API Key"), notesKey, null, notesKeyHint);
			// An empty footer again, because ShowNotes writes into Footer!.
			notesGroup = Group("notes", Localizer.T("笔记与纪要"), "",
				Row(Localizer.T("服务"), notesService), notesModelRow, notesEndpointRow, notesKeyRow);
			save = Ui.Button(Localizer.T("保存"), () => _ = SaveApi(), "PrimaryButton");
			test = Ui.Button(Localizer.T("验证连接"), () => _ = TestConnection(), "SecondaryButton");
			// The save strip follows the notes group, so one Save commits both the translation and
			// the notes settings.
			panel.Children.Add(new StackPanel { Margin = new Thickness(4, 12, 4, 0), Children = { Ui.Wrap(save, test, Ui.Button(Localizer.T("验证笔记模型"), () => _ = TestNotesConnection(), "SecondaryButton")), apiMessage } });
			// Shown only while OpenAI is the selected live provider.
			guideGroup = Group("openai", Localizer.T("从零开始使用 OpenAI"), Localizer.T("中国内地、香港、澳门不在 OpenAI 的支持范围内，在这些地区请使用阿里云百炼 Qwen。gpt-realtime-translate 按音频时长计费（2026 年 10 月为每分钟 0.034 美元），其他实时模型按 token 计费；价格以 OpenAI 官网为准。"),
				Guide(Localizer.T("1. 确认所在地区受支持"), "https://platform.openai.com/docs/supported-countries"),
				Guide(Localizer.T("2. 注册 OpenAI 开发者平台"), "https://platform.openai.com/signup"),
				Guide(Localizer.T("3. 充值预付额度"), "https://platform.openai.com/settings/organization/billing/overview"),
				Guide(Localizer.T("4. 设置每月用量上限"), "https://platform.openai.com/settings/organization/limits"),
				Guide(Localizer.T("5. 创建 API Key，粘贴到上方后点“保存”，再点“验证连接”"), "https://platform.openai.com/api-keys"),
				Guide(Localizer.T("实时翻译模型说明"), "https://developers.openai.com/api/docs/guides/realtime-translation"));
			// Render fills this panel.
			Group("usage", Localizer.T("用量"), Localizer.T("数字为服务在每段结束时报告的 tokens；较早版本的记录和 OpenAI 翻译模型没有 tokens 数据。价格以服务商为准，此处不估算费用。"), usage);
			Group("privacy", Localizer.T("隐私与数据"), null, Row(Localizer.T("发送了什么"), sent), Row(Localizer.T("文字记录保存在本机"), Ui.Button(Localizer.T("打开记录文件夹"), () => Ui.Open(shell.Meetings.Repository.DirectoryPath), "SecondaryButton")), Row(Localizer.T("设置文件夹"), Ui.Button(Localizer.T("打开文件夹"), () => Ui.Open(AppSettings.Folder), "SecondaryButton")));
			var shortcuts = new[] { (Localizer.T("开始 / 暂停听译"), "Ctrl+L"), (Localizer.T("开始 / 结束发言"), "Ctrl+Shift+L"), (Localizer.T("切换轮次（面对面）"), "Ctrl+T"), (Localizer.T("立即静音译音"), "Ctrl+."), (Localizer.T("标记此刻"), "Ctrl+B"), (Localizer.T("悬浮字幕"), "Ctrl+Shift+F"), (Localizer.T("锁定 / 解锁悬浮字幕"), "Ctrl+Shift+K"), (Localizer.T("字幕放大 / 缩小"), "Ctrl++ / Ctrl+−"), (Localizer.T("结束并生成笔记"), "Ctrl+Shift+E"), (Localizer.T("实时 / 资料库 / 术语表 / 生词库"), "Ctrl+1 / 2 / 3 / 4"), (Localizer.T("设置"), "Ctrl+,"), (Localizer.T("搜索资料库"), "Ctrl+F") };
			// These rows are display only; the keys listed here are not bound by this page.
			Group("shortcuts", Localizer.T("快捷键"), Localizer.T("Esc 关闭弹出面板，不会停止听译。"), shortcuts.Select(x => Row(x.Item1, Ui.Keycap(x.Item2)!)).ToArray());
			Group("about", Localizer.T("关于与更新"), Localizer.T("下载更新前请先结束并保存记录。更新会保留设置、激活信息和本机记录。"),
				Row("ListenTranslate " + AppUpdateService.Version + " (" + AppUpdateService.Build + ")", Ui.Button(Localizer.T("检查更新"), () => shell.Updates.CheckAsync(true), "SecondaryButton"), null, updateMessage),
				Row(Localizer.T("问题反馈与功能建议"), Ui.Button(Localizer.T("提交反馈"), () => Ui.Open("https://trans.example/support#feedback"), "PlainButton"), Localizer.T("说明版本、复现步骤及错误提示；不要发送 API Key、激活码或完整私人记录。")));
			// Attached after the initial selections, so setup does not fire them. Only a provider
			// change asks ShowProvider to refresh the catalog.
			provider.SelectionChanged += (_, _) => ShowProvider(true);
			openAIModel.SelectionChanged += (_, _) => ShowProvider(false);
			// Index 1 is the OpenAI notes service, which also reads the model catalog.
			notesService.SelectionChanged += (_, _) => { ShowNotes(); if (notesService.SelectedIndex == 1) RefreshCatalog(false); };
			// ShowProvider also runs ShowNotes and ShowKeys, so one call sets every
			// provider-dependent row and hint.
			RefreshDevices(); ShowProvider(false); ShowFloating(); Render();
			shell.DevicesChanged += RefreshDevices;
			Catalog.Changed += CatalogChanged;
			// Detaching on unload keeps the shell and catalog from calling into a page that is off
			// screen.
			Unloaded += (_, _) => { shell.DevicesChanged -= RefreshDevices; Catalog.Changed -= CatalogChanged; };
			// Removing before adding keeps exactly one subscription, whether or not the
			// constructor's or an earlier Loaded subscription is still attached.
			Loaded += (_, _) => { shell.DevicesChanged -= RefreshDevices; shell.DevicesChanged += RefreshDevices; Catalog.Changed -= CatalogChanged; Catalog.Changed += CatalogChanged; };
			// When the page reappears and either service uses OpenAI, the catalog is refreshed
			// only if it is stale.
			IsVisibleChanged += (_, _) => { if (IsVisible && (provider.SelectedIndex == 1 || notesService.SelectedIndex == 1)) RefreshCatalog(false); };
		}

		private static TextBlock Hint() => Ui.Text("", "type.hint");

		private static ContentControl Holder() => new() { Focusable = false, IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };

		/// <summary>
		/// A negative index (value not found) is clamped to the first item.
		/// </summary>
		private static ComboBox Picker(IEnumerable<string> items, int selected, string name) { var result = new ComboBox { ItemsSource = items.ToList(), SelectedIndex = Math.Max(0, selected), MinWidth = 200, MaxWidth = 320 }; AutomationProperties.SetName(result, name); return result; }

		private CheckBox Switch(bool value, string name, Action<bool> set) {
			var toggle = Ui.Styled(new CheckBox { IsChecked = value }, "Switch");
			AutomationProperties.SetName(toggle, name);
			// An indeterminate state (null) is stored as false.
			toggle.Click += (_, _) => Edit(() => { set(toggle.IsChecked == true); shell.RequestRender(); });
			return toggle;
		}

		/// <summary>The example sits over the editor in tertiary ink instead of seeding a value that a save would keep.</summary>
		private static Grid Placeholder(TextBox box, TextBlock example) {
			Ui.Ink(example, "textTertiary");
			example.IsHitTestVisible = false;
			example.VerticalAlignment = VerticalAlignment.Center;
			example.Margin = new Thickness(10, 0, 10, 0);
			// The example is visible only while the box is empty; the direct call sets the initial
			// state.
			void Update() => example.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			box.TextChanged += (_, _) => Update();
			Update();
			var panel = new Grid();
			panel.Children.Add(box);
			// The example is added after the box so it draws on top, and hit testing is off so
			// clicks still reach the box.
			panel.Children.Add(example);
			return panel;
		}

		/// <summary>
		/// Ignored while syncing. Otherwise the change is applied, then saved, then rendered, in
		/// that order.
		/// </summary>
		private void Edit(Action change) { if (syncing) return; change(); shell.SavePreferences(); shell.RequestRender(); }

		/// <summary>
		/// Only an AudioDeviceChoice selection is stored. The shell is notified after the current
		/// handler returns.
		/// </summary>
		private void Device(ComboBox box, Action<string> set) { if (!syncing && box.SelectedItem is AudioDeviceChoice choice) Edit(() => { set(choice.Id); Dispatcher.BeginInvoke(new Action(shell.NotifyDevicesChanged)); }); }

		/// <summary>A titled group of rows and an optional footer note.</summary>
		private Section Group(string id, string title, string? footer, params FrameworkElement[] rows) {
			var header = Ui.Styled(new TextBlock { Text = title }, "SettingsHeader");
			// The header element, not the whole group, is registered, so Reveal scrolls to the
			// title.
			sections[id] = header;
			var list = new StackPanel();
			foreach (var row in rows) list.Children.Add(row);
			// Sets the first dividers; callers run Separate again whenever row visibility changes.
			Separate(list);
			var stack = new StackPanel {
				Children = { header, Ui.Styled(new Border { Child = list }, "SettingsGroup") }
			};
			var note = footer == null ? null : Ui.Styled(new TextBlock { Text = footer }, "SettingsFooter");
			if (note != null) stack.Children.Add(note);
			panel.Children.Add(stack);
			return new(list, note, stack);
		}

		/// <summary>
		/// Only visible Border rows count. The first visible row has no top line and each later one
		/// a 1-pixel top border; with rows A (collapsed), B and C, B gets 0 and C gets 1.
		/// </summary>
		private static void Separate(StackPanel list) {
			var first = true;
			foreach (var child in list.Children.OfType<Border>().Where(x => x.Visibility == Visibility.Visible)) {
				child.BorderThickness = new(0, first ? 0 : 1, 0, 0);
				first = false;
			}
		}

		/// <summary>
		/// List holds the rows, Footer is null when no footer text was given, and Box is the outer
		/// stack holding header, rows and footer.
		/// </summary>
		private sealed record Section(StackPanel List, TextBlock? Footer, StackPanel Box);

		/// <summary>A settings row: label and optional subtext leading, control trailing and vertically centred.</summary>
		private static Border Row(string label, FrameworkElement control, string? hint = null, params FrameworkElement[] extra) {
			var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 160, Margin = new Thickness(0, 4, 16, 4) };
			// An empty label adds no text block, leaving only the hint and any extra elements.
			if (label.Length > 0) text.Children.Add(Ui.Text(label, "type.body"));
			if (hint != null) text.Children.Add(Ui.Spaced(Ui.Text(hint, "type.hint"), 0, 2, 0, 0));
			foreach (var element in extra) {
				element.Margin = new Thickness(0, 4, 0, 0);
				// Buttons passed as extras are left-aligned so they keep their natural width
				// instead of stretching across the label column.
				if (element is Button button) button.HorizontalAlignment = HorizontalAlignment.Left;
				text.Children.Add(element);
			}
			control.VerticalAlignment = VerticalAlignment.Center;
			control.Margin = new Thickness(0, 4, 0, 4);
			var row = new Grid();
			// The label column takes the remaining width and the control column sizes to its
			// content, which keeps controls right-aligned.
			row.ColumnDefinitions.Add(new());
			row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			row.Children.Add(text);
			Grid.SetColumn(control, 1);
			row.Children.Add(control);
			return Ui.Styled(new Border { Child = row }, "SettingsRow");
		}

		internal void Reveal(string section) {
			// Scrolling is deferred until queued work has run; the 400-unit rectangle also brings
			// some of the content below the header into view.
			if (sections.TryGetValue(section, out var header)) Dispatcher.BeginInvoke(new Action(() => header.BringIntoView(new Rect(0, 0, 1, 400))));
			// For api this focuses the key box of the selected provider; for activation it focuses
			// the code box only while the entry row is visible.
			var focus = section switch { "api" => provider.SelectedIndex == 1 ? (Control)openAIKey : qwenKey, "activation" => entryRow.Visibility == Visibility.Visible ? code : null, _ => null };
			// Focus is queued at Loaded priority so it runs after pending layout.
			if (focus != null) Dispatcher.BeginInvoke(new Func<bool>(() => focus.Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
		}

		private void RefreshDevices() {
			// Filling the boxes raises SelectionChanged; syncing makes Device ignore those events,
			// and finally always clears the flag.
			syncing = true;
			try {
				var choices = AudioChoices.Read(Settings);
				// When Read reports Defaulted, the updated settings are saved at once.
				if (choices.Defaulted) shell.SavePreferences();
				Fill(microphones, choices.Microphones, Settings.MicrophoneId);
				Fill(system, choices.System, Settings.SpeakersId);
				Fill(meeting, choices.Virtual, Settings.OutputId);
				Fill(inPerson, choices.Speakers, Settings.InPersonOutputId);
				// The status text and its ink change together on whether any virtual device
				// exists.
				meetingStatus.Text = choices.Virtual.Count == 0 ? Localizer.T("未找到。只在线上会议里发言时需要；可安装 VB-CABLE 等虚拟音频设备后刷新。") : Localizer.T("已找到 {0} 个虚拟设备", choices.Virtual.Count);
				Ui.Ink(meetingStatus, choices.Virtual.Count == 0 ? "warning" : "textTertiary");
				permission.Text = AudioDevices.MicrophonePermission() switch { Permission.Allowed => Localizer.T("已允许"), Permission.Denied => Localizer.T("已拒绝，请在 Windows 隐私设置中允许桌面应用使用麦克风"), _ => Localizer.T("尚未询问") };
				Ui.Ink(permission, AudioDevices.MicrophonePermission() == Permission.Denied ? "danger" : "textSecondary");
			} finally { syncing = false; }
		}

		/// <summary>
		/// The stored Id is matched first and the first choice otherwise. With an empty list
		/// nothing is selected. Because syncing blocks Device, a fallback choice is not written
		/// back to settings.
		/// </summary>
		private static void Fill(ComboBox box, List<AudioDeviceChoice> choices, string id) {
			box.ItemsSource = choices;
			box.SelectedItem = choices.Find(x => x.Id == id) ?? choices.FirstOrDefault();
		}
		/// <summary>
		/// The ordinal prefix test picks the Qwen 3.8 help text; every other model, including no
		/// selection, gets the general text.
		/// </summary>
		private void Help() => modelHelp.Text = (model.SelectedItem as string ?? "").StartsWith("qwen3.8-", StringComparison.Ordinal)
			? Localizer.T("Qwen 3.8：自动识别输入语言（适合中英混用），60 种字幕语言、29 种译音语言。要固定输入语言请选 Qwen 3.5。")
			: Localizer.T("多方语言或一句话中中英混用请选择自动识别。也可固定源语言；字幕与译音列表已按模型筛选。");

		private void ShowFloating() {
			styleHint.Text = FloatingCaptions.StyleDetail(Settings.OverlayStyle);
			// Rounded to a whole percent, so an opacity of 0.355 shows as 36%.
			opacityValue.Text = ((int)Math.Round(Settings.FloatingOpacity * 100)).ToString(CultureInfo.InvariantCulture) + "%";
		}
		private void ShowProvider(bool refresh) {
			// Reads the unsaved on-screen choice, so visibility follows the combo before anything
			// is saved.
			var openAI = provider.SelectedIndex == 1;
			foreach (var row in new[] { regionRow, qwenKeyRow, modelRow, workspaceRow, qwenGuideRow }) row.Visibility = openAI ? Visibility.Collapsed : Visibility.Visible;
			foreach (var row in new[] { openAIKeyRow, openAIModelRow }) row.Visibility = openAI ? Visibility.Visible : Visibility.Collapsed;
			guideGroup.Box.Visibility = openAI ? Visibility.Visible : Visibility.Collapsed;
			// The footer explains the selected OpenAI model as either a dedicated translation
			// model or a general realtime model.
			var translation = OpenAIModels.IsTranslation(SelectedOpenAIModel);
			var modelNote = translation
				? Localizer.T("专用同传模型：自动识别说话语言，可译成 13 种语言，按音频时长计费；不支持术语表、我的音色和说话人编号。")
				: Localizer.T("通用实时模型：用提示词让模型同传，按 token 计费；术语表以提示词提供，不支持我的音色和说话人编号。");
			// A space is added between the two sentences only when the first does not end with a
			// full-width full stop.
			apiGroup.Footer!.Text = openAI ? modelNote + (modelNote.EndsWith('。') ? "" : " ") + Localizer.T("实验性：尚未在真实 OpenAI 服务上验证。") : Localizer.T("密钥使用 Windows 当前用户加密保存在本机。Mac 钥匙串不会随 EXE 复制，需要在这台电脑填写一次。用量由阿里云按量计费。");
			// Rows were just shown or hidden, so the dividers are recomputed.
			Separate(apiGroup.List);
			ShowNotes();
			// Only an explicit provider change, not an OpenAI model change, triggers a stale check
			// of the catalog.
			if (openAI && refresh) RefreshCatalog(false);
		}

		private void ShowNotes() {
			// Max(0, …) maps a cleared selection to Qwen.
			var service = (NotesProvider)Math.Max(0, notesService.SelectedIndex);
			var profile = Providers();
			summaryModel.Visibility = service == NotesProvider.Qwen ? Visibility.Visible : Visibility.Collapsed;
			openNotesModel.Visibility = service == NotesProvider.Qwen ? Visibility.Collapsed : Visibility.Visible;
			suggest.Visibility = service == NotesProvider.OpenAI ? Visibility.Visible : Visibility.Collapsed;
			notesExample.Text = service == NotesProvider.OpenAI ? "gpt-5-mini" : "deepseek-chat";
			notesEndpointRow.Visibility = service == NotesProvider.Compatible ? Visibility.Visible : Visibility.Collapsed;
			// A separate notes key box appears only when, under the on-screen provider choices,
			// notes use a different key file than live translation.
			notesKeyRow.Visibility = AppSettings.NotesKeyFile(profile) != AppSettings.LiveKeyFile(profile) ? Visibility.Visible : Visibility.Collapsed;
			notesGroup.Footer!.Text = service == NotesProvider.Compatible ? Localizer.T("填写兼容 OpenAI 格式的接口地址（例如 https://api.deepseek.com/v1）和模型名称；本机服务可用 http://localhost。") : Localizer.T("会议结束后，用这里的服务整理笔记和纪要。");
			Separate(notesGroup.List);
			ShowKeys();
		}

		private void ShowKeys() {
			// Shows only whether a non-empty key is stored for the file, never the key itself.
			string Saved(string file) => Settings.SavedKey(file).Length > 0 ? Localizer.T("已加密保存，留空不替换") : Localizer.T("尚未填写");
			qwenKeyHint.Text = Saved(AppSettings.QwenKeyFile);
			openAIKeyHint.Text = Saved(AppSettings.OpenAIKeyFile);
			// The notes hint follows the notes key file for the current on-screen providers, which
			// may match one of the two files above.
			notesKeyHint.Text = Saved(AppSettings.NotesKeyFile(Providers()));
		}

		/// <summary>
		/// Falls back to the saved OpenAI model while nothing is selected.
		/// </summary>
		private string SelectedOpenAIModel => (openAIModel.SelectedItem as ModelChoice)?.Id ?? Settings.Configuration.OpenAIModel;

		private void FillOpenAIModels(string selected) {
			// The current selection is passed to RealtimeChoices along with the catalog.
			var choices = Catalog.RealtimeChoices(selected).Select(x => new ModelChoice(x)).ToList();
			openAIModel.ItemsSource = choices;
			// Once the handler is attached, setting SelectedItem here can fire
			// openAIModel.SelectionChanged and so ShowProvider(false).
			openAIModel.SelectedItem = choices.Find(x => x.Id == selected) ?? choices.FirstOrDefault();
			// A catalog problem wins, then the time of the last fetch, then the built-in-list
			// notice.
			catalogStatus.Text = Catalog.Problem ?? (Catalog.UpdatedAt is { } when ? Localizer.T("已从 OpenAI 读取（{0}）", when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)) : Localizer.T("内置列表；填写 API Key 后会从 OpenAI 读取最新模型。"));
			// Returns early when the mark already matches: a spinner is already shown while
			// loading, or the refresh button is shown when idle.
			if (Catalog.Loading ? catalogMark.Content is not (null or Button) : ReferenceEquals(catalogMark.Content, refresh)) return;
			// Stops the outgoing content's animation before it is replaced.
			Motion.Stop(catalogMark.Content);
			catalogMark.Content = Catalog.Loading ? Motion.Spinner("textSecondary", 12) : refresh;
		}
		private void CatalogChanged() => FillOpenAIModels(SelectedOpenAIModel);
		private void RefreshCatalog(bool force) {
			// Prefers a typed OpenAI key, then a typed notes key when the notes service is OpenAI,
			// then the stored OpenAI key. Keys are trimmed and empty ones skipped.
			var pending = new[] { openAIKey.Password, notesService.SelectedIndex == 1 ? notesKey.Password : "" }.Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
			var apiKey = pending ?? Settings.SavedKey(AppSettings.OpenAIKeyFile);
			// A non-forced call refreshes only when stale; neither call is awaited, and results
			// arrive through Catalog.Changed.
			if (!force) {
				Catalog.RefreshIfStaleAsync(apiKey);
				return;
			}
			Catalog.RefreshAsync(apiKey);
		}
		private void Suggest() {
			var menu = new ContextMenu { PlacementTarget = suggest, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
			// A TextBlock header shows each id verbatim, because a plain string header would treat
			// an underscore as an access-key marker.
			foreach (var id in Catalog.NotesSuggestions) { var item = new MenuItem { Header = new TextBlock { Text = id } }; item.Click += (_, _) => notesModel.Text = id; menu.Items.Add(item); }
			menu.IsOpen = true;
		}

		/// <summary>
		/// A copy of the saved configuration carrying only the on-screen provider choices; `with`
		/// leaves Settings.Configuration unchanged.
		/// </summary>
		private TranslationConfiguration Providers() => Settings.Configuration with {
			LiveProvider = provider.SelectedIndex == 1 ? LiveProvider.OpenAI : LiveProvider.Qwen,
			NotesProvider = (NotesProvider)Math.Max(0, notesService.SelectedIndex)
		};

		private (TranslationConfiguration Profile, bool Adjusted) Draft() {
			// The full draft from every control, trimmed, with list fallbacks when a combo has no
			// selection.
			var raw = Providers() with {
				Region = region.SelectedIndex == 1 ? ServiceRegion.Singapore : ServiceRegion.Beijing,
				Model = model.SelectedItem as string ?? TranslationConfiguration.Models[0],
				Workspace = workspace.Text.Trim(),
				OpenAIModel = SelectedOpenAIModel,
				SummaryModel = summaryModel.SelectedItem as string ?? TranslationConfiguration.SummaryModels[0],
				NotesModel = notesModel.Text.Trim(),
				NotesEndpoint = notesEndpoint.Text.Trim()
			};
			var profile = raw.NormalizedLanguages();
			// Adjusted is true when normalising changed any of the four language fields; SaveApi
			// reports this in its message.
			return (profile, profile.CaptionLanguage != raw.CaptionLanguage || profile.SpeechLanguage != raw.SpeechLanguage || profile.IncomingSource != raw.IncomingSource || profile.OutgoingSource != raw.OutgoingSource);
		}

		private async Task SaveApi() {
			// Only one busy operation at a time; a second click returns without doing anything.
			if (busy) return;
			busy = true;
			save.IsEnabled = false;
			try {
				var (profile, adjusted) = Draft();
				// An invalid language setup throws here, and the outer catch shows the message
				// without saving anything.
				profile.Validate();
				var liveBox = profile.LiveProvider == LiveProvider.OpenAI ? openAIKey : qwenKey;
				var separate = AppSettings.NotesKeyFile(profile) != AppSettings.LiveKeyFile(profile);
				// True only when a typed OpenAI key is about to be stored, either as the live key
				// or as the separate notes key; that forces a catalog reload after saving.
				var newOpenAIKey = (AppSettings.LiveKeyFile(profile) == AppSettings.OpenAIKeyFile && liveBox.Password.Trim().Length > 0) || (separate && AppSettings.NotesKeyFile(profile) == AppSettings.OpenAIKeyFile && notesKey.Password.Trim().Length > 0);
				var previous = Settings.Configuration;
				// Assigned before SaveAsync so the save writes the new configuration; the catch
				// restores the previous one if writing fails.
				Settings.Configuration = profile;
				try {
					await Settings.SaveAsync(liveBox.Password, separate ? notesKey.Password : null);
				} catch {
					// Do not leave an unsaved endpoint or provider visible to unrelated preference writes.
					Settings.Configuration = previous;
					throw;
				}
				// After a successful save all key boxes are emptied, so ShowKeys then reports
				// stored keys.
				qwenKey.Clear(); openAIKey.Clear(); notesKey.Clear();
				apiMessage.Text = adjusted ? Localizer.T("已保存。已恢复当前模型支持的语言选项。") : Localizer.T("已保存。");
				if (newOpenAIKey) RefreshCatalog(true);
				ShowKeys();
				// Runs last, after the configuration and keys are both saved.
				shell.ConfigurationChanged();
			} catch (Exception error) { apiMessage.Text = error.Message; }
			finally { busy = false; save.IsEnabled = true; }
		}

		private async Task TestConnection() {
			if (busy) return;
			busy = true;
			test.IsEnabled = false;
			apiMessage.Text = Localizer.T("正在验证模型连接…");
			// A fresh client for this check only, disposed when the method returns.
			using var client = new RealtimeClient(null);
			try {
				// Tests the unsaved draft, so a connection can be checked before Save.
				var (profile, _) = Draft();
				var typed = (profile.LiveProvider == LiveProvider.OpenAI ? openAIKey : qwenKey).Password.Trim();
				// A typed key is used first, otherwise the stored key for the draft's live key
				// file.
				await client.ConnectAsync(profile, typed.Length > 0 ? typed : Settings.SavedKey(AppSettings.LiveKeyFile(profile)), outgoing: false, ownVoice: false);
				apiMessage.Text = Localizer.T("连接与会话配置成功。实际字幕、音色和设备输出仍需开始后验证。");
			} catch (Exception error) {
				apiMessage.Text = error.Message;
			} finally {
				busy = false;
				test.IsEnabled = true;
			}
		}

		private async Task TestNotesConnection() {
			if (busy) return;
			busy = true;
			apiMessage.Text = Localizer.T("正在用示例文字验证笔记模型…");
			try {
				var (profile, _) = Draft();
				var saved = Settings.SavedKey(AppSettings.NotesKeyFile(profile));
				// Uses the notes box when notes have their own key file, otherwise the live
				// provider's box, matching the box SaveApi would store.
				var typed = (AppSettings.LiveKeyFile(profile) != AppSettings.NotesKeyFile(profile) ? notesKey : profile.LiveProvider == LiveProvider.OpenAI ? openAIKey : qwenKey).Password.Trim();
				using var client = new MinutesClient(profile, typed.Length > 0 ? typed : saved);
				await client.CheckConnectionAsync();
				apiMessage.Text = Localizer.T("笔记模型验证成功。只发送了示例文字，没有发送你的历史记录。");
			} catch (Exception error) {
				apiMessage.Text = error.Message;
			} finally {
				busy = false;
			}
		}

		/// <summary>
		/// Requires an idle, configured activation service and a code that InviteCode.Normalize
		/// accepts.
		/// </summary>
		private bool CanActivate => !Activation.Busy && Activation.IsConfigured && InviteCode.Normalize(code.Text) != null;

		private async Task Activate() {
			await Activation.ActivateAsync(code.Text);
			// The code box is cleared only if activation succeeded, so a failed code stays for
			// correction.
			if (Activation.IsActive) code.Clear();
		}

		/// <summary>The invitation group tracks the service's live state on every render, and writes only when one of
		/// the inputs behind it changed.</summary>
		private void RenderInvite() {
			// The update message is refreshed on every render, before any early return.
			updateMessage.Text = shell.Updates.Message ?? "";
			inviteGroup.Box.Visibility = Activation.IsRequired ? Visibility.Visible : Visibility.Collapsed;
			if (!Activation.IsRequired) return;
			var license = Activation.License;
			// Theme.Version is part of the signature so a theme switch also rebuilds the state.
			var signature = $"{license?.Token}|{Activation.Busy}|{Activation.Message}|{Activation.Problem}|{Theme.Version}";
			if (signature == inviteSignature) return;
			inviteSignature = signature;
			activeRow.Visibility = Activation.HasStoredLicense ? Visibility.Visible : Visibility.Collapsed;
			entryRow.Visibility = Activation.HasStoredLicense ? Visibility.Collapsed : Visibility.Visible;
			// The licence hint is written first; the next line replaces it whenever the licence is
			// not active.
			if (license != null) activeHint.Text = Localizer.T("邀请码 …{0} · 下次在线检查：{1}", license.Hint, license.CheckAfter.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
			if (!Activation.IsActive) activeHint.Text = Activation.Busy ? Localizer.T("正在联网验证授权，请稍候。") : Localizer.T("本次尚未验证授权，请联网后点击立即检查。");
			entryHint.Text = Activation.Problem ?? Localizer.T("尚未激活");
			checkNow.IsEnabled = code.IsEnabled = !Activation.Busy;
			release.IsEnabled = !Activation.Busy && license != null;
			activate.IsEnabled = CanActivate;
			// The spinner appears beside whichever row is visible: the licence row when a licence
			// exists, the entry row otherwise.
			Spin(activeBusy, Activation.Busy && license != null);
			Spin(entryBusy, Activation.Busy && license == null);
			Separate(inviteGroup.List);
			// The banner is rebuilt only when the message text changes; a null message removes it.
			if (Activation.Message == inviteMessage) return;
			inviteMessage = Activation.Message;
			inviteNote.Child = inviteMessage == null ? null : new Banner(BannerKind.Info, "\uE946", inviteMessage);
		}

		private static void Spin(ContentControl holder, bool on) {
			// Nothing happens when the holder already shows the requested state.
			if (on == (holder.Content != null)) return;
			Motion.Stop(holder.Content);
			holder.Content = on ? Motion.Spinner("textSecondary", 12) : null;
		}

		private async Task Check(bool loopback) {
			if (busy) return;
			// Checking is refused while either translation direction is active.
			if (shell.Incoming.Active || shell.Outgoing.Active) { audioMessage.Text = Localizer.T("请先暂停两路翻译，再检查收音。"); return; }
			busy = true;
			checkSystem.IsEnabled = checkMicrophone.IsEnabled = false;
			audioMessage.Text = loopback ? Localizer.T("请播放视频或会议声音，检查 5 秒；本次检查不上传音频。") : Localizer.T("请对麦克风说话，正在检查 5 秒；本次检查不上传音频。");
			var heard = 0;
			string? failure = null;
			try {
				await using var capture = new AudioCaptureEngine(loopback, loopback ? Settings.SpeakersId : Settings.MicrophoneId);
				// Any level above 0.001 counts as sound. Interlocked sets the flag atomically,
				// whichever thread raises Audio.
				capture.Audio += (_, level) => { if (level > .001) Interlocked.Exchange(ref heard, 1); };
				capture.Failed += value => failure = value;
				await capture.StartAsync(CancellationToken.None);
				// Capture runs for a fixed five seconds.
				await Task.Delay(5000);
				await capture.StopAsync();
				// A reported failure takes precedence over the heard/not-heard result.
				audioMessage.Text = failure ?? (heard != 0 ? Localizer.T("已收到声音，收音正常。") : loopback ? Localizer.T("已启动捕获，但没有检测到声音。请播放声音后再试。") : Localizer.T("收音已启动，但未检测到声音，请检查输入后重试。"));
			} catch (Exception error) { audioMessage.Text = error.Message; }
			finally { busy = false; checkSystem.IsEnabled = checkMicrophone.IsEnabled = true; RefreshDevices(); }
		}

		internal void Render() {
			liveNote.Visibility = shell.Incoming.Active || shell.Outgoing.Active ? Visibility.Visible : Visibility.Collapsed;
			RenderInvite();
			sent.Text = Settings.Configuration.LiveProvider == LiveProvider.OpenAI
				? Localizer.T("音频实时发送到 OpenAI，本机不保存录音。生成笔记时发送文字；术语表随听译请求发送。")
				: Localizer.T("音频实时发送到所选地域的阿里云百炼，本机不保存录音。生成笔记时发送文字；术语表随听译请求发送。");
			// The overlay controls are updated under syncing, so their handlers neither save nor
			// re-render.
			syncing = true;
			try {
				if (overlayStyle.SelectedIndex != (int)Settings.OverlayStyle) overlayStyle.SelectedIndex = (int)Settings.OverlayStyle;
				// The slider is left alone while the user is dragging it, and values within 0.001
				// are treated as equal.
				if (!overlayOpacity.IsMouseCaptureWithin && Math.Abs(overlayOpacity.Value - Settings.FloatingOpacity) > .001) overlayOpacity.Value = Settings.FloatingOpacity;
			} finally { syncing = false; }
			ShowFloating();
			// The usage list is based on the first ten meetings that have usage, in the order the
			// repository lists them.
			var records = shell.Meetings.Meetings.Where(x => x.Usage != null).Take(10).ToList();
			var signature = string.Join(";", records.Select(x => $"{x.Id}:{x.Usage!.Total}:{x.Title}")) + Theme.Version;
			// Rebuilding is skipped unless ids, totals, titles or the theme changed.
			if (signature == usageSignature) return;
			usageSignature = signature;
			usage.Children.Clear();
			var values = new List<Border>();
			if (shell.Meetings.Active?.Usage is { } current) values.Add(Usage(Localizer.T("本次记录"), current));
			// Sums all up-to-ten records, starting from an empty TokenUsage; with eight records
			// this adds one combined row and then six individual rows.
			if (records.Count > 0) values.Add(Usage(Localizer.T("最近 {0} 次合计", records.Count), records.Select(x => x.Usage!).Aggregate(new TokenUsage(), (a, b) => a + b)));
			values.AddRange(records.Take(6).Select(x => Usage(x.Title + " · " + x.StartedAt.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.CurrentCulture), x.Usage!)));
			// With no current or past usage, a single placeholder row is shown.
			if (values.Count == 0) values.Add(Row(Localizer.T("还没有用量数据"), new TextBlock(), Localizer.T("开始听译后，这里会显示服务报告的 tokens。")));
			// The first row has no top border and later rows a 1-pixel divider, matching Separate.
			for (var index = 0; index < values.Count; index++) { values[index].BorderThickness = new Thickness(0, index == 0 ? 0 : 1, 0, 0); usage.Children.Add(values[index]); }
		}

		/// <summary>
		/// Grouped with no decimals in the current culture, for example 1234567 shows as 1,234,567
		/// in an English culture.
		/// </summary>
		internal static string Tokens(long value) => value.ToString("N0", CultureInfo.CurrentCulture);
		internal static Border Usage(string label, TokenUsage value) => Row(label, Ui.Text(Localizer.T("{0} tokens", Tokens(value.Total)), "type.mono"), Localizer.T("输入 {0} · 输出 {1} · 输入音频 {2} · 输出音频 {3}", Tokens(value.Input), Tokens(value.Output), Tokens(value.InputAudio), Tokens(value.OutputAudio)));

		private sealed record ModelChoice(string Id) {
			/// <summary>
			/// The combo shows this text; dedicated translation models get a suffix, while the Id
			/// alone is used for lookups and saving.
			/// </summary>
			public override string ToString() => OpenAIModels.IsTranslation(Id) ? Localizer.T("{0} · 专用翻译", Id) : Id;
		}
	}
}

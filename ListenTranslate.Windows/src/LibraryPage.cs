/*
 * Shows stored meetings as a filtered, date-grouped list on the left, with a detail pane on the
 * right holding metadata, notes controls and a FlowDocument built from the chosen meeting. Render
 * is the single refresh path. It builds one signature string for the list and one for the detail,
 * and rebuilds each part only when its signature changes or force is set, so callers can invoke it
 * freely. The selected id is the shared state, and Current looks it up again on every access.
 * RenderDetail raises syncing while it fills controls, and the action handlers all work on Current
 * and return quietly when nothing is selected.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ListenTranslate.Core;
using Microsoft.Win32;

namespace ListenTranslate.Windows;

/// <summary>Everything the user recorded, searchable and revisable.</summary>
internal sealed class LibraryPage : Grid
{
    /// <summary>
    /// Supplies the meeting service, settings, navigation, toasts and the listening/ending state
    /// used throughout the page.
    /// </summary>
    private readonly MainWindow shell;
    private readonly TextBox search = new();
    /// <summary>
    /// Placeholder laid over the search box in the same Grid cell; it is made click-through so the
    /// text box still receives the mouse.
    /// </summary>
    private readonly TextBlock searchHint = Ui.Text(Localizer.T("搜索记录、笔记和原文"), "type.hint");
    /// <summary>
    /// Matches reads these options by position: 0 all, 1 class, 2 meeting, 3 flagged, so reordering
    /// them changes what each option filters.
    /// </summary>
    private readonly Segmented filter = new(
        Localizer.T("筛选"),
        [Localizer.T("全部"), Localizer.T("筛选|课堂"), Localizer.T("筛选|会议"), Localizer.T("已标记")]);
    private readonly StackPanel list = new();
    /// <summary>
    /// Edits are committed by Rename on Enter or on losing focus, and the text is capped at 120
    /// characters.
    /// </summary>
    private readonly TextBox title = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, MaxLength = 120 };
    private readonly TextBlock metadata = Ui.Text("", "type.callout");
    private readonly TextBlock warning = Ui.Ink(Ui.Text("", "type.callout"), "warning");
    private readonly TextBlock progress = Ui.Text("", "type.callout");
    /// <summary>
    /// The tab index (0 notes, 1 transcript, 2 flagged) chooses what RenderDetail builds and what
    /// Copy copies, and it is part of both the detail signature and the scroll view key.
    /// </summary>
    private readonly Segmented tabs = new(
        Localizer.T("内容"), [Localizer.T("笔记"), Localizer.T("全文"), Localizer.T("已标记")]);
    /// <summary>
    /// Each item keeps its language code in Tag; RenderDetail may add an item for a code that
    /// UiLanguages.All lacks.
    /// </summary>
    private readonly ComboBox notesLanguage = new() { MinWidth = 160 };
    private readonly Button generate;
    private readonly Button export;
    private readonly Button copy;
    private readonly Button reveal;
    private readonly Button recycle;
    private readonly FrameworkElement notesBar;
    private readonly FrameworkElement detail;
    private readonly FrameworkElement nothing;
    /// <summary>
    /// Holds the document that RenderDetail rebuilds on every detail render; its inner ScrollViewer
    /// is located with Scroller to carry the reading position across rebuilds.
    /// </summary>
    private readonly FlowDocumentScrollViewer content = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        IsToolBarVisible = false,
        MaxWidth = 760,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    private MeetingService Store => shell.Meetings;
    /// <summary>
    /// Id of the meeting on show; if it no longer matches any stored meeting, Current is null and
    /// the empty-state pane is shown.
    /// </summary>
    private Guid? selected;
    /// <summary>
    /// "id:tab" key of the document now displayed; the scroll position is restored only when a
    /// rebuild produces the same key.
    /// </summary>
    private string? shownView;
    /// <summary>
    /// Signatures from the last rebuild of each part; null never equals a computed signature, so
    /// the next Render rebuilds that part.
    /// </summary>
    private string? listSignature, detailSignature;
    /// <summary>Set while the page fills its controls, so their change events are not taken as user edits.</summary>
    private bool syncing;

    public LibraryPage(MainWindow shell)
    {
        this.shell = shell;
        // Fixed 300 px list column, 24 px gutter, and the rest for the detail pane placed in
        // column 2.
        Margin = new Thickness(24, 12, 24, 16);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        ColumnDefinitions.Add(new ColumnDefinition());

        AutomationProperties.SetName(search, Localizer.T("搜索资料库"));
        Ui.Tip(search, Localizer.T("搜索资料库"), "Ctrl+F");
        searchHint.IsHitTestVisible = false;
        searchHint.VerticalAlignment = VerticalAlignment.Center;
        searchHint.Margin = new Thickness(10, 0, 0, 0);
        // Every keystroke forces a full rebuild, so both the list filter and the transcript
        // highlighting follow the new query at once.
        search.TextChanged += (_, _) =>
        {
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Render(force: true);
        };
        // The initial option is chosen before the Changed handler is attached, so it triggers no
        // render.
        filter.Select(0);
        filter.Changed += _ => Render(force: true);

        var column = new DockPanel();
        var header = new StackPanel();
        header.Children.Add(Ui.Spaced(Ui.Text(Localizer.T("资料库"), "type.title"), bottom: 12));
        header.Children.Add(new Grid { Children = { search, searchHint } });
        header.Children.Add(Ui.Spaced(filter, top: 10, bottom: 10));
        DockPanel.SetDock(header, Dock.Top);
        column.Children.Add(header);

        // Docked at the bottom before the scroll viewer is added, because a DockPanel gives its
        // last child the remaining space.
        var open = Ui.Button(Localizer.T("打开记录文件夹"), () => Ui.Open(Store.Repository.DirectoryPath), style: "PlainButton");
        DockPanel.SetDock(open, Dock.Bottom);
        open.HorizontalAlignment = HorizontalAlignment.Left;
        column.Children.Add(open);
        column.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Children.Add(column);

        AutomationProperties.SetName(title, Localizer.T("记录名称"));
        // Both triggers call Rename, so pressing Enter and then leaving the box saves the same
        // text twice.
        title.LostKeyboardFocus += (_, _) => Rename();
        title.KeyDown += (_, e) => { if (e.Key == Key.Enter) Rename(); };

        tabs.Select(0);
        tabs.Changed += _ => Render(force: true);
        foreach (var language in UiLanguages.All)
        {
            notesLanguage.Items.Add(new ComboBoxItem
            {
                Content = UiLanguages.NativeName(language), Tag = UiLanguages.Code(language),
            });
        }
        AutomationProperties.SetName(notesLanguage, Localizer.T("笔记语言"));
        notesLanguage.ToolTip = Localizer.T("笔记语言");
        notesLanguage.SelectionChanged += (_, _) =>
        {
            // Ignores changes that RenderDetail makes while syncing, or with nothing selected; the
            // update is started without awaiting it.
            if (syncing || Current is not { } current || notesLanguage.SelectedItem is not ComboBoxItem { Tag: string code }) return;
            current.SummaryLanguage = code;
            Store.UpdateAsync(current);
        };
        generate = Ui.Button(Localizer.T("生成笔记"), Generate, style: "PrimaryButton");
        notesBar = Ui.Wrap(Ui.Text(Localizer.T("笔记语言"), "type.caption"), notesLanguage, generate, progress);
        // The cast relies on Ui.Wrap returning a WrapPanel; centring each child lines the caption,
        // combo box, button and progress text up on one baseline row.
        foreach (FrameworkElement element in ((WrapPanel)notesBar).Children) element.VerticalAlignment = VerticalAlignment.Center;
        export = Ui.Button(Localizer.T("导出 Markdown…"), Export, style: "SecondaryButton");
        copy = Ui.Button(Localizer.T("复制"), Copy, style: "SecondaryButton");
        reveal = Ui.Button(Localizer.T("在资源管理器中显示"), Reveal, style: "SecondaryButton");
        recycle = Ui.Button(Localizer.T("移到回收站…"), Recycle, style: "DestructiveButton");

        var detailHeader = new StackPanel();
        detailHeader.Children.Add(title);
        detailHeader.Children.Add(Ui.Spaced(metadata, top: 6));
        detailHeader.Children.Add(warning);
        detailHeader.Children.Add(Ui.Spaced(Ui.Wrap(export, copy, reveal, recycle), top: 10));
        detailHeader.Children.Add(Ui.Spaced(tabs, top: 12, bottom: 8));
        detailHeader.Children.Add(notesBar);
        DockPanel.SetDock(detailHeader, Dock.Top);

        // The header docks at the top and the document fills the rest; detail and nothing share
        // one Grid cell, and RenderDetail makes exactly one of them visible.
        detail = new DockPanel { Children = { detailHeader, content } };
        nothing = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Ui.Icon(Glyph.Library, 28, "textTertiary"),
                Ui.Spaced(Ui.Text(Localizer.T("开始听译后，原文与译文会自动保存在这里。结束后可生成课堂笔记或会议纪要。"), "type.callout"), top: 10, bottom: 10),
                Ui.Button(Localizer.T("开始听译"), () => { shell.Navigate(Page.Live); shell.ToggleListenAsync(); }, style: "PrimaryButton"),
            },
        };
        ((TextBlock)((StackPanel)nothing).Children[1]).TextAlignment = TextAlignment.Center;
        ((Button)((StackPanel)nothing).Children[2]).HorizontalAlignment = HorizontalAlignment.Center;
        // The empty-state button switches to the live page and starts listening without awaiting
        // the toggle.
        var pane = new Grid { Children = { detail, nothing } };
        SetColumn(pane, 2);
        Children.Add(pane);

        // Prefers the meeting being recorded, else the first stored meeting; with no meetings it
        // stays null and the empty pane shows.
        selected = Store.Active?.Id ?? Store.Meetings.FirstOrDefault()?.Id;

        // Unloaded detaches the handler, and Loaded removes it before adding it again, so the
        // handler subscribed here is never attached twice.
        Theme.Changed += Invalidate;
        Unloaded += (_, _) => Theme.Changed -= Invalidate;
        Loaded += (_, _) => { Theme.Changed -= Invalidate; Theme.Changed += Invalidate; };
        Render(force: true);
    }

    /// <summary>Called when the theme changes: drops both signatures so the next render rebuilds everything.</summary>
    private void Invalidate()
    {
        // shownView is left alone, so a theme rebuild still restores the reader's scroll position.
        listSignature = null;
        detailSignature = null;
    }

    /// <summary>
    /// Searched afresh on each access, so a recycled or removed meeting yields null rather than a
    /// stale object.
    /// </summary>
    private MeetingDocument? Current =>
        Store.Meetings.Find(x => x.Id == selected);

    internal void FocusSearch()
    {
        search.Focus();
        search.SelectAll();
    }

    internal void Select(Guid id)
    {
        selected = id;
        tabs.Select(0);
        Render(force: true);
    }

    /// <summary>
    /// The trimmed query feeds Matches, Highlight and the detail signature, so surrounding spaces
    /// never affect matching.
    /// </summary>
    private string Query => search.Text.Trim();

    private bool Matches(MeetingDocument meeting)
    {
        // Example: with the flagged filter (3), a meeting whose Bookmarks is null or empty is
        // excluded before the query is even checked.
        var included = filter.Selected switch { 1 => meeting.EffectiveKind == SessionKind.Lesson, 2 => meeting.EffectiveKind == SessionKind.Meeting, 3 => meeting.Bookmarks is { Count: > 0 }, _ => true };
        if (!included) return false;
        if (Query.Length == 0) return true;
        // The query is matched ordinally and case-insensitively against the title, then the notes,
        // then each transcript entry; an empty query admits everything the filter allows.
        return meeting.Title.Contains(Query, StringComparison.OrdinalIgnoreCase)
            || meeting.Minutes?.Contains(Query, StringComparison.OrdinalIgnoreCase) == true
            || meeting.Entries.Any(e => e.Text.Contains(Query, StringComparison.OrdinalIgnoreCase));
    }

    internal void Render(bool force)
    {
        var rows = Store.Meetings.Where(Matches).ToList();
        // Only a change in a row's id, title, notes state, end time or bookmark count, a change in
        // which rows match, or a new theme version rebuilds the list.
        var signature = string.Join(";", rows.Select(x => $"{x.Id}:{x.Title}:{x.MinutesState}:{x.EndedAt}:{x.Bookmarks?.Count}")) + "|" + Theme.Version;
        if (force || signature != listSignature)
        {
            listSignature = signature;
            RenderList(rows);
        }

        var current = Current;
        // Folds what the detail pane shows into one string, including tab, query, progress text
        // and store error; the notes are reduced to an ordinal hash to keep it short.
        var detailSignature = current != null
            ? $"{current.Id}:{current.Title}:{current.ContentRevision}:{current.Entries.Count}:{current.MinutesState}:{current.Minutes?.GetHashCode(StringComparison.Ordinal)}:{current.MinutesError}:{current.SummaryLanguage}:{current.Bookmarks?.Count}:{current.Usage?.Total}:{Store.Progress.GetValueOrDefault(current.Id)}:{current.EndedAt}:{tabs.Selected}:{Query}:{Theme.Version}:{Store.Error}"
            : "none";
        // The local of the same name shadows the field here, so "this." is what reads the stored
        // signature.
        if (force || this.detailSignature != detailSignature)
        {
            this.detailSignature = detailSignature;
            RenderDetail(current);
        }
    }

    private void RenderList(List<MeetingDocument> rows)
    {
        list.Children.Clear();
        var today = DateTime.Now.Date;
        // Steps back to Monday: Sunday gives (0+6)%7 = 6 days, Monday 0, and Wednesday 2 days.
        var week = today.AddDays(-((int)today.DayOfWeek + 6) % 7);
        if (rows.Count == 0)
            list.Children.Add(Ui.Spaced(
                Ui.Text(Query.Length > 0 ? Localizer.T("没有找到，换个关键词试试。") : Localizer.T("暂无记录"), "type.callout"),
                left: 4, top: 8, right: 4));

        // A header is added whenever a row's label differs from the previous row's, so same-label
        // rows form one group only when adjacent in Store.Meetings order.
        string? group = null;
        foreach (var row in rows)
        {
            // Labels are tested in order: today, yesterday, since Monday, earlier. On a Monday,
            // the previous Sunday is still labelled yesterday.
            var label = row.StartedAt.ToLocalTime().Date == today ? Localizer.T("今天")
                : row.StartedAt.ToLocalTime().Date == today.AddDays(-1) ? Localizer.T("昨天")
                : row.StartedAt.ToLocalTime().Date >= week ? Localizer.T("本周") : Localizer.T("更早");
            if (label != group)
            {
                group = label;
                // The first header gets no top margin; later ones get 14 to separate the groups.
                list.Children.Add(Ui.Spaced(Ui.Text(label, "type.caption"), left: 8, top: list.Children.Count == 0 ? 0 : 14, bottom: 4));
            }

            // A meeting with no end time shows as still recording, whatever its notes state.
            var status = row.EndedAt == null ? Localizer.T("正在记录")
                : row.MinutesState switch
                {
                    MinutesState.Ready => Localizer.T("笔记已就绪"), MinutesState.Generating => Localizer.T("正在整理笔记"),
                    MinutesState.Failed => Localizer.T("笔记待重试"), _ => Localizer.T("待生成笔记"),
                };
            var detail = Ui.Row(6,
                Ui.Text($"{row.StartedAt.ToLocalTime():HH:mm} · {Kind(row)} · {status}", "type.caption"));
            if (row.Bookmarks is { Count: > 0 } bookmarks) detail.Children.Add(Ui.Ink(Ui.Text("★ " + bookmarks.Count, "type.caption"), "flag"));
            // Sharing the "library" group keeps one row checked; IsChecked is set before the
            // Checked handler is attached, so building the list does not re-select.
            var entry = Ui.Styled(new RadioButton
            {
                GroupName = "library",
                Content = new StackPanel { Children = { Ui.Text(row.Title, "type.body"), detail } },
                IsChecked = row.Id == selected,
            }, "ListRow");
            AutomationProperties.SetName(entry, row.Title + " · " + status);
            // A user pick renders unforced, so only the detail, whose signature now carries the
            // new id, is rebuilt.
            entry.Checked += (_, _) => { if (!syncing) { selected = row.Id; Render(force: false); } };
            list.Children.Add(entry);
        }
    }

    private static string Kind(MeetingDocument meeting) =>
        meeting.EffectiveKind == SessionKind.Lesson ? Localizer.T("课堂") : Localizer.T("会议");

    private void RenderDetail(MeetingDocument? meeting)
    {
        // The finally block clears the flag even on the early return for a null meeting.
        syncing = true;
        try
        {
            detail.Visibility = meeting == null ? Visibility.Collapsed : Visibility.Visible;
            nothing.Visibility = meeting == null ? Visibility.Visible : Visibility.Collapsed;
            if (meeting == null) return;

            // The title is left alone while the box has keyboard focus, so a rebuild never
            // overwrites what the user is typing.
            if (!title.IsKeyboardFocused) title.Text = meeting.Title;
            // An open meeting's duration is measured up to now.
            var duration = (meeting.EndedAt ?? DateTimeOffset.UtcNow) - meeting.StartedAt;
            var detailParts = new List<string>
            {
                meeting.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                Duration(duration), Kind(meeting), Localizer.T("{0} 段", meeting.Entries.Count),
            };
            if (meeting.Usage is { } usage)
                detailParts.Add(Localizer.T("用量 {0} tokens（输入音频 {1} · 输出音频 {2}）", usage.Total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), usage.InputAudio.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), usage.OutputAudio.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
            if (meeting.EndedAt == null) detailParts.Add(Localizer.T("正在记录"));
            metadata.Text = string.Join(" · ", detailParts);

            // A store-wide error takes precedence over the recovery notice; empty text collapses
            // the warning line.
            warning.Text = Store.Error ?? (meeting.Recovered ? Localizer.T("此记录在应用中断后恢复，末尾可能不完整。") : "");
            warning.Visibility = warning.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            var bookmarks = meeting.Bookmarks?.Count ?? 0;
            tabs.Option(0).Content = meeting.EffectiveKind == SessionKind.Lesson ? Localizer.T("课堂笔记") : Localizer.T("会议纪要");
            tabs.Option(1).Content = Localizer.T("全文 · {0} 段", meeting.Entries.Count);
            tabs.Option(2).Content = Localizer.T("已标记 · {0}", bookmarks);
            // The live meeting stays appendable, so it cannot be recycled.
            recycle.IsEnabled = meeting != Store.Active && !Store.IsGenerating(meeting.Id);
            notesBar.Visibility = tabs.Selected == 0 ? Visibility.Visible : Visibility.Collapsed;
            var code = meeting.SummaryLanguage;
            // A code missing from the list is added as a raw-code item; otherwise the First call
            // below would throw.
            if (!notesLanguage.Items.OfType<ComboBoxItem>().Any(x => (string?)x.Tag == code)) notesLanguage.Items.Add(new ComboBoxItem { Content = code, Tag = code });
            notesLanguage.SelectedItem = notesLanguage.Items.OfType<ComboBoxItem>().First(x => (string?)x.Tag == code);
            var generating = meeting.MinutesState == MinutesState.Generating;
            // The notes language can't change while notes are generating or the meeting is still
            // recording.
            notesLanguage.IsEnabled = !generating && meeting.EndedAt != null;
            // Enabled when nothing is generating, the shell isn't ending, and there is text or the
            // meeting is still open, in which case the button finishes the meeting.
            generate.IsEnabled = !generating && (meeting.Entries.Count > 0 || meeting.EndedAt == null) && !shell.Ending;
            generate.Content = meeting.EndedAt == null ? Localizer.T("结束并生成笔记")
                : generating ? Localizer.T("正在整理…")
                : meeting.MinutesState == MinutesState.Ready ? Localizer.T("重新生成")
                : meeting.MinutesState == MinutesState.Failed ? Localizer.T("重试") : Localizer.T("生成笔记");
            // Live progress text takes priority; otherwise a failed state shows its error, and
            // other states show nothing.
            progress.Text = Store.Progress.GetValueOrDefault(meeting.Id)
                ?? (meeting.MinutesState == MinutesState.Failed ? meeting.MinutesError ?? "" : "");
            Ui.Ink(progress, meeting.MinutesState == MinutesState.Failed ? "danger" : "textSecondary");

            // The font comes from the notes language code and the text direction from the summary
            // language.
            var document = new FlowDocument
            {
                FontFamily = Theme.CaptionFont(ListenTranslate.Core.UiLanguages.Code(meeting.MinutesLanguage)),
                FlowDirection = Ui.Direction(meeting.SummaryLanguage), FontSize = 14,
                PagePadding = new Thickness(0, 4, 16, 24),
                Background = System.Windows.Media.Brushes.Transparent,
            };
            // A resource reference rather than a fixed brush lets a theme change recolour the
            // text.
            document.SetResourceReference(FlowDocument.ForegroundProperty, "textPrimary");
            if (tabs.Selected == 0) Notes(document, meeting);
            else Transcript(document, meeting, flaggedOnly: tabs.Selected == 2);
            // Regenerating or fixing one heading must not throw away where the person had read to.
            var viewKey = $"{meeting.Id}:{tabs.Selected}";
            var scroller = Scroller(content);
            // Captures the offset, and whether the reader was within 4 px of the bottom, only when
            // the same meeting and tab are being redrawn.
            var restore = viewKey == shownView && scroller != null
                ? (scroller.VerticalOffset, scroller.VerticalOffset >= scroller.ScrollableHeight - 4)
                : ((double, bool)?)null;
            shownView = viewKey;
            content.Document = document;
            // Deferred to Loaded priority because the new document has no layout yet; a reader at
            // the bottom is scrolled to the new end, others return to their offset.
            if (restore is { } position) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (Scroller(content) is not { } viewer) return;
                if (position.Item2) viewer.ScrollToEnd();
                else viewer.ScrollToVerticalOffset(position.Item1);
            });
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer in the visual tree, or null before
    /// the viewer's template is applied.
    /// </summary>
    private static ScrollViewer? Scroller(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is ScrollViewer found) return found;
            if (Scroller(child) is { } nested) return nested;
        }
        return null;
    }

    private static string Duration(TimeSpan value)
    {
        // Example: 42.6 minutes rounds to 43; a negative span, from clock skew on an open meeting,
        // clamps to 0.
        if (value.TotalHours < 1) return Localizer.T("{0} 分钟", Math.Max(0, (int)Math.Round(value.TotalMinutes)));
        // Example: 1 h 05 m gives 1 and 5; the minutes part is truncated, not rounded.
        return Localizer.T("{0} 小时 {1} 分", (int)value.TotalHours, value.Minutes);
    }

    private void Notes(FlowDocument document, MeetingDocument meeting)
    {
        // Parsed notes get the AI disclaimer appended; without notes, an ended meeting shows
        // progress, then the error, then the empty-text or ready message.
        if (meeting.Minutes is { } summary)
        {
            foreach (var block in NotesBlock.Parse(summary)) AddNote(document, block);
            Add(document, Localizer.T("笔记由 AI 依据识别文字整理，请对照全文核对。"), 12, "textTertiary");
        }
        else
            Add(document, meeting.EndedAt != null
                ? Store.Progress.GetValueOrDefault(meeting.Id) ?? meeting.MinutesError
                    ?? (meeting.Entries.Count == 0 ? Localizer.T("这次没有识别到文字，因此无法生成笔记。") : Localizer.T("完整文字已保存，可生成笔记。"))
                : Localizer.T("正在记录。结束后会收齐最后的译文并生成笔记。"), 14, "textSecondary");
    }

    private static void AddNote(FlowDocument document, NotesBlock block)
    {
        // Headings are 18 pt with an 18 px top gap, except as the first block. Items take a left
        // margin of 18 with an indent of -18, so the bullet hangs and wrapped lines align with the
        // text.
        var heading = block.Kind == NotesBlockKind.Heading;
        var item = block.Kind == NotesBlockKind.Bullet;
        var paragraph = new Paragraph { FontSize = heading ? 18 : 14, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(item ? 18 : 0, heading && document.Blocks.Count > 0 ? 18 : 0, 0, heading ? 10 : 9), TextIndent = item ? -18 : 0, LineHeight = heading ? 27 : 24 };
        if (item) paragraph.Inlines.Add(Run("•  ", "listen"));
        var text = NotesMath.Readable(block.Text);
        var cursor = 0;
        // Each pair of ** makes the enclosed text bold; an unmatched ** stays literal. Example: "a
        // **b** c **d" gives "a ", bold "b", then " c **d".
        while (text.IndexOf("**", cursor, StringComparison.Ordinal) is var open and >= 0)
        {
            var close = text.IndexOf("**", open + 2, StringComparison.Ordinal);
            if (close < 0) break;
            paragraph.Inlines.Add(new Run(text[cursor..open]));
            paragraph.Inlines.Add(new Bold(new Run(text[(open + 2)..close])));
            cursor = close + 2;
        }
        paragraph.Inlines.Add(new Run(text[cursor..]));
        document.Blocks.Add(paragraph);
    }

    private void Transcript(FlowDocument document, MeetingDocument meeting, bool flaggedOnly)
    {
        var timeline = meeting.Timeline().ToList();
        // Timeline items without an Entry are bookmarks; their positions drive the flagged view.
        var bookmarkIndexes = timeline.Select((item, index) => (item, index)).Where(x => x.item.Entry == null).Select(x => x.index).ToList();
        if (flaggedOnly && bookmarkIndexes.Count == 0)
        {
            Add(document, Localizer.T("没有标记"), 16, bold: true);
            Add(document, Localizer.T("听译时按 Ctrl+B 标记没听懂的地方，笔记会专门解释。"), 14, "textSecondary");
            return;
        }
        // Neighbouring flags share their context; distant groups are separated cleanly below.
        var included = flaggedOnly ? bookmarkIndexes.SelectMany(i => Enumerable.Range(Math.Max(0, i - 3), Math.Min(timeline.Count, i + 4) - Math.Max(0, i - 3))).ToHashSet() : null;
        // serial counts every entry, including skipped ones, so R numbers match the full
        // transcript.
        var serial = 0;
        var gapShown = false;
        for (var index = 0; index < timeline.Count; index++)
        {
            var (entry, time) = timeline[index];
            if (entry != null) serial++;
            if (included != null && !included.Contains(index)) { gapShown = true; continue; }
            // An ellipsis marks each skipped run, but only after something has been drawn, so no
            // leading gap is shown.
            if (gapShown && document.Blocks.Count > 0) Add(document, "⋯", 14, "textTertiary");
            gapShown = false;
            if (entry == null) { Add(document, "★ " + Localizer.T("{0} 标记 · 需要回看", MeetingDocument.Clock(time)), 13, "flag", bold: true); continue; }

            var header = new Paragraph { Margin = new Thickness(0, 10, 0, 2), FontSize = 11 };
            // Zero-padded to six digits, for example R000042.
            header.Inlines.Add(Run($"R{serial:D6} · {MeetingDocument.Clock(entry.Time)} · ", "textTertiary"));
            // System, Classroom and otherwise Microphone choose the label; only Microphone uses the "speak"
            // brush.
            header.Inlines.Add(Run(entry.Channel == MeetingChannel.System ? Localizer.T("电脑声音") : entry.Channel == MeetingChannel.Classroom ? Localizer.T("现场") : Localizer.T("我"), entry.Channel == MeetingChannel.Microphone ? "speak" : "textSecondary"));
            if (entry.Speaker is { } speaker)
            {
                var badge = Ui.Styled(new Border { Child = new TextBlock { Text = Localizer.T("说话人 {0}", speaker), FontSize = 10 }, Margin = new Thickness(6, 0, 0, -3) }, "Chip");
                ((TextBlock)badge.Child!).SetResourceReference(TextBlock.ForegroundProperty, "textSecondary");
                header.Inlines.Add(new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center });
            }
            header.Inlines.Add(Run(" · " + (entry.Track == MeetingTrack.Original ? Localizer.T("原文") : Localizer.T("译文")) + " · " + ListenTranslate.Core.Languages.Name(entry.EffectiveLanguage), "textTertiary"));
            document.Blocks.Add(header);

            var paragraph = new Paragraph(){Margin=new Thickness(0,0,0,2),FlowDirection=Ui.Direction(entry.EffectiveLanguage),FontFamily=Theme.CaptionFont(entry.EffectiveLanguage)};
            // Source text is drawn in the secondary colour and the translation in the primary one.
            Highlight(paragraph, entry.Text, entry.Track == MeetingTrack.Original ? "textSecondary" : "textPrimary");
            document.Blocks.Add(paragraph);
            // Flags an entry that was interrupted or never finalised.
            if (entry.Interrupted || !entry.IsFinal) Add(document, Localizer.T("此段可能不完整"), 11, "warning");
        }
    }

    private void Highlight(Paragraph paragraph, string text, string brush)
    {
        var query = Query;
        var cursor = 0;
        // Wraps each case-insensitive match in a tinted run and keeps the text's own casing.
        // Example: "Data data" with query "data" gives an empty run, "Data", " ", "data" and an
        // empty tail. An empty query skips the loop.
        while (query.Length > 0)
        {
            var at = text.IndexOf(query, cursor, StringComparison.OrdinalIgnoreCase);
            if (at < 0) break;
            paragraph.Inlines.Add(Run(text[cursor..at], brush));
            var mark = Run(text.Substring(at, query.Length), "textPrimary");
            mark.Background = Ui.Tint("flag", 0.28);
            paragraph.Inlines.Add(mark);
            cursor = at + query.Length;
        }
        paragraph.Inlines.Add(Run(text[cursor..], brush));
    }

    private static Run Run(string text, string brush)
    {
        var run = new Run(text);
        // Binding to a resource key lets each run follow theme changes.
        run.SetResourceReference(TextElement.ForegroundProperty, brush);
        return run;
    }

    private static void Add(FlowDocument document, string text, double size = 14, string? brush = null, bool bold = false)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, bold ? 12 : 0, 0, 10), LineHeight = size * 1.6,
        };
        if (brush != null) paragraph.SetResourceReference(TextElement.ForegroundProperty, brush);
        document.Blocks.Add(paragraph);
    }

    private void Rename()
    {
        // Ignored while syncing, so filling the title box never counts as a rename; the save is
        // not awaited.
        if (Current is { } meeting && !syncing)
            Store.RenameAsync(meeting, title.Text);
    }

    private async void Generate()
    {
        if (Current is not { } meeting) return;
        // An open meeting is handed to the shell's finish path; an ended one generates or
        // regenerates notes with the current settings.
        if (meeting.EndedAt == null) await shell.FinishAsync();
        else await Store.GenerateAsync(meeting, shell.Settings);
    }

    private void Copy()
    {
        if (Current is not { } meeting) return;
        try
        {
            // The notes tab copies the raw notes or a placeholder; the transcript and flagged tabs
            // both copy the full transcript text.
            Clipboard.SetText(tabs.Selected == 0 ? meeting.Minutes ?? Localizer.T("尚未生成笔记。") : meeting.TranscriptText);
            shell.Toast(Localizer.T("已复制"));
        }
        catch (COMException) { shell.Toast(Localizer.T("剪贴板正被占用，请稍后重试。")); }
    }

    private async void Export()
    {
        if (Current is not { } meeting) return;
        // Invalid file-name characters become '_', for example "A/B: C" becomes "A_B_ C"; a title
        // that is empty after trimming falls back to the app name.
        var safeTitle = string.Concat(meeting.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var dialog = new SaveFileDialog
        {
            FileName = (safeTitle.Length == 0 ? "ListenTranslate" : safeTitle) + ".md",
            DefaultExt = ".md", Filter = "Markdown (*.md)|*.md",
        };
        // The dialog owner falls back to the shell when the page isn't hosted in a window.
        if (dialog.ShowDialog(Window.GetWindow(this) ?? shell) != true) return;
        try
        {
            // Written as UTF-8 without a byte-order mark; only I/O and permission errors are
            // caught and shown in a toast.
            await File.WriteAllTextAsync(dialog.FileName, meeting.Markdown, new UTF8Encoding(false));
            shell.Toast(Localizer.T("已导出"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { shell.Toast(Localizer.T("导出失败：") + error.Message); }
    }

    private void Reveal()
    {
        if (Current is { } meeting)
            Ui.Reveal(Store.Repository.PathFor(meeting.Id, ".md"));
    }

    private void Recycle()
    {
        if (Current is not { } meeting) return;
        if (!Dialogs.Confirm(Window.GetWindow(this), Localizer.T("移到回收站？"), Localizer.T("“{0}”的记录和笔记会移到回收站，可在回收站中恢复。", meeting.Title), Localizer.T("移到回收站"), Localizer.T("取消"), instructive: true)) return;
        // If recycling fails, the selection and the display are left unchanged.
        if (!Store.Recycle(meeting)) { shell.Toast(Localizer.T("未能移到回收站，记录保持不变。")); return; }
        // Moves to the first remaining meeting, or to null, which shows the empty pane after the
        // forced render.
        selected = Store.Meetings.FirstOrDefault()?.Id;
        shell.Toast(Localizer.T("已移到回收站"));
        Render(force: true);
    }
}

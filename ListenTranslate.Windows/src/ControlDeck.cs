/*
 * Builds and lays out the strip with the two conversation lanes, rebuilt in full on every call to
 * Render. Render first fills each lane from the shell's two lanes, the settings and the device
 * lists last handed to Devices. It then calls Arrange, which measures the filled lanes to pick a
 * layout. A width change also triggers Arrange, so the layout follows the window without
 * re-reading any lane state. Both lanes and the divider are owned by this strip and are moved
 * between grid cells rather than recreated.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

/// <summary>
/// The persistent control strip: the listen lane and the speak lane. Each lane shows its name, its status, the devices
/// behind it and its actions.
///
/// The strip arranges itself by measurement: the lanes sit side by side when they fit, first with the opening control,
/// then without it, then with their short details; otherwise they are stacked, and each lane keeps its full detail only
/// if that still fits the width.
/// </summary>
internal sealed class ControlDeck : Border
{
    private readonly MainWindow shell;
    private readonly DeckLane listen;
    private readonly DeckLane speak;
    private readonly Grid layout = new();
    private readonly Rectangle divider = new()
    {
        Width = 1,
        Height = 46,
        Margin = new Thickness(20, 0, 20, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private AppSettings Settings => shell.Settings;

    private AudioChoices? choices;

    public ControlDeck(MainWindow shell, Action openInspector)
    {
        this.shell = shell;
        Ui.Styled(this, "Deck");
        divider.SetResourceReference(Shape.FillProperty, "barDivider");

        listen = new DeckLane("barAccent", openInspector);
        speak = new DeckLane("cta", openInspector);

        Child = layout;

        // Only a changed width can change whether the lanes still fit.
        SizeChanged += (_, e) =>
        {
            // Only width changes re-run Arrange, and changes of half a pixel or less are ignored.
            // Stacking the lanes changes the strip's height, which raises SizeChanged again with
            // the same width, so that event does not arrange a second time.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            {
                Arrange();
            }
        };

        AutomationProperties.SetName(this, Localizer.T("收听与发言"));
    }

    /// <summary>
    /// The device lists are only stored here and show up on the next Render. While they are null,
    /// every device name falls back to the not-selected label and the speak lane never asks for a
    /// virtual microphone.
    /// </summary>
    public void Devices(AudioChoices value) => choices = value;

    public void Render()
    {
        RenderListen();
        RenderSpeak();
        // Arrange comes last because it measures each lane's ideal width with the content just
        // shown.
        Arrange();
    }

    private void RenderListen()
    {
        var incoming = shell.Incoming;
        var outgoing = shell.Outgoing;
        var state = incoming.State;
        var inPerson = Settings.EffectiveScenario == Scenario.InPerson;
        var owned = incoming.Phase is LanePhase.Connecting or LanePhase.Listening;
        // Example: the incoming lane is Active but not in the Connecting or Listening phase, and the
        // outgoing lane is inactive; the second clause makes idle true.
        var idle = !(incoming.Active || outgoing.Active) || (!owned && !outgoing.Active);

        var status = state switch
        {
            LaneState.Idle => Localizer.T("未在收听"),
            LaneState.Paused => Localizer.T("已暂停"),
            _ => StatusPill.Label(state),
        };
        // The time shows only while Listening or Paused and above zero. 75 minutes gives "1:15:00" and
        // 90 seconds gives "01:30".
        var elapsed = state is LaneState.Listening or LaneState.Paused && shell.Elapsed > TimeSpan.Zero
            ? shell.Elapsed.TotalHours >= 1 ? shell.Elapsed.ToString(@"h\:mm\:ss") : shell.Elapsed.ToString(@"mm\:ss")
            : null;
        var (source, detail) = ListenSource();

        var buttons = new List<DeckLane.Action>();
        // In the in-person scenario the listen lane's one action depends on whether it owns the
        // turn, or else whether the speak lane is capturing. If the speak lane is capturing, the
        // action uses Ctrl+T and its fourth flag is false; otherwise it uses Ctrl+L and the flag
        // is true.
        if (inPerson)
        {
            if (owned)
            {
                buttons.Add(new DeckLane.Action(
                    incoming.Phase == LanePhase.Connecting ? Localizer.T("取消") : Localizer.T("暂停"),
                    Glyph.Pause, "Ctrl+L", false, () => shell.ToggleListenAsync(), true));
            }
            else if (outgoing.Capturing)
            {
                buttons.Add(new DeckLane.Action(
                    Localizer.T("轮次|对方说"), Glyph.Hearing, "Ctrl+T", false, () => shell.StartAsync(incoming), true));
            }
            else
            {
                buttons.Add(new DeckLane.Action(
                    Localizer.T("轮次|对方说"), Glyph.Hearing, "Ctrl+L", true, () => shell.StartAsync(incoming), true));
            }
        }
        else if (owned || state is LaneState.Finishing)
        {
            // While stopping, the action keeps its closing label, and its last argument turns
            // false so it matches the stopping state.
            var label = incoming.Phase == LanePhase.Connecting ? Localizer.T("取消")
                : state is LaneState.Finishing ? Localizer.T("正在收尾")
                : Localizer.T("暂停");
            buttons.Add(new DeckLane.Action(label, incoming.Phase == LanePhase.Connecting ? Glyph.Close : Glyph.Pause,
                "Ctrl+L", false, () => shell.ToggleListenAsync(), state is not LaneState.Finishing && !shell.Ending));
        }
        else
        {
            // Disconnected is tested before the general problem check, so it keeps its own label
            // even if IsProblem also counts it.
            var label = state == LaneState.Disconnected ? Localizer.T("重新连接")
                : LaneStates.IsProblem(state) ? Localizer.T("重试")
                : state == LaneState.Paused ? Localizer.T("继续听译")
                : Localizer.T("开始听译");
            buttons.Add(new DeckLane.Action(label, LaneStates.IsProblem(state) ? Glyph.Refresh : Glyph.Play, "Ctrl+L", idle, () => shell.ToggleListenAsync(), !shell.Ending && !shell.Quitting));
        }

        // The level is passed only in the Listening state and is null otherwise.
        listen.Show(new DeckLane.Model(
            inPerson ? Localizer.T("对方说") : Localizer.T("收听"),
            status,
            LaneStates.IsProblem(state),
            elapsed,
            state == LaneState.Listening ? incoming.Level : null,
            source,
            detail,
            false,
            Glyph.Hearing,
            Glyph.Hearing,
            state,
            null,
            buttons));
    }

    /// <summary>The source the scenario listens to and the word that qualifies it.</summary>
    private (string Source, string Detail) ListenSource()
    {
        if (Settings.ListenInput == CaptionInput.Microphone)
        {
            var mic = choices?.Microphones.Find(x => x.Id == Settings.MicrophoneId)?.Name ?? Localizer.T("未选择");
            return (Localizer.T("麦克风 · {0}", mic), mic);
        }

        var meeting = Settings.EffectiveScenario == Scenario.OnlineMeeting;
        var qualifier = meeting ? Localizer.T("会议声音") : Localizer.T("电脑声音");
        if (Settings.SpeakersId == AudioDevices.AllSpeakers)
        {
            return (meeting ? Localizer.T("会议声音 · 这台电脑播放的全部声音") : Localizer.T("电脑声音 · 这台电脑播放的全部声音"), qualifier);
        }

        var output = choices?.System.Find(x => x.Id == Settings.SpeakersId)?.Name ?? Localizer.T("未选择");
        return (meeting ? Localizer.T("会议声音 · {0}", output) : Localizer.T("电脑声音 · {0}", output), qualifier);
    }

    private void RenderSpeak()
    {
        var incoming = shell.Incoming;
        var outgoing = shell.Outgoing;
        var state = outgoing.State;
        var scenario = Settings.EffectiveScenario;
        var inPerson = scenario == Scenario.InPerson;
        var owned = outgoing.Phase is LanePhase.Connecting or LanePhase.Listening;
        // A virtual microphone is requested only in the meeting scenario, once device lists exist,
        // and when the configured output id matches no virtual device.
        var needsVirtual = scenario == Scenario.OnlineMeeting
            && choices?.Virtual.Find(x => x.Id == Settings.OutputId)?.Name is null
            && choices is not null;

        var status = state switch
        {
            LaneState.Idle or LaneState.Paused => Localizer.T("麦克风已关闭"),
            LaneState.Speaking => Localizer.T("麦克风采集中"),
            LaneState.Connecting => Localizer.T("正在连接，麦克风尚未送出"),
            _ => StatusPill.Label(state),
        };
        // Meetings send speech to the virtual device chosen by OutputId, and other scenarios send
        // it to the speaker chosen by InPersonOutputId. A missing name shows as a dash.
        var outputName = scenario == Scenario.OnlineMeeting
            ? choices?.Virtual.Find(x => x.Id == Settings.OutputId)?.Name
            : choices?.Speakers.Find(x => x.Id == Settings.InPersonOutputId)?.Name;
        var speechLanguage = Languages.Name(Settings.Configuration.SpeechLanguage);
        var deviceShown = outputName ?? "—";

        string detail;
        string? fit;
        // Each branch yields a full text and a shorter fit text, which goes in the model slot
        // where the listen lane puts its short qualifier. The branches run in order: the missing
        // virtual microphone overrides everything, then a positive OutputDelay while owned means
        // audio is being played out.
        if (needsVirtual)
        {
            detail = Localizer.T("需要虚拟麦克风才能把译音送进会议 · 设置");
            fit = Localizer.T("需要虚拟麦克风 · 设置");
        }
        else if (owned && outgoing.OutputDelay > 0)
        {
            detail = Localizer.T("正在输出{0}译音到 {1}", speechLanguage, deviceShown);
            fit = Localizer.T("正在输出到 {0}", deviceShown);
        }
        else if (owned)
        {
            detail = Localizer.T("等你开口 · 译成{0} · 输出到 {1}", speechLanguage, deviceShown);
            fit = Localizer.T("等你开口 · 输出到 {0}", deviceShown);
        }
        else
        {
            detail = Localizer.T("译成{0} · 输出到 {1}", speechLanguage, deviceShown);
            fit = Localizer.T("输出到 {0}", deviceShown);
        }

        var buttons = new List<DeckLane.Action>();
        DeckLane.Action? primary = null;
        // Owning the speak lane gives a separate primary mute action, plus an optional action to
        // end or cancel.
        if (owned)
        {
            primary = new DeckLane.Action(Localizer.T("立即静音"), Glyph.Mute, "Ctrl+.", false, () => shell.MuteAsync(), true);
            buttons.Add(new DeckLane.Action(
                outgoing.Phase == LanePhase.Connecting ? Localizer.T("取消") : Localizer.T("结束发言"),
                Glyph.Stop, "Ctrl+Shift+L", false, () => shell.ToggleSpeakAsync(), true));
        }
        else
        {
            var anyActive = incoming.Active || outgoing.Active;
            var label = state switch
            {
                LaneState.Disconnected => Localizer.T("重新连接"),
                LaneState.Finishing => Localizer.T("正在播完"),
                _ when LaneStates.IsProblem(state) => Localizer.T("重试"),
                _ when !inPerson => Localizer.T("开始发言"),
                _ => Localizer.T("轮次|我说"),
            };
            // Example: in person with both lanes inactive, startTurn is true and the shortcut is
            // Ctrl+Shift+L. Once either lane is active, the shortcut becomes Ctrl+T.
            var startTurn = incoming.Phase == LanePhase.Listening || (inPerson && !anyActive);
            buttons.Add(new DeckLane.Action(
                label,
                LaneStates.IsProblem(state) ? Glyph.Refresh : Glyph.Microphone,
                inPerson ? anyActive ? "Ctrl+T" : "Ctrl+Shift+L" : "Ctrl+Shift+L",
                startTurn,
                () =>
                {
                    // In person, the action starts the outgoing turn; in other scenarios it
                    // toggles speaking.
                    if (inPerson)
                    {
                        shell.StartAsync(outgoing);
                    }
                    else
                    {
                        shell.ToggleSpeakAsync();
                    }
                },
                state is not LaneState.Finishing && !shell.Ending && !shell.Quitting));
        }

        speak.Show(new DeckLane.Model(
            inPerson ? Localizer.T("我说") : Localizer.T("发言"),
            status,
            LaneStates.IsProblem(state),
            null,
            state == LaneState.Speaking ? outgoing.Level : null,
            detail,
            fit,
            needsVirtual,
            Glyph.Microphone,
            Glyph.MicOff,
            state,
            primary,
            buttons));
    }

    /// <summary>
    /// Choose a form the strip's width allows: the lanes side by side (or the listen lane alone when the scenario has no
    /// speak lane) with the opening control, then without it, then with short details; when none fits, the lanes are
    /// stacked and each keeps its full detail only if that fits the width.
    /// </summary>
    private void Arrange()
    {
        // Both lanes are placed in every scenario but Class, where just the listen lane is.
        var bothLanes = Settings.EffectiveScenario != Scenario.Class;
        // Width available inside padding and border.
        var width = ActualWidth - Padding.Left - Padding.Right - BorderThickness.Left - BorderThickness.Right;
        if (width <= 0)
        {
            // Before the first layout the width is zero, so treating it as unbounded makes the
            // first candidate win.
            width = double.PositiveInfinity;
        }

        // The side-by-side divider's width plus both margins, 1 + 20 + 20 = 41. Constants, because
        // the stacked form leaves the divider with a NaN width and no side margins.
        const double chrome = 1 + 20 + 20;
        (bool Opening, DeckLane.Detail Detail)? form = null;
        foreach (var candidate in new (bool Opening, DeckLane.Detail Detail)[]
            { (true, DeckLane.Detail.Full), (false, DeckLane.Detail.Full), (false, DeckLane.Detail.Short) })
        {
            listen.Form(candidate.Opening, candidate.Detail);
            speak.Form(candidate.Opening, candidate.Detail);
            // Both lanes get equal star columns, so the wider lane's ideal is doubled. Example:
            // ideals of 300 and 340 need 2 × 340 + 41 = 721, so a width of 700 falls through to
            // the next candidate.
            var needed = bothLanes
                ? 2 * Math.Max(listen.Ideal(), speak.Ideal()) + chrome
                : listen.Ideal();
            if (needed <= width)
            {
                form = candidate;
                break;
            }
        }

        // Clearing first lets the same lane and divider instances be added again, because WPF
        // refuses to add an element that is still a child of the panel.
        layout.Children.Clear();
        layout.ColumnDefinitions.Clear();
        layout.RowDefinitions.Clear();
        if (form is { } chosen)
        {
            listen.Form(chosen.Opening, chosen.Detail);
            speak.Form(chosen.Opening, chosen.Detail);
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            if (bothLanes)
            {
                // The auto middle column is as wide as the divider, and the two star columns split
                // the rest equally.
                layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                layout.ColumnDefinitions.Add(new ColumnDefinition());
            }

            // The stacked branch reshapes the divider, so its vertical shape is restored on every
            // side-by-side pass.
            divider.Width = 1;
            divider.Height = 46;
            divider.Margin = new Thickness(20, 0, 20, 0);
            Place(listen, 0, 0);
            if (bothLanes)
            {
                Place(divider, 0, 1);
                Place(speak, 0, 2);
            }

            return;
        }

        // In the stacked form each lane decides on its own, using the full width. Fits leaves the
        // lane in its full form, so the Form call applies the actual result.
        listen.Form(false, Fits(listen, width) ? DeckLane.Detail.Full : DeckLane.Detail.Short);
        speak.Form(false, Fits(speak, width) ? DeckLane.Detail.Full : DeckLane.Detail.Short);
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A NaN width lets the divider stretch across the row as a horizontal line between the
        // stacked lanes.
        divider.Width = double.NaN;
        divider.Height = 1;
        divider.Margin = new Thickness(0, 12, 0, 12);
        Place(listen, 0, 0);
        if (bothLanes)
        {
            Place(divider, 1, 0);
            Place(speak, 2, 0);
        }

        void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            layout.Children.Add(element);
        }
    }

    /// <summary>Whether the lane fits a width in its full form without the opening control.</summary>
    private static bool Fits(DeckLane lane, double width)
    {
        lane.Form(false, DeckLane.Detail.Full);
        return lane.Ideal() <= width;
    }
}

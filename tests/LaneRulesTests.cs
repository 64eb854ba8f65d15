/*
 * The Core rules that the lane, turn and scenario names drive: LaneStates turns a lane's phase,
 * pause flag, direction and fault into the state the window shows and sorts failures into
 * categories; TurnTaking picks the face-to-face turn; SessionPreferences derives the scenario, the
 * listen input and the session kind.
 */
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

public class LaneStateTests
{
    [Fact]
    public void ResolvesPhaseDirectionAndPauseToTheShownState()
    {
        Assert.Equal(LaneState.Connecting, LaneStates.Resolve(LanePhase.Connecting, true, false, null));
        Assert.Equal(LaneState.Listening, LaneStates.Resolve(LanePhase.Listening, false, true, null));
        Assert.Equal(LaneState.Speaking, LaneStates.Resolve(LanePhase.Listening, true, false, null));
        Assert.Equal(LaneState.Finishing, LaneStates.Resolve(LanePhase.Stopping, false, false, null));
        // An idle lane whose meeting record is still open shows as paused; a fault outside Failed
        // is not shown.
        Assert.Equal(LaneState.Paused, LaneStates.Resolve(LanePhase.Idle, false, true, null));
        Assert.Equal(LaneState.Idle, LaneStates.Resolve(LanePhase.Idle, true, false, LaneProblem.Device));
        Assert.Equal(LaneState.NeedsPermission, LaneStates.Resolve(LanePhase.Failed, false, false, LaneProblem.Permission));
        Assert.Equal(LaneState.DeviceProblem, LaneStates.Resolve(LanePhase.Failed, true, true, LaneProblem.Device));
        Assert.Equal(LaneState.Error, LaneStates.Resolve(LanePhase.Failed, false, false, null));
    }

    [Fact]
    public void ClassifiesExceptionsOuterFirstThenTheirText()
    {
        Assert.Equal(LaneProblem.Permission, LaneStates.Classify(new UnauthorizedAccessException(), "网络"));
        Assert.Equal(LaneProblem.Permission, LaneStates.Classify(new COMException("x", unchecked((int)0x80070005)), null));
        Assert.Equal(LaneProblem.Device, LaneStates.Classify(new InvalidOperationException("x", new COMException("y", unchecked((int)0x88890004))), null));
        Assert.Equal(LaneProblem.Disconnected, LaneStates.Classify(new WebSocketException("closed", new UnauthorizedAccessException()), null));
        // No type or code matches, so the exception's own message decides.
        Assert.Equal(LaneProblem.Device, LaneStates.Classify(new IOException("音频设备已停止。"), null));
    }

    [Fact]
    public void ClassifiesMessagesByKnownTextsBeforeKeywords()
    {
        // A known device message mentions 权限 but stays Device; key wording wins over 权限.
        Assert.Equal(LaneProblem.Device, LaneStates.Classify(null, "麦克风不可用，请重新选择真实麦克风并检查 Windows 麦克风权限。"));
        Assert.Equal(LaneProblem.Error, LaneStates.Classify(null, "密钥没有权限"));
        Assert.Equal(LaneProblem.Permission, LaneStates.Classify(null, "Access is denied."));
        Assert.Equal(LaneProblem.Disconnected, LaneStates.Classify(null, "请求超时"));
        Assert.Equal(LaneProblem.Device, LaneStates.Classify(null, "Endpoint removed"));
        Assert.Equal(LaneProblem.Error, LaneStates.Classify(null, "请先完成授权验证与首次使用设置。"));
    }
}

public class TurnTakingTests
{
    [Fact]
    public void TheTurnGoesAgainstTheCapturingSideElseAlternates()
    {
        Assert.Equal(Turn.Mine, TurnTaking.Next(true, true, Turn.Mine));
        Assert.Equal(Turn.Theirs, TurnTaking.Next(false, true, Turn.Theirs));
        Assert.Equal(Turn.Mine, TurnTaking.Next(false, false, Turn.Theirs));
        Assert.Equal(Turn.Theirs, TurnTaking.Next(false, false, Turn.Mine));
        Assert.Equal(Turn.Theirs, TurnTaking.Next(false, false, null));
    }

    [Fact]
    public void OnlyAPartnerCapturingFromTheMicrophoneBlocksIt()
    {
        Assert.True(TurnTaking.MicrophoneBusy(true, true, true));
        Assert.False(TurnTaking.MicrophoneBusy(false, true, true));
        Assert.False(TurnTaking.MicrophoneBusy(true, false, true));
        Assert.False(TurnTaking.MicrophoneBusy(true, true, false));
    }
}

public class SessionPreferencesTests
{
    [Fact]
    public void AStoredScenarioWinsAndDecidesTheListenInput()
    {
        var preferences = new SessionPreferences { SessionKind = SessionKind.Lesson, CaptionInput = CaptionInput.System, Scenario = Scenario.InPerson };
        Assert.Equal(Scenario.InPerson, preferences.EffectiveScenario);
        Assert.Equal(CaptionInput.Microphone, preferences.ListenInput);
        preferences.CaptionInput = CaptionInput.Microphone;
        preferences.Scenario = Scenario.OnlineMeeting;
        Assert.Equal(CaptionInput.System, preferences.ListenInput);
        // A class keeps the chosen input.
        preferences.Scenario = Scenario.Class;
        Assert.Equal(CaptionInput.Microphone, preferences.ListenInput);
    }

    [Fact]
    public void AMissingOrUndefinedScenarioComesFromTheSavedKindAndInput()
    {
        var saved = JsonSerializer.Deserialize<SessionPreferences>("""{"sessionKind":"meeting","captionInput":"microphone"}""", DocumentJson.Options)!;
        Assert.Equal(Scenario.InPerson, saved.EffectiveScenario);
        saved.Scenario = (Scenario)7;
        saved.CaptionInput = CaptionInput.System;
        Assert.Equal(Scenario.OnlineMeeting, saved.EffectiveScenario);
        saved.SessionKind = SessionKind.Lesson;
        Assert.Equal(Scenario.Class, saved.EffectiveScenario);
    }

    [Fact]
    public void OnlyAClassIsALesson()
    {
        Assert.Equal(SessionKind.Lesson, SessionPreferences.KindFor(Scenario.Class));
        Assert.Equal(SessionKind.Meeting, SessionPreferences.KindFor(Scenario.InPerson));
        Assert.Equal(SessionKind.Meeting, SessionPreferences.KindFor(Scenario.OnlineMeeting));
    }
}

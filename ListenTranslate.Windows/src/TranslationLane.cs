/*
 * Runs one direction of live translation as a small state machine. StartAsync checks settings and
 * the partner lane's microphone use. StartCore then connects the realtime client and starts
 * capture and playback at the same time, and StopAsync or FailAsync tears them down. Each session
 * gets a fresh streamId, and client, capture and player callbacks are sent to the dispatcher and
 * dropped once their captured id no longer matches. Service events update the Transcript, are
 * archived through MeetingService, and on the outgoing lane feed the player; Changed fires after
 * each visible change.
 */
using System.Text.Json;
using System.Windows.Threading;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

/// <summary>
/// One translation lane, capture → realtime service → translated audio and
/// on-screen text. Two instances run at once: the incoming lane never plays
/// translated audio, and only the outgoing lane does.
/// </summary>
public sealed class TranslationLane
{
    /// <summary>
    /// On the speaker route, microphone chunks are dropped while translated audio is queued and for
    /// this long after, so the room's playback is not sent back for translation. Example: the last
    /// refresh at tick 990 sets quietUntil to 1340, so chunks before 1340 are discarded even if the
    /// queue emptied at 1000.
    /// </summary>
    private const long GuardWindowMilliseconds = 350;

    private readonly bool outgoing;
    private readonly AppSettings settings;
    private readonly MeetingService meetings;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Session generation: replaced on every start and at the end of every stop, and compared by
    /// each dispatched callback.
    /// </summary>
    private Guid streamId;
    /// <summary>
    /// Meeting record opened at start; it can be null when MeetingService reports no active
    /// meeting.
    /// </summary>
    private Guid? record;
    /// <summary>
    /// Cancels an in-progress StartCore; it is disposed and replaced on the next start.
    /// </summary>
    private CancellationTokenSource? startup;
    private RealtimeClient? client;
    private AudioCaptureEngine? capture;
    private TranslatedAudioPlayer? player;
    private Task? startTask;
    private Task? stopTask;
    /// <summary>
    /// Set by a failure so that the stop which follows ends in Failed, not Idle.
    /// </summary>
    private bool failed;
    /// <summary>
    /// True when the incoming lane captions the real microphone instead of computer audio, which
    /// makes UsesMicrophone true.
    /// </summary>
    private bool micStream;
    private bool speakerRoute;
    /// <summary>
    /// TickCount64 deadline written and read through Interlocked from the capture callback.
    /// </summary>
    private long quietUntil;

    public TranslationLane(bool outgoing, AppSettings settings, MeetingService meetings, Dispatcher dispatcher)
    {
        this.outgoing = outgoing;
        this.settings = settings;
        this.meetings = meetings;
        this.dispatcher = dispatcher;
    }

    /// <summary>False listens to the other side; true speaks to the other side.</summary>
    public bool Outgoing => outgoing;

    /// <summary>Consulted before the lane starts.</summary>
    public Func<bool> CanStart { get; set; } = () => false;
    public LanePhase Phase { get; private set; }
    public string? Error { get; private set; }
    public string? Notice { get; private set; }

    /// <summary>What the last failure was about.</summary>
    public LaneProblem? Problem { get; private set; }

    /// <summary>Finished text plus any in-flight partials.</summary>
    public Transcript Transcript { get; private set; } = new();

    /// <summary>The meeting this lane is writing into, for jumping straight to it.</summary>
    public Guid? RecordId => record;
    /// <summary>
    /// Meter value from LevelMeter.Step, written only on the dispatcher and reset to 0 when the
    /// lane stops or fails.
    /// </summary>
    public double Level { get; private set; }

    /// <summary>Seconds of translated audio queued but not yet played.</summary>
    public double OutputDelay => player?.QueuedSeconds ?? 0;
    /// <summary>
    /// Stopping counts as active, so StartAsync refuses to start again while a stop is still
    /// releasing devices.
    /// </summary>
    public bool Active => Phase is LanePhase.Connecting or LanePhase.Listening or LanePhase.Stopping;

    /// <summary>True while the lane is opening or capturing.</summary>
    public bool Capturing => Phase is LanePhase.Connecting or LanePhase.Listening;

    /// <summary>True while this lane is holding the real microphone.</summary>
    public bool UsesMicrophone => outgoing || micStream;

    /// <summary>How this lane presents itself — see <see cref="LaneStates"/>.</summary>
    public LaneState State => LaneStates.Resolve(Phase, outgoing, record is not null && record == meetings.Active?.Id, Problem);

    /// <summary>The other lane, kept so two lanes never hold the microphone at once.</summary>
    public TranslationLane? Partner { get; set; }
    public event Action? Changed;

    public Task StartAsync()
    {
        // Checks run in order: permission, already running or still stopping, API key, device
        // choices, then the partner's microphone. Each early refusal ends in Failed without
        // touching devices.
        if (!CanStart()) return Refuse(Localizer.T("请先完成授权验证与首次使用设置。"), LaneProblem.Error);
        if (Active || (stopTask is { IsCompleted: false }))
            return Task.CompletedTask;

        // The incoming lane uses the real microphone only when captions are set to microphone
        // input.
        bool micCaptions = !outgoing && settings.ListenInput == CaptionInput.Microphone;
        bool speaker = outgoing && settings.EffectiveScenario == Scenario.InPerson;
        if (string.IsNullOrWhiteSpace(settings.LiveKey))
            return Refuse(settings.Configuration.LiveProvider == LiveProvider.OpenAI
                ? Localizer.T("请先在“设置 › 翻译与 API”中填写 API Key。")
                : Localizer.T("请先打开设置，填写百炼 API Key。"), LaneProblem.Error);
        // The outgoing lane always needs a microphone; it needs the virtual output only when it
        // does not play through the in-person speaker.
        if (outgoing && (settings.MicrophoneId.Length == 0 || (!speaker && settings.OutputId.Length == 0)))
            return Refuse(Localizer.T("请在设置中选择真实麦克风和虚拟译音输出。"), LaneProblem.Device);
        if (speaker && settings.InPersonOutputId.Length == 0)
            return Refuse(Localizer.T("请在设置中选择面对面时播放译音的扬声器或耳机。"), LaneProblem.Device);
        if (micCaptions && settings.MicrophoneId.Length == 0)
            return Refuse(Localizer.T("请在设置中选择课堂或现场使用的真实麦克风。"), LaneProblem.Device);

        var partner = Partner;
        // A busy microphone sets only a Notice: Phase, Error and Problem are left unchanged, so
        // the lane simply stays as it was.
        if (partner is not null && TurnTaking.MicrophoneBusy(outgoing || micCaptions, partner.Capturing, partner.UsesMicrophone))
        {
            Notice = outgoing
                ? Localizer.T("现场收音正在使用麦克风，请先暂停收音。")
                : Localizer.T("请先停止译音发言，再使用现场麦克风收音。");
            Changed?.Invoke();
            return Task.CompletedTask;
        }

        // Clears the previous session's outcome before anything can fail again.
        Error = null; Notice = null; Problem = null; failed = false;
        micStream = micCaptions;
        speakerRoute = speaker;
        quietUntil = 0;
        // A new id makes late callbacks from any earlier session no-ops.
        streamId = Guid.NewGuid();
        startup?.Dispose();
        // The meeting begins before the transcript, so the transcript can be keyed by the record
        // id, with streamId as the fallback.
        startup = new(); meetings.Begin(settings); record = meetings.Active?.Id;
        var c = settings.Configuration;
        Transcript.Begin(record ?? streamId, outgoing ? c.SpeechLanguage : c.CaptionLanguage, outgoing ? c.OutgoingSource : c.IncomingSource);
        Phase = LanePhase.Connecting; Changed?.Invoke();
        // Kept so StopCore can wait for an interrupted start before releasing devices.
        return startTask = StartCore(streamId, micCaptions, startup.Token);
    }

    /// <summary>
    /// Puts the lane in Failed with a message, without any session to tear down, and returns a
    /// completed task.
    /// </summary>
    private Task Refuse(string message, LaneProblem problem)
    {
        Error = message;
        Problem = problem;
        Phase = LanePhase.Failed;
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// id and token belong to this session only. Connection and device start-up run in parallel,
    /// and whichever fails first cancels the other. Every exception is caught here, so the task
    /// never faults.
    /// </summary>
    private async Task StartCore(Guid id, bool mic, CancellationToken token)
    {
        var c = settings.Configuration;
        var channel = outgoing ? MeetingChannel.Microphone : mic ? MeetingChannel.Classroom : MeetingChannel.System;
        string source = outgoing ? c.OutgoingSource : c.IncomingSource;
        string target = outgoing ? c.SpeechLanguage : c.CaptionLanguage;
        var glossary = outgoing ? null : Glossary.Parse(settings.GlossaryText);
        bool traditional = settings.TraditionalChinese;
        var service = new RealtimeClient();
        client = service;
        // A linked source lets one failing half cancel the other without marking the session as
        // cancelled by the user. token alone still tells a user stop apart from a failure.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        Exception? failure = null;
        try
        {
            // Runs on the dispatcher and ignores events once the session id has changed. The
            // revision snapshot shows whether this event changed what is on screen.
            service.EventReceived += message => dispatcher.BeginInvoke(() =>
            {
                if (id != streamId)
                    return;
                int revisionBefore = Transcript.Revision;
                if (ResponseOutcome.IsInterrupted(message))
                {
                    Transcript.InterruptResponse(message);
                    meetings.InterruptResponse(message, id);
                }
                meetings.RecordUsage(message);
                // A single returned line is archived alone. Otherwise, when the revision moved and
                // the response was not interrupted, every current line is archived again.
                if (Transcript.Receive(message) is var update)
                {
                    // The transcript already chose these phrases; the archive
                    // then keeps exactly what was shown.
                    void Record((CaptionLine Line, MeetingTrack Track) u)
                    {
                        // Transcript lines fall back to the source language and translation lines
                        // to the target language.
                        var language = u.Line.LanguageOr(u.Track == MeetingTrack.Original, u.Track == MeetingTrack.Original ? source : target);
                        meetings.Record(u.Line, channel, u.Track, id, language, ChineseScript.Display(u.Line.Text, language, traditional));
                    }
                    if (update is { } one) Record(one);
                    else if (Transcript.Revision != revisionBefore && !ResponseOutcome.IsInterrupted(message))
                        foreach (var u in Transcript.CurrentLines) Record(u);
                }
                // Every revision refreshes the live text; an interrupted
                // response adds no blank paragraph.
                if (Transcript.Revision != revisionBefore)
                    Changed?.Invoke();
                // Only the outgoing lane plays audio. A delta that is not valid base64 fails the
                // whole session instead of being skipped.
                if (outgoing && JsonFields.String(message, "type") == "response.audio.delta" && JsonFields.String(message, "delta") is { } audio)
                {
                    try { player?.Append(Convert.FromBase64String(audio)); }
                    catch (FormatException) { _ = FailAsync(Localizer.T("译音数据格式错误，已停止发送。"), id, null); }
                }
            });
            service.Warning += message => dispatcher.BeginInvoke(() => { if (id == streamId) { Notice = message; Changed?.Invoke(); } });
            // Client, player and engine failures all go through FailAsync, which ignores stale
            // ids.
            service.Failed += message => dispatcher.BeginInvoke(() => FailAsync(message, id, null));

            var connect = service.ConnectAsync(c, settings.LiveKey, outgoing, settings.UseOwnVoice, linked.Token, glossary,
                !outgoing && settings.EffectiveScenario == Scenario.Class);
            Task devices = StartDevicesAsync(service, id, mic, linked.Token);
            // The Settle wrappers never throw, so WhenAll waits for both halves. The first
            // exception is then rethrown into the teardown below.
            await Task.WhenAll(SettleAsync(connect), SettleAsync(devices));
            if (failure is not null) throw failure;
            // A user stop during opening lands in the catch as a cancellation, not as success.
            token.ThrowIfCancellationRequested();
            Phase = LanePhase.Listening;
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            // Releases whatever managed to start, since either half may have failed partway.
            service.Dispose();
            player?.Dispose(); player = null;
            await ReleaseCaptureAsync();
            client = null;
            Level = 0;
            // When StopCore is already closing this session, it owns the final phase and message,
            // so this block leaves them alone.
            if (id == streamId && Phase != LanePhase.Stopping)
            {
                // Cancellation ends in Idle with no error; any other exception ends in Failed
                // with a classified Problem.
                bool cancelled = token.IsCancellationRequested;
                Error = cancelled ? null : e.Message;
                failed = !cancelled;
                Problem = cancelled ? null : LaneStates.Classify(e, e.Message);
                Transcript.Interrupt();
                try { await meetings.InterruptAsync(id); }
                finally { Phase = failed ? LanePhase.Failed : LanePhase.Idle; Changed?.Invoke(); }
            }
            return;
        }

        async Task SettleAsync(Task task)
        {
            // Only the first exception is kept; a later one is usually the cancellation the first
            // one triggered.
            try { await task; }
            catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); linked.Cancel(); }
        }
    }

    /// <summary>
    /// The player is created before the capture engine, so the own-voice gate already sees its
    /// queue when the first chunk arrives.
    /// </summary>
    private async Task StartDevicesAsync(RealtimeClient service, Guid id, bool mic, CancellationToken token)
    {
        if (outgoing)
        {
            player = new TranslatedAudioPlayer();
            player.Failed += message => dispatcher.BeginInvoke(() => FailAsync(message, id, null));
            // The virtual output must be a virtual device; the in-person speaker must be a real one.
            player.Start(speakerRoute ? settings.InPersonOutputId : settings.OutputId, requireVirtual: !speakerRoute);
        }
        // The first argument is true only for the incoming lane on computer audio, which captures
        // from SpeakersId; every other case uses MicrophoneId.
        var engine = new AudioCaptureEngine(!outgoing && !mic, outgoing || mic ? settings.MicrophoneId : settings.SpeakersId);
        capture = engine;
        // The handler uses Interlocked for quietUntil and the dispatcher for Level, because it can
        // run away from the UI thread.
        engine.Audio += (bytes, level) =>
        {
            if (speakerRoute && player is { } ownVoice &&
                (ownVoice.QueuedSeconds > 0 || Environment.TickCount64 < Interlocked.Read(ref quietUntil)))
            {
                // Only a non-empty queue pushes the deadline forward, so the quiet window is
                // measured from the last moment audio was still queued.
                if (ownVoice.QueuedSeconds > 0)
                    Interlocked.Exchange(ref quietUntil, Environment.TickCount64 + GuardWindowMilliseconds);
            }
            else service.Append(bytes);
            // Only a visible step is dispatched; hidden levels cost a sample
            // instead of a dispatch.
            double shown = LevelMeter.Step(level * 8);
            if (shown != Level)
                dispatcher.BeginInvoke(() => { if (id == streamId && shown != Level) { Level = shown; Changed?.Invoke(); } });
        };
        engine.Failed += message => dispatcher.BeginInvoke(() => FailAsync(message, id, null));
        await engine.StartAsync(token);
    }

    /// <summary>
    /// Stops capture and releases the connection and the player. Unless the
    /// stop is immediate, the service is asked to finish and the queued
    /// translated audio drains before everything is disposed.
    /// </summary>
    public Task StopAsync(bool immediate = false)
    {
        if (stopTask is { IsCompleted: false })
        {
            if (immediate) { player?.Dispose(); client?.Dispose(); startup?.Cancel(); }
            return stopTask;
        }
        return stopTask = StopCore(immediate);
    }

    /// <summary>
    /// Completes when no stop is running.
    /// </summary>
    public Task WhenIdle() => stopTask is { IsCompleted: false } task ? task : Task.CompletedTask;

    private async Task StopCore(bool immediate)
    {
        // The id is captured first, because the finally block replaces streamId before archiving
        // this session's interruption.
        var id = streamId;
        bool starting = Phase == LanePhase.Connecting;
        // Nothing is running or held, so the phase stays as it is.
        if (!Active && capture is null && player is null)
            return;
        Phase = LanePhase.Stopping;
        Changed?.Invoke();
        try
        {
            // While opening, cancelling and disposing unblock a pending connect or device start.
            // Awaiting startTask then lets StartCore's teardown finish, and its Stopping check
            // leaves the result to this method.
            if (starting)
            {
                startup?.Cancel();
                player?.Dispose();
                client?.Dispose();
                if (startTask is not null) await startTask;
            }
            if (immediate) { player?.Dispose(); client?.Dispose(); }
            // Capture stops first, so no new audio reaches the service before FinishAsync asks it
            // to finish.
            if (capture is not null) await capture.StopAsync();
            capture = null;
            if (!immediate && client is not null) await client.FinishAsync();
            // An empty Background item runs after the event handlers already queued at higher
            // priority. Their last audio deltas are therefore appended before the player drains.
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            if (!immediate && player is not null) await player.DrainAsync();
        }
        catch (Exception e) { if (!immediate && !failed) Notice = e.Message; }
        finally
        {
            // Detach from the now-stopped session. A device or connection that
            // fails afterwards is ignored by the id check, so it can neither
            // rewrite this result nor contend for the microphone while another
            // lane is starting.
            streamId = Guid.NewGuid();
            // Disposing again is harmless for parts already released, and this frees whatever the
            // try block skipped.
            client?.Dispose(); client = null;
            player?.Dispose(); player = null;
            await ReleaseCaptureAsync();
            Transcript.Interrupt();
            try { await meetings.InterruptAsync(id); }
            finally { Level = 0; Phase = failed ? LanePhase.Failed : LanePhase.Idle; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Disposes the capture engine, keeping a disposal error as a notice when
    /// none is shown yet.
    /// </summary>
    private async Task ReleaseCaptureAsync()
    {
        // The field is cleared before awaiting, so a call that re-enters finds nothing left to
        // dispose.
        var engine = capture;
        capture = null;
        if (engine is null) return;
        try { await engine.DisposeAsync(); }
        catch (Exception e) { Notice ??= e.Message; }
    }

    private async Task FailAsync(string message, Guid id, Exception? error)
    {
        // Stale sessions and lanes that are already closing are ignored, so one failure cannot
        // start a second stop.
        if (id != streamId || Phase == LanePhase.Stopping) return;
        Error = message; failed = true;
        Problem = LaneStates.Classify(error, message);
        // An immediate stop skips finishing the service and draining audio.
        await StopAsync(true);
    }

    /// <summary>Detects and switches an unplugged translated-audio device while running.</summary>
    public void CheckOutput() => player?.CheckDevice();

    /// <summary>Dismisses a recoverable note, like a warning whose toast has expired.</summary>
    public void ClearNotice()
    {
        // Raises Changed only when something was actually cleared.
        if (Notice is not null)
        {
            Notice = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Returns a failed lane to ready-to-retry once the user has read its advice.</summary>
    public void ClearProblem()
    {
        // Only Failed moves to Idle; other phases are left alone.
        if (Phase == LanePhase.Failed)
        {
            Phase = LanePhase.Idle;
            Error = null;
            Problem = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Empties the on-screen text while the lane is idle.</summary>
    public void Clear()
    {
        // A new Transcript replaces the old one only when idle; a running lane keeps writing to
        // its current one.
        if (!Active) { Transcript = new(); Changed?.Invoke(); }
    }
}

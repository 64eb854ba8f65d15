/*
 * The live jobs through the realtime client: listening with a glossary, speaking with my own
 * voice, the two OpenAI modes, and the failures a lane rests on. A scripted socket plays each
 * server, and Lane wires the client's events into a Transcript and a MeetingDocument the way the
 * app's translation lane and meeting service do.
 */
using System.Text.Json;
using System.Threading.Channels;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

/// <summary>
/// A realtime server in memory: it sends the opening messages on connect and answers each message
/// the client sends through the script; a null answer closes the connection.
/// </summary>
sealed class ScriptedSocket(Func<JsonElement, string?[]> script, params string[] opening) : IRealtimeSocket
{
    /// <summary>
    /// Replies queue here in arrival order, and a null entry reaches ReceiveAsync as null, which
    /// the client takes as a closed connection. The channel is unbounded, so TryWrite never refuses
    /// and each reply is queued before SendAsync returns.
    /// </summary>
    readonly Channel<string?> inbox = Channel.CreateUnbounded<string?>();
    /// <summary>
    /// Every message the client sent, parsed, in send order. Reads and writes take a lock because
    /// the client may send on another thread while the test calls Last or Types.
    /// </summary>
    public List<JsonElement> Sent { get; } = [];
    /// <summary>
    /// Set by ConnectAsync, so a test can check which host and path the client chose for the
    /// configured provider.
    /// </summary>
    public Uri? Endpoint { get; private set; }

    /// <summary>
    /// The key is ignored. The opening messages are queued at connect, so the client's first reads
    /// return them before any reply to its own messages.
    /// </summary>
    public Task ConnectAsync(Uri endpoint, string key, CancellationToken token)
    {
        Endpoint = endpoint;
        foreach (var message in opening) inbox.Writer.TryWrite(message);
        return Task.CompletedTask;
    }

    public Task SendAsync(string message, CancellationToken token)
    {
        // Clone detaches the element from the parsed document, so the stored copy can still be
        // read after this call returns.
        var sent = JsonDocument.Parse(message).RootElement.Clone();
        lock (Sent) Sent.Add(sent);
        // The script sees each message as soon as it is sent, so a reply is always ordered after
        // the message that caused it. An empty array sends nothing back.
        foreach (var reply in script(sent)) inbox.Writer.TryWrite(reply);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits until a message is queued. Cancelling the token ends the wait with an exception
    /// instead of a null.
    /// </summary>
    public async Task<string?> ReceiveAsync(CancellationToken token) => await inbox.Reader.ReadAsync(token);
    /// <summary>
    /// Enumerable.Last with a predicate throws InvalidOperationException when no message of that
    /// type was sent, so an assertion on a missing message fails here.
    /// </summary>
    public JsonElement Last(string type) { lock (Sent) return Sent.Last(x => x.String("type") == type); }
    /// <summary>
    /// A snapshot of every sent type in order, which tests index from the end to check what the
    /// client sent last.
    /// </summary>
    public string[] Types() { lock (Sent) return [.. Sent.Select(x => x.String("type")!)]; }
    public void Dispose() { }
}

/// <summary>One lane's session: the client's events go to the transcript, the record and the player.</summary>
sealed class Lane
{
    /// <summary>
    /// The lane's running transcript. Begin is called on it in the constructor, before any event
    /// can arrive.
    /// </summary>
    public Transcript Transcript { get; } = new();
    public MeetingDocument Meeting { get; } = new() { Title = "测试" };
    public RealtimeClient Client { get; }
    public List<byte> Played { get; } = [];
    /// <summary>
    /// Completes on the first Failed event only, because later messages are ignored by
    /// TrySetResult. Running continuations asynchronously keeps the awaiting test off the client's
    /// thread that raised the event.
    /// </summary>
    public TaskCompletionSource<string> Failed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Lane(ScriptedSocket socket, TranslationConfiguration c, bool outgoing)
    {
        // One stream id for every record this lane writes, so the meeting can tell this lane's
        // entries apart.
        var stream = Guid.NewGuid();
        var channel = outgoing ? MeetingChannel.Microphone : MeetingChannel.System;
        // An outgoing lane goes from OutgoingSource to SpeechLanguage; an incoming one goes from
        // IncomingSource to CaptionLanguage.
        string source = outgoing ? c.OutgoingSource : c.IncomingSource, target = outgoing ? c.SpeechLanguage : c.CaptionLanguage;
        Transcript.Begin(Meeting.Id, target, source);
        Client = new RealtimeClient(socket);
        Client.Failed += message => Failed.TrySetResult(message);
        Client.EventReceived += message =>
        {
            // A snapshot of the revision, so the code after Receive can tell whether the message
            // changed the transcript without returning one line.
            int local = Transcript.Revision;
            // An interruption is applied to both the transcript and the meeting before anything is
            // recorded. The later branch skips such messages so the lines are not recorded again.
            if (ResponseOutcome.IsInterrupted(message))
            {
                Transcript.InterruptResponse(message);
                Meeting.InterruptResponse(message, stream);
            }
            // Usage is created on demand and stored only when Add accepts the message, so
            // Meeting.Usage stays null until some event carries usage.
            var usage = Meeting.Usage ?? new();
            if (usage.Add(message)) Meeting.Usage = usage;
            void Record((CaptionLine Line, MeetingTrack Track) u)
            {
                // Uses the line's own language when it has one; otherwise it uses the lane's
                // source language for the Original track and the target language for the
                // Translation track.
                var language = u.Line.LanguageOr(u.Track == MeetingTrack.Original, u.Track == MeetingTrack.Original ? source : target);
                Meeting.Record(u.Line, channel, u.Track, stream, language, ChineseScript.Display(u.Line.Text, language, false));
            }
            // A single returned update is recorded alone. If the revision moved without one, every
            // current line is recorded again.
            if (Transcript.Receive(message) is { } one) Record(one);
            else if (Transcript.Revision != local && !ResponseOutcome.IsInterrupted(message))
                foreach (var u in Transcript.CurrentLines) Record(u);
            // Only an outgoing lane plays audio. Each audio delta is decoded from base64 and
            // appended, so Played holds the bytes in arrival order.
            if (outgoing && message.String("type") == "response.audio.delta" && message.String("delta") is { } audio)
                Played.AddRange(Convert.FromBase64String(audio));
        };
    }

    /// <summary>
    /// One string per segment, formatted as "original | translation"; a missing side adds nothing,
    /// so the line reads as an empty string around " | ".
    /// </summary>
    public string[] Pairs() => [.. Transcript.Segments.Select(x => x.Original?.Text + " | " + x.Translation?.Text)];
}

public class LiveJobsTests
{
    /// <summary>
    /// 3200 bytes in a repeating pattern; the cast wraps i*7 into 0–255. The bytes are not uniform,
    /// so a byte-for-byte comparison would catch any change or reordering.
    /// </summary>
    static readonly byte[] Chunk = [.. Enumerable.Range(0, 3200).Select(i => (byte)(i * 7))];
    /// <summary>
    /// Serializes an anonymous object into the JSON text that the scripted server sends.
    /// </summary>
    static string J(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// A confirmation naming the target language the server accepted. The client compares it with
    /// what it asked for, as the last test shows.
    /// </summary>
    static string Updated(string language) => J(new { type = "session.updated", session = new { translation = new { language } } });
    /// <summary>
    /// An opening message whose session lists text-only output, used by the tests on the default
    /// provider.
    /// </summary>
    static readonly string Created38 = J(new { type = "session.created", session = new { output_modalities = new[] { "text" } } });

    [Fact]
    public async Task ListeningPutsTheOriginalAndItsTranslationIntoTheRecord()
    {
        var config = new TranslationConfiguration();
        // The default provider: the session update is confirmed as zh, one appended chunk is
        // answered with a whole turn (partial and final transcription, a text delta and its done,
        // and a completed response with usage), and finishing is acknowledged.
        var socket = new ScriptedSocket(sent => sent.String("type") switch
        {
            "session.update" => [Updated("zh")],
            "input_audio_buffer.append" =>
            [
                J(new { type = "conversation.item.input_audio_transcription.text", item_id = "i1", text = "The gradient", stash = " is" }),
                J(new { type = "conversation.item.input_audio_transcription.completed", item_id = "i1", transcript = "The gradient is zero.", language = "en" }),
                J(new { type = "response.text.delta", item_id = "t1", response_id = "r1", delta = "梯度" }),
                J(new { type = "response.text.done", item_id = "t1", response_id = "r1", text = "梯度为零。" }),
                J(new { type = "response.done", response = new { id = "r1", status = "completed", usage = new { input_tokens = 12, output_tokens = 5 } } }),
            ],
            "session.finish" => [J(new { type = "session.finished" })],
            _ => [],
        }, Created38);
        var lane = new Lane(socket, config, outgoing: false);

        // The glossary and speaker detection are expected below as corpus phrases and as a
        // turn_detection type in the sent session.update.
        await lane.Client.ConnectAsync(config, "sk-live", false, false, default, Glossary.Parse("gradient=梯度"), speakerDetection: true);
        // Append returns true while the session is open; after a failure it returns false, as the
        // disconnect test checks.
        Assert.True(lane.Client.Append(Chunk));
        await lane.Client.FinishAsync();

        // With a default configuration, the client connects to the DashScope host.
        Assert.Equal("dashscope.aliyuncs.com", socket.Endpoint!.Host);
        var session = socket.Last("session.update").Child("session");
        Assert.Equal("zh", session.Child("translation").String("language"));
        // Each glossary entry becomes a key under translation.corpus.phrases, with the source term
        // as key and the translation as value.
        Assert.Equal("梯度", session.Child("translation").Child("corpus").Child("phrases").String("gradient"));
        Assert.Equal("speaker_detection", session.Child("audio").Child("input").Child("turn_detection").String("type"));
        // On this provider the appended audio is the chunk unchanged, only base64-encoded.
        Assert.Equal(Chunk, Convert.FromBase64String(socket.Last("input_audio_buffer.append").String("audio")!));
        // FinishAsync ends with session.finish and sends nothing after it.
        Assert.Equal("session.finish", socket.Types()[^1]);
        Assert.False(lane.Failed.Task.IsCompleted);

        // The partial text "The gradient" and the delta "梯度" are replaced by the completed and
        // done texts, leaving one segment.
        Assert.Equal(["The gradient is zero. | 梯度为零。"], lane.Pairs());
        // The original is recorded under en, the language the completed event reported, and the
        // translation under zh, the lane's target.
        Assert.Equal([("en", MeetingTrack.Original), ("zh", MeetingTrack.Translation)], lane.Meeting.Entries.Select(x => (x.LanguageCode, x.Track)));
        Assert.All(lane.Meeting.Entries, x => Assert.True(x.IsFinal));
        // 17 is the 12 input tokens plus the 5 output tokens from response.done.
        Assert.Equal(17, lane.Meeting.Usage!.Total);
        var markdown = lane.Meeting.Markdown;
        // The original must appear at index 1 or later and no later than the translation, so it
        // comes after some heading text and before its translation.
        Assert.InRange(markdown.IndexOf("The gradient is zero.", StringComparison.Ordinal), 1, markdown.IndexOf("梯度为零。", StringComparison.Ordinal));
    }

    [Fact]
    public async Task SpeakingAsksForMyVoiceAndPlaysTheTranslatedAudio()
    {
        var config = new TranslationConfiguration();
        // A few bytes that Played must equal exactly once decoded from the delta.
        byte[] voice = [1, 0, 2, 0, 3, 0];
        // The confirmation repeats the voice clone settings that the session update asked for.
        var socket = new ScriptedSocket(sent => sent.String("type") switch
        {
            "session.update" => [J(new { type = "session.updated", session = new { translation = new { language = "en" }, enable_voice_clone = true, voice_clone_options = new { frequency = "once" } } })],
            "input_audio_buffer.append" =>
            [
                J(new { type = "response.audio_transcript.done", item_id = "t1", response_id = "r1", transcript = "Good morning" }),
                J(new { type = "response.audio.delta", item_id = "t1", response_id = "r1", delta = Convert.ToBase64String(voice) }),
            ],
            "session.finish" => [J(new { type = "session.finished" })],
            _ => [],
        }, Created38);
        var lane = new Lane(socket, config, outgoing: true);

        // With both flags true, the sent session.update asks for text and audio output and enables
        // voice clone, as asserted below.
        await lane.Client.ConnectAsync(config, "sk-live", true, true);
        lane.Client.Append(Chunk);
        await lane.Client.FinishAsync();

        var session = socket.Last("session.update").Child("session");
        Assert.Equal(["text", "audio"], session.Child("output_modalities").EnumerateArray().Select(x => x.GetString()));
        Assert.True(session.Child("enable_voice_clone").GetBoolean());
        // The output voice is sent as "default".
        Assert.Equal("default", session.Child("audio").Child("output").String("voice"));
        Assert.Equal("en", session.Child("translation").String("language"));
        Assert.Equal(voice, lane.Played);
        // Only an audio transcript arrives and no input transcription, so the meeting holds one
        // entry, on the microphone channel of an outgoing lane.
        Assert.Equal(MeetingChannel.Microphone, Assert.Single(lane.Meeting.Entries).Channel);
    }

    [Fact]
    public async Task OpenAIGeneralModelTurnsItsEventsIntoLinkedLines()
    {
        var config = new TranslationConfiguration { LiveProvider = LiveProvider.OpenAI, OpenAIModel = "gpt-realtime-2" };
        // OpenAI events: item.added with previous_item_id links the assistant item out1 to the
        // user item in1. Commit and response.create get their own replies, so finishing can
        // complete.
        var socket = new ScriptedSocket(sent => sent.String("type") switch
        {
            "session.update" => [J(new { type = "session.updated" })],
            "input_audio_buffer.append" =>
            [
                J(new { type = "conversation.item.added", item = new { id = "in1", role = "user" } }),
                J(new { type = "conversation.item.input_audio_transcription.completed", item_id = "in1", transcript = "Hello everyone." }),
                J(new { type = "conversation.item.added", previous_item_id = "in1", item = new { id = "out1", role = "assistant" } }),
                J(new { type = "response.created", response = new { id = "r1" } }),
                J(new { type = "response.output_text.done", item_id = "out1", response_id = "r1", text = "大家好。" }),
                J(new { type = "response.done", response = new { id = "r1", status = "completed", usage = new { input_tokens = 10, output_tokens = 4, input_token_details = new { audio_tokens = 8 } } } }),
            ],
            "input_audio_buffer.commit" => [J(new { type = "input_audio_buffer.committed" })],
            "response.create" => [J(new { type = "response.created", response = new { id = "r2" } }), J(new { type = "response.done", response = new { id = "r2", status = "completed" } })],
            _ => [],
        }, J(new { type = "session.created" }));
        var lane = new Lane(socket, config, outgoing: false);

        // On this provider the glossary is sent as text inside the instructions, not as corpus
        // phrases.
        await lane.Client.ConnectAsync(config, "sk-openai", false, false, default, Glossary.Parse("gradient=梯度"));
        lane.Client.Append(Chunk);
        await lane.Client.FinishAsync();

        var session = socket.Last("session.update").Child("session");
        Assert.Equal("gpt-realtime-2", session.String("model"));
        Assert.Equal("text", session.Child("output_modalities")[0].GetString());
        Assert.Contains("gradient → 梯度", session.String("instructions"));
        // The appended audio is not the raw chunk: the test expects 4700–4800 bytes from the 3200
        // bytes given, about 1.5 times as many.
        Assert.InRange(Convert.FromBase64String(socket.Last("input_audio_buffer.append").String("audio")!).Length, 4700, 4800);
        // Finishing here commits the buffer and asks for a response; these are the last two
        // messages, with no session.finish.
        Assert.Equal(["input_audio_buffer.commit", "response.create"], socket.Types()[^2..]);
        // The translation is paired with its original through previous_item_id, not through a
        // shared item id.
        Assert.Equal(["Hello everyone. | 大家好。"], lane.Pairs());
        // One original and one translation; the empty r2 response adds no entry.
        Assert.Equal(2, lane.Meeting.Entries.Count);
        // InputAudio comes from usage.input_token_details.audio_tokens, here 8.
        Assert.Equal(8, lane.Meeting.Usage!.InputAudio);
    }

    [Fact]
    public async Task OpenAITranslationModelSplitsItsStreamsIntoSentences()
    {
        // A translation model selects a separate endpoint and a separate set of event names, which
        // begin with "session.".
        var config = new TranslationConfiguration { LiveProvider = LiveProvider.OpenAI, OpenAIModel = "gpt-realtime-translate" };
        // The text streams arrive as bare deltas without item ids. The client has to cut them into
        // sentences and pair each input sentence with its output.
        var socket = new ScriptedSocket(sent => sent.String("type") switch
        {
            "session.update" => [J(new { type = "session.updated" })],
            "session.input_audio_buffer.append" =>
            [
                J(new { type = "session.input_transcript.delta", delta = "Good morning. " }),
                J(new { type = "session.output_transcript.delta", delta = "早上好。" }),
                J(new { type = "session.input_transcript.delta", delta = "Let's begin" }),
                J(new { type = "session.output_transcript.delta", delta = "我们开始" }),
            ],
            "session.close" => [J(new { type = "session.closed" })],
            _ => [],
        }, J(new { type = "session.created" }));
        var lane = new Lane(socket, config, outgoing: false);

        await lane.Client.ConnectAsync(config, "sk-openai", false, false);
        lane.Client.Append(Chunk);
        await lane.Client.FinishAsync();

        // The translation model connects to the /v1/realtime/translations path.
        Assert.Equal("/v1/realtime/translations", socket.Endpoint!.AbsolutePath);
        // The target language is sent under audio.output.language, not under translation.
        Assert.Equal("zh", socket.Last("session.update").Child("session").Child("audio").Child("output").String("language"));
        // This mode finishes with session.close, not session.finish.
        Assert.Equal("session.close", socket.Types()[^1]);
        // "Good morning. " closes a sentence and pairs with "早上好。". "Let's begin" has no ending,
        // yet it becomes its own pair with "我们开始" once the session closes.
        Assert.Equal(["Good morning. | 早上好。", "Let's begin | 我们开始"], lane.Pairs());
        // Two originals and two translations, all final, including the unfinished last sentence.
        Assert.Equal(4, lane.Meeting.Entries.Count(x => x.IsFinal));
    }

    [Fact]
    public async Task AConnectionClosedBeforeFinishFailsTheLaneAsDisconnected()
    {
        var config = new TranslationConfiguration();
        // The null reply to the first appended chunk closes the connection before FinishAsync is
        // ever called.
        var socket = new ScriptedSocket(sent => sent.String("type") switch
        {
            "session.update" => [Updated("zh")],
            "input_audio_buffer.append" => [null],
            _ => [],
        }, Created38);
        var lane = new Lane(socket, config, outgoing: false);

        await lane.Client.ConnectAsync(config, "sk-live", false, false);
        lane.Client.Append(Chunk);
        // The wait is bounded to five seconds, so a failure that never comes fails the test
        // instead of hanging it.
        var message = await lane.Failed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(Localizer.T("翻译连接已断开，请重新开始。"), message);
        // The message classifies as a disconnect, and with the Failed phase and both flags false
        // the lane resolves to Disconnected.
        Assert.Equal(LaneState.Disconnected, LaneStates.Resolve(LanePhase.Failed, false, false, LaneStates.Classify(null, message)));
        // After the failure, Append refuses further audio.
        Assert.False(lane.Client.Append(Chunk));
    }

    [Fact]
    public async Task AConfirmedTargetOtherThanTheOneAskedRefusesTheSession()
    {
        var config = new TranslationConfiguration();
        // The default configuration asks for zh, as the first test shows, but the server confirms
        // en.
        var socket = new ScriptedSocket(sent => sent.String("type") == "session.update" ? [Updated("en")] : [], Created38);
        var lane = new Lane(socket, config, outgoing: false);

        // The mismatch ends ConnectAsync with an InvalidOperationException carrying the localized
        // message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => lane.Client.ConnectAsync(config, "sk-live", false, false));

        Assert.Equal(Localizer.T("服务未确认所选目标语言，已停止连接，请检查模型配置。"), error.Message);
        // A refused connect is reported only by the exception; the Failed event does not fire.
        Assert.False(lane.Failed.Task.IsCompleted);
        // No audio is sent once the session is refused.
        Assert.DoesNotContain("input_audio_buffer.append", socket.Types());
    }
}

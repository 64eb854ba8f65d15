/*
 * Streams 16-bit PCM frames to a realtime speech-translation service over an IRealtimeSocket, in
 * one of three modes: the default service, OpenAI realtime, or OpenAI translation. ConnectAsync
 * opens the socket and starts ReadLoop. ReadLoop answers session.created with a session update and
 * calls Confirm on session.updated, which moves held-back audio into the channel and lets
 * ConnectAsync start WriteLoop. Append feeds that channel, and FinishAsync completes it so
 * WriteLoop sends the end-of-input message. The end of the session is signaled through the
 * finished task, and Fail and Dispose share the closed flag so teardown runs once.
 */
using System.Net.WebSockets;
using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;

namespace ListenTranslate.Core;

public sealed class RealtimeClient : IDisposable
{
    // Audio captured before the service confirms the session is held back,
    // bounded to roughly five seconds of 16 kHz 16-bit mono audio.
    public const int PrerollLimit = 16_000 * 2 * 5;

    private readonly IRealtimeSocket socket;
    /// <summary>
    /// Cancelled only by Dispose; it stops both loops, any pending send and the late-transcript
    /// delay.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets one send run at a time, because WriteLoop, ReadLoop and Track can all send.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1);
    /// <summary>
    /// Holds frames accepted after confirmation and is read only by WriteLoop; completing its
    /// writer is how FinishAsync ends the audio stream.
    /// </summary>
    private readonly Channel<byte[]> queue = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false,
    });
    /// <summary>
    /// Succeeds in Confirm, faults in Fail and is cancelled in Dispose; ConnectAsync waits on it,
    /// and Fail checks its success to decide whether to raise Failed.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The outcome FinishAsync waits for: set by EndedByService, CompleteAfterLateTranscripts or
    /// Fail.
    /// </summary>
    private readonly TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object stateLock = new();
    private readonly Queue<byte[]> preroll = [];
    private readonly OpenAIRealtime.Resampler resampler = new();
    private readonly OpenAITranslation.Stream segments = new();
    // A bounded grace period for OpenAI's last input transcription.
    private const int LateTranscriptGrace = 400;
    private Task writer = Task.CompletedTask;
    private bool finishing;
    private bool confirmed;
    private bool openAI;
    private bool translation;
    private OpenAIFinish? openAIFinish;
    /// <summary>
    /// Set by WriteLoop just before the end-of-input message and read by ReadLoop, so errors that
    /// answer the final commit can be recognized.
    /// </summary>
    private volatile bool finishSent;
    private int activeResponses;
    private int closed;
    /// <summary>
    /// queuedBytes counts unsent channel bytes by their original frame length; prerollCredit is
    /// extra backlog allowance granted for flushed preroll; completing and failureSignaled are
    /// once-only flags.
    /// </summary>
    private int queuedBytes;
    private int prerollBytes;
    private int prerollCredit;
    private int completing;
    private int failureSignaled;
    /// <summary>
    /// Finish phases of OpenAI realtime mode; null until WriteLoop sends the final commit.
    /// </summary>
    private enum OpenAIFinish { Committing, WaitingToAsk, WaitingForReply, Replying }
    /// <summary>
    /// Kept only so Sanitize can remove the key from error text.
    /// </summary>
    private string key = "";

    public RealtimeClient(IRealtimeSocket? transport = null) { socket = transport ?? new RealtimeSocket(); }

    public event Action<JsonElement>? EventReceived;
    public event Action<string>? Failed;
    public event Action<string>? Warning;

    public async Task ConnectAsync(TranslationConfiguration config, string apiKey, bool outgoing, bool ownVoice, CancellationToken token = default, IReadOnlyDictionary<string, string>? glossary = null, bool speakerDetection = false)
    {
        config.Validate();
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException(Localizer.T("请先在设置中填写百炼 API Key。"));
        key = apiKey;
        openAI = config.LiveProvider == LiveProvider.OpenAI;
        translation = openAI && OpenAIModels.IsTranslation(config.OpenAIModel);
        // The 20-second deadline also ends early if the caller's token or the client's lifetime is
        // cancelled.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await socket.ConnectAsync(config.Endpoint(false), apiKey, deadline.Token);
            // Not awaited: ReadLoop runs for the whole session and reports errors through Fail,
            // which faults ready and so ends the wait below.
            _ = ReadLoop(config, outgoing, ownVoice, glossary, speakerDetection);
            await ready.Task.WaitAsync(deadline.Token);
            // The writer starts only after confirmation, because earlier frames go to the preroll
            // and never reach the channel.
            writer = WriteLoop();
        }
        catch (Exception exception)
        {
            Exception final;
            // Any cancellation other than the caller's, including the deadline, a Dispose during
            // connect or an error raised by ReadLoop, is wrapped in a single
            // InvalidOperationException, and its message is passed through Sanitize.
            if (!token.IsCancellationRequested)
            {
                var message = exception is OperationCanceledException
                    ? Localizer.T("连接超时，请检查网络、服务地域和模型权限。")
                    : openAI && socket.HandshakeStatus is { } status
                        ? OpenAIHandshakeMessage(status) ?? Sanitize(exception.Message)
                        : Sanitize(exception.Message);
                final = new InvalidOperationException(message, exception);
            }
            else final = new OperationCanceledException(token);
            // Disposes before rethrowing, so a failed connect leaves no open socket or running
            // read loop.
            Dispose();
            throw final;
        }
    }

    // Before the session is confirmed, frames are kept in the bounded preroll;
    // afterwards they are queued for the writer, which sends them in order.
    public bool Append(byte[] data)
    {
        if (data.Length == 0) return true;
        // An odd byte count cannot hold whole 16-bit samples, so the session is failed.
        if ((data.Length & 1) != 0)
        {
            Fail(Localizer.T("收到不完整的收音数据，请重新开始。"));
            return false;
        }
        bool accepted;
        bool overflowed = false;
        lock (stateLock)
        {
            if (closed != 0 || finishing) return false;
            if (!confirmed)
            {
                // A single frame larger than the limit keeps only its last 160,000 bytes; for
                // example, from 200,000 bytes it keeps the last 160,000.
                var retained = data.AsSpan(Math.Max(0, data.Length - PrerollLimit)).ToArray();
                preroll.Enqueue(retained);
                prerollBytes += retained.Length;
                while (prerollBytes > PrerollLimit) prerollBytes -= preroll.Dequeue().Length;
                return true;
            }
            // 96,000 bytes is three seconds at the 32,000 bytes per second implied by
            // PrerollLimit. Right after confirmation, flushed preroll raises the limit by its
            // size, and the limit shrinks again as those bytes are sent.
            if (Interlocked.Add(ref queuedBytes, data.Length) > 96_000 + prerollCredit)
            {
                Interlocked.Add(ref queuedBytes, -data.Length);
                overflowed = true;
                accepted = false;
            }
            else
            {
                // Copies the frame so the caller may reuse its buffer after Append returns.
                accepted = queue.Writer.TryWrite(data.ToArray());
                if (!accepted) Interlocked.Add(ref queuedBytes, -data.Length);
            }
        }
        // Fail runs after the lock is released, so Failed handlers never run while stateLock is
        // held.
        if (overflowed) Fail(Localizer.T("声音发送积压超过 3 秒，请检查网络后重新开始。"));
        return accepted;
    }

    public async Task FinishAsync(CancellationToken token = default)
    {
        lock (stateLock)
        {
            if (closed != 0) return;
            finishing = true;
            // Completing the channel lets WriteLoop drain the remaining frames and then send the
            // mode's end-of-input message; Append rejects frames from now on.
            queue.Writer.TryComplete();
        }
        try
        {
            // A fault set by Fail is rethrown here as its InvalidOperationException.
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(15), token);
        }
        catch (TimeoutException)
        {
            Dispose();
            throw new InvalidOperationException(Localizer.T("已停止收音，最后一段译文未能在 15 秒内收齐。"));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps OpenAI error codes to localized messages; an unknown code is shown as-is (or as "error"
    /// when null) together with the detail.
    /// </summary>
    public static string OpenAIMessage(string? code, string detail) => code switch
    {
        "unsupported_country_region_territory" => Localizer.T("OpenAI 不支持你所在的国家或地区（中国内地、香港、澳门不在支持范围内）。请改用阿里云百炼 Qwen。"),
        "invalid_api_key" => Localizer.T("OpenAI 拒绝了这个 API Key，请在设置中检查或重新填写。"),
        "insufficient_quota" => Localizer.T("OpenAI 账户余额不足或已超出额度，请在 OpenAI 平台的 Billing 页面充值后重试。"),
        "model_not_found" => Localizer.T("当前 OpenAI 账户无法使用所选模型，请在设置中刷新模型列表后重新选择。"),
        "rate_limit_exceeded" => Localizer.T("OpenAI 请求过于频繁，请稍后重试。"),
        "forbidden" => Localizer.T("OpenAI 拒绝了连接：可能是所在地区不受支持（中国内地、香港、澳门），或账户无权使用该模型。"),
        "quota_or_rate" => Localizer.T("OpenAI 账户额度不足或请求过于频繁，请检查 Billing 后重试。"),
        _ => Localizer.T("OpenAI 返回 {0}：{1}", code ?? "error", detail),
    };

    /// <summary>
    /// Returns null for statuses without a specific message, so the caller falls back to the
    /// sanitized exception text.
    /// </summary>
    public static string? OpenAIHandshakeMessage(int status) => status switch
    {
        401 => OpenAIMessage("invalid_api_key", ""),
        403 => OpenAIMessage("forbidden", ""),
        404 => OpenAIMessage("model_not_found", ""),
        429 => OpenAIMessage("quota_or_rate", ""),
        _ => null,
    };

    private async Task WriteLoop()
    {
        try
        {
            // The loop ends when the channel is completed by FinishAsync or Dispose.
            await foreach (var buffer in queue.Reader.ReadAllAsync(lifetime.Token))
            {
                // The resampled audio is sent, but the backlog counters are reduced by the
                // original frame length, which matches what Append and Confirm added.
                var pcm = openAI ? resampler.Process(buffer) : buffer;
                await Send(translation ? OpenAITranslation.Append(pcm) : (object)new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(pcm) });
                lock (stateLock)
                {
                    Interlocked.Add(ref queuedBytes, -buffer.Length);
                    prerollCredit = Math.Max(0, prerollCredit - buffer.Length);
                }
            }
            // After Dispose, the drained channel also ends the loop, so no end-of-input message is
            // sent.
            if (closed == 0)
            {
                finishSent = true;
                if (translation) await Send(OpenAITranslation.Close);
                else if (openAI)
                {
                    // The phase is set before the commit goes out, so that Track sees Committing
                    // when input_audio_buffer.committed arrives.
                    lock (stateLock) openAIFinish = OpenAIFinish.Committing;
                    await Send(new { type = "input_audio_buffer.commit" });
                }
                else await Send(new { type = "session.finish" });
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { Fail(Localizer.T("声音发送失败：") + Sanitize(exception.Message)); }
    }

    private async Task ReadLoop(TranslationConfiguration config, bool outgoing, bool ownVoice, IReadOnlyDictionary<string, string>? glossary, bool speakerDetection)
    {
        try
        {
            while (closed == 0)
            {
                // A null receive means the connection closed, which is reported as a failure.
                var raw = await socket.ReceiveAsync(lifetime.Token) ?? throw new InvalidOperationException(Localizer.T("翻译连接已断开，请重新开始。"));
                // JsonDocument is disposed each iteration, which is why forwarded elements are
                // cloned.
                using var document = JsonDocument.Parse(raw);
                if (translation)
                {
                    if (await HandleTranslationMessage(document.RootElement, outgoing ? config.SpeechLanguage : config.CaptionLanguage)) return;
                    continue;
                }
                // OpenAI messages are normalized so the type checks below work for both services.
                var message = openAI ? OpenAIRealtime.Normalize(document.RootElement) : document.RootElement;
                var type = JsonFields.String(message, "type") ?? "";
                if (type == "session.created")
                {
                    await Send(openAI
                        ? OpenAIRealtime.SessionUpdate(config.OpenAIModel, outgoing ? config.SpeechLanguage : config.CaptionLanguage, outgoing ? config.OutgoingSource : config.IncomingSource, outgoing, outgoing ? null : glossary)
                        : config.SessionUpdate(JsonFields.Child(message, "session"), outgoing, ownVoice, glossary, speakerDetection));
                }
                else if (type == "session.updated")
                {
                    // For the default service, an own-voice outgoing session and the selected
                    // target language must both be confirmed by the service before audio flows.
                    if (!openAI && outgoing && ownVoice && !TranslationConfiguration.ConfirmsClone(JsonFields.Child(message, "session")))
                        throw new InvalidOperationException(Localizer.T("服务未确认使用我的音色。请在设置中改用预设男声，或检查模型支持情况。"));
                    if (!openAI && !config.ConfirmsTarget(JsonFields.Child(message, "session"), outgoing))
                        throw new InvalidOperationException(Localizer.T("服务未确认所选目标语言，已停止连接，请检查模型配置。"));
                    Confirm();
                }
                else if (type == "error" || JsonFields.Has(message, "code"))
                {
                    var error = JsonFields.Has(message, "error") ? JsonFields.Child(message, "error") : message;
                    var code = JsonFields.String(error, "code");
                    // After the final commit, some errors only mean there is nothing left to
                    // translate; FinishingError decides this and the loop continues.
                    if (openAI && finishSent && FinishingError(code ?? "unknown")) continue;
                    var detail = Sanitize(JsonFields.String(error, "message") ?? Localizer.T("请求失败"));
                    throw new InvalidOperationException(openAI ? OpenAIMessage(code ?? "unknown", detail) : Localizer.T("翻译服务返回 {0}：{1}", code, detail));
                }
                else if (ResponseOutcome.IsInterrupted(message))
                {
                    // A failed response is forwarded and then ends the session; cancelled or
                    // incomplete ones only raise Warning and fall through to be forwarded.
                    if (ResponseOutcome.Status(message) == "failed")
                    {
                        EventReceived?.Invoke(message.Clone());
                        throw new InvalidOperationException(Localizer.T("本段翻译未完成，请重新开始。"));
                    }
                    Warning?.Invoke(Localizer.T("有一段译文未完整生成，已标记并继续听译。"));
                }
                else if (type == "session.finished")
                {
                    // Returns without forwarding; EndedByService decides whether this is a normal
                    // finish or a failure.
                    EndedByService();
                    return;
                }
                EventReceived?.Invoke(message.Clone());
                // Counting responses and finish phases runs after forwarding, so listeners receive
                // an event before the session can complete.
                if (openAI) await Track(type);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { Fail(Sanitize(exception.Message)); }
    }

    /// <summary>
    /// Returns true only when the session has closed, which ends ReadLoop.
    /// </summary>
    private async Task<bool> HandleTranslationMessage(JsonElement message, string target)
    {
        var type = JsonFields.String(message, "type");
        if (type == "error" || JsonFields.Has(message, "code"))
        {
            var error = JsonFields.Has(message, "error") ? JsonFields.Child(message, "error") : message;
            throw new InvalidOperationException(OpenAIMessage(JsonFields.String(error, "code"), Sanitize(JsonFields.String(error, "message") ?? Localizer.T("请求失败"))));
        }
        switch (type)
        {
            case "session.created":
                await Send(OpenAITranslation.SessionUpdate(target));
                return false;
            case "session.updated":
                Confirm();
                return false;
            case "session.closed":
                // Captions still pending in the segment stream are emitted before the end is
                // reported.
                foreach (var caption in segments.Flush()) EventReceived?.Invoke(caption);
                EndedByService();
                return true;
            default:
                // One message can yield zero or more caption events.
                foreach (var caption in segments.Receive(message)) EventReceived?.Invoke(caption);
                return false;
        }
    }

    /// <summary>
    /// The service ending the session is a normal finish only if FinishAsync started it; otherwise
    /// it is reported as a lost connection.
    /// </summary>
    private void EndedByService()
    {
        bool expected;
        lock (stateLock) expected = finishing;
        if (expected)
        {
            finished.TrySetResult();
            Dispose();
        }
        else Fail(Localizer.T("翻译连接已断开，请重新开始。"));
    }

    private void Confirm()
    {
        lock (stateLock)
        {
            if (closed == 0 && !confirmed)
            {
                // Frames the channel refuses, for example after it was completed, are dropped and
                // not counted.
                while (preroll.TryDequeue(out var buffered))
                {
                    if (queue.Writer.TryWrite(buffered))
                    {
                        Interlocked.Add(ref queuedBytes, buffered.Length);
                        prerollCredit += buffered.Length;
                    }
                }
                prerollBytes = 0;
                confirmed = true;
            }
            // Called even when already confirmed or closed; TrySetResult makes repeats harmless.
            ready.TrySetResult();
        }
    }

    // After the final commit, an empty-buffer error with no active response
    // means nothing is left to translate; otherwise wait for the reply.
    private bool FinishingError(string code)
    {
        // Any other code is not swallowed and surfaces as an error.
        if (code is not ("input_audio_buffer_commit_empty" or "conversation_already_has_active_response")) return false;
        // With a response still active, or with already_has_active_response, the phase becomes
        // WaitingForReply, so Track completes on the next response.done that leaves none active.
        bool completeNow; lock (stateLock) { completeNow = code == "input_audio_buffer_commit_empty" && activeResponses == 0; if (!completeNow) openAIFinish = OpenAIFinish.WaitingForReply; }
        if (completeNow) CompleteAfterLateTranscripts();
        return true;
    }

    /// <summary>
    /// Trace: commit sent (Committing), committed with no active response becomes WaitingToAsk and
    /// then Replying, with response.create sent; response.created makes the count 1, response.done
    /// makes it 0, and in Replying this completes the session. If committed arrives during a
    /// response, the request waits for that response.done.
    /// </summary>
    private async Task Track(string type)
    {
        bool ask = false, done = false;
        lock (stateLock)
        {
            switch (type)
            {
                case "response.created": activeResponses++; break;
                case "response.done": activeResponses = Math.Max(0, activeResponses - 1); break;
                case "input_audio_buffer.committed":
                    if (openAIFinish == OpenAIFinish.Committing) openAIFinish = OpenAIFinish.WaitingToAsk;
                    break;
                // Other event types change nothing and skip the phase check.
                default: return;
            }
            if (activeResponses == 0 && openAIFinish is { } phase)
            {
                if (phase == OpenAIFinish.WaitingToAsk) { openAIFinish = OpenAIFinish.Replying; ask = true; }
                else done = phase is OpenAIFinish.Replying or OpenAIFinish.WaitingForReply && (type == "response.done" || type == "input_audio_buffer.committed" && phase == OpenAIFinish.WaitingForReply);
            }
        }
        if (ask) await Send(new { type = "response.create" });
        if (done) CompleteAfterLateTranscripts();
    }

    private void CompleteAfterLateTranscripts()
    {
        // Runs once, even if FinishingError and Track both ask.
        if (Interlocked.Exchange(ref completing, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // Disposal during the wait stops completion, so finished keeps the outcome Dispose or
            // Fail gave it.
            try { await Task.Delay(LateTranscriptGrace, lifetime.Token); }
            catch (OperationCanceledException) { return; }
            finished.TrySetResult();
            Dispose();
        });
    }

    private async Task Send(object value)
    {
        await sendLock.WaitAsync(lifetime.Token);
        try { await socket.SendAsync(JsonSerializer.Serialize(value), lifetime.Token); }
        finally { sendLock.Release(); }
    }

    private string Sanitize(string value)
    {
        // An empty key, as before ConnectAsync, is skipped, since string.Replace rejects an empty
        // search value.
        return key.Length == 0 ? value : value.Replace(key, Localizer.T("[已隐藏]"), StringComparison.Ordinal);
    }

    private void Fail(string message)
    {
        // Only the first failure of an open client is handled.
        if (Volatile.Read(ref closed) != 0 || Interlocked.Exchange(ref failureSignaled, 1) != 0) return;
        // A failure after completion has begun is treated as the end of the session, not as an
        // error.
        if (Volatile.Read(ref completing) != 0) { finished.TrySetResult(); Dispose(); return; }
        var active = ready.Task.IsCompletedSuccessfully;
        var exception = new InvalidOperationException(message);
        // The exceptions are set before Dispose, whose TrySetCanceled calls then have no effect.
        ready.TrySetException(exception);
        finished.TrySetException(exception);
        Dispose();
        // Failed is raised only for a session that was confirmed; before that, ConnectAsync throws
        // the error instead.
        if (active) Failed?.Invoke(message);
    }

    public void Dispose()
    {
        // The closed flag makes Dispose idempotent and also stops both loops and Append.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        lock (stateLock)
        {
            preroll.Clear();
            prerollBytes = 0;
        }
        lifetime.Cancel();
        queue.Writer.TryComplete();
        try { socket.Dispose(); }
        finally
        {
            ready.TrySetCanceled();
            finished.TrySetCanceled();
            // Drops frames still queued, since nothing will send them.
            while (queue.Reader.TryRead(out _)) { }
        }
    }
}

/*
 * Produces meeting notes by posting transcript text to a chat-completions endpoint and returning
 * the model's reply. GenerateAsync sends a short transcript in one final request. Otherwise it
 * summarises 14000-character pieces separately, condenses the joined partial notes until they fit,
 * and makes one final pass. Every call goes through Request, which checks the key and model name,
 * shapes the body for the configured provider, and reads the reply under size caps.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ListenTranslate.Core;

public sealed class MinutesClient : IDisposable
{
    private readonly HttpClient http;
    private TranslationConfiguration configuration; private string apiKey;
    public const string Model = "qwen-plus";
    private sealed record Context(
        SessionKind Kind, string Language, int FlagCount, bool Recovered, bool Incomplete);
    public MinutesClient(TranslationConfiguration configuration, string key,
        HttpMessageHandler? handler = null)
    {
        this.configuration = configuration; apiKey = key;
        // The default handler turns off redirects and cookies; the HttpClient owns whichever
        // handler it gets and disposes it along with itself.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(150) };
    }
    /// <summary>
    /// Runs one final-mode request over a fixed sample transcript; it completes only if the service
    /// returns non-empty, fully finished content, and otherwise throws the same errors a real
    /// summary would.
    /// </summary>
    public async Task CheckConnectionAsync(CancellationToken token = default) =>
        await Request("[R000001] [12:00:00] System audio · Original · English\nThis is a synthetic " +
            "service check. The team tested captions.", true,
            new Context(SessionKind.Meeting, "en", 0, false, false), token).ConfigureAwait(false);
    public async Task<string> GenerateAsync(MeetingDocument meeting,
        Action<string>? progress = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ValidateKey();
        if (meeting.Entries.Count == 0)
            throw new InvalidOperationException(Localizer.T("本次没有识别到文字。"));
        // Incomplete is true when any entry was interrupted or never became final; every pass gets
        // this context unchanged.
        var context = new Context(meeting.EffectiveKind, meeting.SummaryLanguage,
            meeting.Bookmarks?.Count ?? 0, meeting.Recovered,
            meeting.Entries.Any(x => x.Interrupted || !x.IsFinal));
        var transcripts = Chunks(meeting.TranscriptIn(meeting.DocumentLanguage));
        if (transcripts.Count == 1)
        {
            progress?.Invoke(Localizer.T("正在整理笔记…"));
            return await Request(transcripts[0], true, context, token).ConfigureAwait(false);
        }
        var notes = new List<string>();
        for (var i = 0; i < transcripts.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(Localizer.T("正在整理第 {0} / {1} 段记录…", i + 1, transcripts.Count));
            notes.Add(await Request(transcripts[i], false, context, token).ConfigureAwait(false));
        }
        // Example: three partial notes of 12000 characters join to about 36000, over the 28000
        // limit, so they are cut into pieces of 14000, 14000 and about 8000 characters, and each
        // piece is condensed again.
        var source = string.Join("\n\n---\n\n", notes);
        while (source.Length > 28000)
        {
            token.ThrowIfCancellationRequested();
            var before = source.Length; var reduced = new List<string>();
            foreach (var group in Chunks(source, 14000))
            {
                token.ThrowIfCancellationRequested();
                progress?.Invoke(Localizer.T("正在汇总长记录的要点…"));
                reduced.Add(await Request(group, false, context, token).ConfigureAwait(false));
            }
            source = string.Join("\n\n---\n\n", reduced);
            // Stops when a round failed to shorten the text, since the loop could otherwise repeat
            // without end.
            if (source.Length >= before)
                throw new InvalidOperationException(
                    Localizer.T("长会议汇总未能完成，全文已保留，请稍后重试。"));
        }
        progress?.Invoke(Localizer.T("正在汇总笔记…"));
        return await Request(source, true, context, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Splits text into pieces of at most limit UTF-16 chars without breaking a surrogate pair: a
    /// piece that would end on a high surrogate is shortened by one. Example: 30000 chars with
    /// limit 14000 give 14000, 14000 and 2000; if char 13999 were a high surrogate they would be
    /// 13999, 14000 and 2001. A limit of 1 could shrink a piece to zero and never advance, hence
    /// the check; empty text gives an empty list.
    /// </summary>
    public static List<string> Chunks(string text, int limit = 14000)
    {
        if (limit < 2) throw new ArgumentOutOfRangeException(nameof(limit));
        var result = new List<string>(); var offset = 0;
        while (offset < text.Length)
        {
            var length = Math.Min(limit, text.Length - offset);
            if (offset + length < text.Length &&
                char.IsHighSurrogate(text[offset + length - 1])) length--;
            result.Add(text.Substring(offset, length)); offset += length;
        }
        return result;
    }

    /// <summary>
    /// Rejects an empty key, one over 4096 chars, or one holding whitespace, control or non-ASCII
    /// chars, then returns the trimmed key used in the Bearer header.
    /// </summary>
    private string ValidateKey()
    {
        var key = apiKey?.Trim() ?? "";
        if (key.Length == 0 || key.Length > 4096 || key.Any(
            x => x <= ' ' || x >= 127)) throw new InvalidOperationException(
                Localizer.T("请先在设置中填写笔记服务的 API Key。"));
        return key;
    }

    private async Task<string> Request(string source, bool final, Context context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var key = ValidateKey();
        var model = configuration.NotesModelName;
        if (string.IsNullOrWhiteSpace(model) || model.Length > 256 ||
            model.Any(char.IsControl))
            throw new InvalidOperationException(
                Localizer.T("请填写笔记服务的模型名称。"));
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration.MinutesEndpoint());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // Partial passes ask for up to 3000 tokens and final passes up to 6000; the provider
        // branches below may rename or drop these fields.
        var body = new Dictionary<string, object>
        {
            ["model"] = model, ["stream"] = false, ["temperature"] = 0.2,
            ["max_tokens"] = final ? 6000 : 3000,
            ["messages"] = new[]
            {
                new { role = "system", content = SummaryPrompt.Make(context.Kind,
                    context.Language, final, context.FlagCount, context.Recovered,
                    context.Incomplete) },
                new { role = "user", content = source }
            }
        };
        if (configuration.NotesProvider == NotesProvider.Qwen) body["enable_thinking"] = false;
        // OpenAI takes max_completion_tokens instead of max_tokens; models matched by IsReasoning
        // get 16000 with low reasoning effort and no temperature, others keep 3000 or 6000.
        if (configuration.NotesProvider == NotesProvider.OpenAI)
        {
            var reasoning = OpenAIModels.IsReasoning(model);
            body.Remove("max_tokens"); body["max_completion_tokens"] =
                reasoning ? 16000 : (final ? 6000 : 3000);
            if (reasoning) { body.Remove("temperature"); body["reasoning_effort"] = "low"; }
        }
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8,
            "application/json");
        // Malformed JSON, HTTP and I/O failures become localized messages, and a cancellation the
        // caller's token did not request, such as the client timeout, is reported as a timeout;
        // NotesServiceFailure and caller cancellation pass through unchanged.
        try
        {
            using var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // The error body is truncated rather than rejected, so a long error page still
                // yields a NotesServiceFailure instead of a size error.
                var failure = await ReadLimited(response.Content, 64000,
                    truncate: true, token).ConfigureAwait(false);
                throw new NotesServiceFailure((int)response.StatusCode, failure,
                    request.RequestUri!.Host, model);
            }
            var data = await ReadLimited(response.Content, 512000, false, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(data);
            var choices = JsonFields.Child(document.RootElement, "choices");
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                throw new InvalidOperationException(Localizer.T("纪要服务返回空内容。"));
            var first = choices[0];
            // Any finish reason other than stop, including a missing one, counts as a cut-off
            // reply rather than usable notes.
            if (JsonFields.String(first, "finish_reason") != "stop")
                throw new InvalidOperationException(
                    Localizer.T("纪要响应不完整，全文已保存，请重试。"));
            var message = JsonFields.Child(first, "message");
            // A refusal field that is present and not JSON null means the reply is not used.
            if (JsonFields.Child(message, "refusal").ValueKind is not
                (JsonValueKind.Null or JsonValueKind.Undefined))
                throw new InvalidOperationException(
                    Localizer.T("笔记服务未返回可用内容，请重试。"));
            var text = JsonFields.String(message, "content");
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException(Localizer.T("纪要服务返回空内容。"));
            return text;
        }
        catch (JsonException) { throw new InvalidOperationException(
            Localizer.T("笔记服务未返回可用内容，请重试。")); }
        catch (HttpRequestException) { throw new InvalidOperationException(
            Localizer.T("笔记服务连接失败，请检查网络与服务设置后重试。")); }
        catch (IOException) { throw new InvalidOperationException(
            Localizer.T("笔记服务连接失败，请检查网络与服务设置后重试。")); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new InvalidOperationException(
            Localizer.T("连接超时，请检查网络、服务地域和模型权限。")); }
    }
    /// <summary>
    /// Copies the body in 4096-byte reads up to limit bytes. In strict mode a larger declared or
    /// actual length throws. In truncate mode the last read is trimmed to fill exactly to limit,
    /// and reading then stops. Example: with limit 64000, 62000 bytes held and 4096 just read, only
    /// 2000 are written.
    /// </summary>
    private static async Task<byte[]> ReadLimited(HttpContent content, int limit,
        bool truncate, CancellationToken token)
    {
        if (!truncate && content.Headers.ContentLength > limit)
            throw new InvalidOperationException(Localizer.T("笔记服务返回内容过长，请重试。"));
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) break;
            if (output.Length + read > limit)
            {
                if (!truncate) throw new InvalidOperationException(
                    Localizer.T("笔记服务返回内容过长，请重试。"));
                output.Write(buffer, 0, Math.Max(0, limit - (int)output.Length));
                break;
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public void Dispose() => http.Dispose();
}

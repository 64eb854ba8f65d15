/*
 * Sends one non-streaming chat completion request for a saved selection and turns the reply into a
 * validated VocabularyExplanation. The key, language, input size and model are checked first, then
 * the payload is adjusted for the configured notes provider. The reply must pass checks on status,
 * size, finish reason, refusal and an optional code fence. Every failure except cancellation by
 * the caller becomes a VocabularyException whose message says the expression is still saved.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ListenTranslate.Core;

public sealed class VocabularyClient : IDisposable
{
    private readonly TranslationConfiguration configuration;
    private readonly string key;
    private readonly HttpClient http;

    /// <summary>
    /// The default handler follows no redirects, so a 3xx reply reaches the status check and fails,
    /// and it keeps no cookies between calls; HttpClient disposes whichever handler it is given.
    /// </summary>
    public VocabularyClient(TranslationConfiguration configuration, string key,
        HttpMessageHandler? handler = null)
    {
        this.configuration = configuration;
        // The key is trimmed here but only checked for emptiness when ExplainAsync is called.
        this.key = key.Trim();
        http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(90) };
    }

    public async Task<VocabularyExplanation> ExplainAsync(
        VocabularySelection selection, string language,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        selection.Validate();
        // Carriage returns and line feeds are refused because the key is placed in the
        // Authorization header.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 4096 ||
            key.IndexOfAny(['\r', '\n']) >= 0)
        {
            throw new VocabularyException(VocabularyText.Get(
                "请先配置笔记 API Key。",
                "Configure your notes API key first."));
        }

        if (string.IsNullOrWhiteSpace(language) || language.Length > 100 ||
            language.IndexOfAny(['\r', '\n']) >= 0)
        {
            throw new VocabularyException(VocabularyText.Get(
                "请选择解析语言。", "Choose the explanation language."));
        }

        var input = VocabularyPrompt.Input(selection);
        // The limit is measured on the serialized JSON, so escape sequences count; 48,000 bytes is
        // the ceiling.
        if (Encoding.UTF8.GetByteCount(input) > 48_000)
        {
            throw new VocabularyException(VocabularyText.Get(
                "句子上下文过长，请选择较短的句子。",
                "The context is too long. Choose a shorter sentence."));
        }
        var model = configuration.NotesModelName;
        if (string.IsNullOrWhiteSpace(model) || model.Length > 256)
        {
            throw new VocabularyException(VocabularyText.Get(
                "请选择笔记模型。", "Choose your notes model."));
        }
        // This base payload is sent unchanged for the Compatible provider.
        var payload = new Dictionary<string, object>
        {
            ["model"] = model,
            ["stream"] = false,
            ["temperature"] = 0.2,
            ["max_tokens"] = 2000,
            ["messages"] = new[]
            {
                new { role = "system", content = VocabularyPrompt.System(language) },
                new { role = "user", content = input }
            }
        };
        if (configuration.NotesProvider == NotesProvider.Qwen)
        {
            payload["enable_thinking"] = false;
            payload["response_format"] = new { type = "json_object" };
        }
        // For OpenAI, max_tokens becomes max_completion_tokens; when OpenAIModels.IsReasoning
        // returns true, the cap rises to 8000, temperature is dropped and reasoning_effort is set
        // to low.
        if (configuration.NotesProvider == NotesProvider.OpenAI)
        {
            payload["response_format"] = new { type = "json_object" };
            payload.Remove("max_tokens");
            var reasoning = OpenAIModels.IsReasoning(model);
            payload["max_completion_tokens"] = reasoning ? 8000 : 2000;
            if (reasoning)
            {
                payload.Remove("temperature");
                payload["reasoning_effort"] = "low";
            }
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            configuration.MinutesEndpoint());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Content = new StringContent(JsonSerializer.Serialize(payload),
            Encoding.UTF8, "application/json");
        try
        {
            // Reading only the headers first lets the body be read by hand under the size cap
            // below.
            using var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // Only 200 is accepted; other 2xx codes and redirects fail here.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new VocabularyException(VocabularyText.Get(
                    $"解析失败（HTTP {(int)response.StatusCode}）。" +
                    "词语和原句已保存，请检查笔记 API。",
                    $"Explanation failed (HTTP {(int)response.StatusCode}). " +
                    "Your expression and context are saved. Check the notes API."));
            }
            // A missing Content-Length compares as false, so the loop below still enforces the
            // cap.
            if (response.Content.Headers.ContentLength > 256_000)
            {
                throw Invalid();
            }
            await using var stream = await response.Content
                .ReadAsStreamAsync(token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int count;
            while ((count = await stream.ReadAsync(chunk, token)
                .ConfigureAwait(false)) > 0)
            {
                // For example, with 250,000 bytes already buffered, a further 8,192-byte chunk
                // makes 258,192 and aborts the read.
                if (buffer.Length + count > 256_000) throw Invalid();
                buffer.Write(chunk, 0, count);
            }
            token.ThrowIfCancellationRequested();
            return Parse(buffer.ToArray());
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (VocabularyException)
        {
            throw;
        }
        catch
        {
            throw new VocabularyException(VocabularyText.Get(
                "解析连接失败，词语和原句已保存。请检查网络及笔记 API 后重试。",
                "The explanation could not complete. Your expression and context are saved. Check your network and notes API."));
        }
    }

    /// <summary>
    /// Requires choices[0].finish_reason to be "stop", so a reply cut off for length is rejected,
    /// and requires any refusal field to be absent or null.
    /// </summary>
    private static VocabularyExplanation Parse(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var choices = JsonFields.Child(document.RootElement, "choices");
            if (choices.ValueKind != JsonValueKind.Array ||
                choices.GetArrayLength() == 0 ||
                JsonFields.String(choices[0], "finish_reason") != "stop")
            {
                throw Invalid();
            }
            var message = JsonFields.Child(choices[0], "message");
            if (JsonFields.Child(message, "refusal").ValueKind is not
                (JsonValueKind.Undefined or JsonValueKind.Null))
            {
                throw Invalid();
            }
            var content = JsonFields.String(message, "content")?.Trim();
            if (string.IsNullOrEmpty(content) ||
                Encoding.UTF8.GetByteCount(content) > 64_000) throw Invalid();
            // A fenced reply such as "```json", the object, then "```" is reduced to the lines
            // between the fences; any other fence shape, or fewer than three lines, is rejected.
            if (content.StartsWith("```", StringComparison.Ordinal))
            {
                var lines = content.Split('\n');
                if (lines.Length < 3 || lines[0].Trim().ToLowerInvariant()
                    is not ("```" or "```json") || lines[^1].Trim() != "```")
                {
                    throw Invalid();
                }
                content = string.Join('\n', lines.Skip(1).SkipLast(1));
            }
            // Uses the repository's options so parsed fields match the stored camelCase form.
            var explanation = JsonSerializer.Deserialize<VocabularyExplanation>(
                content, VocabularyRepository.JsonOptions);
            if (explanation is null) throw Invalid();
            explanation.Validate();
            return explanation;
        }
        catch
        {
            // Every failure here, including a VocabularyException thrown by Validate, becomes the
            // same incomplete-explanation message.
            throw Invalid();
        }
    }

    private static VocabularyException Invalid() => new(VocabularyText.Get(
        "解析内容不完整，词语和原句已保存，请重试。",
        "The explanation was incomplete. Your expression and context are saved. Please retry."));

    public void Dispose() => http.Dispose();
}

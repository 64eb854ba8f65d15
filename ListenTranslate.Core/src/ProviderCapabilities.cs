/*
 * Holds provider feature checks and the rules for sorting OpenAI model ids into realtime and
 * note-taking lists. Parse reads a model-list response, orders ids newest first and filters them
 * with IsRealtime and IsNotes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ListenTranslate.Core;
public static class ProviderCapabilities
{
    public static bool SupportsVoiceCloning(this LiveProvider provider) =>
        provider == LiveProvider.Qwen;
    public static bool SupportsSpeakerNumbers(this LiveProvider provider) =>
        provider == LiveProvider.Qwen;
}
public static class OpenAIModels
{
    public static readonly string[] FallbackRealtime =
        { "gpt-realtime-translate", "gpt-realtime-2.1", "gpt-realtime-2.1-mini", "gpt-realtime-2" };
    public static readonly string[] FallbackNotes = { "gpt-5-mini", "gpt-4.1-mini" };
    public static readonly Uri ListURL = new("https://api.openai.com/v1/models");
    private static readonly string[] notNotes = { "realtime", "audio", "transcribe", "tts",
        "image", "search", "embedding", "moderation", "whisper", "codex", "instruct",
        "deep-research" };
    public static bool IsRealtime(string? id) => id != null &&
        Regex.IsMatch(id, @"^gpt-realtime[a-z0-9.\-]*\z") &&
        !id.Contains("whisper", StringComparison.Ordinal) &&
        !id.Contains("transcribe", StringComparison.Ordinal);
    public static bool IsTranslation(string? id) =>
        id?.StartsWith("gpt-realtime-translate", StringComparison.Ordinal) ?? false;
    /// <summary>
    /// Accepts ids starting with gpt- and a digit, or o and a digit, then drops any that contain a
    /// listed word. For example, gpt-5-mini and o3-mini pass, while gpt-4o-mini-tts fails on tts.
    /// </summary>
    public static bool IsNotes(string? id) => id != null &&
        Regex.IsMatch(id, @"^(gpt-[0-9]|o[0-9])[a-z0-9.\-]*\z") &&
        !notNotes.Any(x => id.Contains(x, StringComparison.Ordinal));
    public static bool IsReasoning(string? id) => id != null &&
        (id.StartsWith("gpt-5", StringComparison.Ordinal) || Regex.IsMatch(id, "^o[0-9]"));
    public static (string[] Realtime, string[] Notes)? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var data = JsonFields.Child(document.RootElement, "data");
            // A data array holding any non-object makes the whole result null rather than skipping
            // that entry.
            if (data.ValueKind != JsonValueKind.Array || data.EnumerateArray().Any(
                x => x.ValueKind != JsonValueKind.Object)) return null;
            // Entries without a string id are dropped; a missing or non-numeric created counts as
            // 0, and equal timestamps are ordered by id.
            var all = data.EnumerateArray().Where(
                x => JsonFields.String(x, "id") != null).Select(x =>
                    (Id: JsonFields.String(x, "id")!, Created: JsonFields.Child(x, "created")
                        .ValueKind == JsonValueKind.Number ? JsonFields.Child(x,
                        "created").GetDouble() : 0))
                .OrderByDescending(x => x.Created).ThenBy(
                    x => x.Id, StringComparer.Ordinal).Select(x => x.Id).ToArray();
            // OrderBy is stable, so translation models move to the front while each group keeps
            // its newest-first order.
            return (all.Where(IsRealtime).OrderBy(x => IsTranslation(x) ? 0 : 1).ToArray(),
                   all.Where(IsNotes).ToArray());
        }
        catch (JsonException) { return null; }
    }
}

/*
 * Fetches the model list from the OpenAI models endpoint, splits the ids into realtime and notes
 * models and caches them in a JSON file in the settings folder. The cache is read once, lazily, on
 * first use by RealtimeChoices, NotesSuggestions or IsStale, and the OpenAIModels fallback lists
 * stand in while nothing is cached. RefreshIfStaleAsync allows at most one network attempt per
 * day, and RefreshAsync reports progress and failure through Loading, Problem and Changed.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

public sealed class OpenAIModelCatalog
{
    /// <summary>
    /// When null, each refresh creates a default HttpClientHandler; a given handler is never disposed.
    /// </summary>
    private readonly HttpMessageHandler handler;
    public IReadOnlyList<string> Realtime { get; private set; } = [];
    public IReadOnlyList<string> Notes { get; private set; } = [];
    public DateTimeOffset? UpdatedAt { get; private set; }
    public bool Loading { get; private set; }
    public string Problem { get; private set; }
    public event Action Changed;
    /// <summary>
    /// Set on every attempt, successful or not, so failed refreshes are also limited to one per
    /// day.
    /// </summary>
    private DateTimeOffset? attempted;
    /// <summary>
    /// Set before reading so Load runs only once, even when the file cannot be read.
    /// </summary>
    private bool loaded;

    public OpenAIModelCatalog(HttpMessageHandler handler = null) => this.handler = handler;

    public static string FilePath => Path.Combine(AppSettings.Folder, "openai-models.json");
    /// <summary>
    /// A saved choice missing from the list is put first so it stays selectable: "x" with choices
    /// [a, b] gives [x, a, b].
    /// </summary>
    public IReadOnlyList<string> RealtimeChoices(string selected)
    {
        Load();
        var choices = Realtime.Count == 0 ? OpenAIModels.FallbackRealtime : Realtime;
        return string.IsNullOrEmpty(selected) || choices.Contains(selected) ? choices : [selected, .. choices];
    }

    public IReadOnlyList<string> NotesSuggestions
    {
        // At most 12 fetched notes models are offered.
        get { Load(); return Notes.Count == 0 ? OpenAIModels.FallbackNotes : Notes.Take(12).ToArray(); }
    }
    public bool IsStale { get { Load(); return UpdatedAt is not { } at || DateTimeOffset.UtcNow - at > TimeSpan.FromDays(1); } }
    /// <summary>
    /// Refreshes only when the cache is older than a day and no attempt was made within the last
    /// day.
    /// </summary>
    public Task RefreshIfStaleAsync(string key) => IsStale && (attempted is not { } tried || DateTimeOffset.UtcNow - tried >= TimeSpan.FromDays(1)) ? RefreshAsync(key) : Task.CompletedTask;

    public async Task RefreshAsync(string key)
    {
        // Skipped while a refresh runs or when no key is given.
        if (Loading || string.IsNullOrWhiteSpace(key)) return;
        Loading = true;
        attempted = DateTimeOffset.UtcNow;
        Problem = null;
        Changed?.Invoke();
        try
        {
            using var client = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler is null) { Timeout = TimeSpan.FromSeconds(30) };
            using var request = new HttpRequestMessage(HttpMethod.Get, OpenAIModels.ListURL);
            request.Headers.Authorization = new("Bearer", key);
            using var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            // Items lacking an id, or whose id is not a string, are dropped.
            var all = document.RootElement.GetProperty("data").EnumerateArray()
                .Where(item => item.TryGetProperty("id", out _)).Select(item => item.GetProperty("id").GetString()).OfType<string>().ToArray();
            // Realtime ids are deduplicated and sorted ordinally; notes come from
            // OpenAIModels.Parse, newest first.
            var realtime = all.Where(OpenAIModels.IsRealtime).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var notes = OpenAIModels.Parse(json)?.Notes ?? [];
            // A reply with no usable model counts as a failure, so the previous lists and cache
            // stay.
            if (realtime.Length == 0 && notes.Length == 0) throw new InvalidOperationException(Localizer.T("没有收到可用模型。"));
            // Lists change in memory before the cache write, so a failing write keeps the new
            // lists but sets Problem.
            Realtime = realtime; Notes = notes; UpdatedAt = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(AppSettings.Folder);
            await MeetingRepository.AtomicWrite(FilePath, JsonSerializer.Serialize(new Stored(realtime, notes, UpdatedAt.Value), DocumentJson.Options));
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or IOException or KeyNotFoundException)
        {
            // Transient network failure, OpenAI drift, and cache I/O must never block text capture or note generation.
            Problem = Localizer.T("没有收到可用模型。");
        }
        finally { Loading = false; Changed?.Invoke(); }
    }

    private void Load()
    {
        if (loaded) return;
        loaded = true;
        try
        {
            // Stored ids pass the same filters used when fetching; a missing or null file leaves
            // the lists empty.
            if (!File.Exists(FilePath) || JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), DocumentJson.Options) is not { } stored) return;
            Realtime = (stored.Realtime ?? []).Where(OpenAIModels.IsRealtime).ToArray();
            Notes = (stored.Notes ?? []).Where(OpenAIModels.IsNotes).ToArray();
            UpdatedAt = stored.UpdatedAt;
        }
        catch
        {
            // Any read or parse failure resets to empty, so fallbacks are used and IsStale reports
            // true.
            Realtime = [];
            Notes = [];
            UpdatedAt = null;
        }
    }

    private sealed record Stored(string[] Realtime, string[] Notes, DateTimeOffset UpdatedAt);
}

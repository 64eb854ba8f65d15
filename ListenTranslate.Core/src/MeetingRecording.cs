/*
 * Keeps a live session's captions as entries keyed by stream, channel, track and line id, so that
 * repeated updates of one caption merge into one entry until it turns final. Token counts are
 * added up from service "response.done" messages. Record, InterruptResponse, Interrupt and End
 * change the entries and bump ContentRevision. Timeline merges bookmarks into the time-ordered
 * entries and feeds TranscriptIn and Markdown, which render text in a chosen UI language.
 * DocumentJson supplies the serializer options: camelCase names, case-insensitive reading, UTC
 * date strings and a lenient UiLanguage reader.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ListenTranslate.Core;

public sealed record MeetingEntry
{
    /// <summary>
    /// Record builds this as "{stream}/{channel}/{track}/{lineId}", and InterruptResponse gets the
    /// line id back by dropping the first three segments.
    /// </summary>
    public string Id { get; init; } = "";
    public MeetingChannel Channel { get; init; }
    public MeetingTrack Track { get; init; }
    public Guid StreamID { get; init; }
    public DateTimeOffset Time { get; init; }
    public string Text { get; init; } = "";
    public bool IsFinal { get; init; }
    /// <summary>
    /// Interrupted and Speaker stay settable because Record, Interrupt and End update stored
    /// entries in place.
    /// </summary>
    public bool Interrupted { get; set; }
    public string? ResponseID { get; init; }
    public string? LanguageCode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Speaker { get; set; }

    /// <summary>
    /// With no LanguageCode, the original track reads "auto", a translation on the Microphone channel
    /// reads "zh" and any other translation reads "en".
    /// </summary>
    [JsonIgnore]
    public string EffectiveLanguage => LanguageCode
        ?? (Track == MeetingTrack.Original ? "auto" : Channel == MeetingChannel.Microphone ? "zh" : "en");
    [JsonIgnore]
    public string Label => LabelIn(Localizer.Language);

    /// <summary>
    /// Joins the source, an optional speaker number, and the track with its language name, using "
    /// · " between parts.
    /// </summary>
    public string LabelIn(UiLanguage language) =>
        (Channel == MeetingChannel.System ? Localizer.In(language, "系统声音")
        : Channel == MeetingChannel.Classroom ? Localizer.In(language, "现场收音") : Localizer.In(language, "我"))
        + (Speaker.HasValue ? " · " + Localizer.In(language, "说话人 {0}", Speaker.Value) : "")
        + " · " + Localizer.In(language, Track == MeetingTrack.Original ? "原文 · {0}" : "译文 · {0}", Languages.Name(EffectiveLanguage, language));
}

public sealed class TokenUsage
{
    public long Input { get; set; }
    public long Output { get; set; }
    public long InputAudio { get; set; }
    public long OutputAudio { get; set; }
    /// <summary>
    /// Only Input and Output are summed; the audio counters are not added in.
    /// </summary>
    [JsonIgnore]
    public long Total => Input + Output;

    /// <summary>
    /// Returns false and changes nothing unless the message type is "response.done" and
    /// response.usage is an object. Any missing count adds zero.
    /// </summary>
    public bool Add(JsonElement message)
    {
        if (JsonFields.String(message, "type") != "response.done") return false;
        var usage = JsonFields.Child(JsonFields.Child(message, "response"), "usage");
        if (usage.ValueKind != JsonValueKind.Object) return false;
        Input += Count(usage, "input_tokens");
        Output += Count(usage, "output_tokens");
        InputAudio += Count(JsonFields.Child(usage, "input_tokens_details"), "audio_tokens");
        OutputAudio += Count(JsonFields.Child(usage, "output_tokens_details"), "audio_tokens");
        return true;
    }

    /// <summary>
    /// A missing field, a non-number or a value outside Int64 gives 0, and negatives clamp to 0, so
    /// -5 adds nothing.
    /// </summary>
    private static long Count(JsonElement value, string key)
    {
        var item = JsonFields.Child(value, key);
        return item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var count)
            ? Math.Max(0, count) : 0;
    }

    /// <summary>
    /// Builds a new instance and leaves both operands unchanged.
    /// </summary>
    public static TokenUsage operator +(TokenUsage a, TokenUsage b) => new()
    {
        Input = a.Input + b.Input,
        Output = a.Output + b.Output,
        InputAudio = a.InputAudio + b.InputAudio,
        OutputAudio = a.OutputAudio + b.OutputAudio
    };
}

public sealed class MeetingDocument
{
    public int SchemaVersion { get; init; } = 1;
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    [JsonPropertyName("sessionKind")]
    public SessionKind? Kind { get; init; }
    [JsonIgnore]
    public SessionKind EffectiveKind => Kind ?? SessionKind.Meeting;
    string? summaryLanguage;
    /// <summary>
    /// Filled only when the legacy "minutesLanguage" JSON field is read.
    /// </summary>
    string? legacySummaryLanguage;
    public string SummaryLanguage
    {
        // An explicit summary language wins, then the mapped legacy value, then "zh".
        get => summaryLanguage ?? legacySummaryLanguage ?? "zh";
        // A blank value resets to null, so the getter falls back again.
        set => summaryLanguage = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
    [JsonPropertyName("minutesLanguage")]
    public string? LegacyMinutesLanguage
    {
        // On write, this is derived from MinutesLanguage, not from the value that was read:
        // "chinese" for a Chinese-script language and "english" for anything else.
        get => UiLanguages.IsChineseScript(MinutesLanguage) ? "chinese" : "english";
        // Matching is case-insensitive. Any other value, including null, leaves no legacy setting.
        init => legacySummaryLanguage = value?.ToLowerInvariant() switch
        { "english" => "en", "chinese" => "zh", _ => null };
    }
    [JsonIgnore]
    public UiLanguage MinutesLanguage
    {
        // A code that UiLanguages cannot map gives the enum default.
        get => UiLanguages.FromCode(SummaryLanguage) ?? default;
        init => SummaryLanguage = UiLanguages.Code(value);
    }
    /// <summary>
    /// A non-blank title is returned trimmed. Otherwise the title is the invariant-format
    /// "yyyy-MM-dd HH:mm" time plus the localized word for the session kind.
    /// </summary>
    public static string TitleFor(string? title, SessionKind kind, UiLanguage language, DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(title)) return title.Trim();
        return now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " "
            + Localizer.In(language, kind == SessionKind.Lesson ? "课堂" : "会议");
    }
    UiLanguage documentLanguage;
    public UiLanguage DocumentLanguage
    {
        get => documentLanguage;
        // Undefined values become the default, including the -1 that the JSON converter returns
        // for unknown input.
        init => documentLanguage = Enum.IsDefined(value) ? value : default;
    }
    /// <summary>
    /// The default uses local time at construction; a title in loaded JSON replaces it.
    /// </summary>
    public string Title { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + Localizer.T("会议");
    [JsonIgnore]
    public long ContentRevision { get; private set; }
    public List<MeetingEntry> Entries { get; init; } = [];
    public MinutesState? MinutesState { get; set; }
    public string? Minutes { get; set; }
    public string? MinutesError { get; set; }
    public string? MinutesModel { get; set; }
    public DateTimeOffset? MinutesCreatedAt { get; set; }
    public bool Recovered { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DateTimeOffset>? Bookmarks { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TokenUsage? Usage { get; set; }

    public void Record(CaptionLine line, MeetingChannel channel, MeetingTrack track,
        Guid stream, string? languageCode = null, string? text = null)
    {
        var id = $"{stream:D}/{channel}/{track}/{line.Id}";
        var next = new MeetingEntry
        {
            Id = id, Channel = channel, Track = track, StreamID = stream,
            Time = line.Time, Text = text ?? line.Text, IsFinal = line.IsFinal,
            Interrupted = line.Interrupted, LanguageCode = languageCode,
            ResponseID = line.ResponseID, Speaker = line.Speaker
        };
        // Captions are updated repeatedly under the same line id, so an existing entry is merged
        // instead of adding a duplicate.
        var index = Entries.FindIndex(x => x.Id == id);
        if (index >= 0)
        {
            // A non-final entry is replaced whole. A final entry keeps its text and can only gain
            // the interrupted flag.
            if (!Entries[index].IsFinal) Entries[index] = next;
            else if (next.Interrupted) Entries[index].Interrupted = true;
            // Keeps a speaker already set and fills it only when it is missing.
            Entries[index].Speaker ??= next.Speaker;
        }
        else if (line.Text.Length > 0) Entries.Add(next);
        ContentRevision++;
    }

    public void InterruptResponse(JsonElement message, Guid stream)
    {
        foreach (var entry in Entries.Where(x => x.StreamID == stream
            && x.Track == MeetingTrack.Translation))
        {
            // Rejoining every segment after the third keeps line ids that themselves contain '/'.
            var lineId = string.Join("/", entry.Id.Split('/').Skip(3));
            if (ResponseOutcome.Affects(lineId, entry.ResponseID, message)) entry.Interrupted = true;
        }
        ContentRevision++;
    }

    public void Interrupt(Guid stream)
    {
        // Only entries of this stream that are not yet final are flagged; final ones keep their
        // state.
        foreach (var entry in Entries.Where(x => x.StreamID == stream && !x.IsFinal))
            entry.Interrupted = true;
        ContentRevision++;
    }

    public void End(bool recovered = false)
    {
        Recovered = recovered;
        // When recovered, the end time is the latest entry time, or StartedAt if there are no
        // entries. Otherwise it is the current time.
        EndedAt = recovered
            ? Entries.Select(x => x.Time).DefaultIfEmpty(StartedAt).Max()
            : DateTimeOffset.UtcNow;
        // Captions still unconfirmed at the end are marked interrupted so exports flag them.
        foreach (var entry in Entries.Where(x => !x.IsFinal)) entry.Interrupted = true;
        ContentRevision++;
    }

    /// <summary>
    /// OrderBy is stable, so entries with equal times keep their insertion order.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<MeetingEntry> OrderedEntries => Entries.OrderBy(x => x.Time);

    /// Interleave bookmarks with entries by time. A null entry stands for a
    /// bookmark.
    public IEnumerable<(MeetingEntry? Entry, DateTimeOffset Time)> Timeline()
    {
        // Null Bookmarks count as none, and the marks are sorted so they can be dequeued in time
        // order.
        var marks = new Queue<DateTimeOffset>((Bookmarks ?? []).Order());
        foreach (var entry in OrderedEntries)
        {
            // The <= places a bookmark with the same time as an entry before that entry. Marks
            // later than the last entry come out after the loop.
            while (marks.Count > 0 && marks.Peek() <= entry.Time)
                yield return (null, marks.Dequeue());
            yield return (entry, entry.Time);
        }
        while (marks.Count > 0) yield return (null, marks.Dequeue());
    }

    [JsonIgnore]
    public string TranscriptText => TranscriptIn(Localizer.Language);
    public static string Clock(DateTimeOffset time) =>
        time.ToLocalTime().ToString("HH':'mm':'ss", CultureInfo.InvariantCulture);

    public string TranscriptIn(UiLanguage language)
    {
        // Only entries advance the counter, so bookmarks get no number. D6 pads the first entry to
        // R000001.
        var index = 0;
        return string.Join("\n\n", Timeline().Select(item => item.Entry is { } entry
            ? $"[R{++index:D6}] [{Clock(entry.Time)}] {entry.LabelIn(language)}"
                + ((entry.Interrupted || !entry.IsFinal) ? " [" + Localizer.In(language, "未完整确认") + "]" : "")
                + "\n" + entry.Text
            : "[★] [" + Clock(item.Time) + "] " + Localizer.In(language, "用户标记：此处需要回看")));
    }

    /// <summary>
    /// Built in order: title, start, end or an in-progress note, a recovery note, a summary heading
    /// by session kind, the minutes or a placeholder, then a transcript heading. A speaker note
    /// follows when any entry has a speaker, and last the transcript in DocumentLanguage.
    /// </summary>
    [JsonIgnore]
    public string Markdown => "# " + Title + "\n\n" + Localizer.In(DocumentLanguage, "开始：{0}",
        StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
        + "\n\n" + Localizer.In(DocumentLanguage, "结束：{0}", EndedAt?.ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            ?? Localizer.In(DocumentLanguage, "进行中")) + "\n\n"
        + (Recovered ? Localizer.In(DocumentLanguage, "应用退出或中断后恢复；末尾可能不完整。") + "\n\n" : "")
        + "## " + Localizer.In(DocumentLanguage, EffectiveKind == SessionKind.Lesson ? "课堂笔记" : "会议纪要")
        + "\n\n" + (Minutes ?? Localizer.In(DocumentLanguage, "尚未生成，可在听译中查看或重试。")) + "\n\n## "
        + Localizer.In(DocumentLanguage, "全部原文与译文")
        + "\n\n" + (Entries.Any(x => x.Speaker.HasValue)
            ? Localizer.In(DocumentLanguage, "说话人编号由服务自动估计，每次暂停后重新编号，不代表具体身份；原文与译文是同一内容的不同记录，不代表两次发言。") + "\n\n" : "")
        + TranscriptIn(DocumentLanguage) + "\n";
}

public static class DocumentJson
{
    /// <summary>
    /// Writes UTC with second precision and a trailing Z, so the offset and fractional seconds are
    /// lost. Reads any string that parses under the invariant culture.
    /// </summary>
    sealed class ISODateConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTimeOffset.Parse(reader.GetString()!, CultureInfo.InvariantCulture);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }

    sealed class UiLanguageConverter : JsonConverter<UiLanguage>
    {
        public override UiLanguage Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    var name = reader.GetString();
                    // A case-insensitive defined name comes first, then a language code via
                    // FromCode, and otherwise -1. Numeric strings that parse but are undefined
                    // fall through as well.
                    return Enum.TryParse<UiLanguage>(name, true, out var value) && Enum.IsDefined(value)
                        ? value
                        : UiLanguages.FromCode(name) ?? (UiLanguage)(-1);
                // Numbers are taken only when they name a defined value.
                case JsonTokenType.Number
                    when reader.TryGetInt32(out var id) && Enum.IsDefined((UiLanguage)id):
                    return (UiLanguage)id;
                default:
                    // Skip consumes a whole object or array so the reader stays in position for
                    // the next property.
                    reader.Skip();
                    return (UiLanguage)(-1);
            }
        }

        /// <summary>
        /// Writes the camelCase enum name.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, UiLanguage value,
            JsonSerializerOptions options) => writer.WriteStringValue(
                JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
    }

    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        // Converters are checked in list order, so this one handles UiLanguage before the general
        // enum converter. Other enums are read and written as camelCase names and still accept
        // integers.
        options.Converters.Add(new UiLanguageConverter());
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        options.Converters.Add(new ISODateConverter());
        return options;
    }
}

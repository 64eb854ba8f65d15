/*
 * Folds the streamed JSON events of a realtime speech service into two caption lists, one for
 * original speech and one for translation, and joins them into rows that each pair a source
 * sentence with its translation. Begin opens a new stream, and Receive then turns each event into
 * a line update and returns a copy of that line. SetTime and the two interrupt methods mark lines
 * after the fact. Revision goes up on every change, so callers can tell that the lists changed.
 * VocabularySelection.Capture reads Segments to attach both sentences of a pair to a captured
 * phrase.
 */
using System.Text.Json;

namespace ListenTranslate.Core;

public sealed class Transcript
{
    /// <summary>
    /// Together with seenOrder this forms a bounded window of recent event ids for dropping
    /// duplicates; the queue keeps arrival order so the oldest id can be taken out of the set.
    /// </summary>
    private readonly HashSet<string> seen = [];
    private readonly Queue<string> seenOrder = new();
    /// <summary>
    /// These three maps hold provider ids, which only mean something within one stream, so Begin
    /// clears them every time.
    /// </summary>
    private readonly Dictionary<string, int> speakerNumbers = [];
    private readonly Dictionary<string, int> speakerOfItem = [];
    private readonly Dictionary<string, string> sourceOfItem = [];
    /// <summary>
    /// Keyed by stream because Begin keeps this map when the record is the same, so item ids from
    /// earlier streams must not collide with new ones.
    /// </summary>
    private readonly Dictionary<(int Stream, string Id), string> originalOfTranslation = [];
    public List<CaptionLine> Original { get; } = [];
    public List<CaptionLine> Translation { get; } = [];
    public int Revision { get; private set; }
    private Guid record;
    /// <summary>
    /// Raised by every Begin; lines from earlier streams of the same record stay in the lists but
    /// are left out of CurrentLines and of the id lookups in Receive.
    /// </summary>
    private int stream;
    private string? target;
    private string? configuredSource;

    public IEnumerable<(CaptionLine Line, MeetingTrack Track)> CurrentLines =>
        Original.Where(x => x.Stream == stream).Select(x => (x, MeetingTrack.Original))
        .Concat(Translation.Where(x => x.Stream == stream).Select(x => (x, MeetingTrack.Translation)));
    /// <summary>
    /// Skip(1).Any() is true once a second distinct non-null speaker number appears in any stream.
    /// </summary>
    public bool HasMultipleSpeakers => Original.Concat(Translation).Select(x => x.Speaker).OfType<int>().Distinct().Skip(1).Any();

    /// <summary>
    /// The lists survive a repeated recordId, so a resumed record keeps its history under older
    /// stream numbers.
    /// </summary>
    public void Begin(Guid recordId, string? translationLanguage = null, string? sourceLanguage = null)
    {
        if (recordId != record)
        {
            Original.Clear();
            Translation.Clear();
            originalOfTranslation.Clear();
            record = recordId;
        }
        ++stream;
        seen.Clear();
        seenOrder.Clear();
        target = translationLanguage;
        // A blank or "auto" source means the language is unknown, so new original lines start with
        // no Language until a detected one arrives.
        configuredSource = string.IsNullOrWhiteSpace(sourceLanguage) || sourceLanguage == "auto" ? null : sourceLanguage.Trim();
        speakerNumbers.Clear();
        speakerOfItem.Clear();
        sourceOfItem.Clear();
        ++Revision;
    }

    /// <summary>
    /// Returns a copy of the changed line and its track, or null for duplicates, bookkeeping events
    /// and events it ignores.
    /// </summary>
    public (CaptionLine Line, MeetingTrack Track)? Receive(JsonElement message)
    {
        var type = JsonFields.String(message, "type") ?? "";
        var eventId = JsonFields.String(message, "event_id");
        if (eventId is not null)
        {
            if (!seen.Add(eventId)) return null;
            seenOrder.Enqueue(eventId);
            // After 3000 newer ids the oldest is forgotten, so a duplicate that arrives that late
            // is processed again.
            if (seenOrder.Count > 3000) seen.Remove(seenOrder.Dequeue());
        }
        if (type == "input_audio_buffer.speech_started" &&
            JsonFields.String(message, "item_id") is { } audioItem &&
            Identifier(JsonFields.Child(message, "speaker_id")) is { } providerSpeaker)
        {
            // Numbers follow the order of first appearance as the current maximum plus one, so the
            // first speaker gets 1 and the second gets 2; lines that arrived before this event are
            // then backfilled.
            if (!speakerNumbers.TryGetValue(providerSpeaker, out var number))
                speakerNumbers[providerSpeaker] = number = speakerNumbers.Count == 0 ? 1 : speakerNumbers.Values.Max() + 1;
            speakerOfItem[audioItem] = number;
            foreach (var caption in Original.Where(x => x.Stream == stream && x.Id == audioItem)) caption.Speaker = number;
            foreach (var caption in Translation.Where(x => x.Stream == stream &&
                sourceOfItem.GetValueOrDefault(x.Id) == audioItem)) caption.Speaker = number;
            ++Revision;
            return null;
        }
        var item = JsonFields.Child(message, "item");
        // previous_item_id may sit at the top level or inside item; an explicit link is written to
        // both maps and replaces any guess that Pair made.
        if (JsonFields.String(item, "id") is { } newItem &&
            (JsonFields.String(message, "previous_item_id") ?? JsonFields.String(item, "previous_item_id")) is {} previous)
        {
            sourceOfItem[newItem] = previous;
            originalOfTranslation[(stream, newItem)] = previous;
            if (speakerOfItem.TryGetValue(previous, out var number))
                foreach (var caption in Translation.Where(x => x.Stream == stream && x.Id == newItem)) caption.Speaker = number;
            ++Revision;
            return null;
        }
        var original = type.StartsWith("conversation.item.input_audio_transcription.", StringComparison.Ordinal);
        var translated = type.StartsWith("response.text.", StringComparison.Ordinal) ||
                         type.StartsWith("response.audio_transcript.", StringComparison.Ordinal);
        var id = JsonFields.String(message, "item_id") ?? JsonFields.String(message, "response_id");
        // && binds tighter than ||, so an event is dropped if it is neither kind of text, if it
        // has failed, or if it has no item or response id.
        if (!original && !translated || type.EndsWith("failed", StringComparison.Ordinal) || id is null) return null;
        var lines = original ? Original : Translation;
        var line = lines.Find(x => x.Id == id && x.Stream == stream);
        // Final lines are frozen, so late events for them change nothing.
        if (line?.IsFinal == true)
            return null;
        if (line is null)
        {
            // Pairing is guessed only once, when the line is first created and before it is added.
            Pair(id, original);
            line = new(id) { Stream = stream, Language = original ? configuredSource : target };
            lines.Add(line);
        }
        line.ResponseID = JsonFields.String(message, "response_id") ?? line.ResponseID;
        if (type.EndsWith(".delta", StringComparison.Ordinal)) line.Stable += JsonFields.String(message, "delta");
        else if (type.EndsWith(".text", StringComparison.Ordinal))
        {
            var text = JsonFields.String(message, "text") ?? "";
            // A full text that extends the current stable text replaces it, and anything else is
            // appended: Stable "Hel" with text "Hello" gives "Hello", while Stable "Hello" with "
            // world" gives "Hello world".
            if (text.Length > 0) line.Stable = text.StartsWith(line.Stable, StringComparison.Ordinal) ? text : line.Stable + text;
            line.Provisional = JsonFields.String(message, "stash") ?? "";
        }
        else if (type.EndsWith(".done", StringComparison.Ordinal) ||
                 type.EndsWith(".completed", StringComparison.Ordinal))
        {
            // The final transcript wins, then the text field, then the text built up so far.
            line.Stable = JsonFields.String(message, "transcript") ?? JsonFields.String(message, "text") ?? line.Stable;
            line.Provisional = "";
            line.IsFinal = true;
        }
        if (original)
        {
            if (speakerOfItem.TryGetValue(id, out var number)) line.Speaker = number;
            // A detected language overrides the configured one; "auto" is ignored.
            if (JsonFields.String(message, "language")?.Trim() is { Length: > 0 } detected && detected != "auto") line.Language = detected;
        }
        else if (sourceOfItem.TryGetValue(id, out var source) && speakerOfItem.TryGetValue(source, out var speaker))
            line.Speaker = speaker;
        // Keeps the newest 200 lines per list across all streams; the dropped lines also disappear
        // from Segments.
        if (lines.Count > 200) lines.RemoveRange(0, lines.Count - 200);
        ++Revision;
        // A with-copy, so later changes to the stored line do not alter the returned value.
        return (line with { }, original ? MeetingTrack.Original : MeetingTrack.Translation);
    }

    /// <summary>
    /// Marks translation lines of the current stream for which ResponseOutcome.Affects returns
    /// true.
    /// </summary>
    public void InterruptResponse(JsonElement message)
    {
        foreach (var line in Translation.Where(x => x.Stream == stream &&
            ResponseOutcome.Affects(x.Id, x.ResponseID, message)))
            line.Interrupted = true;
        ++Revision;
    }

    public void Interrupt()
    {
        // Unlike InterruptResponse, this reaches unfinished lines of every stream.
        foreach (var line in Original.Concat(Translation).Where(x => !x.IsFinal)) line.Interrupted = true;
        ++Revision;
    }

    /// <summary>
    /// Pairs by order when there is no explicit link. A new original goes to the first translation
    /// of this stream that has no source yet. A new translation takes the first unclaimed original
    /// after the last claimed one: with originals A, B, C and only A claimed, it gets B.
    /// </summary>
    private void Pair(string id, bool original)
    {
        if (original)
        {
            if (Translation.Find(x => x.Stream == stream && !originalOfTranslation.ContainsKey((stream, x.Id))) is {} pendingTranslation)
                originalOfTranslation[(stream, pendingTranslation.Id)] = id;
            return;
        }
        if (originalOfTranslation.ContainsKey((stream, id))) return;
        var claimed = originalOfTranslation.Where(x => x.Key.Stream == stream).Select(x => x.Value).ToHashSet();
        var afterLastClaimed = Original.FindLastIndex(x => x.Stream == stream && claimed.Contains(x.Id)) + 1;
        if (Original.Skip(afterLastClaimed).FirstOrDefault(x => x.Stream == stream && !claimed.Contains(x.Id)) is { } pending)
            originalOfTranslation[(stream, id)] = pending.Id;
    }

    /// <summary>
    /// Gives one row per original, with at most one translation. A translation whose source is
    /// unknown, no longer in the list, or already taken becomes its own "t-" row, placed before the
    /// first row with a later Time, or at the end if there is none.
    /// </summary>
    public IReadOnlyList<TranscriptSegment> Segments
    {
        get
        {
            var originalKeys = Original.Select(x => (x.Stream, x.Id)).ToHashSet();
            var byOriginal = new Dictionary<(int Stream, string Id), CaptionLine>();
            var unpaired = new List<CaptionLine>();
            foreach (var translation in Translation)
            {
                if (!originalOfTranslation.TryGetValue((translation.Stream, translation.Id), out var id) ||
                    !originalKeys.Contains((translation.Stream, id)) || !byOriginal.TryAdd((translation.Stream, id), translation))
                    unpaired.Add(translation);
            }
            var list = Original.Select(x => new TranscriptSegment(x.Id, x, byOriginal.GetValueOrDefault((x.Stream, x.Id),
                default))).ToList();
            foreach (var line in unpaired)
            {
                var index = list.FindIndex(x => x.Time > line.Time);
                list.Insert(index < 0 ? list.Count : index, new("t-" + line.Id, null, line));
            }
            return list;
        }
    }

    public void SetTime(DateTimeOffset time, string lineId)
    {
        // An original and a translation can share an id, so both get the time.
        foreach (var line in Original.Concat(Translation).Where(x => x.Stream == stream && x.Id == lineId))
            line.Time = time;
        ++Revision;
    }

    /// <summary>
    /// Numeric ids become their raw text, so the number 2 and the string "2" map to the same
    /// speaker.
    /// </summary>
    public static string? Identifier(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when value.GetString() is {} text && text.Length > 0 => text,
        JsonValueKind.Number => value.GetRawText(),
        _ => null
    };
}

public sealed record VocabularySelection
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; init; } = "";
    public string Sentence { get; init; } = "";
    public MeetingTrack Track { get; init; }
    public string? LanguageCode { get; init; }
    public Guid? RecordId { get; init; }
    public string? LineId { get; init; }
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool IsProvisional { get; init; }
    public string? OriginalSentence { get; init; }
    public string? TranslatedSentence { get; init; }

    public void Validate()
    {
        // Throws VocabularyException with a bilingual message for an empty Id, blank Text or
        // Sentence, Text over 500 characters, an undefined Track, or any sentence over 12000
        // characters.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Text) || Text.Length > 500 ||
            string.IsNullOrWhiteSpace(Sentence) || !Enum.IsDefined(Track) ||
            new[] { Sentence, OriginalSentence, TranslatedSentence }.Any(x => x?.Length > 12000))
            throw new VocabularyException(VocabularyText.Get("请选择 500 字以内的表达，并保留当前句子上下文。",
                "Select an expression up to 500 characters with its sentence context."));
    }

    public static VocabularySelection Capture(Transcript transcript, CaptionLine line, MeetingTrack track, Guid? recordId,
        string? fallbackLanguage, bool traditional, string? lane = null)
    {
        var original = track == MeetingTrack.Original;
        var segment = transcript.Segments.FirstOrDefault(x => original ? x.Original == line : x.Translation == line);
        var language = line.LanguageOr(original, fallbackLanguage);
        var displayed = ChineseScript.Display(line.Text, language, traditional);
        return new()
        {
            Text = displayed,
            Sentence = displayed,
            Track = track,
            LanguageCode = language,
            RecordId = recordId,
            LineId = $"{(lane is null ? "" : lane + "/")}{line.Stream}/{line.Id}",
            IsProvisional = !line.IsFinal || line.Interrupted,
            OriginalSentence = segment?.Original is { } source ? ChineseScript.Display(source.Text, source.Language, traditional) : null,
            TranslatedSentence = segment?.Translation is { } translatedLine
                ? ChineseScript.Display(translatedLine.Text, translatedLine.Language ?? fallbackLanguage, traditional) : null
        };
    }
}

public sealed record VocabularyPronunciation(string Text, string System);

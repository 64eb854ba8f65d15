/*
 * Holds live translation settings as an immutable record and turns them into service addresses and
 * a realtime session setup message. Validate checks the notes settings first. It then
 * resolves the live endpoint, which for the default provider rejects an unknown model, an
 * undefined region or a malformed workspace. Last, it checks the caption, speech and source
 * languages against choice lists that depend on the provider and model. SessionUpdate runs that
 * validation before it builds the payload, and ConfirmsTarget and ConfirmsClone read the server's
 * reply back through the JsonFields helpers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ListenTranslate.Core;

public sealed record TranslationConfiguration
{
    /// <summary>
    /// Order matters: index 0 is the default Model and the language list used for OpenAI
    /// non-translation models, and index 1 supplies their source list.
    /// </summary>
    public static readonly string[] Models =
    {
        "qwen3.8-livetranslate-flash-realtime",
        "qwen3.5-livetranslate-flash-realtime",
        "qwen3-livetranslate-flash-realtime"
    };
    public static readonly string[] SummaryModels = { "qwen-plus", "qwen-flash" };
    public ServiceRegion Region { get; init; } = ServiceRegion.Beijing;
    public string Workspace { get; init; } = "";
    public string Model { get; init; } = Models[0];
    public string IncomingSource { get; init; } = "auto";
    public string OutgoingSource { get; init; } = "auto";
    public string CaptionLanguage { get; init; } = "zh";
    public string SpeechLanguage { get; init; } = "en";
    public string SummaryModel { get; init; } = SummaryModels[0];
    /// <summary>
    /// Any SummaryModel not in SummaryModels, including null or empty, falls back to the first
    /// entry.
    /// </summary>
    public string EffectiveSummaryModel => SummaryModels.Contains(SummaryModel) ? SummaryModel : SummaryModels[0];
    readonly LiveProvider liveProvider;
    /// <summary>
    /// An undefined numeric value, such as one read from stored JSON, is replaced by the enum's
    /// default instead of being kept.
    /// </summary>
    public LiveProvider LiveProvider { get => liveProvider; init => liveProvider = Enum.IsDefined(value) ? value : default; }
    public string OpenAIModel { get; init; } = OpenAIModels.FallbackRealtime[0];
    readonly NotesProvider notesProvider;
    /// <summary>
    /// Out-of-range values collapse to the default provider, just as for LiveProvider.
    /// </summary>
    public NotesProvider NotesProvider { get => notesProvider; init => notesProvider = Enum.IsDefined(value) ? value : default; }
    public string NotesEndpoint { get; init; } = "";
    public string NotesModel { get; init; } = "";
    /// <summary>
    /// For OpenAI a blank NotesModel becomes a fixed default, and any other value is trimmed. For
    /// Compatible the trimmed value may be empty, which Validate rejects. Every other
    /// provider uses EffectiveSummaryModel.
    /// </summary>
    [JsonIgnore]
    public string NotesModelName => NotesProvider switch
    {
        NotesProvider.OpenAI => string.IsNullOrWhiteSpace(NotesModel) ? OpenAIRealtime.DefaultNotesModel : NotesModel.Trim(),
        NotesProvider.Compatible => (NotesModel ?? "").Trim(),
        _ => EffectiveSummaryModel
    };
    /// <summary>
    /// Throws on the first problem found. The notes check runs first, then the live endpoint, and
    /// the language checks last, so a bad host setting is reported before any language mismatch.
    /// </summary>
    public void Validate()
    {
        if (NotesProvider == NotesProvider.Compatible)
        {
            // The result is discarded; the call only runs ChatCompletionsURL's checks on
            // NotesEndpoint.
            MinutesEndpoint();
            if (string.IsNullOrWhiteSpace(NotesModel)) { throw new InvalidOperationException(Localizer.T("请填写笔记服务的模型名称。")); }
        }
        // Called for its checks only: for the default provider this reaches QwenHost and its
        // model, region and workspace checks, while for OpenAI it does not.
        Endpoint();
        // Only changes which message is shown; the lists checked are the same properties either
        // way.
        var openAITranslation = LiveProvider == LiveProvider.OpenAI && OpenAIModels.IsTranslation(OpenAIModel);
        if (!CaptionChoices.Any(x => x.Code == CaptionLanguage))
            throw new InvalidOperationException(
                openAITranslation ? Localizer.T("OpenAI 翻译模型只能译成 13 种语言，请换一种字幕语言。")
                                  : Localizer.T("当前模型不支持所选字幕语言，请重新选择。"));
        if (!SpeechChoices.Any(x => x.Code == SpeechLanguage))
            throw new InvalidOperationException(openAITranslation
                ? Localizer.T("OpenAI 翻译模型只能译成 13 种语言，请换一种译音语言。")
                : Localizer.T("当前模型不支持所选译音语言，请重新选择支持语音输出的语言。"));
        // Both directions are checked against the same SourceChoices list.
        foreach (var source in new[] { IncomingSource, OutgoingSource })
            if (!SourceChoices.Any(x => x.Code == source))
                throw new InvalidOperationException(openAITranslation
                    ? Localizer.T("OpenAI 翻译模型会自动识别说话语言，请把输入语言设为自动识别。")
                    : Localizer.T("当前模型使用自动识别；手动指定说话语言请选择 Qwen 3.5。"));
    }
    /// <summary>
    /// For OpenAI, translation models are limited to translationTargets, while other OpenAI models
    /// borrow the language list of Models[0]. The default provider uses the list for its own Model.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<TranslationLanguage> CaptionChoices => LiveProvider == LiveProvider.OpenAI ? !OpenAIModels.IsTranslation(OpenAIModel) ? Languages.Supported(Models[0], false) : translationTargets : Languages.Supported(Model ?? "", false);
    [JsonIgnore]
    public IReadOnlyList<TranslationLanguage> SpeechChoices => LiveProvider == LiveProvider.OpenAI ? !OpenAIModels.IsTranslation(OpenAIModel) ? Languages.Supported(Models[0], true) : translationTargets : Languages.Supported(Model ?? "", true);
    /// <summary>
    /// An OpenAI translation model allows only the automatic choice, so any fixed source language
    /// fails validation.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<TranslationLanguage> SourceChoices =>
        LiveProvider == LiveProvider.OpenAI ? !OpenAIModels.IsTranslation(OpenAIModel) ? Languages.Sources(Models[1]) : [Languages.AutomaticChoice] : Languages.Sources(Model ?? "");
    /// <summary>
    /// The choice lists are evaluated on the current instance, not the copy. Each field keeps its
    /// value when it appears in those lists and otherwise resets to zh, en or auto.
    /// </summary>
    public TranslationConfiguration NormalizedLanguages() => this with
    {
        SummaryModel = EffectiveSummaryModel,
        CaptionLanguage = CaptionChoices.Any(x => x.Code == CaptionLanguage) ? CaptionLanguage : "zh",
        SpeechLanguage = SpeechChoices.Any(x => x.Code == SpeechLanguage) ? SpeechLanguage : "en",
        IncomingSource = SourceChoices.Any(x => x.Code == IncomingSource) ? IncomingSource : "auto",
        OutgoingSource = SourceChoices.Any(x => x.Code == OutgoingSource) ? OutgoingSource : "auto"
    };
    /// <summary>
    /// Only the qwen3.8- prefix counts, so qwen3.5 and qwen3 models use the older session layout.
    /// </summary>
    public bool IsNewProtocol => Model?.StartsWith("qwen3.8-", StringComparison.Ordinal) == true;
    /// <summary>
    /// Each target code is mapped to its Languages.All entry, and codes with no entry are dropped
    /// because OfType discards the null results.
    /// </summary>
    static readonly IReadOnlyList<TranslationLanguage> translationTargets = OpenAITranslation.Targets.Select(code => Languages.All.FirstOrDefault(x => x.Code == code)).OfType<TranslationLanguage>().ToArray();
    public Uri Endpoint(bool minutes = false)
    {
        if (!minutes)
        {
            if (LiveProvider == LiveProvider.OpenAI)
                return OpenAIRealtime.Endpoint(OpenAIModel);
            // The model name is escaped into the query string after QwenHost has confirmed that it
            // is one of Models.
            return new($"wss://{QwenHost()}/api-ws/v1/realtime?model={Uri.EscapeDataString(Model)}");
        }
        return MinutesEndpoint();
    }
    /// <summary>
    /// OpenAI uses a fixed address, Compatible derives one from NotesEndpoint, and the default
    /// provider uses the same host as the realtime socket.
    /// </summary>
    public Uri MinutesEndpoint() => NotesProvider switch
    {
        NotesProvider.OpenAI => new("https://api.openai.com/v1/chat/completions"),
        NotesProvider.Compatible => ChatCompletionsURL(NotesEndpoint),
        _ => new($"https://{QwenHost()}/compatible-mode/v1/chat/completions")
    };
    string QwenHost()
    {
        // Only the default provider reaches this check, and it also guards the Model passed into
        // the realtime address.
        if (!Models.Contains(Model)) throw new InvalidOperationException(Localizer.T("请选择受支持的翻译模型。"));
        if (!Enum.IsDefined(Region)) throw new InvalidOperationException(Localizer.T("请选择有效的服务地域。"));
        var space = (Workspace ?? "").Trim();
        // The workspace must start with a letter or digit and be at most 128 characters of
        // letters, digits and hyphens, so it cannot inject dots or slashes into the host name.
        if (space.Length > 0 && !Regex.IsMatch(space, "^[A-Za-z0-9][A-Za-z0-9-]{0,127}$"))
            throw new InvalidOperationException(Localizer.T("业务空间 ID 只能包含字母、数字和连字符。"));
        // A non-empty workspace becomes the first label of a region-specific host. An empty
        // workspace uses the shared host for the region.
        if (space.Length > 0) return space + (Region == ServiceRegion.Beijing ? ".cn-beijing.maas.aliyuncs.com" : ".ap-southeast-1.maas.aliyuncs.com");
        return Region == ServiceRegion.Beijing ? "dashscope.aliyuncs.com" : "dashscope-intl.aliyuncs.com";
    }

    public static Uri ChatCompletionsURL(string baseUrl)
    {
        // Null or blank input and relative paths are rejected here, before any scheme check.
        if (!Uri.TryCreate((baseUrl ?? "").Trim(), UriKind.Absolute, out var root) || root.Host.Length == 0)
            throw new InvalidOperationException(Localizer.T("请填写笔记服务的接口地址，例如 https://api.deepseek.com/v1。"));
        // Plain HTTP is allowed only for loopback hosts. Uri.Host keeps the brackets of an IPv6
        // literal, so "[::1]" matches.
        bool safe = root.Scheme == Uri.UriSchemeHttps || (root.Scheme == Uri.UriSchemeHttp && root.Host is "localhost" or "127.0.0.1" or "[::1]");
        if (!safe) throw new InvalidOperationException(Localizer.T("笔记服务的接口地址必须使用 HTTPS（本机服务除外）。"));
        var path = root.AbsolutePath.TrimEnd('/');
        // Tolerate either a versioned base URL or the exact chat/completions
        // endpoint for gateways copied from provider documentation.
        if (!path.EndsWith("/chat/completions", StringComparison.Ordinal))
            path += "/chat/completions";
        // Only the authority and the adjusted path are kept, so a query or fragment is dropped.
        // For example, a base path "/v1/" becomes "/v1/chat/completions".
        if (!Uri.TryCreate(root.GetLeftPart(UriPartial.Authority) + path, UriKind.Absolute, out var uri))
            throw new InvalidOperationException(Localizer.T("无法生成笔记服务的接口地址。"));
        return uri;
    }

    public Dictionary<string, object?> SessionUpdate(JsonElement created, bool outgoing, bool ownVoice, IReadOnlyDictionary<string, string>? glossary = null, bool speakerDetection = false)
    {
        // Throws before any payload is built if the settings would be refused.
        Validate();
        var cloneVoice = outgoing && ownVoice;
        // The qwen3.5 model does not match, because its name continues "qwen3.5-" rather than
        // "qwen3-".
        var legacy = Model.StartsWith("qwen3-livetranslate", StringComparison.Ordinal);
        // A cloned voice always uses "default". Otherwise outgoing speech gets Ethan on the qwen3
        // model and Raymond on the others, and incoming captions get Cherry or Tina.
        var voice = cloneVoice ? "default" : outgoing ? legacy ? "Ethan" : "Raymond" : legacy ? "Cherry" : "Tina";
        string[] modalities = outgoing ? ["text", "audio"] : ["text"];
        var translation = new Dictionary<string, object?> { ["language"] = outgoing ? SpeechLanguage : CaptionLanguage };
        // The glossary is attached only to incoming captions, and only when it has at least one
        // entry.
        if (!outgoing && glossary is { Count: > 0 })
            translation["corpus"] = new Dictionary<string, object?> { ["phrases"] = glossary };
        var session = new Dictionary<string, object?>
        {
            ["translation"] = translation,
            ["enable_voice_clone"] = cloneVoice
        };
        if (cloneVoice)
            session["voice_clone_options"] = new { frequency = "once" };
        // The nested audio layout applies when the created session already uses it, or no longer reports the older modalities field.
        var newProtocol = IsNewProtocol && (created.Has("audio") || created.Has("output_modalities") || !created.Has("modalities"));
        if (newProtocol)
        {
            session["output_modalities"] = modalities;
            // Input is 16 kHz PCM and output is 24 kHz PCM, and speaker detection is added only
            // when requested.
            var input = speakerDetection
                ? (object)new { format = new { type = "pcm", sample_rate = 16000 }, turn_detection = new { type = "speaker_detection" } }
                : new { format = new { type = "pcm", sample_rate = 16000 } };
            session["audio"] = new
            {
                input,
                output = new { format = new { type = "pcm", sample_rate = 24000 }, voice }
            };
        }
        else
        {
            session["modalities"] = modalities;
            session["voice"] = voice;
            session["input_audio_format"] = "pcm";
            session["output_audio_format"] = "pcm";
            session["sample_rate"] = 16000;
            // The transcription language is sent only for a fixed source, so auto leaves
            // recognition to the server.
            var transcription = new Dictionary<string, object?> { ["model"] = "qwen3-asr-flash-realtime" };
            var sourceCode = outgoing ? OutgoingSource : IncomingSource;
            if (sourceCode != "auto") transcription["language"] = sourceCode;
            session["input_audio_transcription"] = transcription;
            // speaker_detection is a 3.8-only control; other models keep server VAD.
            session["turn_detection"] = speakerDetection && IsNewProtocol
                ? new { type = "speaker_detection" }
                : new { type = "server_vad", threshold = 0.2, silence_duration_ms = 500 };
            // Older models get same-language skipping for Chinese or English targets; audio is skipped only for incoming captions.
            var target = outgoing ? SpeechLanguage : CaptionLanguage;
            if (!IsNewProtocol && (target == "zh" || target == "en"))
                translation["same_language_skip_options"] = new
                {
                    skip_text = false,
                    skip_audio = !outgoing
                };
        }
        // A fresh GUID is generated for each call, so two updates never share an event_id.
        return new() { ["event_id"] = Guid.NewGuid().ToString(), ["type"] = "session.update", ["session"] = session };
    }
    /// <summary>
    /// If the reply lacks translation.language, String returns null and the check fails.
    /// </summary>
    public bool ConfirmsTarget(JsonElement session, bool outgoing)
        => session.Child("translation").String("language") == (outgoing ? SpeechLanguage : CaptionLanguage);
    /// <summary>
    /// Both conditions must hold: the flag must be the JSON literal true and the frequency exactly
    /// "once", matching what SessionUpdate sends.
    /// </summary>
    public static bool ConfirmsClone(JsonElement session)
        => session.Child("enable_voice_clone").ValueKind == JsonValueKind.True
           && session.Child("voice_clone_options").String("frequency") == "once";
}

/// Lookup helpers for `JsonElement` that tolerate absent properties and kind mismatches.
public static class JsonFields
{
    public static bool Has(this JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out _);
    /// <summary>
    /// Returns a default JsonElement, whose ValueKind is Undefined, for a missing key or a
    /// non-object, so chained lookups end in null rather than throwing.
    /// </summary>
    public static JsonElement Child(this JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) ? child : default;
    /// <summary>
    /// Any non-string value, including a number or JSON null, yields null.
    /// </summary>
    public static string? String(this JsonElement value, string key)
        => value.Child(key).ValueKind == JsonValueKind.String ? value.Child(key).GetString() : null;
}

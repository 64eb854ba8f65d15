/*
 * Lists the 60 translation languages and filters them by model and mode. Each entry carries its
 * model code, Chinese and English names and an Audio flag, and ChineseScript makes a
 * traditional-script name from the Chinese one. Models whose name starts with
 * "qwen3-livetranslate" use fixed code sets instead of the Audio flag. Other models get every
 * language for text and only the 29 Audio entries for audio. "auto" is never in All, so
 * Known("auto") is false, and Name handles it separately. An unknown code is shown as the code
 * itself.
 */
namespace ListenTranslate.Core;

/// <summary>一种翻译语言：模型代码，以及中文和英文名字。</summary>
public sealed record TranslationLanguage(string Code, string Chinese, string English, bool Audio)
{
    /// <summary>按当前界面语言显示的名字。</summary>
    public string Name(UiLanguage language) => language switch
    {
        UiLanguage.TraditionalChinese => ChineseScript.ToTraditional(Chinese),
        UiLanguage.Chinese => Chinese,
        _ => English,
    };
    /// <summary>用于界面显示的名字。</summary>
    public override string ToString() => Name(Localizer.Language);
}

/// <summary>支持的翻译语言及字段可用性。</summary>
public static class Languages
{
    /// <summary>软件支持的全部目标语言。</summary>
    public static readonly IReadOnlyList<TranslationLanguage> All =
    [
        new("zh", "中文", "Chinese", true), new("en", "英语", "English", true), new("ja", "日语", "Japanese", true),
        new("ko", "韩语", "Korean", true), new("fr", "法语", "French", true), new("de", "德语", "German", true),
        new("es", "西班牙语", "Spanish", true), new("pt", "葡萄牙语", "Portuguese", true), new("ru", "俄语", "Russian", true),
        new("ar", "阿拉伯语", "Arabic", true), new("it", "意大利语", "Italian", true), new("id", "印度尼西亚语", "Indonesian", true),
        new("th", "泰语", "Thai", true), new("vi", "越南语", "Vietnamese", true), new("tr", "土耳其语", "Turkish", true),
        new("hi", "印地语", "Hindi", true), new("ms", "马来语", "Malay", true), new("nl", "荷兰语", "Dutch", true),
        new("ur", "乌尔都语", "Urdu", true), new("nb", "挪威语", "Norwegian", true), new("sv", "瑞典语", "Swedish", true),
        new("da", "丹麦语", "Danish", true), new("he", "希伯来语", "Hebrew", true), new("fi", "芬兰语", "Finnish", true),
        new("pl", "波兰语", "Polish", true), new("is", "冰岛语", "Icelandic", true), new("cs", "捷克语", "Czech", true),
        new("fil", "菲律宾语", "Filipino", true), new("fa", "波斯语", "Persian", true),
        new("yue", "粤语", "Cantonese", false), new("el", "希腊语", "Greek", false), new("af", "南非荷兰语", "Afrikaans", false),
        new("ast", "阿斯图里亚斯语", "Asturian", false), new("be", "白俄罗斯语", "Belarusian", false),
        new("bg", "保加利亚语", "Bulgarian", false), new("bn", "孟加拉语", "Bengali", false),
        new("bs", "波斯尼亚语", "Bosnian", false), new("ca", "加泰罗尼亚语", "Catalan", false),
        new("ceb", "宿务语", "Cebuano", false), new("et", "爱沙尼亚语", "Estonian", false), new("gl", "加利西亚语", "Galician", false),
        new("gu", "古吉拉特语", "Gujarati", false), new("hr", "克罗地亚语", "Croatian", false), new("hu", "匈牙利语", "Hungarian", false),
        new("jv", "爪哇语", "Javanese", false), new("kk", "哈萨克语", "Kazakh", false), new("kn", "卡纳达语", "Kannada", false),
        new("ky", "柯尔克孜语", "Kyrgyz", false), new("lv", "拉脱维亚语", "Latvian", false), new("mk", "马其顿语", "Macedonian", false),
        new("ml", "马拉雅拉姆语", "Malayalam", false), new("mr", "马拉地语", "Marathi", false), new("pa", "旁遮普语", "Punjabi", false),
        new("ro", "罗马尼亚语", "Romanian", false), new("sk", "斯洛伐克语", "Slovak", false), new("sl", "斯洛文尼亚语", "Slovenian", false),
        new("sw", "斯瓦希里语", "Swahili", false), new("tg", "塔吉克语", "Tajik", false), new("az", "阿塞拜疆语", "Azerbaijani", false),
        new("uk", "乌克兰语", "Ukrainian", false),
    ];
    /// <summary>
    /// Text targets for "qwen3-livetranslate" models. Membership alone decides, so "yue" and "el"
    /// appear even though their Audio flag is false, while codes such as "ms" are left out.
    /// </summary>
    static readonly HashSet<string> LegacyText = ["en", "zh", "ru", "fr", "de", "pt", "es", "it", "id", "ko", "ja", "vi", "th", "ar", "yue", "hi", "el", "tr"];
    /// <summary>
    /// Audio targets for those models, again ignoring the Audio flag. For example, "yue" is offered
    /// for audio output while "id", "ar" and "hi", which are flagged for audio, are not.
    /// </summary>
    static readonly HashSet<string> LegacyAudio = ["en", "zh", "ru", "fr", "de", "pt", "es", "it", "ko", "ja", "yue"];

    /// <summary>字幕模式显示完整支持列表，音频模式只显示可语音输出的部分。</summary>
    public static IReadOnlyList<TranslationLanguage> Supported(string model, bool audio = false) =>
        All.Where(x => model.StartsWith("qwen3-livetranslate", StringComparison.Ordinal) ? (audio ? LegacyAudio : LegacyText).Contains(x.Code) : !audio || x.Audio).ToArray();

    /// <summary>源语言列表，首项为自动识别；3.8 系列只保留自动识别。</summary>
    public static IReadOnlyList<TranslationLanguage> Sources(string model)
    {
        // Picker variant of auto-detect; it submits the same "auto" code as Automatic but carries
        // a longer label.
        TranslationLanguage[] automatic = [AutomaticChoice];
        // Models starting with "qwen3.8-" get no named sources, only auto-detect. Others reuse the
        // text target list, never the audio one.
        IReadOnlyList<TranslationLanguage> named = model.StartsWith("qwen3.8-", StringComparison.Ordinal) ? [] : Supported(model);
        // Auto-detect always comes first, so index 0 of the result is never a named language.
        return automatic.Concat(named).ToArray();
    }

    /// <summary>自动识别语言；支持语言列表不包含它。</summary>
    public static readonly TranslationLanguage Automatic = new("auto", "自动识别", "Auto-detect", false);
    /// <summary>面向选择列表的自动识别项，明确暗示可夹杂其他语言；提交时仍然是 <c>auto</c>。</summary>
    public static readonly TranslationLanguage AutomaticChoice = new("auto", "自动识别 · 含混合语言", "Auto-detect · mixed languages", false);

    /// <summary>按语言代码显示界面当前语言的名称。</summary>
    public static string Name(string code, UiLanguage? language = null) =>
        (code == "auto" ? Automatic : All.FirstOrDefault(x => x.Code == code))?.Name(language ?? Localizer.Language) ?? code;

    /// <summary>判断代码是否为已知语言。</summary>
    public static bool Known(string code) => code != null && All.Any(x => x.Code == code);

    /// <summary>是否从右向左排列（希伯来、阿拉伯、波斯、乌尔都）。</summary>
    public static bool IsRightToLeft(string code) => code is "ar" or "he" or "fa" or "ur";
}

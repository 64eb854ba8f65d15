/*
 * Maps each UiLanguage value to its code, native name and English name by using the value as an
 * index into three parallel arrays, and FromCode goes the other way by finding a code's index.
 * Undefined values get a fallback rather than an out-of-range index. All fixes the picker's order
 * independently of the enum's numbering.
 */
namespace ListenTranslate.Core;

/// <summary>The interface languages. The enum values index the tables in <see cref="UiLanguages"/>
/// and their meaning must never change.</summary>
public enum UiLanguage
{
    /// <summary>
    /// Chinese is 0 and English is 1. Each position here must line up with the same position in
    /// codes, natives and english.
    /// </summary>
    Chinese,
    English,
    /// <summary>
    /// TraditionalChinese has the value 2, although All lists it before English.
    /// </summary>
    TraditionalChinese,
    Japanese,
    Korean,
    Russian,
    French,
    Spanish,
    Portuguese,
    German,
    Arabic,
    Vietnamese,
    Thai,
    Indonesian,
    Malay,
    /// <summary>
    /// Turkish is 15, the last index the three arrays hold, so a new language goes after it with an
    /// entry appended to every array.
    /// </summary>
    Turkish,
}

/// <summary>The facts about a language that are the same wherever it is shown: its BCP-47-ish <c>Code</c>,
/// the name it gives itself, its English name, whether it is written in Han characters, and whether
/// it is written right to left.</summary>
public static class UiLanguages
{
    /// <summary>The code the string tables are shipped under.</summary>
    public static string Code(this UiLanguage language)
        => Enum.IsDefined(language) ? codes[(int)language] : "zh";

    /// <summary>The language's own name for itself.</summary>
    public static string NativeName(this UiLanguage language)
        => Enum.IsDefined(language) ? natives[(int)language] : language.ToString();

    /// <summary>The language's English name.</summary>
    public static string EnglishName(this UiLanguage language)
        => Enum.IsDefined(language) ? english[(int)language] : "Simplified Chinese";

    /// <summary>The language whose code matches, ignoring case, or null when none does.</summary>
    public static UiLanguage? FromCode(string code)
        => Array.FindIndex(codes, x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase)) is var i and >= 0
            ? (UiLanguage)i : null;

    /// <summary>Written in Han characters.</summary>
    public static bool IsChineseScript(this UiLanguage language)
        => language is UiLanguage.Chinese or UiLanguage.TraditionalChinese;

    /// <summary>Written right to left.</summary>
    public static bool IsRightToLeft(this UiLanguage language)
        => language == UiLanguage.Arabic;

    /// <summary>Every language the picker offers, in display order.</summary>
    public static readonly IReadOnlyList<UiLanguage> All =
    [
        UiLanguage.Chinese, UiLanguage.TraditionalChinese, UiLanguage.English,
        UiLanguage.Japanese, UiLanguage.Korean, UiLanguage.Russian,
        UiLanguage.French, UiLanguage.Spanish, UiLanguage.Portuguese, UiLanguage.German,
        UiLanguage.Arabic, UiLanguage.Vietnamese, UiLanguage.Thai, UiLanguage.Indonesian, UiLanguage.Malay, UiLanguage.Turkish,
    ];

    /// <summary>
    /// Ordered by enum value, not by All. For example, FromCode("ZH-HANT") finds index 2 and
    /// returns TraditionalChinese, and an undefined value gets "zh" from Code.
    /// </summary>
    private static readonly string[] codes = ["zh", "en", "zh-Hant", "ja", "ko", "ru", "fr", "es", "pt", "de", "ar", "vi", "th", "id", "ms", "tr"];

    /// <summary>
    /// An undefined value never indexes this array; NativeName shows its ToString instead, such as
    /// "42".
    /// </summary>
    private static readonly string[] natives =
    [
        "简体中文", "English", "繁體中文", "日本語", "한국어", "Русский",
        "Français", "Español", "Português", "Deutsch",
        "العربية", "Tiếng Việt", "ไทย", "Bahasa Indonesia", "Bahasa Melayu", "Türkçe",
    ];

    /// <summary>
    /// English names in enum order. An undefined value reads as Simplified Chinese, the same
    /// default Code uses.
    /// </summary>
    private static readonly string[] english =
    [
        "Simplified Chinese", "English", "Traditional Chinese", "Japanese", "Korean", "Russian",
        "French", "Spanish", "Portuguese", "German",
        "Arabic", "Vietnamese", "Thai", "Indonesian", "Malay", "Turkish",
    ];
}

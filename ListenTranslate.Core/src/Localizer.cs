/*
 * Resolves interface text for a language. Table loads each language's JSON table from the
 * assembly's resources on first use and caches it, and Use swaps or drops a cached table. Lookup
 * tries the language's table, then English, then the source text carried in the key. T and In
 * format the result, with T using Language, which Detect picks from the UI culture at start-up.
 */
using System.Globalization;
using System.Text.Json;

namespace ListenTranslate.Core;

/// <summary>The interface's languages. Strings are written in Chinese at the use site and every other
/// language is looked up here, falling back to the English table and then to the source text, so a
/// missing entry never shows a hole instead of text.</summary>
/// <remarks>
/// The tables are JSON files embedded as resources under Strings/; <see cref="Use"/> can replace one
/// at run time.
/// </remarks>
public static class Localizer
{
    private static readonly object sync = new();
    /// <summary>
    /// A cached table stays until Use removes it; after that, the next Table call reloads the
    /// embedded one. Both Table and Use hold sync while touching this.
    /// </summary>
    private static readonly Dictionary<UiLanguage, IReadOnlyDictionary<string, string>> tables = [];

    /// <summary>The language <see cref="T"/> uses; starts from the current UI culture.</summary>
    public static UiLanguage Language { get; set; } = Detect(CultureInfo.CurrentUICulture);

    /// <summary>Maps a culture to a shipped language. Chinese is split into simplified and traditional by
    /// script or region; a culture with no table of its own gets English.</summary>
    public static UiLanguage Detect(CultureInfo culture)
    {
        var name = culture.Name.ToLowerInvariant();
        // For example, zh-CN has no traditional marker and gives Chinese, zh-TW gives
        // TraditionalChinese, and zh-Hans-HK contains hans and stays Chinese.
        if (name.StartsWith("zh", StringComparison.Ordinal))
            return name.Contains("hans", StringComparison.Ordinal) || !new[] { "hant", "-hk", "-tw", "-mo" }.Any(name.Contains)
                ? UiLanguage.Chinese : UiLanguage.TraditionalChinese;
        // Other cultures match by their two-letter code, so pt-BR gives Portuguese. A code with no
        // table, such as the invariant culture's "iv", gives English.
        return UiLanguages.FromCode(culture.TwoLetterISOLanguageName) is { } known && known != UiLanguage.TraditionalChinese
            ? known : UiLanguage.English;
    }

    public static IReadOnlyDictionary<string, string> English => Table(UiLanguage.English);

    /// <summary>Replaces a language's table, falling back to the embedded one when it is removed.</summary>
    public static void Use(UiLanguage language, IReadOnlyDictionary<string, string>? table)
    {
        lock (sync)
            if (table is null) tables.Remove(language);
            else tables[language] = table;
    }

    public static IReadOnlyDictionary<string, string> Table(UiLanguage language)
    {
        lock (sync)
            return tables.TryGetValue(language, out var loaded) ? loaded : tables[language] = Load(language.Code());
    }

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        // For example, the code zh-Hant reads ListenTranslate.Core.Strings.zh-Hant.json. With no
        // such resource the table is empty, so every key falls back.
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream("ListenTranslate.Core.Strings." + code + ".json");
        if (stream is null) return new Dictionary<string, string>();
        // A JSON null document or malformed JSON also gives an empty table instead of failing the
        // lookup.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new(); }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    /// <summary>Looks a string up, falling back to its English entry (except for Traditional Chinese)
    /// and then to its source text. Chinese always uses the source text.</summary>
    public static string Lookup(UiLanguage language, string key)
    {
        if (language != UiLanguage.Chinese)
        {
            // An empty translation counts as missing.
            if (Table(language).TryGetValue(key, out var translation) && translation.Length > 0) return translation;
            // English has nothing further to try, and Traditional Chinese goes straight to the
            // Chinese source rather than to English.
            if (language is not (UiLanguage.English or UiLanguage.TraditionalChinese)
                && English.TryGetValue(key, out var fallback) && fallback.Length > 0) return fallback;
        }
        // For example, the key "menu|文件" gives "文件". Only the first bar splits, so "a|b|c" gives
        // "b|c".
        return Source(key);
    }

    /// <summary>The source text of a key: the text after its first '|', or the whole key when it has none.</summary>
    public static string Source(string key)
        => key.IndexOf('|') is var bar and >= 0 ? key[(bar + 1)..] : key;

    /// <summary>Whether the current language is written right to left.</summary>
    public static bool IsRightToLeft => Language.IsRightToLeft();

    /// <summary>The string for the current language, with the catalog's <c>{0}</c>/<c>{1}</c> placeholders.</summary>
    public static string T(string chinese, params object[] values) => In(Language, chinese, values);

    /// <summary>The string in an explicit language, formatted with the invariant culture.</summary>
    public static string In(UiLanguage language, string chinese, params object[] values)
    {
        var text = Lookup(language, chinese);
        // Without values the text is returned unformatted, so literal braces survive. With values,
        // the invariant culture makes numbers look the same in every language.
        return values.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, values);
    }
}

/*
 * Defines the saved vocabulary records, checks loaded data and exports it as Markdown.
 * VocabularyDocument.Validate checks the document-wide structure first, then calls each entry's
 * Selection.Validate and Explanation.Validate. Every failure throws a VocabularyException whose
 * message VocabularyText picks from the current UI language. Markdown walks the entries in stored
 * order and passes all free text through Plain or Quote.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace ListenTranslate.Core;

public sealed record VocabularyExample
{
    public VocabularyExample(
        string Text,
        string Translation
    )
    {
        this.Text = Text;
        this.Translation = Translation;
    }

    public string Text { get; init; }
    public string Translation { get; init; }

    /// <summary>
    /// A non-positional record gets no generated Deconstruct, so this one is written by hand to
    /// allow var (text, translation) = example.
    /// </summary>
    public void Deconstruct(out string Text, out string Translation)
    {
        Text = this.Text;
        Translation = this.Translation;
    }
}

public sealed record VocabularyExplanation
{
    public required string Meaning { get; init; }
    public VocabularyPronunciation? Pronunciation { get; init; }
    public required string Usage { get; init; }
    public required VocabularyExample[] Examples { get; init; }

    public void Validate()
    {
        // Meaning must be non-blank, but Usage may be empty as long as it is not null. There may
        // be at most two examples, each with non-blank text and translation. Pronunciation is
        // optional, but when present it must be non-blank and use one of three systems. A third
        // example, for instance, fails with the same generic message as any other breach.
        if (string.IsNullOrWhiteSpace(Meaning) ||
            Meaning.Length > 12000 ||
            Usage is null ||
            Usage.Length > 12000 ||
            Examples is null ||
            Examples.Length > 2 ||
            Examples.Any(x =>
                x is null ||
                string.IsNullOrWhiteSpace(x.Text) ||
                string.IsNullOrWhiteSpace(x.Translation) ||
                x.Text.Length > 4000 ||
                x.Translation.Length > 4000
            ) ||
            Pronunciation is { } pronunciation &&
            (
                string.IsNullOrWhiteSpace(pronunciation.Text) ||
                pronunciation.Text.Length > 2000 ||
                pronunciation.System is not ("ipa" or "jyutping" or "other")
            )
        )
            throw new VocabularyException(
                VocabularyText.Get(
                    "解析内容不完整，请重试。",
                    "The explanation was incomplete. Please try again."
                )
            );
    }
}

public sealed record VocabularyEntry
{
    /// <summary>
    /// These initializers run whenever a property is left unset, so an entry without an Id gets a
    /// fresh Guid. An explicit Guid.Empty is rejected by the document's Validate.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required VocabularySelection Selection { get; init; }
    public VocabularyExplanation? Explanation { get; init; } = null;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record VocabularyDocument
{
    public int SchemaVersion { get; init; } = 1;
    public VocabularyEntry[] Entries { get; init; } = [];

    public void Validate()
    {
        // Any version other than 1, lower or higher, is rejected before any entry is examined.
        if (SchemaVersion != 1)
            throw new VocabularyException(
                VocabularyText.Get(
                    "生词库需要更新版本的应用，原文件已保留。",
                    "This vocabulary file needs a newer app. The original file is kept."
                )
            );
        // The || order matters: the null checks on Entries, each entry and its Selection run
        // before the Distinct counts read x.Selection.Id. Two entries sharing an Id or a
        // Selection.Id make a Distinct count smaller than Length, so the document fails.
        if (Entries is null ||
            Entries.Length > 50_000 ||
            Entries.Any(x => x is null || x.Id == Guid.Empty || x.Selection is null) ||
            Entries.Select(x => x.Id).Distinct().Count() != Entries.Length ||
            Entries.Select(x => x.Selection.Id).Distinct().Count() != Entries.Length
        )
            throw new VocabularyException(
                VocabularyText.Get(
                    "生词库格式无效，原文件已保留。",
                    "Vocabulary data is invalid. The original file is kept."
                )
            );
        // These per-entry checks run only after the structural checks pass, so Selection is
        // non-null here.
        foreach (var entry in Entries)
        {
            entry.Selection.Validate();
            entry.Explanation?.Validate();
        }
    }

    public string Markdown()
    {
        var b = new StringBuilder(
            "# 生词与表达 / Vocabulary\n\n" +
            "AI 释义与例句供学习参考。原句保留选择时的内容。\n" +
            "AI explanations and examples are learning aids. Context is kept as selected.\n"
        );
        foreach (var entry in Entries)
        {
            var s = entry.Selection;
            // CapturedAt uses the round-trip "O" format, and a null LanguageCode is written as
            // "auto".
            b.Append("\n## ").Append(Plain(s.Text))
                .Append("\n\nCaptured: ").Append(s.CapturedAt.ToString("O"))
                .Append("\n\nTrack: ").Append(s.Track)
                .Append("\n\nLanguage: ").Append(Plain(s.LanguageCode ?? "auto"));
            if (s.IsProvisional)
                b.Append("\n\n选择时尚未最终确认 / Caption was provisional when selected.");
            b.Append("\n\n### 原句上下文 / Context\n\n").Append(Quote(s.Sentence));
            // The original and translated lines appear only when they differ from the context
            // sentence, so the same quote is not repeated.
            if (s.OriginalSentence is { } original && original != s.Sentence)
                b.Append("\n\nOriginal:\n").Append(Quote(original));
            if (s.TranslatedSentence is { } translated && translated != s.Sentence)
                b.Append("\n\nTranslation:\n").Append(Quote(translated));
            if (entry.Explanation is { } e)
            {
                b.Append("\n\n### 语境义 / Meaning in context\n\n").Append(Plain(e.Meaning));
                if (e.Pronunciation is { } pronunciation)
                    b.Append("\n\nPronunciation (").Append(pronunciation.System)
                        .Append("): ").Append(Plain(pronunciation.Text));
                b.Append("\n\nUsage: ").Append(Plain(e.Usage))
                    .Append("\n\n### 学习例句 / AI-generated examples\n");
                foreach (var example in e.Examples)
                    b.Append('\n').Append(Quote(example.Text))
                        .Append("\n\n").Append(Plain(example.Translation))
                        .Append('\n');
            }

            // Adds a blank line before the next entry's heading.
            b.Append('\n');
        }

        return b.ToString();
    }

    /// <summary>
    /// Backslashes are escaped first so the ones added by later replacements are not doubled. With
    /// this order "a_b" becomes "a\_b", but escaping backslashes last would give "a\\_b". Angle
    /// brackets become entities so the text is never read as HTML.
    /// </summary>
    private static string Plain(string text) =>
        text.Replace("\\", "\\\\")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("[", "\\[")
            .Replace("]", "\\]")
            .Replace("*", "\\*")
            .Replace("_", "\\_")
            .Replace("`", "\\`")
            .Replace("#", "\\#");

    /// <summary>
    /// Escapes the text first, normalizes CRLF, then prefixes every line with "&gt; " so multi-line
    /// text stays in one blockquote. For example, "a\r\nb" becomes "&gt; a\n&gt; b".
    /// </summary>
    private static string Quote(string text) =>
        string.Join("\n",
            Plain(text).Replace("\r\n", "\n")
                .Split('\n')
                .Select(x => "> " + x)
        );
}

public sealed class VocabularyException(string message)
    : Exception(message);

public static class VocabularyText
{
    /// <summary>
    /// The Chinese string is the source for both Chinese variants, with Traditional converted from
    /// it. Every other language value falls back to English.
    /// </summary>
    public static string Get(string chinese, string english) =>
        Localizer.Language switch
        {
            UiLanguage.Chinese => chinese,
            UiLanguage.TraditionalChinese => ChineseScript.ToTraditional(chinese),
            _ => english
        };
}

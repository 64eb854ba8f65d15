/*
 * Turns pasted glossary text into an ordinal source-to-target dictionary and counts the lines it
 * drops. The earliest separator on a line splits it; blank and # lines are skipped without being
 * counted.
 */
using System.Globalization;

namespace ListenTranslate.Core;

/// <summary>课堂词表：原文 → 译文，一行一组；空行和 # 开头的注释会被忽略。</summary>
public static class Glossary
{
    /// <summary>最多 1000 组。</summary>
    public const int Limit = 1000;
    /// <summary>单个词条最多 100 个字符（按 <see cref="StringInfo"/> 元素计，正确处理 emoji）。</summary>
    public const int MaxLength = 100;

    static readonly string[] separators = ["=>", "->", "→", "=", "\t"];
    static readonly char[] newlines = ['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'];

    /// <summary>读取 <c>原文=译文</c>、<c>原文→译文</c> 或制表符分隔的表格。</summary>
    public static Dictionary<string, string> Parse(string text) => Inspect(text).Dictionary;

    /// <summary>返回可提交的词表和被忽略行数；没有原文或译文、过长或超过 <see cref="Limit"/> 的行会被忽略。</summary>
    public static (Dictionary<string, string> Dictionary, int Ignored) Inspect(string text)
    {
        static int Characters(string text) => new StringInfo(text).LengthInTextElements;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var ignored = 0;
        foreach (var line in (text ?? "").Split(newlines))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            // At equal positions OrderBy keeps list order, so "a=>b" splits on "=>" rather than
            // "=".
            var separator = separators
                .Select(x => (index: trimmed.IndexOf(x, StringComparison.Ordinal), length: x.Length))
                .Where(x => x.index >= 0).OrderBy(x => x.index).FirstOrDefault();
            // With no separator, FirstOrDefault yields (0, 0), so source is empty and the line is
            // counted as ignored.
            var source = separator.index < 0 ? "" : trimmed[..separator.index].Trim();
            var target = separator.index < 0 ? "" : trimmed[(separator.index + separator.length)..].Trim();
            // Once 1000 keys exist, new sources are dropped, but a repeated source still replaces
            // its earlier target.
            if (source.Length == 0 || target.Length == 0 || Characters(source) > MaxLength || Characters(target) > MaxLength || (!result.ContainsKey(source) && result.Count >= Limit))
                ignored++;
            else
                result[source] = target;
        }
        return (result, ignored);
    }
}

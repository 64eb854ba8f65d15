/*
 * Turns note text into display blocks and rewrites TeX math as single-line text, both as pure
 * string functions. Parse classifies each non-blank line on its own. Readable finds formula spans
 * by their delimiters and passes each body to Formula. Every regex runs through Replace, which
 * returns its input unchanged on a timeout.
 */
using System.Text.RegularExpressions;

namespace ListenTranslate.Core;

/// <summary>
/// One display block of the right-hand notes. Pure so the contract is
/// testable without the UI.
/// </summary>
public sealed record NotesBlock(NotesBlockKind Kind, string Text)
{
    /// <summary>
    /// Lines trimmed; blanks dropped; #..###### gives a heading; a bold-only
    /// line a heading; a "- "/"* "/"• " line a bullet; others a paragraph.
    /// </summary>
    public static IReadOnlyList<NotesBlock> Parse(string text)
    {
        var blocks = new List<NotesBlock>();
        // Windows and old Mac line endings are folded to \n first, so each split piece is exactly
        // one line.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var hashes = line.TakeWhile(x => x == '#').Count();
            // Example: "## Plan" has 2 hashes and then a space, giving heading "Plan"; "#Plan", a
            // bare "#" and seven hashes all fall through to the later checks.
            if (hashes is >= 1 and <= 6 && line.Length > hashes && line[hashes] == ' ')
            {
                blocks.Add(new NotesBlock(NotesBlockKind.Heading, line[(hashes + 1)..]));
            }
            else if (line.Length > 4 && line.StartsWith("**", StringComparison.Ordinal) &&
                     line.EndsWith("**", StringComparison.Ordinal) &&
                     !line[2..^2].Contains("**", StringComparison.Ordinal))
            {
                // Example: "**Summary**" becomes heading "Summary", while "**a** and **b**" stays
                // a paragraph because its inside still holds "**"; the length check turns away
                // "****".
                blocks.Add(new NotesBlock(NotesBlockKind.Heading, line[2..^2]));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) ||
                     line.StartsWith("* ", StringComparison.Ordinal) ||
                     line.StartsWith("• ", StringComparison.Ordinal))
            {
                // Every marker is two characters, "•" included, so slicing at 2 drops the marker
                // and its space; the remaining text is not trimmed again.
                blocks.Add(new NotesBlock(NotesBlockKind.Bullet, line[2..]));
            }
            else
            {
                blocks.Add(new NotesBlock(NotesBlockKind.Paragraph, line));
            }
        }
        return blocks;
    }
}

/// <summary>
/// Best-effort readable math: formulas become single-line Unicode text for
/// the UI and exports. Budgets/timeout keep hostile model output from
/// stalling the app.
/// </summary>
public static class NotesMath
{
    public static string Readable(string text)
    {
        // display before inline; inline only when it looks like math, so
        // ordinary dollar text passes through untouched.
        var result = Replace(@"\$\$([\s\S]+?)\$\$", text, x => Formula(x.Groups[1].Value));
        // Example: in "costs $5 and $10" the closing $ is followed by 1, so nothing matches. A \$
        // cannot open a span, and the body may hold neither $ nor a newline.
        result = Replace(@"(?<!\\)\$([^$\n]+?)\$(?![0-9])", result, x =>
        {
            var inline = x.Groups[1].Value;
            // A body with a space at either end, as in "$ x $", is left exactly as written.
            if (inline != inline.Trim()) return x.Value;
            // Math-like means a \command, an operator character, or only letters and digits, so
            // "$x$" becomes "x" but "$two words$" stays.
            return Regex.IsMatch(inline, @"\\[A-Za-z]+|[=^_+*/<>]|^[A-Za-z0-9]+$",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200))
                ? Formula(inline)
                : x.Value;
        });
        result = Replace(@"\\\(([\s\S]+?)\\\)", result, x => Formula(x.Groups[1].Value));
        return Replace(@"\\\[([\s\S]+?)\\\]", result, x => Formula(x.Groups[1].Value));
    }

    private static string Formula(string input)
    {
        // Example: \begin{pmatrix}1&2\\3&4\end{pmatrix} becomes [1, 2; 3, 4], and a vmatrix
        // becomes |1, 2; 3, 4|; the \1 back-reference requires the same environment name at both
        // ends.
        var output = Replace(@"\\begin\{(bmatrix|pmatrix|matrix|vmatrix|Bmatrix)\}([\s\S]*?)\\end\{\1\}",
            input, x =>
            {
                var rows = x.Groups[2].Value.Split(@"\\")
                    .Select(row => string.Join(", ",
                        row.Split('&').Select(part => part.Trim())));
                var text = string.Join("; ", rows);
                return x.Groups[1].Value == "vmatrix" ? $"|{text}|" : $"[{text}]";
            });
        // Each pattern only matches braces with no braces inside, so nesting is undone one level
        // per pass: \frac{\sqrt{x}}{2} first gives \frac{√(x)}{2}, then (√(x))/(2). The loop stops
        // when a pass changes nothing, or after 16 passes.
        for (var i = 0; i < 16; i++)
        {
            var previous = output;
            output = Replace(@"\\(?:frac|dfrac|tfrac)\{([^{}]*)\}\{([^{}]*)\}", output,
                x => $"({x.Groups[1].Value})/({x.Groups[2].Value})");
            output = Replace(@"\\sqrt\{([^{}]*)\}", output, x => $"√({x.Groups[1].Value})");
            output = Replace(@"\\(?:mathbf|mathrm|mathit|boldsymbol|operatorname|text)\{([^{}]*)\}",
                output, x => x.Groups[1].Value);
            if (output == previous) break;
        }
        // Commands missing from the table, such as a \frac left unresolved, are kept as written;
        // \left and \right map to empty text.
        output = Replace(@"\\([A-Za-z]+)", output, x =>
            symbols.GetValueOrDefault(x.Groups[1].Value) ?? x.Value);
        // x^{2} becomes x^(2), while a bare x^2 is left alone.
        output = Replace(@"([_^])\{([^{}]*)\}", output, x => $"{x.Groups[1].Value}({x.Groups[2].Value})");
        return output.Replace(@"\,", " ", StringComparison.Ordinal)
            .Replace(@"\;", " ", StringComparison.Ordinal)
            .Replace(@"\!", "", StringComparison.Ordinal).Trim();
    }

    private static string Replace(string pattern, string text, MatchEvaluator evaluator)
    {
        try
        {
            return Regex.Replace(text, pattern, evaluator, RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200));
        }
        catch (RegexMatchTimeoutException)
        {
            // On timeout only this one step is skipped, so the result may be partly converted.
            return text;
        }
    }

    /// <summary>
    /// Keys are case-sensitive, so \Delta and \delta map to different letters.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> symbols = new Dictionary<string, string>
    {
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ε",
        ["theta"] = "θ", ["lambda"] = "λ", ["mu"] = "μ", ["pi"] = "π", ["rho"] = "ρ",
        ["sigma"] = "σ", ["phi"] = "φ", ["omega"] = "ω", ["Delta"] = "Δ", ["Sigma"] = "Σ",
        ["Omega"] = "Ω", ["times"] = "×", ["cdot"] = "·", ["neq"] = "≠", ["leq"] = "≤",
        ["geq"] = "≥", ["approx"] = "≈", ["infty"] = "∞", ["pm"] = "±",
        ["rightarrow"] = "→", ["to"] = "→", ["sum"] = "Σ", ["prod"] = "Π", ["int"] = "∫",
        ["partial"] = "∂", ["nabla"] = "∇", ["left"] = "", ["right"] = "",
    };
}

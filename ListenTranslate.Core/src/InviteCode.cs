/*
 * Checks and formats 12-character invite codes. Normalize drops separators and maps look-alike
 * letters, and Display groups valid codes as 4-4-4.
 */
namespace ListenTranslate.Core;

/// <summary>邀请码：12 位，按 4 个一组展示；去掉显示格式后验证，只接受固定字母表。</summary>
public static class InviteCode
{
    /// <summary>
    /// Omits I, L, O and U; the first three are remapped in Normalize, and U is rejected.
    /// </summary>
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>去掉空格和连字符并把 O/I/L 写成 0/1/1。返回 <c>null</c> 表示格式不对。</summary>
    public static string? Normalize(string? text)
    {
        var result = new System.Text.StringBuilder();
        // Input is upper-cased first, so "w7s7-n9wo-mxbn" becomes "W7S7N9W0MXBN".
        foreach (var c in (text ?? "").ToUpperInvariant())
        {
            if (c is ' ' or '-') continue;
            if (c == 'O') { result.Append('0'); continue; }
            if (c is 'I' or 'L') { result.Append('1'); continue; }
            if (!Alphabet.Contains(c)) return null;
            result.Append(c);
        }
        // Any length other than 12 after cleaning fails, and Display then returns its input
        // unchanged.
        return result.Length == 12 ? result.ToString() : null;
    }

    /// <summary>成串展示，便于比对，例如 <c>W7S7-N9W0-MXBN</c>。</summary>
    public static string Display(string code) =>
        Normalize(code) is string c ? $"{c[..4]}-{c[4..8]}-{c[8..]}" : code;
}

/*
 * Maps caption text to Traditional Chinese with the Windows LCMapStringEx call, and returns the
 * input unchanged for empty text or any failure.
 */
using System.Runtime.InteropServices;
using Core = ListenTranslate.Core;

namespace ListenTranslate.Windows;

/// <summary>On-device conversion; NLS failures preserve the original caption text.</summary>
internal sealed class Win32ChineseConverter : Core.IChineseConverter {
    private const uint TraditionalChinese = 0x04000000;

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int LCMapStringEx(
        string localeName, uint flags,
        string source, int sourceLength,
        [Out] char[]? destination, int destinationLength,
        IntPtr version, IntPtr reserved, IntPtr sortHandle);

    public string ToTraditional(string text) {
        if (text.Length == 0) return text;
        try {
            // Calling with no buffer and size 0 returns the needed length in characters, and the
            // second call fills a buffer of exactly that size. A result of zero or less means the
            // call failed.
            var length = LCMapStringEx("zh-CN", TraditionalChinese, text, text.Length, null, 0,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (length <= 0) return text;
            var destination = new char[length];
            var written = LCMapStringEx("zh-CN", TraditionalChinese, text, text.Length, destination, length,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return written > 0 ? new string(destination, 0, written) : text;
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
            return text;
        }
    }
}

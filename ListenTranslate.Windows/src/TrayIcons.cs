/*
 * Builds the tray icon from both lanes' states. Live speaking wins over live listening, then a
 * problem on either lane, then opening or closing, then ready. Each of the five keys is drawn once
 * as a 32-pixel bitmap and kept for the life of the process.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

/// <summary>
/// The notification-area icons for the two-way app: a grey ring when idle,
/// graphite for speaking, blue for listening, amber on a problem and grey
/// while connecting or closing. Cached per state so repeated refreshes do not
/// rebuild bitmaps.
/// </summary>
internal static class TrayIcons
{
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    private static readonly Dictionary<string, Icon> cache = [];

    public static Icon For(LaneState listen, LaneState speak)
    {
        string key = LaneStates.IsLive(speak) ? "speak"
                : LaneStates.IsLive(listen) ? "listen"
                : LaneStates.IsProblem(listen) || LaneStates.IsProblem(speak) ? "problem"
                : listen is LaneState.Connecting or LaneState.Finishing || speak is LaneState.Connecting or LaneState.Finishing ? "busy"
                : "ready";
        // The cache is never cleared, so it holds at most one Icon per key.
        if (cache.TryGetValue(key, out var icon)) return icon;

        var color = key switch
        {
            "speak" => Color.FromArgb(0x3A, 0x3A, 0x3C),
            "listen" => Color.FromArgb(0x2F, 0x64, 0xAE),
            "problem" => Color.FromArgb(0x9A, 0x5B, 0x00),
            "busy" => Color.FromArgb(0x5F, 0x63, 0x68),
            _ => Color.FromArgb(0x6E, 0x6E, 0x73),
        };
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using var fill = new SolidBrush(color);
            using var paper = new SolidBrush(Color.White);
            using var stroke = new Pen(color, 4);
            // Ready draws an outlined ring with bars in the ring's colour; every other state draws
            // a filled disc with white bars.
            if (key == "ready")
                graphics.DrawEllipse(stroke, 4, 4, 24, 24);
            else
                graphics.FillEllipse(fill, 2, 2, 28, 28);
            var mark = key == "ready" ? fill : paper;
            int[] bars = [8, 14, 8];
            // The problem icon flattens all three bars to 4 pixels. Otherwise the heights 8, 14
            // and 8 are centred on y = 16, so the middle bar spans 9 to 23 at x = 15.
            int height = key == "problem" ? 4 : 0;
            for (int i = 0; i < 3; i++)
            {
                int h = height == 0 ? bars[i] : height;
                graphics.FillRectangle(mark, 9 + i * 6, 16 - h / 2, 3, h);
            }
        }
        var handle = bitmap.GetHicon();
        // The clone owns its own icon copy, so the handle from GetHicon can be destroyed right
        // away without leaking it.
        icon = (Icon)Icon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        return cache[key] = icon;
    }
}

/*
 * Where the floating captions stood on one monitor arrangement, kept in settings.json under
 * AppSettings.FloatingPlacements. X and Y are the window's top-left corner in device pixels;
 * SideX and SideY are the transcript form's own side anchor, null until it is dragged.
 */
namespace ListenTranslate.Windows;

public sealed class FloatingPlacement
{
    /// <summary>The screen's device name, such as \\.\DISPLAY1.</summary>
    public string? Monitor { get; set; }
    public FloatingPosition Position { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int? SideX { get; set; }
    public int? SideY { get; set; }
}

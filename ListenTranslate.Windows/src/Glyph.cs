/*
 * Names the icon-font code points the interface shows as glyph text, so views refer to a meaning
 * instead of a raw character. Most entries are fixed constants. Next is computed on each read from
 * the current layout direction, so it flips with the interface language. Some meanings share one
 * code point and therefore look the same on screen: Route and Switch, Error and Warning,
 * Permission and Lock. Next equals Forward in left-to-right layouts and Back in right-to-left
 * ones.
 */
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

/// <summary>
/// Segoe Fluent Icons code points.
/// </summary>
internal static class Glyph
{
    public const string Hearing = "\uE7F5";      // Ear — 听：对方说什么
    public const string Subtitles = "\uED1E";    // Subtitles CC — 看：把屏幕内容变成字幕
    public const string Microphone = "\uE720";   // 说：把译音播出去
    public const string Volume = "\uE767";
    public const string Lightning = "\uE945";    // 快速
    public const string Audio = "\uE9D9";        // Speakers — 耳机播放
    public const string Library = "\uE8F1";      // 书库
    public const string Dictionary = "\uE82D";   // 字典
    public const string Settings = "\uE713";
    public const string PiP = "\uEE49";
    public const string Star = "\uE734";         // 星标
    public const string StarFill = "\uE735";
    public const string Pause = "\uE769";        // 暂停
    public const string Disconnected = "\uF384"; // 离开
    public const string Error = "\uE7BA";        // 错误
    public const string Permission = "\uE72E";   // 权限
    public const string Route = "\uE8AB";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string Close = "\uE711";
    public const string Forward = "\uE72A";
    /// <summary>
    /// A property rather than a constant, so a change in Localizer.IsRightToLeft while running
    /// affects later reads.
    /// </summary>
    public static string Next => Localizer.IsRightToLeft ? Back : Forward;
    public const string Back = "\uE72B";
    public const string Down = "\uE74B";
    public const string Info = "\uE946";
    /// <summary>
    /// Same code point as Permission.
    /// </summary>
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Search = "\uE721";
    public const string Copy = "\uE8C8";
    public const string Save = "\uE74E";
    public const string Folder = "\uE838";
    public const string Delete = "\uE74D";
    public const string Refresh = "\uE72C";
    public const string Smaller = "\uE71F";      // Font Size down
    public const string Larger = "\uE8A3";       // Font Size up
    public const string Sidebar = "\uE8A0";      // Page Left/Right — show/hide a panel
    /// <summary>
    /// Same code point as Route, so both render one identical glyph.
    /// </summary>
    public const string Switch = "\uE8AB";       // Swap City — 切换对话方向
    public const string Mute = "\uE74F";
    public const string Check = "\uE73E";        // Checkmark — saved state
    public const string Education = "\uE7BE";    // 课堂
    public const string People = "\uE716";       // 现场
    public const string Video = "\uE714";        // 会议
    public const string Laptop = "\uE7F8";       // 电脑传来的声音
    public const string Edit = "\uE70F";
    public const string Equalizer = "\uE9E9";
    public const string Characters = "\uE8C1";   // Simp/Trad switch
    public const string MicOff = "\uEC54";       // MicOff2
    /// <summary>
    /// Same code point as Error; a warning and an error look the same unless their colour differs.
    /// </summary>
    public const string Warning = "\uE7BA";
}

/*
 * Fixed-value enumerations for appearance, banners, floating captions, overlay style, pages,
 * permission state and window size classes.
 */
namespace ListenTranslate.Windows;

public enum Appearance
{
    System = 0,
    Light = 1,
    Dark = 2,
}

enum BannerKind
{
    Info = 0,
    Warning = 1,
    Danger = 2,
}

public enum FloatingMode
{
    MyCaptions = 0,
    Both = 1,
    Original = 2,
}

public enum FloatingPosition
{
    Bottom = 0,
    Top = 1,
    Free = 2,
}

public enum OverlayStyle
{
    Subtitles = 0,
    Card = 1,
    Transcript = 2,
    Ticker = 3,
}

/// <summary>
/// Page lists the five main panels, including Vocabulary.
/// </summary>
public enum Page
{
    Live = 0,
    Library = 1,
    Glossary = 2,
    Vocabulary = 3,
    Settings = 4,
}

public enum Permission
{
    Unknown = 0,
    Allowed = 1,
    Denied = 2,
}

public enum SizeClass
{
    Compact = 0,
    Regular = 1,
    Wide = 2,
}

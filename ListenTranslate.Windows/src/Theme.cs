/*
 * Keeps every WPF window in step with the chosen appearance, the operating system's light or dark
 * setting, high contrast and the UI language. Apply records the mode and hooks system change
 * notifications once; Refresh then rebuilds the shared colour brushes from the "Dark." or "Light."
 * palette and bumps Version so bound values re-evaluate. Windows registered through Attach are
 * tracked in a set, and each one has its native title bar recoloured to match the palette.
 * ApplyLanguage swaps the text fonts and reading direction the same way and raises the same
 * Changed event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal static class Theme
{
    /// <summary>
    /// Each token needs both a "Dark." and a "Light." Color resource, because Refresh unboxes them
    /// without checking and a missing one throws.
    /// </summary>
    public static readonly string[] Tokens =
    [
        "canvas", "sidebar", "surface", "surfaceRaised", "surfaceSunken", "separator",
        "textPrimary", "textSecondary", "textTertiary", "accent", "listen", "accentSoft", "onAccent",
        "speak", "speakSoft", "processing", "paused", "warning", "disconnected", "warningSoft",
        "danger", "dangerSoft", "flag", "overlayInk", "overlayGround", "onSpeak", "onDanger", "thumb",
        "selection", "hover", "raised", "bar", "barEdge", "barText", "barSecondary", "barAccent", "barDivider", "barChip",
        "cta", "onCta"
    ];

    /// <summary>
    /// Attached windows, each held until it closes, so palette changes can reach their title bars.
    /// </summary>
    private static readonly HashSet<Window> windows = [];
    /// <summary>
    /// Set once Apply has subscribed to system notifications, so repeated calls don't stack
    /// handlers.
    /// </summary>
    private static bool listening;
    /// <summary>
    /// The high-contrast state the current brushes were built for, compared in Refresh to skip
    /// redundant rebuilds.
    /// </summary>
    private static bool contrasted;

    /// <summary>
    /// Attribute ids passed to DwmSetWindowAttribute in Backdrop.
    /// </summary>
    private const int ImmersiveDarkMode = 20;
    private const int CaptionColor = 35;
    private const int TextColor = 36;

    public static bool Dark { get; private set; }

    /// The user's choice. `System` follows the OS, resolved at display time so that a system change made
    /// while the app is running takes effect without re-reading anything.
    public static Appearance Mode { get; private set; }

    /// Bumped whenever the theme or language changes; bound dynamic values subscribe to invalidate on it.
    public static int Version { get; private set; }

    public static event Action? Changed;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// The caption color attributes were added in Windows 11 build 22000; earlier releases only
    /// honor dark mode.
    public static bool CaptionColorSupported => Environment.OSVersion.Version.Build >= 22000;

    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    public static void Apply(Appearance mode)
    {
        // An undefined enum value falls back to following the system.
        Mode = Enum.IsDefined(mode) ? mode : Appearance.System;
        if (!listening)
        {
            listening = true;
            // The preference event can arrive off the UI thread, so Refresh is queued on the
            // dispatcher.
            SystemEvents.UserPreferenceChanged += (_, _) =>
                Application.Current?.Dispatcher.BeginInvoke(() => Refresh());
            SystemParameters.StaticPropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SystemParameters.HighContrast)) Refresh();
            };
        }
        // Forced, because a mode change alone may leave dark and contrast unchanged and would
        // otherwise be skipped.
        Refresh(force: true);
    }

    private static bool SystemLight()
    {
        const string KeyName = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        try
        {
            // Only an explicit integer 0 means dark; a missing key, missing value or non-integer
            // value counts as light.
            using var key = Registry.CurrentUser.OpenSubKey(KeyName);
            return key?.GetValue("AppsUseLightTheme") is not int light || light != 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return true;
        }
    }

    private static void Refresh(bool force = false)
    {
        var application = Application.Current;
        if (application is null) return;

        var dark = Mode == Appearance.Dark || (Mode == Appearance.System && !SystemLight());
        var contrast = SystemParameters.HighContrast;
        var resources = application.Resources;

        // Unforced calls from system events rebuild only when the effective darkness or contrast
        // actually changed.
        if (!force && dark == Dark && contrast == contrasted) return;
        contrasted = contrast;

        foreach (var token in Tokens)
        {
            var colour = (Color)resources[(dark ? "Dark." : "Light.") + token]!;
            // In high contrast the separator colour is made partly transparent, alpha 0x4D out of
            // 0xFF.
            if (contrast && token == "separator") colour.A = 0x4D;
            var brush = new SolidColorBrush(colour);
            // Frozen brushes are read-only and can be shared by every window.
            brush.Freeze();
            resources[token] = brush;
        }

        Dark = dark;
        Version++;
        // A snapshot is iterated so the set can change while windows are updated.
        foreach (var window in windows.ToArray()) Backdrop(window);
        Changed?.Invoke();
    }

    public static void ApplyLanguage(UiLanguage language)
    {
        var application = Application.Current;
        if (application is null) return;
        // The Latin faces lead; a face for the language's script follows so CJK and Thai glyphs resolve.
        var script = ScriptFont(UiLanguages.Code(language));
        // In "Segoe UI Variable Text, Segoe UI, Yu Gothic UI", for example, each glyph is taken
        // from the first face in the list that has it.
        application.Resources["TextFont"] = new FontFamily("Segoe UI Variable Text, Segoe UI, " + script);
        application.Resources["DisplayFont"] = new FontFamily("Segoe UI Variable Display, Segoe UI, " + script);
        // Floating captions keep their own reading direction, as Attach also does.
        foreach (var window in windows.ToArray())
            if (window is not FloatingCaptions)
                window.FlowDirection = UiLanguages.IsRightToLeft(language)
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Version++;
        Changed?.Invoke();
    }

    private static string ScriptFont(string code) => code switch
    {
        "zh-Hant" => "Microsoft JhengHei UI",
        "ja" => "Yu Gothic UI",
        "ko" => "Malgun Gothic",
        "th" => "Leelawadee UI",
        _ => "Microsoft YaHei UI"
    };

    public static FontFamily CaptionFont(string code) =>
        new("Segoe UI Variable Text, Segoe UI, " + ScriptFont(code switch { "yue" => "zh-Hant", _ => code ?? "" }));

    public static void Attach(Window window)
    {
        window.SetResourceReference(Control.ForegroundProperty, "textPrimary");
        window.SetResourceReference(Control.FontFamilyProperty, "TextFont");
        window.FontSize = 14;
        if (window is not FloatingCaptions)
        {
            window.SetResourceReference(Control.BackgroundProperty, "canvas");
            // Right-to-left mirrors the ambient chrome; floating captions keep their reading order
            // regardless of the UI language (a caption is read as the words run, not as a menu).
            window.FlowDirection = Localizer.IsRightToLeft
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        // A duplicate Attach still refreshes the resource references above but adds no second set
        // of event handlers.
        if (!windows.Add(window)) return;
        window.Closed += (_, _) => windows.Remove(window);
        window.SourceInitialized += (_, _) => Backdrop(window);
        // A window that already has a handle won't raise SourceInitialized again, so its title bar
        // is styled now.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Backdrop(window);
    }

    private static void Backdrop(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the handle exists there is nothing to style; floating captions keep their own
        // chrome.
        if (handle == IntPtr.Zero || window is FloatingCaptions) return;

        var value = Dark ? 1 : 0;
        DwmSetWindowAttribute(handle, ImmersiveDarkMode, ref value, sizeof(int));
        var resources = Application.Current.Resources;
        var prefix = Dark ? "Dark." : "Light.";
        var canvas = (Color)resources[prefix + "canvas"]!;
        // The native composition background is set to the canvas colour so the area shown before
        // WPF renders matches the theme.
        HwndSource.FromHwnd(handle)?.CompositionTarget?.BackgroundColor = canvas;
        window.SetResourceReference(Control.BackgroundProperty, "canvas");

        // In high contrast the caption colours are left to the system.
        if (!CaptionColorSupported || SystemParameters.HighContrast) return;
        var caption = ColorRef(canvas);
        var text = ColorRef((Color)resources[prefix + "textPrimary"]!);
        DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
        DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
    }

    /// <summary>
    /// Packs the colour as 0x00BBGGRR; for example R=0x20, G=0x40, B=0x60 gives 0x604020.
    /// </summary>
    private static int ColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);
}

/*
 * The application's resources in code: the dark and light colour of every Theme token, which
 * Theme.Refresh turns into the shared brushes, the three font keys, and the one style a control
 * needs to work (glyph toggles must draw in the icon font). Every other style key is left
 * undefined, so those controls keep WPF's default look. The program merges Create into the
 * application resources before the first window is built, then calls Theme.Apply.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ListenTranslate.Windows;

internal static class AppResources
{
    /// <summary>Token, dark colour, light colour; one line for each of Theme.Tokens.</summary>
    private static readonly (string Token, string Dark, string Light)[] Palette =
    [
        ("canvas", "#1B1B1F", "#F7F7F8"), ("sidebar", "#202024", "#EFEFF2"), ("surface", "#26262B", "#FFFFFF"),
        ("surfaceRaised", "#2E2E34", "#FFFFFF"), ("surfaceSunken", "#151518", "#EBEBEF"), ("separator", "#3A3A42", "#DADADF"),
        ("textPrimary", "#F2F2F5", "#1B1B1F"), ("textSecondary", "#B4B4BE", "#55555E"), ("textTertiary", "#80808A", "#86868F"),
        ("accent", "#6EA1FF", "#2563EB"), ("listen", "#6EA1FF", "#2563EB"), ("accentSoft", "#1E2A44", "#E3ECFD"),
        ("onAccent", "#0D1526", "#FFFFFF"), ("speak", "#4CD4A0", "#0F8A5F"), ("speakSoft", "#163A2E", "#DDF5EC"),
        ("processing", "#A98BFF", "#7C3AED"), ("paused", "#8E8E99", "#86868F"), ("warning", "#F5B455", "#B45309"),
        ("disconnected", "#FF9A5C", "#C2410C"), ("warningSoft", "#3A2B14", "#FDF1DF"), ("danger", "#FF7070", "#C62828"),
        ("dangerSoft", "#3D1C1C", "#FCE4E4"), ("flag", "#FBBF24", "#D97706"), ("overlayInk", "#FFFFFF", "#FFFFFF"),
        ("overlayGround", "#141417", "#141417"), ("onSpeak", "#0B2219", "#FFFFFF"), ("onDanger", "#2A0B0B", "#FFFFFF"),
        ("thumb", "#F2F2F5", "#FFFFFF"), ("selection", "#2A3B5E", "#D6E4FD"), ("hover", "#14FFFFFF", "#0F000000"),
        ("raised", "#2E2E34", "#FFFFFF"), ("bar", "#242429", "#FFFFFF"), ("barEdge", "#3A3A42", "#DADADF"),
        ("barText", "#F2F2F5", "#1B1B1F"), ("barSecondary", "#A3A3AD", "#66666F"), ("barAccent", "#6EA1FF", "#2563EB"),
        ("barDivider", "#44444C", "#DADADF"), ("barChip", "#33333A", "#EFEFF2"), ("cta", "#4CD4A0", "#0F8A5F"),
        ("onCta", "#0B2219", "#FFFFFF"),
    ];

    public static ResourceDictionary Create()
    {
        var resources = new ResourceDictionary();
        foreach (var (token, dark, light) in Palette)
        {
            resources["Dark." + token] = (Color)ColorConverter.ConvertFromString(dark);
            resources["Light." + token] = (Color)ColorConverter.ConvertFromString(light);
        }
        // Theme.ApplyLanguage replaces the two text faces with ones that carry the language's script.
        resources["TextFont"] = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
        resources["DisplayFont"] = new FontFamily("Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI");
        resources["MonoFont"] = new FontFamily("Cascadia Mono, Consolas");
        resources["IconToggle"] = new Style(typeof(ToggleButton)) { Setters = { new Setter(Control.FontFamilyProperty, IconText.Font) } };
        return resources;
    }
}

/*
 * Lists active render or capture endpoints as id, name and a virtual flag, copying the data out
 * and releasing each COM device object at once. The flag comes from a case-insensitive match of
 * the friendly name against fixed words, and the capture engine uses it to leave such endpoints
 * out. The class also reports the default endpoint and reads microphone consent from the per-user
 * registry.
 */
using System.IO;
using NAudio.CoreAudioApi;

namespace ListenTranslate.Windows;

public sealed record AudioDeviceChoice(string Id, string Name, bool Virtual) {
    public override string ToString() => Name;
}

/// <summary>Enumerates active audio endpoints and detects common virtual devices.</summary>
public static class AudioDevices {
    /// <summary>Persisted selection that mixes every real (physical) speaker endpoint.</summary>
    public const string AllSpeakers = "all-physical-speakers";
    // Virtual-endpoint words are plain product names, never conveyed to a listener, so they must
    // not be localized — a translated word would simply fail to match the endpoint's name.
    private static readonly string[] VirtualWords = ["VB-Audio", "CABLE", "VoiceMeeter", "Virtual", "IdeaShare", "Oray", "iFlyrec", "BlackHole"];
    /// <summary>
    /// This is a substring match, so any name that contains one of the words counts, whatever its
    /// case.
    /// </summary>
    public static bool IsVirtual(string name) => VirtualWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));
    public static List<AudioDeviceChoice> List(DataFlow flow) {
        using var enumerator = new MMDeviceEnumerator();
        var list = new List<AudioDeviceChoice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)) using (device) list.Add(new(device.ID, device.FriendlyName, IsVirtual(device.FriendlyName)));
        return list;
    }
    /// <summary>Best-effort enumeration for refreshable UI paths; robust permission/COM errors become no devices.</summary>
    public static List<AudioDeviceChoice> Safe(DataFlow flow) {
        // Only these three exception types become an empty list; any other error still propagates.
        try { return List(flow); } catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException) { return []; }
    }
    /// <summary>ID of the Windows default endpoint for the flow, or null when there is none.</summary>
    public static string? Default(DataFlow flow) {
        // Any failure, including having no default endpoint, yields null.
        try { using var enumerator = new MMDeviceEnumerator(); using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia); return device.ID; } catch { return null; }
    }
    /// <summary>WinRT microphone privacy state. Non-packaged desktop apps use a dedicated NonPackaged subkey.</summary>
    public static Permission MicrophonePermission() {
        try {
            using var store = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            using var nonPackaged = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
            var direct = store?.GetValue("Value") as string;
            var app = nonPackaged?.GetValue("Value") as string;
            // A Deny at either key wins over an Allow at the other. Missing keys or non-string
            // values count as neither and give Unknown.
            if (direct == "Deny" || app == "Deny") return Permission.Denied;
            return direct == "Allow" || app == "Allow" ? Permission.Allowed : Permission.Unknown;
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return Permission.Unknown; }
    }
}

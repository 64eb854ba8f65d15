/*
 * The latest release as the update manifest describes it: {"version": "2.1.0", "build": 42,
 * "downloadUrl": "https://…"}. The manifest's address is the build's ReleaseManifest assembly
 * metadata, which the project doesn't ship; without it FetchAsync fails like an unreachable feed.
 * A manifest with a missing or mistyped field throws one of the exceptions AppUpdateService catches.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace ListenTranslate.Windows;

public sealed class AppRelease
{
    public required string Version { get; init; }
    public required int Build { get; init; }
    public required Uri DownloadUrl { get; init; }

    /// <exception cref="InvalidOperationException">The build names no manifest, or a field has the wrong JSON type.</exception>
    public static async Task<AppRelease> FetchAsync(HttpClient http)
    {
        var address = typeof(AppRelease).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(x => x.Key == "ReleaseManifest")?.Value ?? throw new InvalidOperationException("No release manifest address.");
        using var json = JsonDocument.Parse(await http.GetStringAsync(new Uri(address)));
        var root = json.RootElement;
        // GetProperty throws KeyNotFoundException, GetString and GetInt32 throw InvalidOperationException
        // or FormatException, and new Uri throws UriFormatException (a FormatException).
        var release = new AppRelease
        {
            Version = root.GetProperty("version").GetString() ?? throw new FormatException(),
            Build = root.GetProperty("build").GetInt32(),
            DownloadUrl = new Uri(root.GetProperty("downloadUrl").GetString() ?? throw new FormatException()),
        };
        _ = Parse(release.Version);
        return release;
    }

    /// <summary>True when this release is a later version than the running one, or the same version
    /// with a later build.</summary>
    public bool IsNewer(string version, int build)
    {
        var (mine, theirs) = (Parse(version), Parse(Version));
        return theirs > mine || theirs == mine && Build > build;
    }

    /// <summary>"2.1.0" or "2.1.0-beta"; the part after '-' isn't compared.</summary>
    private static System.Version Parse(string version) => System.Version.Parse(version.Split('-')[0]);
}

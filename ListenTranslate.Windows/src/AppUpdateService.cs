/*
 * Checks online for a newer release and exposes the result through Busy, Available and Message.
 * Changed is raised when a check starts and when it ends, so a UI can refresh. The running version
 * and build are read from assembly attributes and compared with the fetched release.
 */
using ListenTranslate.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace ListenTranslate.Windows;

internal sealed class AppUpdateService : IDisposable
{
    private readonly HttpClient http;
    public event Action? Changed;
    public bool Busy { get; private set; }
    public AppRelease? Available { get; private set; }
    public string? Message { get; private set; }
    /// <summary>
    /// Drops anything after '+', so "2.1.0+abc" becomes "2.1.0".
    /// </summary>
    public static string Version => typeof(AppUpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "1.0.0";
    /// <summary>
    /// Missing or non-numeric ReleaseBuild metadata gives 1.
    /// </summary>
    public static int Build => int.TryParse(typeof(AppUpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(x => x.Key == "ReleaseBuild")?.Value, out var build) ? build : 1;
    public AppUpdateService()
    {
        // Redirects are not followed. A request that exceeds 15 seconds surfaces as an
        // OperationCanceledException, which is caught below.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }
    public async Task CheckAsync(bool manual = false)
    {
        // A call made while a check is running returns at once and is not queued.
        if (Busy) return;
        Busy = true; Message = Localizer.T("正在检查更新…"); Changed?.Invoke();
        try
        {
            var release = await AppRelease.FetchAsync(http);
            Available = release.IsNewer(Version, Build) ? release : null;
            Message = Available is null ? Localizer.T("已是最新版本。") : Localizer.T("有新版本 {0}（{1}）可用。", release.Version, release.Build);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            // Automatic checks fail silently with a null message. Exception types not listed
            // propagate, but the finally block still clears Busy.
            Message = manual ? Localizer.T("暂时无法检查更新，请稍后重试或访问官网。") : null;
        }
        finally { Busy = false; Changed?.Invoke(); }
    }
    public void Dispose() => http.Dispose();
}

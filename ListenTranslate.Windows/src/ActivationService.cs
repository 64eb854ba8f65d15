/*
 * Keeps this computer's invite-code licence, which gates live translation, notes and AI
 * explanations. The signed token is kept with AppSettings.WriteSecret, encrypted for the Windows
 * user, and opens the app only while License.Verify accepts it for this device with the server's
 * public key. The licence server speaks plain JSON over HTTPS: POST activate {code, device,
 * platform}, check {token, device} and release {token, device}; it answers {"token": "lt1…"} or
 * {"problem": "<LicenseProblem>"}. Only the device hash leaves the computer, never its id. The
 * server address and the public key (base64 DER SPKI) come from the build's LicenseServer and
 * LicensePublicKey assembly metadata, which the project doesn't ship: without them the service is
 * not configured and nothing activates. The check is always required.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ListenTranslate.Core;
using Microsoft.Win32;

namespace ListenTranslate.Windows;

internal sealed class ActivationService : IDisposable
{
    private const string TokenFile = "license.dat";
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri? server;
    private readonly byte[]? publicKey;
    /// <summary>The stored token, verified or not; a token that fails here can still be checked online.</summary>
    private string? token;
    private string? device;

    public event Action? Changed;
    /// <summary>No build, setting or date turns the licence check off.</summary>
    public bool IsRequired => true;
    public bool IsConfigured => server is not null && publicKey is not null;
    public bool IsActive => License?.IsUsable(DateTimeOffset.UtcNow) == true;
    public bool Busy { get; private set; }
    /// <summary>The outcome of the last action, shown in a banner and in the start toast.</summary>
    public string? Message { get; private set; }
    /// <summary>Why the licence doesn't open the app, or null.</summary>
    public string? Problem { get; private set; }
    /// <summary>The stored licence once it verified for this device.</summary>
    public License? License { get; private set; }
    public bool HasStoredLicense => token is not null;

    /// <param name="settings">The app's settings; the token goes through their static secret store.</param>
    public ActivationService(AppSettings settings) : this(Metadata("LicenseServer"), Metadata("LicensePublicKey")) { }

    /// <summary>An address that is neither https nor this machine, or a key that isn't base64, leaves
    /// the service unconfigured.</summary>
    internal ActivationService(string? server, string? publicKey)
    {
        if (Uri.TryCreate(server, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
            this.server = new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
        try { if (!string.IsNullOrEmpty(publicKey)) this.publicKey = Convert.FromBase64String(publicKey); }
        catch (FormatException) { }
    }

    private static string? Metadata(string key) => typeof(ActivationService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == key)?.Value;

    /// <summary>SHA-256 of the machine's MachineGuid; the computer name stands in where Windows has none.</summary>
    private string Device => device ??= License.DeviceHash(HardwareId() ?? Environment.MachineName);

    private static string? HardwareId()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view, because a 32-bit process would otherwise read WOW6432Node, which has no MachineGuid.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    /// <summary>Reads the stored token at start, verifies it offline and asks the server when the licence
    /// is due for a check or didn't verify.</summary>
    public async Task LoadAsync()
    {
        // A token this Windows user can't decrypt counts as none, so the code can be entered again.
        try { token = AppSettings.ReadSecret(TokenFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { token = null; }
        if (token is null) return;
        if (!IsConfigured) Problem = NotConfigured;
        else try { License = License.Verify(token, publicKey!, Device); }
            catch (LicenseException ex) { Problem = Text(ex.Problem); }
        Changed?.Invoke();
        if (IsConfigured && (License is null || License.NeedsCheck(DateTimeOffset.UtcNow))) await CheckAsync();
    }

    public Task ActivateAsync(string code) => RunAsync(async () =>
    {
        var normalized = InviteCode.Normalize(code);
        if (normalized is null) { Message = Problem = Localizer.T("邀请码格式不正确，应为 12 位字母和数字。"); return; }
        await KeepAsync(await PostAsync("activate", new() { ["code"] = normalized, ["device"] = Device, ["platform"] = "windows" }));
        Message = Localizer.T("已激活，可以开始听译。");
    });

    /// <summary>Asks the server for a fresh token; without one stored the device is not activated.</summary>
    public Task CheckAsync() => RunAsync(async () =>
    {
        if (token is null) throw new LicenseException(LicenseProblem.NotActivated);
        await KeepAsync(await PostAsync("check", new() { ["token"] = token, ["device"] = Device }));
    });

    /// <summary>Frees this computer's place on the invite code; the local token goes once the server
    /// has let it go.</summary>
    public Task ReleaseAsync() => RunAsync(async () =>
    {
        if (token is null) return;
        await PostAsync("release", new() { ["token"] = token, ["device"] = Device });
        Forget();
    });

    /// <summary>One action at a time. A refusal drops the stored licence; a network failure keeps it, so
    /// an offline licence still opens the app until its time runs out.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (Busy) return;
        if (!IsConfigured)
        {
            Message = Problem = NotConfigured;
            Changed?.Invoke();
            return;
        }
        Busy = true; Message = null; Changed?.Invoke();
        try { await action(); }
        catch (LicenseException ex)
        {
            if (ex.Problem != LicenseProblem.Network) Forget();
            Message = Problem = Text(ex.Problem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Message = Localizer.T("授权信息未能保存到这台电脑，请检查磁盘后重试。");
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    /// <summary>Stores a token from the server only after it verifies for this device.</summary>
    private async Task KeepAsync(string? fresh)
    {
        var license = License.Verify(fresh ?? throw new LicenseException(LicenseProblem.Untrusted), publicKey!, Device);
        await AppSettings.WriteSecret(TokenFile, fresh);
        (token, License, Problem) = (fresh, license, null);
    }

    private void Forget()
    {
        if (token is not null) AppSettings.DeleteSecret(TokenFile);
        (token, License, Message, Problem) = (null, null, null, null);
    }

    /// <summary>Returns the answer's token, or throws the problem the server names. An unreadable answer
    /// to a failed request counts as no answer.</summary>
    private async Task<string?> PostAsync(string action, Dictionary<string, string> body)
    {
        bool ok; string text;
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(server!, action), body);
            ok = response.IsSuccessStatusCode;
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            throw new LicenseException(LicenseProblem.Network);
        }
        JsonElement root;
        try { using var json = JsonDocument.Parse(text); root = json.RootElement.Clone(); }
        catch (JsonException) { throw new LicenseException(ok ? LicenseProblem.Untrusted : LicenseProblem.Network); }
        if (Enum.TryParse<LicenseProblem>(root.String("problem"), true, out var problem) && Enum.IsDefined(problem)) throw new LicenseException(problem);
        if (!ok) throw new LicenseException(LicenseProblem.Network);
        return root.String("token");
    }

    private static string NotConfigured => Localizer.T("这个版本没有配置授权服务，无法激活。");

    private static string Text(LicenseProblem problem) => problem switch
    {
        LicenseProblem.Network => Localizer.T("无法连接授权服务，请检查网络后重试。"),
        LicenseProblem.Suspended => Localizer.T("这个邀请码已暂停使用。"),
        LicenseProblem.Revoked => Localizer.T("这个邀请码已失效。"),
        LicenseProblem.NotActivated => Localizer.T("这台电脑尚未激活，请输入邀请码。"),
        LicenseProblem.Expired => Localizer.T("授权已到期。"),
        LicenseProblem.DeviceMismatch => Localizer.T("这个邀请码已在其他电脑上激活满额，请先在旧电脑上解除激活。"),
        LicenseProblem.TrialConflict => Localizer.T("试用状态与授权服务的记录不一致。"),
        LicenseProblem.FromAnotherDevice => Localizer.T("授权信息属于另一台电脑，请在这台电脑上重新激活。"),
        _ => Localizer.T("授权信息无法验证，请重新激活。"),
    };

    public void Dispose() => http.Dispose();
}

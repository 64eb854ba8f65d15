/*
 * Loads and saves the user's preferences as JSON in a per-user local application data folder, and
 * repairs unknown or out-of-range values on load so the rest of the app always gets usable
 * settings. Provider API keys are kept out of the JSON, in separate files encrypted with Windows
 * DPAPI for the current user. Load decrypts them into a private map, and SaveAsync encrypts any
 * newly supplied key before it writes the settings. The key file used for each role is chosen from
 * the configured live and notes providers. Load also sets the process-wide interface language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

public sealed class AppSettings : SessionPreferences
{
    public UiLanguage InterfaceLanguage { get; set; } = Localizer.Detect(CultureInfo.CurrentUICulture);
    public bool TraditionalChinese { get; set; }
    public bool FloatingOnStart { get; set; }
    public FloatingMode FloatingMode { get; set; } = FloatingMode.MyCaptions;
    public FloatingPosition FloatingPosition { get; set; } = FloatingPosition.Bottom;
    public Appearance Appearance { get; set; } = Appearance.System;
    public bool HideNoticeShown { get; set; }
    public bool ProviderDisclosureAccepted { get; set; }
    public bool SpeakPanelCollapsed { get; set; }
    public bool ScenarioSwipeHintSeen { get; set; }
    public UiLanguage MinutesLanguage { get; set; } = Localizer.Detect(CultureInfo.CurrentUICulture);
    /// <summary>
    /// These file names also serve as lookup keys in the private keys map, so one file can back
    /// both the live and the notes role when both providers resolve to it.
    /// </summary>
    public const string QwenKeyFile = "api-key.dat", OpenAIKeyFile = "openai-key.dat", CompatibleKeyFile = "notes-key.dat";
    public TranslationConfiguration Configuration { get; set; } = new();
    public string MicrophoneId { get; set; } = "";
    public string OutputId { get; set; } = "";
    public string SpeakersId { get; set; } = "all-physical-speakers";
    public string InPersonOutputId { get; set; } = "";
    public bool UseOwnVoice { get; set; } = true;
    /// <summary>
    /// Never persisted; later failures in Load overwrite earlier messages, so only the last problem
    /// found is reported.
    /// </summary>
    [JsonIgnore] public string? LoadError { get; private set; }
    public double FontSize { get; set; } = 24;
    public double FloatingFontSize { get; set; } = 26;
    public double FloatingOpacity { get; set; } = 0.78;
    public OverlayStyle OverlayStyle { get; set; } = OverlayStyle.Card;
    public Dictionary<string, FloatingPlacement> FloatingPlacements { get; set; } = new();
    public string GlossaryText { get; set; } = "";
    /// <summary>
    /// A private field rather than a property, so System.Text.Json never writes the decrypted keys
    /// into settings.json.
    /// </summary>
    private readonly Dictionary<string, string> keys = [];
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "听译");
    public static string MeetingsFolder => Path.Combine(Folder, "会议记录");
    /// <summary>
    /// Every live provider other than Qwen shares the OpenAI key file.
    /// </summary>
    public static string LiveKeyFile(TranslationConfiguration config)
        => config.LiveProvider == LiveProvider.Qwen ? QwenKeyFile : OpenAIKeyFile;
    /// <summary>
    /// For example, Compatible maps to the compatible key file, while any provider not listed
    /// falls back to the Qwen file.
    /// </summary>
    public static string NotesKeyFile(TranslationConfiguration config) => config.NotesProvider switch
    {
        NotesProvider.OpenAI => OpenAIKeyFile,
        NotesProvider.Compatible => CompatibleKeyFile,
        _ => QwenKeyFile
    };
    /// <summary>
    /// A missing key yields an empty string, never null.
    /// </summary>
    public string SavedKey(string file) => keys.GetValueOrDefault(file, "");
    [JsonIgnore] public string LiveKey => SavedKey(LiveKeyFile(Configuration));
    [JsonIgnore] public string NotesKey => SavedKey(NotesKeyFile(Configuration));
    private OpenAIModelCatalog? catalog;
    /// <summary>
    /// Created on first access and reused afterwards; it is kept out of the saved file.
    /// </summary>
    [JsonIgnore] public OpenAIModelCatalog OpenAICatalog => catalog ??= new OpenAIModelCatalog(null);
    private static readonly string[] keyFiles = [QwenKeyFile, OpenAIKeyFile, CompatibleKeyFile];

    public static AppSettings Load()
    {
        Directory.CreateDirectory(Folder);
        var settings = new AppSettings();
        var path = Path.Combine(Folder, "settings.json");
        try
        {
            // On a read or parse failure the fresh default instance is kept and the file is left
            // untouched; a JSON literal null also falls back to the defaults.
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), DocumentJson.Options) ?? settings;
        }
        catch { settings.LoadError = Localizer.T("设置文件无法读取，已使用默认设置；旧文件保留。"); }
        // An enum value the type doesn't define, such as an out-of-range number, is reset here.
        if (!Enum.IsDefined(settings.InterfaceLanguage)) settings.InterfaceLanguage = Localizer.Detect(CultureInfo.CurrentUICulture);
        // This falls back to the interface language that was just repaired, so this check must
        // stay after the one above.
        if (!Enum.IsDefined(settings.MinutesLanguage)) settings.MinutesLanguage = settings.InterfaceLanguage;
        if (!Enum.IsDefined(settings.Appearance)) settings.Appearance = Appearance.System;
        if (!Enum.IsDefined(settings.FloatingMode)) settings.FloatingMode = FloatingMode.MyCaptions;
        if (!Enum.IsDefined(settings.FloatingPosition)) settings.FloatingPosition = FloatingPosition.Bottom;
        if (!Enum.IsDefined(settings.OverlayStyle)) settings.OverlayStyle = OverlayStyle.Card;
        settings.NormalizeSession();
        // Set before the later Localizer.T calls in this method, so the messages below use the
        // user's language.
        Localizer.Language = settings.InterfaceLanguage;
        // For example, 60 becomes 48, 10 becomes 16, and NaN becomes 24.
        settings.FontSize = double.IsFinite(settings.FontSize) ? Math.Clamp(settings.FontSize, 16, 48) : 24;
        settings.FloatingFontSize = double.IsFinite(settings.FloatingFontSize) ? Math.Clamp(settings.FloatingFontSize, 16, 48) : 26;
        settings.FloatingOpacity = double.IsFinite(settings.FloatingOpacity) ? Math.Clamp(settings.FloatingOpacity, 0, 1) : .78;
        // An explicit null in the JSON overrides the property initializers, so the defaults are
        // restored here.
        settings.MicrophoneId ??= ""; settings.OutputId ??= ""; settings.SpeakersId ??= "all-physical-speakers";
        settings.InPersonOutputId ??= ""; settings.GlossaryText ??= ""; settings.FloatingPlacements ??= new();
        // ToArray takes a snapshot of the keys, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var key in settings.FloatingPlacements.Where(x => x.Value is null).Select(x => x.Key).ToArray())
            settings.FloatingPlacements.Remove(key);
        // These are configuration strings, not secrets. Reject tampered or mistyped values here
        // and fall back to the defaults.
        try
        {
            if (settings.Configuration is null) throw new InvalidOperationException();
            settings.Configuration.Validate();
        }
        catch
        {
            // Only the translation configuration is replaced; all other loaded settings are kept.
            settings.Configuration = new TranslationConfiguration();
            settings.LoadError = Localizer.T("翻译配置无效，已恢复默认设置。请检查设置后再开始。旧文件保留。");
        }
        // Each file is decrypted on its own, so one failure still leaves the other keys loaded.
        // Empty values are never stored.
        foreach (var file in keyFiles)
            try { if (ReadSecret(file) is { Length: > 0 } key) settings.keys[file] = key; }
            catch { settings.LoadError = Localizer.T("无法解密已保存的密钥，请用当前 Windows 账号重新填写 API Key。"); }
        return settings;
    }

    /// <summary>
    /// A null or whitespace argument leaves that key file and the cached key unchanged. If both
    /// providers resolve to the same file, notesKey is written second and wins; for example, a
    /// LiveProvider.Qwen with Qwen notes both use the Qwen file.
    /// </summary>
    public async Task SaveAsync(string? liveKey = null, string? notesKey = null)
    {
        // Validate the configuration first so that no provider key is written
        // before endpoint validation succeeds.
        _ = Configuration.Endpoint(false); Configuration.Validate();
        Directory.CreateDirectory(Folder);
        foreach (var (file, key) in new[] { (LiveKeyFile(Configuration), liveKey), (NotesKeyFile(Configuration), notesKey) })
            if (!string.IsNullOrWhiteSpace(key))
            {
                var trimmed = key.Trim();
                await WriteSecret(file, trimmed);
                // The cache is updated only after the encrypted write succeeds.
                keys[file] = trimmed;
            }
        // Any successful Save clears the loader's one-shot diagnostic text.
        await MeetingRepository.AtomicWrite(Path.Combine(Folder, "settings.json"), JsonSerializer.Serialize(this, DocumentJson.Options));
        // Reached only after the write completes, so a failed save keeps the message.
        LoadError = null;
    }

    internal static string? ReadSecret(string name)
    {
        var path = Path.Combine(Folder, name);
        // A missing file gives null; data that cannot be decrypted for this Windows user throws,
        // and Load catches that.
        return File.Exists(path)
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : null;
    }

    internal static async Task WriteSecret(string name, string value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        // A unique temporary name keeps concurrent writers from colliding. The overwriting move
        // then replaces the target in one step, so the real file never holds a partial write.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // If the write or the move fails, the finally block removes the leftover temporary file;
        // after a successful move, no temporary file exists.
        try
        {
            await File.WriteAllBytesAsync(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// File.Delete does not throw when the file is already absent.
    /// </summary>
    internal static void DeleteSecret(string name) => File.Delete(Path.Combine(Folder, name));
}

/*
 * Maps a lane's phase, pause flag and direction to the window state, and looks at the fault
 * category only when the phase is Failed. Classify finds that category from exception types and
 * HResult codes along the inner-exception chain, then from the message text. The order of its
 * checks decides which category wins when several match.
 */
namespace ListenTranslate.Core;

using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;

/// <summary>音频通道的状态和失败分类。</summary>
public static class LaneStates
{
    /// <summary>
    /// Messages that mean a lost connection. Classify matches them as prefixes, so the send-failure
    /// entry still matches when detail follows its colon.
    /// </summary>
    static readonly string[] disconnected =
    [
        "连接超时，请检查网络、服务地域和模型权限。",
        "翻译连接已断开，请重新开始。",
        "声音发送失败：",
        "声音发送积压超过 3 秒，请检查网络后重新开始。",
    ];

    /// <summary>
    /// Matched as prefixes in the same way. Several entries mention permission, but this list is
    /// checked before the keyword rules, so those messages stay Device.
    /// </summary>
    static readonly string[] device =
    [
        "没有可收音的扬声器/耳机，请连接播放设备后重试。",
        "麦克风不可用，请重新选择真实麦克风并检查 Windows 麦克风权限。",
        "音频设备收音中断，请检查设备后重新开启。",
        "音频采集已中断，请检查设备或 Windows 麦克风权限后重新开启。",
        "音频设备已停止。",
        "译音设备已停止，请检查虚拟设备。",
        "译音输出中断，请检查虚拟设备后重试。",
        "虚拟设备的播放时钟已停止，译音已静音。请重新开启发言。",
        "译音输出设备已断开，已停止发送。",
        "请选择虚拟译音输出，例如 CABLE Input，避免混入原声或产生回声。",
        "请在设置中选择真实麦克风和虚拟译音输出。",
        "请在设置中选择课堂或现场使用的真实麦克风。",
        "请在设置中选择面对面时播放译音的扬声器或耳机。",
        "面对面时请选择真实的扬声器或耳机，不要选虚拟设备。",
    ];

    /// <summary>
    /// Compared with each exception's HResult: AccessDenied gives Permission, and the other four
    /// give Device.
    /// </summary>
    const int AccessDenied = unchecked((int)0x80070005);
    const int NotFound = unchecked((int)0x80070490);
    const int DeviceInvalidated = unchecked((int)0x88890004);
    const int DeviceInUse = unchecked((int)0x8889000A);
    const int ServiceNotRunning = unchecked((int)0x88890010);

    /// <summary>把当前阶段和故障换成窗口应显示的状态。</summary>
    public static LaneState Resolve(LanePhase phase, bool outgoing, bool paused, LaneProblem? problem) => phase switch
    {
        LanePhase.Connecting => LaneState.Connecting,
        LanePhase.Listening => outgoing ? LaneState.Speaking : LaneState.Listening,
        LanePhase.Stopping => LaneState.Finishing,
        LanePhase.Failed => problem is LaneProblem.Disconnected ? LaneState.Disconnected
            : problem is LaneProblem.Permission ? LaneState.NeedsPermission
            : problem is LaneProblem.Device ? LaneState.DeviceProblem
            : LaneState.Error,
        _ => paused ? LaneState.Paused : LaneState.Idle,
    };

    /// <summary>是否属于故障状态。</summary>
    public static bool IsProblem(this LaneState state) => state == LaneState.Error || state == LaneState.Disconnected || state == LaneState.NeedsPermission || state == LaneState.DeviceProblem;

    /// <summary>是否属于采集或发送中的工作状态。</summary>
    public static bool IsLive(this LaneState state) => state == LaneState.Listening || state == LaneState.Speaking;

    /// <summary>按异常类型和当前语言的文案判断故障类别。</summary>
    public static LaneProblem Classify(Exception? error, string? message)
    {
        // Walks from the outer exception inward and returns at the first match, so an outer match
        // wins over any inner cause.
        for (var e = error; e != null; e = e.InnerException)
        {
            if (e is UnauthorizedAccessException || e.HResult == AccessDenied) return LaneProblem.Permission;
            if (e.HResult is NotFound or DeviceInvalidated or DeviceInUse or ServiceNotRunning) return LaneProblem.Device;
            if (e is WebSocketException or HttpRequestException or SocketException or TimeoutException) return LaneProblem.Disconnected;
        }
        var text = message ?? error?.Message ?? "";
        // Empty candidates are skipped because every string starts with an empty string. The
        // Localizer lookups let other forms of the same key match too.
        bool Has(string key) => new[] { key, Localizer.T(key), Localizer.In(UiLanguage.English, key) }.Any(x => x.Length > 0 && text.StartsWith(x, StringComparison.Ordinal));
        if (disconnected.Any(Has)) return LaneProblem.Disconnected;
        if (device.Any(Has)) return LaneProblem.Device;
        bool Any(params string[] words) => words.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase));
        // Key and HTTP 401/403 wording is checked before the permission words, so a text
        // containing both 密钥 and 权限 stays Error.
        if (Any("HTTP 401", "HTTP 403", "API Key", "密钥")) return LaneProblem.Error;
        if (Any("access is denied", "拒绝访问", "权限")) return LaneProblem.Permission;
        if (Any("network", "网络", "timed out", "超时")) return LaneProblem.Disconnected;
        if (Any("device", "设备", "endpoint")) return LaneProblem.Device;
        return LaneProblem.Error;
    }
}

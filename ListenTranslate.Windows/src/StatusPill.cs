/*
 * Short localized words for lane states, as the control deck and the tray tooltip show them.
 */
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

internal static class StatusPill
{
    public static string Label(LaneState state) => state switch
    {
        LaneState.Idle => Localizer.T("未开始"),
        LaneState.Connecting => Localizer.T("正在连接"),
        LaneState.Listening => Localizer.T("正在收听"),
        LaneState.Speaking => Localizer.T("正在说话"),
        LaneState.Finishing => Localizer.T("正在收尾"),
        LaneState.Paused => Localizer.T("已暂停"),
        LaneState.Disconnected => Localizer.T("连接中断"),
        LaneState.NeedsPermission => Localizer.T("需要麦克风权限"),
        LaneState.DeviceProblem => Localizer.T("音频设备有变化"),
        _ => Localizer.T("出错"),
    };
}

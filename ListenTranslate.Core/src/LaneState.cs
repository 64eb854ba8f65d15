/*
 * Declares the states a caption lane can display, the coarser phases of its lifecycle, and the
 * kinds of problem that stop it; no behaviour lives here.
 */

namespace ListenTranslate.Core;

public enum LaneState
{
    Idle, Connecting, Listening, Speaking, Finishing, Paused, Disconnected,
    NeedsPermission, DeviceProblem, Error
}

public enum LanePhase
{
    Idle,
    Connecting,
    Listening,
    Stopping,
    Failed
}

public enum LaneProblem
{
    Error,
    Disconnected,
    Permission,
    Device
}

/*
 * Declares the states a caption lane can display, the coarser phases of its lifecycle, and the
 * kinds of problem that stop it; no behaviour lives here.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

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

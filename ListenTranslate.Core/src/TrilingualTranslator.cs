/*
 * Declares caption capture sources.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;

namespace ListenTranslate.Core;

public enum CaptionInput { System, Microphone }

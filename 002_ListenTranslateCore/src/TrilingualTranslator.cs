/*
 * Declares caption capture sources and a Traditional Chinese conversion contract.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;

namespace ListenTranslate.Core;

public enum CaptionInput { System, Microphone }

public interface IChineseConverter
{
    string ToTraditional(string text);
}

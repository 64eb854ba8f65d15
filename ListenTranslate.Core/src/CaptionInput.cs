/*
 * Declares caption capture sources.
 */

namespace ListenTranslate.Core;

public enum CaptionInput { System, Microphone }

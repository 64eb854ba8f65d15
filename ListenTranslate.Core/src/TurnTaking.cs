/*
 * Decides who may speak in face-to-face mode: a partner using the microphone blocks ours, and
 * turns alternate.
 */
namespace ListenTranslate.Core;

/// <summary>一通面对面翻译同一时刻只允许一侧说话。</summary>
public static class TurnTaking
{
    /// <summary>对方正在使用麦克风时，本侧不能再打开麦克风。</summary>
    public static bool MicrophoneBusy(bool wantsMicrophone, bool partnerCapturing, bool partnerUsesMicrophone) =>
        wantsMicrophone && partnerCapturing && partnerUsesMicrophone;

    /// <summary>按当前发言状态和上一轮发言方决定轮到谁。</summary>
    public static Turn Next(bool theirsCapturing, bool mineCapturing, Turn? last)
    {
        if (theirsCapturing) return Turn.Mine;
        if (mineCapturing) return Turn.Theirs;
        // With neither side capturing, the turn flips from the last one, and a null last gives
        // Theirs.
        return last == Turn.Theirs ? Turn.Mine : Turn.Theirs;
    }
}

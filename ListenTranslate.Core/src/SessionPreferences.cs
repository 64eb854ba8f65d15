/*
 * Holds the session scenario choice and derives the audio input from it. A stored Scenario wins
 * when it is a defined value; otherwise the scenario is inferred from SessionKind and
 * CaptionInput. NormalizeSession repairs undefined enum values and then writes the effective
 * scenario back, keeping SessionKind consistent with it.
 */
using System.Text.Json.Serialization;

namespace ListenTranslate.Core;

public class SessionPreferences
{
    /// <summary>
    /// Not serialized, so it is empty after loading.
    /// </summary>
    [JsonIgnore] public string SessionTitle { get; set; } = "";
    public CaptionInput CaptionInput { get; set; }
    // SessionKind is still stored; EffectiveScenario falls back to it when
    // Scenario is missing or undefined.
    public SessionKind SessionKind { get; set; }
    public Scenario? Scenario { get; set; }

    [JsonIgnore]
    public Scenario EffectiveScenario
    {
        get
        {
            if (Scenario is { } scenario && Enum.IsDefined(scenario)) return scenario;
            // For example, a Meeting kind with Microphone input gives InPerson, while System input
            // gives OnlineMeeting.
            return SessionKind == SessionKind.Lesson
                ? Core.Scenario.Class
                : CaptionInput == CaptionInput.Microphone ? Core.Scenario.InPerson : Core.Scenario.OnlineMeeting;
        }
    }

    [JsonIgnore]
    public CaptionInput ListenInput => EffectiveScenario switch
    {
        Core.Scenario.InPerson => CaptionInput.Microphone,
        Core.Scenario.OnlineMeeting => CaptionInput.System,
        _ => CaptionInput,
    };

    public static SessionKind KindFor(Scenario scenario) => scenario == Core.Scenario.Class ? SessionKind.Lesson : SessionKind.Meeting;

    public void NormalizeSession()
    {
        if (!Enum.IsDefined(CaptionInput)) CaptionInput = CaptionInput.System;
        if (!Enum.IsDefined(SessionKind)) SessionKind = SessionKind.Lesson;
        // Repairs run first, so the fallback sees defined values; SessionKind is then rederived,
        // so Lesson exactly matches Class.
        Scenario = EffectiveScenario;
        SessionKind = KindFor(Scenario.Value);
        SessionTitle ??= "";
    }
}

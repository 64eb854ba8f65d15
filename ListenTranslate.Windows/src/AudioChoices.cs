/*
 * Enumerates capture and render devices, splits them by their Virtual flag into microphones,
 * virtual outputs and physical speakers, and builds a system-capture list led by a synthetic
 * all-physical-speakers entry. Read also fills any empty device id in the caller's AppSettings, so
 * the passed settings change, and Defaulted reports whether any id was written.
 */
using ListenTranslate.Core;
using NAudio.CoreAudioApi;

namespace ListenTranslate.Windows;

internal sealed record AudioChoices(List<AudioDeviceChoice> Microphones, List<AudioDeviceChoice> Virtual, List<AudioDeviceChoice> Speakers, List<AudioDeviceChoice> System, bool Defaulted)
{
    public static AudioChoices Read(AppSettings settings)
    {
        var microphones = AudioDevices.Safe(DataFlow.Capture).Where(x => !x.Virtual).ToList();
        var renderers = AudioDevices.Safe(DataFlow.Render);
        var virtualSpeakers = renderers.Where(x => x.Virtual).ToList();
        var physicalSpeakers = renderers.Where(x => !x.Virtual).ToList();
        var systemChoices = new List<AudioDeviceChoice> { new(AudioDevices.AllSpeakers, Localizer.T("所有扬声器与耳机（排除虚拟译音设备）"), false) };
        systemChoices.AddRange(physicalSpeakers);
        // Becomes true only when an empty id is filled; ids that are already set are never
        // replaced.
        var defaulted = false;
        if (settings.MicrophoneId.Length == 0)
        {
            var choice = microphones.Find(x => x.Id == AudioDevices.Default(DataFlow.Capture)) ?? microphones.FirstOrDefault();
            if (choice is not null) { settings.MicrophoneId = choice.Id; defaulted = true; }
        }
        if (settings.OutputId.Length == 0)
        {
            // Prefers a virtual speaker whose name contains "CABLE Input" in any letter case, else
            // the first virtual speaker; with none, OutputId stays empty.
            var choice = virtualSpeakers.Find(x => x.Name.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase)) ?? virtualSpeakers.FirstOrDefault();
            if (choice is not null) { settings.OutputId = choice.Id; defaulted = true; }
        }
        if (settings.InPersonOutputId.Length == 0)
        {
            var choice = physicalSpeakers.Find(x => x.Id == AudioDevices.Default(DataFlow.Render)) ?? physicalSpeakers.FirstOrDefault();
            if (choice is not null) { settings.InPersonOutputId = choice.Id; defaulted = true; }
        }
        return new AudioChoices(microphones, virtualSpeakers, physicalSpeakers, systemChoices, defaulted);
    }
}

/*
 * Opens one WASAPI capture per wanted endpoint, averages each to mono at 16 kHz, and every 100 ms
 * sums them all into one 16-bit little-endian chunk with an RMS level for Audio. StartAsync builds
 * the channel list and launches the pump. Every two seconds the pump re-syncs that list with the
 * connected devices under channelLock, which it shares with StopAsync. A channel failure outside a
 * stop ends the pump and is reported once through Failed. Stopping drains buffered audio before it
 * cancels the pump and disposes the channels.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Core = ListenTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ListenTranslate.Windows;

/// <summary>Synchronized capture of one device or all physical speakers.</summary>
public sealed class AudioCaptureEngine : IAsyncDisposable {
    private readonly bool loopback;
    private string deviceId;
    private readonly List<CaptureChannel> channels = [];
    private readonly object channelLock = new();
    private readonly CancellationTokenSource lifetime = new();
    private Task? pump, stopTask;
    /// <summary>
    /// Set at the very start of a stop. From then on it suppresses refreshes, per-channel error
    /// throws and the Failed event.
    /// </summary>
    private volatile bool stopping;
    public AudioCaptureEngine(bool loopback, string deviceId) { this.loopback = loopback; this.deviceId = deviceId; }
    public event Action<byte[], float>? Audio;
    public event Action<string>? Failed;
    public async Task StartAsync(CancellationToken token) {
        try {
            // Device enumeration and COM setup run off the caller's thread, and a missing device
            // or a failed start throws here.
            await Task.Run(() => RefreshChannels(initial: true), token);
            token.ThrowIfCancellationRequested();
            pump = Task.Run(Pump);
        } catch {
            // Stops and disposes any channels that did start, then rethrows the failure.
            await DisposeAsync();
            throw;
        }
    }
    private void RefreshChannels(bool initial) {
        lock (channelLock) {
            if (stopping) return;
            var available = AudioDevices.List(loopback ? DataFlow.Render : DataFlow.Capture);
            // All-speakers mode takes every real render endpoint; otherwise only the one chosen id
            // is wanted. A chosen virtual device yields no channels and so raises the error below.
            var wanted = loopback && deviceId == AudioDevices.AllSpeakers ? available.Where(x => !x.Virtual).ToList() : available.Where(x => x.Id == deviceId && !x.Virtual).ToList();
            foreach (var removed in channels.Where(x => wanted.All(device => device.Id != x.Id)).ToArray()) { removed.Dispose(); channels.Remove(removed); }
            foreach (var device in wanted.Where(x => channels.All(channel => channel.Id != x.Id))) {
                var channel = new CaptureChannel(device.Id, loopback);
                try { channel.Start(); channels.Add(channel); } catch { channel.Dispose(); throw; }
            }
            if (channels.Count == 0) throw new InvalidOperationException(loopback ? Core.Localizer.T("没有可收音的扬声器/耳机，请连接播放设备后重试。") : Core.Localizer.T("麦克风不可用，请重新选择真实麦克风并检查 Windows 麦克风权限。"));
            // Existing devices are deliberately not stopped when a newly connected endpoint starts.
            if (!initial && channels.Any(x => x.Error != null)) throw new InvalidOperationException(Core.Localizer.T("音频设备收音中断，请检查设备后重新开启。"));
        }
    }
    private async Task Pump() {
        // 1600 samples is 100 ms at 16 kHz, matching the timer period, so each tick yields 1600 ×
        // 2 = 3200 bytes.
        var mix = new float[1600];
        var scratch = new float[1600];
        int ticks = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try {
            while (await timer.WaitForNextTickAsync(lifetime.Token)) {
                // Every 20th tick, i.e. every two seconds, picks up connected or removed devices.
                // A refresh failure ends the pump through the general catch below.
                if (++ticks % 20 == 0 && !stopping) RefreshChannels(initial: false);
                Array.Clear(mix);
                CaptureChannel[] snapshot; lock (channelLock) snapshot = [.. channels];
                foreach (var channel in snapshot) {
                    // During a stop a failed channel is skipped, so the other channels can still
                    // drain.
                    if (channel.Error != null) { if (!stopping) throw new InvalidOperationException(Core.Localizer.T("音频采集已中断，请检查设备或 Windows 麦克风权限后重新开启。")); continue; }
                    Array.Clear(scratch);
                    // ReadFully pads a short buffer with silence, so read is normally the full
                    // 1600; scratch is cleared first in case it is not.
                    int read = channel.Samples.Read(scratch, 0, scratch.Length);
                    // Channels are summed rather than averaged, so two loud sources can exceed ±1
                    // and are clipped further down.
                    for (int i = 0; i < read; i++) mix[i] += scratch[i];
                }
                var bytes = new byte[3200]; double sum = 0;
                for (int i = 0; i < mix.Length; i++) {
                    // NaN or infinite samples become silence. For example, 1.0 × 32768 = 32768
                    // clamps to 32767, and −1.0 gives −32768.
                    float sample = float.IsFinite(mix[i]) ? Math.Clamp(mix[i], -1f, 1f) : 0f;
                    sum += sample * sample;
                    BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)Math.Clamp(sample * 32768, short.MinValue, short.MaxValue));
                }
                // The level is the RMS of the clipped samples, from 0 for silence up to 1.
                // Handlers run synchronously in the loop, so a slow handler delays the next chunk.
                Audio?.Invoke(bytes, (float)Math.Sqrt(sum / mix.Length));
            }
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { if (!stopping) Failed?.Invoke(ex.Message); }
    }
    /// <summary>
    /// The first call creates the stop task, and later calls, including DisposeAsync, get the same
    /// one. StopCore runs under the lock until its first await.
    /// </summary>
    public Task StopAsync() { lock (channelLock) return stopTask ??= StopCore(); }
    private async Task StopCore() {
        stopping = true;
        CaptureChannel[] snapshot; lock (channelLock) snapshot = [.. channels];
        try {
            foreach (var channel in snapshot) {
                // Explicit stop lets Windows drain WASAPI packets read from the device but not yet emitted.
                try { channel.Stop(); } catch { channel.Stopped.TrySetResult(); }
            }
            try { await Task.WhenAll(snapshot.Select(x => x.Stopped.Task)).WaitAsync(TimeSpan.FromSeconds(2)); } catch (TimeoutException) { }
            // Then it gives the still-running pump up to two more seconds to drain buffered audio,
            // plus one extra tick, so the tail of the sound is still emitted.
            var deadline = Stopwatch.StartNew();
            while (snapshot.Any(x => x.PendingBytes > 0) && pump?.IsCompleted == false && deadline.Elapsed < TimeSpan.FromSeconds(2)) await Task.Delay(100);
            if (pump?.IsCompleted == false) await Task.Delay(100);
        } finally {
            // Cancelling ends the timer wait, and the pump's cancellation catch makes awaiting it
            // complete normally.
            lifetime.Cancel();
            try { if (pump != null) await pump; } finally {
                foreach (var channel in snapshot) { try { channel.Dispose(); } catch { } }
                lock (channelLock) channels.Clear();
            }
        }
    }
    public async ValueTask DisposeAsync() => await StopAsync();

    private sealed class CaptureChannel : IDisposable {
        private readonly MMDevice device;
        private readonly WasapiCapture capture;
        private readonly BufferedWaveProvider buffer;
        /// <summary>
        /// Set before deliberate stops and disposal, so the RecordingStopped that follows is not
        /// recorded as a failure.
        /// </summary>
        private volatile bool expectedStop;
        private Exception? error;
        public string Id { get; }
        public Exception? Error => Volatile.Read(ref error);
        public ISampleProvider Samples { get; }
        public int PendingBytes => buffer.BufferedBytes;
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CaptureChannel(string id, bool loopback) {
            Id = id;
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(id);
            WasapiCapture? owned = null;
            try {
                var created = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
                owned = created;
                capture = created;
                // With overflow discarding off, a full two-second buffer makes AddSamples throw.
                // That exception becomes the channel error instead of a silent loss of audio.
                buffer = new BufferedWaveProvider(capture.WaveFormat) { BufferDuration = TimeSpan.FromSeconds(2), ReadFully = true, DiscardOnBufferOverflow = false };
                var downmix = new Downmix(buffer.ToSampleProvider());
                Samples = downmix.WaveFormat.SampleRate == 16000 ? downmix : new WdlResamplingSampleProvider(downmix, 16000);
                capture.DataAvailable += (_, args) => { try { buffer.AddSamples(args.Buffer, 0, args.BytesRecorded); } catch (Exception ex) { Interlocked.CompareExchange(ref error, ex, null); } };
                capture.RecordingStopped += (_, args) => { if (!expectedStop) Interlocked.CompareExchange(ref error, args.Exception ?? new InvalidOperationException(Core.Localizer.T("音频设备已停止。")), null); Stopped.TrySetResult(); };
            } catch { try { owned?.Dispose(); } finally { device.Dispose(); } throw; }
        }
        public void Start() => capture.StartRecording();
        public void Stop() { expectedStop = true; capture.StopRecording(); }
        public void Dispose() {
            expectedStop = true;
            try { capture.Dispose(); } finally { device.Dispose(); Stopped.TrySetResult(); }
        }
    }

    /// <summary>
    /// Averages each frame's channels into one mono sample. For example, a stereo request for 1600
    /// samples reads 3200 interleaved floats and returns 1600 averages; the scratch array only
    /// grows and is reused.
    /// </summary>
    private sealed class Downmix : ISampleProvider {
        private ISampleProvider source;
        private float[] scratch = [];
        public Downmix(ISampleProvider source) { this.source = source; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count) {
            int channels = source.WaveFormat.Channels;
            if (scratch.Length < count * channels) scratch = new float[count * channels];
            int frames = source.Read(scratch, 0, count * channels) / channels;
            for (int frame = 0; frame < frames; frame++) {
                float sum = 0; for (int ch = 0; ch < channels; ch++) sum += scratch[frame * channels + ch];
                buffer[offset + frame] = sum / channels;
            }
            return frames;
        }
    }
}

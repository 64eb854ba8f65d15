/*
 * Plays the translated speech as 24 kHz 16-bit mono PCM into a chosen output device through a
 * shared-mode WASAPI player. Incoming audio is queued in a fixed-size FIFO that the player pulls
 * from. CheckDevice is polled to spot a lost device or a stalled playback clock, and DrainAsync
 * plays out what is left after stop. Every problem goes through Fault, which reports only the
 * first failure. An instance is single-use: Start once, then Dispose.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ListenTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ListenTranslate.Windows;

public sealed class TranslatedAudioPlayer : IDisposable
{
    private sealed class Provider(AudioFifo fifo) : IWaveProvider
    {
        /// <summary>
        /// 24,000 samples of two bytes each is 48,000 bytes per second.
        /// </summary>
        public WaveFormat WaveFormat { get; } = new(24_000, 16, 1);
        public int Read(byte[] buffer, int offset, int count)
        {
            fifo.Read(buffer.AsSpan(offset, count));
            // It always reports a full buffer, so the player never sees the end of the stream and
            // keeps running while the queue is empty.
            return count;
        }
    }

    private readonly AudioFifo fifo = new(960_000); // 20 seconds at 24 kHz PCM16
    private readonly Stopwatch lastAdvance = Stopwatch.StartNew();
    private MMDevice? device;
    private WasapiOut? player;
    /// <summary>
    /// Interlocked one-shot flags: stopped is set by Dispose and failureRaised by the first Fault.
    /// </summary>
    private int stopped, failureRaised;
    private string? failure;
    private long lastPosition;

    private bool Stopped => Volatile.Read(ref stopped) != 0;
    public event Action<string>? Failed;
    /// <summary>
    /// For example, 96,000 queued bytes divided by 48,000 bytes per second gives 2.0 seconds.
    /// </summary>
    public double QueuedSeconds => fifo.Count / (double)(24_000 * sizeof(short));

    public void Start(string deviceId, bool requireVirtual = true)
    {
        // Start is only allowed once; any failure below disposes the instance, which cannot be
        // restarted afterwards.
        if (Stopped || player is not null) throw new InvalidOperationException("Audio player cannot be restarted.");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(deviceId);

            if (requireVirtual && !AudioDevices.IsVirtual(device.FriendlyName))
                throw new InvalidOperationException(Localizer.T("请选择虚拟译音输出，例如 CABLE Input，避免混入原声或产生回声。"));
            if (!requireVirtual && AudioDevices.IsVirtual(device.FriendlyName))
                throw new InvalidOperationException(Localizer.T("面对面时请选择真实的扬声器或耳机，不要选虚拟设备。"));

            // Shared mode tolerates ordinary device sample rates; exclusive access would lock the device away.
            player = new WasapiOut(device, AudioClientShareMode.Shared, true, latency: 60);
            // When stopping comes from Dispose, Stopped is already set and Fault ignores this
            // event.
            player.PlaybackStopped += (_, args) => Fault(args.Exception is null
                ? Localizer.T("译音设备已停止，请检查虚拟设备。")
                : Localizer.T("译音输出中断，请检查虚拟设备后重试。"));
            player.Init(new Provider(fifo));
            player.Play();
            // The stall timer starts from when playback begins, not from when the object was
            // created.
            lastAdvance.Restart();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Append(byte[] pcm)
    {
        if (Stopped || Volatile.Read(ref failureRaised) != 0) return;
        // An odd byte count cannot hold whole 16-bit samples.
        if ((pcm.Length & 1) != 0)
        {
            Fault(Localizer.T("收到不完整的译音数据，已停止发送。"));
            return;
        }
        // Append returns false when the queue would pass its capacity.
        if (!fifo.Append(pcm))
            Fault(Localizer.T("译音积压超过 20 秒，发送已停止；请检查虚拟设备或放慢连续发言速度。"));
    }

    public void CheckDevice()
    {
        if (Stopped || Volatile.Read(ref failureRaised) != 0 || player is null || device is null) return;
        try
        {
            // A device that is no longer active is reported through the same catch as a failed
            // position read.
            if (device.State != DeviceState.Active) throw new InvalidOperationException();
            var position = player.GetPosition();
            if (position != lastPosition)
            {
                lastPosition = position;
                lastAdvance.Restart();
            }
            else if (fifo.Count > 0 && lastAdvance.Elapsed > TimeSpan.FromSeconds(3))
            {
                Fault(Localizer.T("虚拟设备的播放时钟已停止，译音已静音。请重新开启发言。"));
            }
        }
        catch
        {
            Fault(Localizer.T("译音输出设备已断开，已停止发送。"));
        }
    }

    public async Task DrainAsync(CancellationToken token = default)
    {
        try
        {
            // Keep delivering the already confirmed translation after the stop button. The cap only
            // guards a dead device; a slower playback clock is allowed to drain naturally.
            var started = Stopwatch.StartNew();
            // The 22-second cap is slightly longer than the 20-second queue, so a full queue can
            // still drain at normal speed.
            while (!Stopped && fifo.Count > 0 && started.Elapsed < TimeSpan.FromSeconds(22))
            {
                CheckDevice();
                await Task.Delay(40, token);
            }
            var message = Volatile.Read(ref failure);
            // A failure raised during or before draining is reported to the caller as an
            // exception.
            if (message is not null) throw new InvalidOperationException(message);
            if (!Stopped && fifo.Count > 0)
                throw new InvalidOperationException(Localizer.T("译音未能正常播完，请检查输出设备。"));
            // An empty queue only means the data reached the player, so a short wait lets the last
            // buffered audio play before disposal.
            if (!Stopped) await Task.Delay(250, token);
        }
        finally
        {
            // The player is disposed in every case, including cancellation and failure.
            Dispose();
        }
    }

    private void Fault(string message)
    {
        // Only the first failure gets through, and none after Dispose; the message is stored
        // before the event so DrainAsync can see it.
        if (Stopped || Interlocked.Exchange(ref failureRaised, 1) != 0) return;
        Volatile.Write(ref failure, message);
        fifo.Stop();
        Failed?.Invoke(message);
    }

    public void Dispose()
    {
        // Setting stopped first makes Dispose idempotent and mutes any Fault raised by the Stop
        // call below.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        fifo.Stop();
        var playerToDispose = player;
        var deviceToDispose = device;
        player = null;
        device = null;
        // Each release is attempted on its own so one failure doesn't leave the others open.
        try { playerToDispose?.Stop(); } catch { }
        try { playerToDispose?.Dispose(); } catch { }
        try { deviceToDispose?.Dispose(); } catch { }
    }
}

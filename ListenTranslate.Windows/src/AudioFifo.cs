/*
 * The byte queue between the dispatcher, which appends translated PCM as it arrives, and the
 * WASAPI render thread, which reads it. A fixed ring holds at most the capacity given; Read fills
 * the rest of its buffer with silence, and Stop empties the queue for good.
 */
namespace ListenTranslate.Windows;

public sealed class AudioFifo(int capacity)
{
    private readonly byte[] ring = new byte[capacity];
    private readonly object sync = new();
    private int head, count;
    private bool stopped;

    /// <summary>Bytes queued and not yet read.</summary>
    public int Count { get { lock (sync) return count; } }

    /// <summary>Queues all of data, or none of it and returns false when it would pass the capacity.
    /// After Stop the data is dropped.</summary>
    public bool Append(byte[] data)
    {
        lock (sync)
        {
            if (stopped) return true;
            if (data.Length > ring.Length - count) return false;
            var tail = (head + count) % ring.Length;
            var first = Math.Min(data.Length, ring.Length - tail);
            data.AsSpan(0, first).CopyTo(ring.AsSpan(tail));
            data.AsSpan(first).CopyTo(ring);
            count += data.Length;
            return true;
        }
    }

    /// <summary>Moves up to buffer.Length queued bytes into buffer and zeroes the rest (PCM16 silence).
    /// Returns the number of queued bytes it took.</summary>
    public int Read(Span<byte> buffer)
    {
        lock (sync)
        {
            var taken = Math.Min(count, buffer.Length);
            var first = Math.Min(taken, ring.Length - head);
            ring.AsSpan(head, first).CopyTo(buffer);
            ring.AsSpan(0, taken - first).CopyTo(buffer[first..]);
            buffer[taken..].Clear();
            head = taken == count ? 0 : (head + taken) % ring.Length;
            count -= taken;
            return taken;
        }
    }

    /// <summary>Drops what is queued; later reads are silent and appends are ignored.</summary>
    public void Stop()
    {
        lock (sync) { stopped = true; count = head = 0; }
    }
}

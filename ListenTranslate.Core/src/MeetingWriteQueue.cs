/*
 * Buffers the newest snapshot per meeting id and drains them through the repository, one flush at
 * a time. SaveAsync records a snapshot and then runs a flush. FlushAsync writes a copy of
 * everything pending. Afterwards, under the lock, it clears only the entries that were not
 * replaced in the meantime.
 */
namespace ListenTranslate.Core;

/// <summary>
/// Keeps only the newest durable state per meeting: writes never overlap,
/// the newest point-in-time snapshot saves once the current write finishes,
/// and stale ones are discarded. A burst of saves collapses to two writes:
/// one in flight plus the newest.
/// </summary>
public sealed class MeetingWriteQueue
{
    private MeetingRepository repository;
    private readonly object sync = new();
    private readonly SemaphoreSlim flushing = new(1);
    private readonly Dictionary<Guid, MeetingSnapshot> pending = new();
    private readonly Dictionary<Guid, string> errors = new();

    public MeetingWriteQueue(MeetingRepository repository)
    {
        this.repository = repository;
    }

    public int PendingCount
    {
        get { lock (sync) return pending.Count; }
    }

    public string? LastError
    {
        get { lock (sync) return errors.Values.FirstOrDefault(); }
    }

    /// <summary>
    /// Snapshot on the caller's thread, returning once the pending state has
    /// been written or its error recorded in <see cref="LastError"/>.
    /// </summary>
    public async Task SaveAsync(MeetingDocument meeting)
    {
        var snapshot = MeetingSnapshot.From(meeting);
        // Overwrites any older unsaved snapshot of the same meeting.
        lock (sync) pending[meeting.Id] = snapshot;
        await FlushAsync();
    }

    public async Task FlushAsync()
    {
        await flushing.WaitAsync();
        try
        {
            MeetingSnapshot[] batch;
            // Copied under the lock, so saves can keep adding entries while the writes run outside
            // it.
            lock (sync) batch = pending.Values.ToArray();
            foreach (var snapshot in batch)
            {
                string? error = null;
                try
                {
                    await repository.SaveSnapshotAsync(snapshot);
                }
                catch (Exception ex)
                {
                    // Failures are recorded, not thrown, so a failed disk write does not make
                    // FlushAsync or SaveAsync throw.
                    error = ex.Message;
                }
                lock (sync)
                {
                    // Reference equality, not record equality: a newer snapshot with identical
                    // content is still a different entry, so it stays pending for the next flush.
                    if (!pending.TryGetValue(snapshot.Id, out var current) ||
                        !ReferenceEquals(current, snapshot))
                        continue;
                    if (error == null)
                    {
                        pending.Remove(snapshot.Id);
                        errors.Remove(snapshot.Id);
                    }
                    else
                    {
                        // A failed snapshot stays pending, so the next flush writes it again.
                        errors[snapshot.Id] = error;
                    }
                }
            }
        }
        finally
        {
            flushing.Release();
        }
    }
}

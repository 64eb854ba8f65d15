/*
 * Keeps the in-memory list of meeting records, the one meeting being recorded now, and the AI
 * notes jobs, and saves every change through a write queue backed by the repository. Capture calls
 * only change the active meeting and set a dirty flag. A one-second dispatcher timer then saves
 * the active meeting or flushes queued writes, so fast caption traffic becomes at most one save
 * per tick, while edits to finished meetings are saved at once. Begin must come before capture
 * calls and EndAsync closes the active meeting. ShutdownAsync stops background work, waits for it
 * and reports whether every write reached disk, and each state change raises Changed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

public sealed class MeetingService
{
    /// <summary>
    /// Recycle uses the shell file operation to delete record files; a nonzero return means it
    /// failed.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);
    /// <summary>
    /// Field order and Unicode strings must match the layout the shell expects, so fields cannot be
    /// reordered; the shell sets Aborted when the operation is cancelled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Aborted;
        public nint NameMappings;
        public string ProgressTitle;
    }
    /// <summary>
    /// Load, PathFor and SaveSnapshot go straight to the repository, while ordinary saves go
    /// through writes.
    /// </summary>
    public MeetingRepository Repository { get; } = new(AppSettings.MeetingsFolder);
    /// <summary>
    /// Serializes saves; its PendingCount and LastError drive autosave flushing, the error text and
    /// the result of ShutdownAsync.
    /// </summary>
    private readonly MeetingWriteQueue writes;
    public List<MeetingDocument> Meetings { get; } = [];
    /// <summary>
    /// The load-time error is kept apart so RefreshError can fall back to it when no write error is
    /// pending.
    /// </summary>
    private string readError;
    private readonly DispatcherTimer autosave = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// One notes task per meeting id; a repeated GenerateAsync returns the running task, and
    /// Recycle refuses any meeting listed here.
    /// </summary>
    private readonly Dictionary<Guid, Task> generation = [];
    /// <summary>
    /// Cancelled by ShutdownAsync to stop note requests, and replaced with a new source if shutdown
    /// cannot finish.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// dirty marks unsaved capture changes on the active meeting; closing blocks capture calls
    /// during shutdown.
    /// </summary>
    private bool dirty, closing;
    public MeetingDocument Active { get; private set; }
    public string Error { get; private set; }
    /// <summary>
    /// Latest progress message per meeting while notes are generated; removed when generation ends
    /// or the meeting is recycled.
    /// </summary>
    public Dictionary<Guid, string> Progress { get; } = [];
    /// <summary>
    /// Defaults to false, so notes generation fails with the licence message until the host
    /// supplies a check.
    /// </summary>
    public Func<bool> CanUseProvider { get; set; } = () => false;
    public event Action Changed;

    public MeetingService()
    {
        writes = new(Repository);
        // Load errors are caught so the service still starts, with the message kept in readError.
        try
        {
            var loaded = Repository.Load();
            Meetings.AddRange(loaded.Meetings);
            // Unreadable files are counted, not loaded: with 2 damaged files the error names 2 and
            // the rest load normally.
            if (loaded.Damaged > 0) Error = readError = Localizer.T("{0} 份记录无法读取，原文件已保留。", loaded.Damaged);
            // Records left open by a crash are repaired: an unended meeting is ended, and a notes
            // job marked Generating cannot still be running, so it returns to Pending; only repaired
            // records are rewritten.
            foreach (var meeting in Meetings)
            {
                var repaired = false;
                if (meeting.EndedAt is null) { meeting.End(true); repaired = true; }
                if (meeting.MinutesState == MinutesState.Generating) { meeting.MinutesState = MinutesState.Pending; repaired = true; }
                if (repaired) Save(meeting);
            }
        }
        catch (Exception error) { Error = readError = Localizer.T("会议记录读取失败：") + error.Message; }
        // Clearing dirty before awaiting the save means changes arriving during the write set it
        // again for the next tick; without capture changes the tick drains writes still queued and
        // refreshes the error.
        autosave.Tick += async (_, _) =>
        {
            if (dirty && Active is { } current)
            {
                dirty = false;
                await Save(current);
            }
            else if (writes.PendingCount > 0)
            {
                await writes.FlushAsync();
                RefreshError();
            }
        };
        autosave.Start();
    }

    public void Begin(AppSettings settings)
    {
        // Only one meeting can be active; a second Begin is ignored.
        if (Active is not null) return;
        var kind = SessionPreferences.KindFor(settings.EffectiveScenario);
        Active = new()
        {
            DocumentLanguage = settings.InterfaceLanguage,
            SummaryLanguage = UiLanguages.Code(settings.MinutesLanguage),
            Kind = kind,
            Title = MeetingDocument.TitleFor(settings.SessionTitle, kind, settings.InterfaceLanguage, DateTime.Now)
        };
        // New meetings go first so the list stays newest first, and the empty record is saved at
        // once so a file exists from the start.
        Meetings.Insert(0, Active);
        Save(Active);
        Changed?.Invoke();
    }

    public void Record(CaptionLine line, MeetingChannel channel, MeetingTrack track, Guid stream, string languageCode, string text)
    {
        // Ignored with no active meeting or during shutdown; the change is written by the next
        // autosave tick.
        if (Active is null || closing) return;
        Active.Record(line, channel, track, stream, languageCode, text);
        dirty = true;
        Changed?.Invoke();
    }

    public void RecordUsage(JsonElement message)
    {
        if (Active is null || closing) return;
        var usage = Active.Usage ?? new();
        // The usage object is attached only when Add reports a change, so messages without usage
        // leave the record untouched.
        if (usage.Add(message))
        {
            Active.Usage = usage;
            dirty = true;
            Changed?.Invoke();
        }
    }

    public bool AddBookmark(DateTimeOffset? at = null)
    {
        if (Active is null || closing) return false;
        (Active.Bookmarks ??= []).Add(at ?? DateTimeOffset.UtcNow);
        dirty = true;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The active meeting is left to autosave and any other is saved at once; an emptied list goes
    /// back to null, matching the lazily created list in AddBookmark.
    /// </summary>
    public void RemoveLastBookmark(MeetingDocument meeting)
    {
        var values = meeting.Bookmarks;
        if (values is not { Count: > 0 }) return;
        values.RemoveAt(values.Count - 1);
        if (values.Count == 0) meeting.Bookmarks = null;
        if (meeting == Active) dirty = true; else Save(meeting);
        Changed?.Invoke();
    }

    public void InterruptResponse(JsonElement message, Guid stream)
    {
        if (Active is null || closing) return;
        Active.InterruptResponse(message, stream);
        dirty = true;
        Changed?.Invoke();
    }

    public async Task InterruptAsync(Guid stream)
    {
        if (Active is not { } meeting) return;
        // Unlike InterruptResponse, this saves immediately rather than waiting for the next tick.
        meeting.Interrupt(stream);
        await Save(meeting);
        Changed?.Invoke();
    }

    public async Task<MeetingDocument> EndAsync()
    {
        // Active and dirty are cleared before the save is awaited, so autosave and capture calls
        // stop touching this meeting while it is written; returns null when nothing was active.
        if (Active is not MeetingDocument meeting) return null;
        Active = null;
        dirty = false;
        meeting.End(false);
        await Save(meeting);
        Changed?.Invoke();
        return meeting;
    }

    public async Task RenameAsync(MeetingDocument meeting, string title)
    {
        // A blank or unchanged title does nothing: "  Plan  " for a meeting titled "Plan" trims to
        // "Plan" and returns.
        title = title.Trim();
        if (title.Length == 0 || title == meeting.Title) return;
        meeting.Title = title;
        await Save(meeting);
        Changed?.Invoke();
    }

    public async Task UpdateAsync(MeetingDocument meeting)
    {
        // Same rule as RemoveLastBookmark: autosave covers the active meeting, any other is saved
        // now.
        if (meeting == Active) dirty = true;
        else await Save(meeting);
        Changed?.Invoke();
    }

    public bool Recycle(MeetingDocument meeting)
    {
        // False tells the caller nothing was removed, both for the active meeting and for one with
        // notes being generated.
        if (meeting == Active || generation.ContainsKey(meeting.Id)) return false;
        var paths = new[] { Repository.PathFor(meeting.Id, ".json"), Repository.PathFor(meeting.Id, ".md") }
            .Where(File.Exists).ToArray();
        if (paths.Length > 0)
        {
            // The shell expects paths separated by null characters and closed by a double null.
            var operation = new FileOperation
            {
                Function = 3, From = string.Join('\0', paths) + "\0\0",
                Flags = 0x0004 | 0x0010 | 0x0040 | 0x0400        // silent, no confirmation, allow undo, no error UI
            };
            // A failed or cancelled operation leaves the meeting in the list.
            if (SHFileOperation(ref operation) != 0 || operation.Aborted) return false;
        }
        Meetings.Remove(meeting);
        Progress.Remove(meeting.Id);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Every queued save is followed by recomputing the error text from the queue.
    /// </summary>
    private async Task Save(MeetingDocument meeting)
    {
        await writes.SaveAsync(meeting);
        RefreshError();
    }

    public void SaveNow()
    {
        // Writes a snapshot straight to the repository, bypassing the queue; on an I/O or access
        // error dirty stays set, so autosave tries again.
        if (Active is not { } meeting) return;
        try
        {
            Repository.SaveSnapshot(MeetingSnapshot.From(meeting));
            dirty = false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Error = Localizer.T("会议记录保存失败：") + error.Message;
            Changed?.Invoke();
        }
    }

    private void RefreshError()
    {
        // A write error wins; without one the load error, possibly null, is shown. Changed fires
        // only when the text really changes.
        var next = writes.LastError is { } current ? Localizer.T("会议记录保存失败：") + current : readError;
        if (next != Error) { Error = next; Changed?.Invoke(); }
    }

    public Task GenerateAsync(MeetingDocument meeting, AppSettings settings)
    {
        // Notes need an ended meeting with entries; during shutdown the call does nothing.
        if (closing || meeting.EndedAt is null || meeting.Entries.Count == 0) return Task.CompletedTask;
        if (generation.TryGetValue(meeting.Id, out var active)) return active;
        // Without provider access the meeting is marked Failed and saved, and no task is
        // registered.
        if (!CanUseProvider())
        {
            meeting.MinutesState = MinutesState.Failed;
            meeting.MinutesError = Localizer.T("生成笔记需要有效授权。请先激活；已有记录仍可查看和导出。");
            Changed?.Invoke();
            return Save(meeting);
        }
        // Registered before RemoveAfter runs, so IsGenerating stays true until the job has ended.
        var task = GenerateCore(meeting, settings);
        generation[meeting.Id] = task;
        RemoveAfter(task, meeting.Id);
        return task;
    }

    public bool IsGenerating(Guid id) => generation.ContainsKey(id);

    private async Task RemoveAfter(Task task, Guid id)
    {
        await task;
        generation.Remove(id);
        Changed?.Invoke();
    }

    private async Task GenerateCore(MeetingDocument meeting, AppSettings settings)
    {
        // Configuration and key are read once, so later settings changes do not affect a running
        // job.
        var configuration = settings.Configuration;
        var key = settings.NotesKey;
        // Saved as Generating before the request, so a crash mid-request is reset to Pending on the next
        // load.
        meeting.MinutesState = MinutesState.Generating;
        meeting.MinutesError = null;
        await Save(meeting);
        Changed?.Invoke();
        // Cancellation from shutdown returns the meeting to Pending; an InvalidOperationException
        // keeps its own message; any other failure gets a generic message saying the transcript
        // was kept.
        try
        {
            using var client = new MinutesClient(configuration, key);
            var minutes = await client.GenerateAsync(meeting, message =>
            {
                Progress[meeting.Id] = message;
                Changed?.Invoke();
            }, lifetime.Token);
            meeting.Minutes = minutes;
            meeting.MinutesState = MinutesState.Ready;
            meeting.MinutesModel = configuration.NotesModelName;
            meeting.MinutesCreatedAt = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { meeting.MinutesState = MinutesState.Pending; }
        catch (InvalidOperationException error) { meeting.MinutesState = MinutesState.Failed; meeting.MinutesError = error.Message; }
        catch { meeting.MinutesState = MinutesState.Failed; meeting.MinutesError = Localizer.T("笔记请求未成功，文字记录已保留。"); }
        // Runs after success or any handled failure, so progress is cleared and the final state
        // saved.
        Progress.Remove(meeting.Id);
        await Save(meeting);
        Changed?.Invoke();
    }

    public async Task<bool> ShutdownAsync()
    {
        // A second call while closing returns false at once.
        if (closing) return false;
        closing = true;
        // Order matters: stop autosave and cancel notes, end and save the active meeting, wait for
        // notes jobs to save their state, then flush the queue.
        autosave.Stop();
        lifetime.Cancel();
        await EndAsync();
        await Task.WhenAll(generation.Values.ToArray());
        await writes.FlushAsync();
        RefreshError();
        // True only when every queued write reached disk.
        if (writes.PendingCount == 0) return true;
        // The user may keep the still-open app; restart background work rather than leaving it stopped.
        lifetime.Dispose();
        lifetime = new();
        closing = false;
        autosave.Start();
        return false;
    }
}

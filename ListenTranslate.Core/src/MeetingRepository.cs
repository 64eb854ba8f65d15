/*
 * Saves each meeting as a pair of files named by its id: JSON for reloading and Markdown as a
 * readable copy. At startup it reads the JSON files back. The async and sync save paths share one
 * single-slot semaphore, so their writes never interleave. Each file is replaced through a
 * temporary sibling. Load drops anything that fails to parse or lacks required fields and reports
 * only a count of those.
 */
using System.Text;
using System.Text.Json;

namespace ListenTranslate.Core;

/// <summary>
/// One point-in-time snapshot of a meeting, encoded on the caller's thread
/// so that both files describe the same version.
/// </summary>
public sealed record MeetingSnapshot(Guid Id, string Json, string Markdown)
{
    public static MeetingSnapshot From(MeetingDocument meeting) =>
        new(meeting.Id,
            JsonSerializer.Serialize(meeting, DocumentJson.Options),
            meeting.Markdown);
}

/// <summary>
/// Local records: { id }.json, mirrored by { id }.md. Deleting the files
/// deletes the data.
/// </summary>
public sealed class MeetingRepository
{
    /// <summary>
    /// One slot shared by SaveSnapshotAsync and SaveSnapshot, so only one writer of either kind
    /// runs at a time.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1);

    public MeetingRepository(string directory)
    {
        DirectoryPath = directory;
    }

    public string DirectoryPath { get; }

    /// <summary>
    /// The id is written in hyphenated upper-case form and then the suffix, so the JSON and
    /// Markdown of one meeting differ only in extension.
    /// </summary>
    public string PathFor(Guid id, string suffix = ".json") =>
        Path.Combine(DirectoryPath, id.ToString("D").ToUpperInvariant() + suffix);

    /// <summary>
    /// Decode defensively: a partial copy or foreign JSON must never fail
    /// startup.
    /// </summary>
    public (List<MeetingDocument> Meetings, int Damaged) Load()
    {
        // The folder is created first, so a missing folder on first run yields an empty list
        // instead of an exception.
        Directory.CreateDirectory(DirectoryPath);
        var meetings = new List<MeetingDocument>();
        var damaged = 0;
        foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*.json"))
        {
            try
            {
                var doc = JsonSerializer.Deserialize<MeetingDocument>(File.ReadAllText(file), DocumentJson.Options);
                // A record that parses but has another schema version, or lacks a title, entry
                // list, entry id or entry text, counts as damaged and is not returned.
                if (doc == null || doc.SchemaVersion != 1 || doc.Title == null ||
                    doc.Entries == null ||
                    doc.Entries.Any(entry => entry == null || entry.Id == null ||
                        entry.Text == null))
                {
                    damaged++;
                    continue;
                }
                meetings.Add(doc);
            }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException
                or UnauthorizedAccessException)
            {
                // Only I/O, access and parse errors are counted here; any other exception leaves
                // Load.
                damaged++;
            }
        }
        return (meetings.OrderByDescending(x => x.StartedAt).ToList(), damaged);
    }

    public Task SaveAsync(MeetingDocument meeting) =>
        SaveSnapshotAsync(MeetingSnapshot.From(meeting));

    public async Task SaveSnapshotAsync(MeetingSnapshot snapshot)
    {
        await writes.WaitAsync();
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // The JSON is replaced before the Markdown, so if the second write fails the new JSON
            // sits beside the previous Markdown.
            await AtomicWrite(PathFor(snapshot.Id), snapshot.Json);
            await AtomicWrite(PathFor(snapshot.Id, ".md"), snapshot.Markdown);
        }
        finally
        {
            writes.Release();
        }
    }

    /// <summary>
    /// Synchronous twin of <see cref="SaveSnapshotAsync"/>. Gives up after
    /// two seconds when another write still holds the gate.
    /// </summary>
    public void SaveSnapshot(MeetingSnapshot snapshot)
    {
        // Waits at most two seconds, then throws an IOException with a localized message instead
        // of blocking the calling thread longer.
        if (!writes.Wait(TimeSpan.FromSeconds(2)))
            throw new IOException(Localizer.T("记录正在写入，请稍后重试。"));
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            AtomicWriteNow(PathFor(snapshot.Id), snapshot.Json);
            AtomicWriteNow(PathFor(snapshot.Id, ".md"), snapshot.Markdown);
        }
        finally
        {
            writes.Release();
        }
    }

    /// <summary>
    /// Write a sibling temp file, then swap it over the target. A torn file
    /// fails the defensive decode and shows as damaged instead of breaking
    /// startup.
    /// </summary>
    public static async Task AtomicWrite(string path, string text)
    {
        // A random 32-hex-digit part keeps temp files apart, and the .tmp ending keeps them out of
        // the *.json search in Load.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes what a
            // failed write or move left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void AtomicWriteNow(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

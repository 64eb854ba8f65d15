/*
 * Stores the learner's vocabulary as one JSON document in a chosen directory. Load reads it with a
 * size cap and validation. Add, remove and attaching an explanation all pass a pure change
 * function to MutateAsync, which serializes writers, re-reads the current file, applies the
 * change, validates it, and replaces the file from a flushed temporary copy. Every successful
 * write returns a Snapshot carrying an in-memory revision number. Any path that is a link or
 * reparse point is refused before it is read or written.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ListenTranslate.Core;

public sealed class VocabularyRepository
{
    private readonly string directory;
    /// <summary>
    /// Counts successful writes by this instance only and is not saved to the file; it starts at 0,
    /// so the first write returns revision 1, and it is changed only while the write semaphore is
    /// held.
    /// </summary>
    private long revision;

    public string FilePath => Path.Combine(directory, "vocabulary.json");
    private readonly SemaphoreSlim writes = new(1, 1);

    /// <summary>
    /// VocabularyClient also uses these options to parse model replies, so stored explanations and
    /// parsed ones share camelCase names and camelCase enum strings.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public VocabularyRepository(string directory)
    {
        // Resolved once, so a relative directory does not follow later changes to the working
        // directory.
        this.directory = Path.GetFullPath(directory);
    }

    public VocabularyDocument Load()
    {
        Prepare();
        RejectLink(FilePath);
        if (!File.Exists(FilePath))
        {
            return new();
        }

        // This 16 MiB limit matches the one MutateAsync applies before writing, so any file this
        // class wrote can be read back.
        if (new FileInfo(FilePath).Length > 16 * 1024 * 1024)
        {
            throw new VocabularyException(ReadFailure);
        }

        // Validation errors keep their own message; any other failure, such as an IO error, bad
        // JSON or a literal JSON null, becomes ReadFailure, and the file is left untouched.
        try
        {
            var document = JsonSerializer.Deserialize<VocabularyDocument>(File.ReadAllBytes(FilePath), JsonOptions)
                ?? throw new JsonException();
            document.Validate();
            return document;
        }
        catch (VocabularyException)
        {
            throw;
        }
        catch
        {
            throw new VocabularyException(ReadFailure);
        }
    }

    public Task<Snapshot> AddAsync(VocabularySelection selection,
        CancellationToken token = default)
    {
        // Validated before the write lock is taken, so bad input fails without touching the disk.
        selection.Validate();
        return MutateAsync(document =>
        {
            // A selection whose Id is already saved keeps the existing entry and returns that
            // entry's Id, but the unchanged document is still rewritten and the revision still
            // increases.
            var existing = document.Entries.FirstOrDefault(x =>
                x.Selection.Id == selection.Id);
            if (existing is not null)
            {
                return (document, (Guid?)existing.Id);
            }

            var entry = new VocabularyEntry { Selection = selection };
            // The new entry is placed first, so entries are ordered newest first.
            return (document with
            {
                Entries = new[] { entry }.Concat(document.Entries).ToArray()
            }, (Guid?)entry.Id);
        }, token);
    }

    public Task<Snapshot> RemoveAsync(Guid id,
        CancellationToken token = default)
    {
        // An unknown id leaves the entries as they are, and the file is still rewritten; EntryId
        // is null.
        return MutateAsync(document => (
            document with
            {
                Entries = document.Entries.Where(x => x.Id != id).ToArray()
            }, null), token);
    }

    public Task<Snapshot> ExplainAsync(Guid id,
        VocabularyExplanation explanation,
        CancellationToken token = default)
    {
        explanation.Validate();
        // Only the entry with a matching id gets the explanation and a new UpdatedAt; if no entry
        // matches, the document is written unchanged.
        return MutateAsync(document => (
            document with
            {
                Entries = document.Entries
                    .Select(x => x.Id == id
                        ? x with
                        {
                            Explanation = explanation,
                            UpdatedAt = DateTimeOffset.UtcNow
                        }
                        : x)
                    .ToArray()
            }, null), token);
    }

    public sealed record Snapshot(VocabularyDocument Document,
        long Revision,
        Guid? EntryId = null);

    private async Task<Snapshot> MutateAsync(
        Func<VocabularyDocument, (VocabularyDocument Document, Guid? EntryId)> change,
        CancellationToken token)
    {
        // The semaphore orders writers within this instance; the exclusive lock file opened below
        // also covers other instances and processes, where opening it fails with an IOException
        // instead of waiting.
        await writes.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                Prepare();
                var lockPath = Path.Combine(directory, ".vocabulary.lock");
                RejectLink(lockPath);
                using var processLock = new FileStream(
                    lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Loading inside the lock means the change applies to the latest file contents,
                // not to a copy an earlier caller saw.
                var (document, entryId) = change(Load());
                document.Validate();
                token.ThrowIfCancellationRequested();
                var data = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
                if (data.Length > 16 * 1024 * 1024)
                {
                    throw new VocabularyException(VocabularyText.Get(
                        "生词库已达到存储上限，请导出后整理。",
                        "Vocabulary storage is full. Export and remove unneeded entries."));
                }

                // A unique name in the same directory plus CreateNew means no existing file is
                // overwritten, and the Move below stays within one volume.
                var temp = Path.Combine(directory,
                    $".vocabulary-{Guid.NewGuid():N}.tmp");
                try
                {
                    using (var file = new FileStream(temp, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        file.Write(data);
                        // Flush(true) pushes the bytes to disk before the rename, so the replaced
                        // file is never partly written.
                        file.Flush(true);
                    }
                    // If the token is cancelled here, the old file is kept and the finally block
                    // removes the temporary copy.
                    token.ThrowIfCancellationRequested();
                    RejectLink(FilePath);
                    File.Move(temp, FilePath, true);
                    return new Snapshot(document, ++revision, entryId);
                }
                finally
                {
                    // After a successful Move the temporary file is gone, so only leftovers from
                    // failed or cancelled writes are deleted.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }, token).ConfigureAwait(false);
        }
        finally
        {
            // WaitAsync sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            writes.Release();
        }
    }

    private void Prepare()
    {
        // Checked before creation, so an existing linked directory is never used.
        RejectLink(directory);
        Directory.CreateDirectory(directory);
    }

    private static void RejectLink(string path)
    {
        var info = new FileInfo(path);
        // LinkTarget catches symbolic links; the attribute checks catch other reparse points, and
        // directories need Directory.Exists because FileInfo.Exists is false for them. A path that
        // does not exist passes.
        if (info.LinkTarget is not null ||
            info.Exists &&
            (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
            Directory.Exists(path) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new VocabularyException(VocabularyText.Get(
                "生词库存储位置不可用，原文件已保留。",
                "The vocabulary location is unavailable. Existing files are kept."));
        }
    }

    private static string ReadFailure => VocabularyText.Get(
        "生词库无法读取，原文件已保留。",
        "Vocabulary could not be read. The original file is kept.");
}

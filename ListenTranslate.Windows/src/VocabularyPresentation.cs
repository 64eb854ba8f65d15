/*
 * Builds the vocabulary detail view and runs every change to the saved word list.
 * VocabularyPresentation reads VocabularyService state (in-flight requests, per-entry errors, the
 * current Document) to decide which sections to show. VocabularyService sends each save, removal
 * and AI explanation through the repository, and counts a result only if it is newer than the last
 * one applied. It raises Changed after each state change so views can rebuild. FlushAsync cancels
 * explanations and waits for pending writes, and Dispose stops new work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

static class VocabularyPresentation
{
    /// <summary>
    /// Appends sections to target in a fixed order: optional context, explaining status, error,
    /// then either the saved explanation or a note that none exists. The original and translated
    /// sentences are shown only when they differ from the selected sentence, so a sentence is never
    /// repeated.
    /// </summary>
    internal static void Explanation(StackPanel target, VocabularyEntry entry, VocabularyService store, bool includeContext)
    {
        if (includeContext)
        {
            Section(L("选中时的句子", "Sentence when selected"), entry.Selection.Sentence);
            if (entry.Selection.IsProvisional)
                target.Children.Add(Ui.Ink(Ui.Text(L("该句在选择时尚未最终确认。", "This caption was provisional when selected."), "type.caption"), "warning"));
            if (entry.Selection.OriginalSentence is { } original && original != entry.Selection.Sentence)
                Section(L("对应原文", "Original context"), original);
            if (entry.Selection.TranslatedSentence is { } translated && translated != entry.Selection.Sentence)
                Section(L("对应译文", "Translated context"), translated);
        }

        // Status and error are shown before the explanation, so a failed re-explain still leaves
        // the older saved explanation visible below it.
        if (store.Explaining(entry.Id))
            target.Children.Add(Ui.Wrap(Ui.Text(L("正在解析…", "Explaining…"), "type.callout"), Ui.Button(L("取消", "Cancel"), () => store.Cancel(entry.Id), "SecondaryButton")));
        if (store.Error(entry.Id) is { } error)
            target.Children.Add(Ui.Ink(Ui.Text(error, "type.callout"), "danger"));
        if (entry.Explanation is { } explanation)
        {
            Section(L("语境中的意思", "Meaning in this context"), explanation.Meaning);
            // The label depends on the pronunciation system. For example, "jyutping" gives
            // Jyutping and "ipa" gives IPA. Any other value gets the generic Pronunciation label.
            if (explanation.Pronunciation is { } pronunciation)
                Section(pronunciation.System == "jyutping" ? L("粤拼", "Jyutping") : pronunciation.System == "ipa" ? L("国际音标", "IPA") : L("读音", "Pronunciation"), pronunciation.Text);
            if (!string.IsNullOrWhiteSpace(explanation.Usage))
                Section(L("用法", "Usage"), explanation.Usage);
            foreach (var example in explanation.Examples)
                Section(L("学习例句 · AI 生成", "Learning example · AI-generated"), example.Text + "\n" + example.Translation);
            target.Children.Add(Ui.Spaced(Ui.Text(L("AI 释义与例句仅供学习参考，必要时请核对。", "AI meanings and examples are learning aids. Check them when needed."), "type.caption"), 0, 12, 0, 0));
            // Returning here skips the "no explanation yet" note, which only fits entries without
            // one.
            return;
        }
        // The note is left out while a request is running, because the Explaining row already
        // covers that state.
        if (!store.Explaining(entry.Id))
            target.Children.Add(Ui.Spaced(Ui.Text(L("词语和原句已保存在本机，尚无已保存的解析。", "Your expression and sentence are saved locally. No explanation is saved yet."), "type.callout"), 0, 12, 0, 0));

        // Each section is a caption label with spacing above it, followed by its body text.
        void Section(string label, string value)
        {
            target.Children.Add(Ui.Spaced(Ui.Text(label, "type.caption"), 0, 12, 0, 5));
            target.Children.Add(Ui.Text(value, "type.body"));
        }
    }

    static string L(string zh, string en) => VocabularyText.Get(zh, en);
}

sealed class VocabularyService : IDisposable
{
    readonly MainWindow shell;
    /// <summary>
    /// Set when loading fails. Save, remove and explain are then refused, so Document stays empty
    /// and nothing is written on top of it.
    /// </summary>
    readonly bool readFailed;
    /// <summary>
    /// Highest repository revision applied so far. Apply uses it to drop older snapshots.
    /// </summary>
    long revision;
    bool disposed;
    VocabularySelectionWindow? inspector;
    public VocabularyDocument Document { get; private set; } = new();
    public string? StorageError { get; private set; }
    public event Action? Changed;
    public event Action? OpenLibraryRequested;
    readonly VocabularyRepository repository = new(Path.Combine(AppSettings.Folder, "生词库"));
    /// <summary>
    /// One cancellation source per entry while an explanation is running. A key being present is
    /// what Explaining reports.
    /// </summary>
    readonly Dictionary<Guid, CancellationTokenSource> requests = new();
    readonly Dictionary<Guid, string> errors = new();
    /// <summary>
    /// Repository tasks still running, registered by Persist so FlushAsync can wait for them.
    /// </summary>
    readonly HashSet<Task> writes = new();

    public VocabularyService(MainWindow shell)
    {
        this.shell = shell;
        try { Document = repository.Load(); }
        catch
        {
            readFailed = true;
            StorageError = L("生词库无法读取，原文件已保留。请检查存储位置后重开应用。", "Vocabulary could not be read. The original file is kept. Check storage, then reopen the app.");
        }
    }

    public VocabularyEntry? Entry(Guid? id) => Document.Entries.FirstOrDefault(x => x.Id == id);
    public bool Explaining(Guid id) => requests.ContainsKey(id);
    public string? Error(Guid id) => errors.GetValueOrDefault(id);

    void Apply(VocabularyRepository.Snapshot snapshot)
    {
        // Snapshots can finish out of order. If revision 5 is already applied, a later snapshot
        // with revision 4 is ignored and cannot roll Document back. An equal revision is still
        // accepted.
        if (snapshot.Revision < revision) return;
        revision = snapshot.Revision;
        Document = snapshot.Document;
        StorageError = null;
    }

    public async Task<Guid?> SaveAsync(VocabularySelection selection)
    {
        if (disposed || readFailed || shell.Quitting) return null;
        try
        {
            // Returns the new entry's id, or null when the service is unusable or the write
            // throws.
            var snapshot = await Persist(repository.AddAsync(selection, default));
            Apply(snapshot);
            Changed?.Invoke();
            return snapshot.EntryId;
        }
        catch
        {
            StorageError = L("生词未能保存，请检查磁盘空间后重试。", "The expression could not be saved. Check disk space and retry.");
            Changed?.Invoke();
            return null;
        }
    }

    public async Task RemoveAsync(Guid id)
    {
        if (disposed || readFailed || shell.Quitting) return;
        // Cancelling first takes the entry out of requests, so a running ExplainAsync fails its
        // Owns check and never saves onto the removed entry.
        Cancel(id);
        // The entry's error is cleared only after the removal succeeds. On failure the entry and
        // its message stay.
        try { Apply(await Persist(repository.RemoveAsync(id, default))); errors.Remove(id); }
        catch { StorageError = L("未能删除，原内容已保留，请重试。", "The expression could not be removed. It has been kept. Please retry."); }
        Changed?.Invoke();
    }

    public void Explain(Guid id)
    {
        if (disposed || readFailed || shell.Quitting || requests.ContainsKey(id) || Entry(id) is not { } entry) return;
        // Errors are stored per entry and shown by Explanation instead of being thrown.
        if (shell.Activation.IsRequired && !shell.Activation.IsActive) { errors[id] = L("AI 解析需要有效的软件授权。已收藏的内容仍可查看和导出。", "AI explanations require active app access. Saved vocabulary can still be viewed and exported."); Changed?.Invoke(); return; }
        var config = shell.Settings.Configuration;
        var key = shell.Settings.NotesKey;
        var language = UiLanguages.EnglishName(shell.Settings.MinutesLanguage);
        if (string.IsNullOrWhiteSpace(key)) { errors[id] = L("请先在设置中配置笔记 API。", "Configure your notes API in Settings first."); Changed?.Invoke(); return; }
        var cancellation = new CancellationTokenSource();
        // The request is registered before the task starts, so a second Explain for the same id
        // returns early.
        requests[id] = cancellation;
        errors.Remove(id);
        Changed?.Invoke();
        // Settings are read now and passed in, so the running request keeps the values it started
        // with.
        _ = ExplainAsync(id, entry.Selection, config, key, language, cancellation);
    }

    async Task ExplainAsync(Guid id, VocabularySelection selection, TranslationConfiguration config, string key, string language, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        var received = false;
        try
        {
            using var client = new VocabularyClient(config, key, null);
            var explanation = await client.ExplainAsync(selection, language, token);
            // Drops the result if the request was cancelled, replaced or disposed, or the entry
            // was removed while waiting.
            if (!Owns(id, cancellation)) return;
            // From here on, a failure comes from saving, not from the API. The catch uses this to
            // choose its message and to also set StorageError.
            received = true;
            Apply(await Persist(repository.ExplainAsync(id, explanation, token)));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (Owns(id, cancellation)) { errors[id] = received ? L("解析已返回，但保存失败。请检查磁盘空间后重试。", "The explanation returned but could not be saved. Check disk space and retry.") : ex is VocabularyException ? ex.Message : L("解析未完成，词语和原句已保存。请检查笔记 API 后重试。", "The explanation could not complete. Your expression and context are saved. Check the notes API."); if (received) StorageError = errors[id]; }
        }
        finally
        {
            // Removes the key only if it still holds this source. If the request was cancelled and
            // a new one started for the same id, the newer request is kept.
            if (requests.GetValueOrDefault(id) == cancellation) requests.Remove(id);
            cancellation.Dispose();
            if (!disposed) Changed?.Invoke();
        }
    }

    public void Cancel(Guid id)
    {
        // Raises Changed even when nothing was running.
        if (requests.Remove(id, out var cancellation)) cancellation.Cancel();
        Changed?.Invoke();
    }

    public void Inspect(VocabularySelection selection)
    {
        if (disposed || string.IsNullOrWhiteSpace(selection.Sentence)) return;
        inspector?.Close();
        var window = new VocabularySelectionWindow(shell, this, selection);
        inspector = window;
        // The field is cleared only if it still points to this window, so an older window closing
        // cannot clear a newer one.
        window.Closed += (_, _) => { if (inspector == window) inspector = null; };
        window.Show();
        window.Activate();
    }

    public void OpenLibrary()
    {
        inspector?.Close();
        shell.ShowPanel();
        OpenLibraryRequested?.Invoke();
    }

    public async Task ExportAsync()
    {
        if (Document.Entries.Length == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "ListenTranslate Vocabulary.md", DefaultExt = ".md", Filter = "Markdown (*.md)|*.md" };
        if (dialog.ShowDialog(shell) != true) return;
        var markdown = Document.Markdown();
        // Writes to a temporary file in the chosen folder, then moves it over the target. The
        // target is replaced only after the whole file is written, and the finally block removes a
        // leftover temporary file.
        var temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, ".vocabulary-export-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { await File.WriteAllTextAsync(temporary, markdown, Encoding.UTF8); File.Move(temporary, dialog.FileName, overwrite: true); }
        catch { StorageError = L("导出失败，请选择其他位置重试。", "Export failed. Choose another location and retry."); Changed?.Invoke(); }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }

    async Task<VocabularyRepository.Snapshot> Persist(Task<VocabularyRepository.Snapshot> task)
    {
        writes.Add(task);
        try { return await task; }
        finally { writes.Remove(task); }
    }

    public async Task FlushAsync()
    {
        // Cancelling first stops explanation results from starting new writes. Write failures are
        // ignored here, since each caller already reported its own.
        foreach (var id in requests.Keys.ToArray()) Cancel(id);
        try { await Task.WhenAll(writes.ToArray()); } catch { }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        inspector?.Close();
        // The sources are cancelled but not disposed here. The finally block of each ExplainAsync
        // disposes its own source.
        foreach (var cancellation in requests.Values.ToArray()) cancellation.Cancel();
        requests.Clear();
    }

    /// <summary>
    /// A request's result counts only if the service is live, its token is not cancelled, it is
    /// still the registered request for the id, and the entry still exists.
    /// </summary>
    bool Owns(Guid id, CancellationTokenSource cancellation) => !disposed && !cancellation.Token.IsCancellationRequested && requests.GetValueOrDefault(id) == cancellation && Entry(id) is not null;
    static string L(string zh, string en) => VocabularyText.Get(zh, en);
}

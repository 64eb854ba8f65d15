/*
 * Finishing a meeting and writing its notes through the Compatible chat-completions endpoint, and
 * the write queue and crash recovery behind the saved records. The notes server is an
 * HttpMessageHandler answering for 127.0.0.1; records go to a temporary folder.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

/// <summary>A chat-completions server for the notes and vocabulary clients: answers every request with one
/// status and body, and keeps what the client sent.</summary>
sealed class ChatServer(HttpStatusCode status, string reply) : HttpMessageHandler
{
    /// <summary>
    /// The last request's address, Authorization header and body. Each request overwrites them.
    /// </summary>
    public Uri? Uri;
    public string? Authorization, Body;

    /// <summary>
    /// Reads the whole request body before answering, so tests can parse it after the call returns.
    /// Every request gets the same status and reply.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Uri = request.RequestUri;
        Authorization = request.Headers.Authorization?.ToString();
        Body = await request.Content!.ReadAsStringAsync(token);
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}

public class NotesAndRecordsTests
{

    static readonly TranslationConfiguration Compatible = new()
    {
        NotesProvider = NotesProvider.Compatible, NotesEndpoint = "http://127.0.0.1:8089/v1", NotesModel = "local-notes"
    };

    /// <summary>
    /// Two final entries (an original and its translation) and a third original that is not final,
    /// whose text is "And the" plus the provisional " docs".
    /// </summary>
    static MeetingDocument Meeting()
    {
        var meeting = new MeetingDocument { Title = "周会", Kind = SessionKind.Meeting };
        var stream = Guid.NewGuid();
        meeting.Record(new CaptionLine("i1") { Stable = "We ship on Friday.", IsFinal = true }, MeetingChannel.System, MeetingTrack.Original, stream, "en");
        meeting.Record(new CaptionLine("t1") { Stable = "我们周五发布。", IsFinal = true }, MeetingChannel.System, MeetingTrack.Translation, stream, "zh");
        meeting.Record(new CaptionLine("i2") { Stable = "And the", Provisional = " docs" }, MeetingChannel.System, MeetingTrack.Original, stream, "en");
        return meeting;
    }

    [Fact]
    public async Task FinishingThenNotesPutsTheNotesIntoTheRecord()
    {
        var meeting = Meeting();
        // Ending the meeting sets EndedAt and marks the unfinished third entry as interrupted.
        meeting.End();
        Assert.NotNull(meeting.EndedAt);
        Assert.True(meeting.Entries[2].Interrupted);

        const string notes = "## 概要\n- 周五发布 [R000001]";
        // A reply in the chat-completions shape, with the notes as choices[0].message.content.
        var server = new ChatServer(HttpStatusCode.OK, JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = notes } } } }));
        using (var client = new MinutesClient(Compatible, "sk-notes", server))
            meeting.Minutes = await client.GenerateAsync(meeting);
        meeting.MinutesState = MinutesState.Ready;

        // The client appends /chat/completions to the configured endpoint.
        Assert.Equal("http://127.0.0.1:8089/v1/chat/completions", server.Uri!.ToString());
        Assert.Equal("Bearer sk-notes", server.Authorization);
        var body = JsonDocument.Parse(server.Body!).RootElement;
        Assert.Equal("local-notes", body.String("model"));
        // The request asks for 6000 tokens at most and sends no enable_thinking field.
        Assert.Equal(6000, body.Child("max_tokens").GetInt32());
        Assert.False(body.Has("enable_thinking"));
        var messages = body.Child("messages");
        // The first message tells the model that some entries are incomplete, because of the
        // interrupted third entry.
        Assert.Contains("hasIncompleteEntries=true", messages[0].String("content"));
        var transcript = messages[1].String("content")!;
        // The transcript message starts with the first record's id, the one the notes cite as
        // [R000001].
        Assert.StartsWith("[R000001] [", transcript);
        Assert.Contains("我们周五发布。", transcript);
        // The unfinished entry is labelled in the document language, and its stable and
        // provisional text are joined.
        Assert.Contains("[" + Localizer.In(meeting.DocumentLanguage, "未完整确认") + "]\nAnd the docs", transcript);
        // The generated notes appear under their own heading in the meeting's Markdown.
        Assert.Contains("## " + Localizer.In(meeting.DocumentLanguage, "会议纪要") + "\n\n" + notes + "\n\n", meeting.Markdown);
    }

    [Fact]
    public async Task AFailedNotesReplyGivesTheServiceFailureText()
    {
        var meeting = Meeting();
        meeting.End();
        // A 401 whose body carries an upper-case error code.
        var server = new ChatServer(HttpStatusCode.Unauthorized, """{"error":{"code":"INVALID_API_KEY","message":"bad key"}}""");
        using var client = new MinutesClient(Compatible, "sk-notes", server);

        var failure = await Assert.ThrowsAsync<NotesServiceFailure>(() => client.GenerateAsync(meeting));

        // The message lists status, code in lower case, model and host, then a localized hint
        // about the key.
        Assert.Equal("HTTP 401 · invalid_api_key · local-notes · 127.0.0.1\n" + Localizer.T("笔记密钥验证失败，请检查密钥与所选地域是否匹配。"), failure.Message);
        Assert.Equal(401, failure.StatusCode);
    }

    [Fact]
    public async Task SavesTheNewestSnapshotAndRecoversARecordLeftOpen()
    {
        // A unique temporary folder, removed in finally even when an assertion fails.
        var folder = Path.Combine(Path.GetTempPath(), "lt-queue-" + Guid.NewGuid().ToString("N"));
        try
        {
            var repository = new MeetingRepository(folder);
            var queue = new MeetingWriteQueue(repository);
            var meeting = Meeting();
            var saves = new List<Task>();
            // Three saves of the same meeting are queued without awaiting, with the title changed
            // between them.
            foreach (var title in new[] { "第一版", "第二版", "第三版" })
            {
                meeting.Title = title;
                saves.Add(queue.SaveAsync(meeting));
            }
            // Once every save has finished, nothing is pending and no error was kept.
            await Task.WhenAll(saves);
            Assert.Equal(0, queue.PendingCount);
            Assert.Null(queue.LastError);

            var loaded = Assert.Single(repository.Load().Meetings);
            // One record remains for the meeting id, holding the newest title.
            Assert.Equal("第三版", loaded.Title);
            Assert.Null(loaded.EndedAt);
            // Ending as recovered sets EndedAt to the latest entry time and marks the unfinished
            // entry interrupted, as the reload below checks.
            loaded.End(recovered: true);
            await queue.SaveAsync(loaded);

            var recovered = Assert.Single(repository.Load().Meetings);
            Assert.True(recovered.Recovered);
            Assert.Equal(recovered.Entries.Max(x => x.Time), recovered.EndedAt);
            Assert.True(recovered.Entries.Single(x => !x.IsFinal).Interrupted);
            // The saved .md file carries the localized recovery note.
            Assert.Contains(Localizer.In(recovered.DocumentLanguage, "应用退出或中断后恢复；末尾可能不完整。"), File.ReadAllText(repository.PathFor(meeting.Id, ".md")));
        }
        finally { Directory.Delete(folder, true); }
    }
}

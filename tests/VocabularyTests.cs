/*
 * The vocabulary jobs under the glossary and vocabulary screens: an entry saved, explained, exported
 * and removed through VocabularyRepository, the rules that keep the file safe, and
 * VocabularyClient.ExplainAsync against a handler that answers like a chat-completions server.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ListenTranslate.Core;

namespace ListenTranslate.Tests;

/// <summary>
/// Every test gets a new instance of this class, so each works in its own empty folder, and Dispose
/// deletes that folder afterwards.
/// </summary>
public sealed class VocabularyRepositoryTests : IDisposable
{
    /// <summary>
    /// A new GUID in the folder name keeps tests from reading one another's vocabulary files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "vocabulary-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Only the selected text varies between callers; the sentence, track, language and translation
    /// stay fixed, so entries differ only where a test asks them to.
    /// </summary>
    private static VocabularySelection Selection(string text = "gradient") =>
        new() { Text = text, Sentence = "We follow the gradient downhill.", Track = MeetingTrack.Original, LanguageCode = "en", TranslatedSentence = "我们沿梯度下降。" };
    /// <summary>
    /// This explanation carries a single example; the three-example copy further down is refused.
    /// </summary>
    private static readonly VocabularyExplanation Meaning = new() { Meaning = "梯度", Usage = "数学名词", Examples = [new("The gradient is steep.", "梯度很陡。")] };

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public async Task AddsExplainsExportsAndRemovesAnEntry()
    {
        var repository = new VocabularyRepository(folder);
        var added = await repository.AddAsync(Selection());
        var id = added.EntryId!.Value;
        // Each write raises the document revision, so the explained result must report a higher
        // one than the add that came before it.
        var explained = await repository.ExplainAsync(id, Meaning);
        Assert.True(explained.Revision > added.Revision);

        // A fresh repository reads back what the first one wrote.
        var entry = Assert.Single(new VocabularyRepository(folder).Load().Entries);
        Assert.Equal(id, entry.Id);
        Assert.Equal("梯度", entry.Explanation!.Meaning);
        // The Markdown is built from the reloaded entry, so these checks cover both the file round
        // trip and the export layout: word heading, quoted sentence, translation block, meaning
        // section and quoted example.
        var markdown = new VocabularyDocument { Entries = [entry] }.Markdown();
        Assert.Contains("## gradient", markdown);
        Assert.Contains("> We follow the gradient downhill.", markdown);
        Assert.Contains("Translation:\n> 我们沿梯度下降。", markdown);
        Assert.Contains("### 语境义 / Meaning in context\n\n梯度", markdown);
        Assert.Contains("> The gradient is steep.", markdown);

        // After removal, both the returned document and a newly loaded repository must be empty,
        // which shows the deletion reached the file.
        var removed = await repository.RemoveAsync(id);
        Assert.Empty(removed.Document.Entries);
        Assert.Empty(new VocabularyRepository(folder).Load().Entries);
    }

    [Fact]
    public async Task KeepsOneEntryPerCaptureAndNewestFirst()
    {
        var repository = new VocabularyRepository(folder);
        var selection = Selection();
        var first = await repository.AddAsync(selection);
        // This copy of the same selection, with only the text changed, gets the first entry's id
        // back, and the final list still shows the text gradient.
        var again = await repository.AddAsync(selection with { Text = "downhill" });
        // The separately built selection for follow becomes a second entry, and it is listed ahead
        // of the older one.
        var other = await repository.AddAsync(Selection("follow"));
        Assert.Equal(first.EntryId, again.EntryId);
        Assert.Equal(["follow", "gradient"], other.Document.Entries.Select(x => x.Selection.Text));
    }

    [Fact]
    public async Task RefusesBadInputAndKeepsAnUnreadableFile()
    {
        var repository = new VocabularyRepository(folder);
        // Whitespace-only text and a 501-character text are both refused before anything is
        // written, as the next assertion shows.
        await Assert.ThrowsAsync<VocabularyException>(() => repository.AddAsync(Selection(" ")));
        await Assert.ThrowsAsync<VocabularyException>(() => repository.AddAsync(Selection(new string('x', 501))));
        Assert.False(File.Exists(repository.FilePath));
        var id = (await repository.AddAsync(Selection())).EntryId!.Value;
        // An explanation with three examples is refused, and the entry's explanation stays null
        // afterwards, so a failed explain leaves the stored entry unchanged.
        await Assert.ThrowsAsync<VocabularyException>(() => repository.ExplainAsync(id, Meaning with { Examples = [new("a", "b"), new("c", "d"), new("e", "f")] }));
        Assert.Null(repository.Load().Entries[0].Explanation);

        // With unreadable JSON in the file, both Load and Add throw, and the file keeps its exact
        // bytes instead of being replaced by a fresh document.
        File.WriteAllText(repository.FilePath, "{ not json");
        Assert.Throws<VocabularyException>(() => repository.Load());
        await Assert.ThrowsAsync<VocabularyException>(() => repository.AddAsync(Selection("tensor")));
        Assert.Equal("{ not json", File.ReadAllText(repository.FilePath));
    }

    [Fact]
    public void MarkdownEscapesCaptionText()
    {
        // The angle brackets come out as HTML entities, and the asterisks and hash are escaped
        // with a backslash, so caption text cannot add tags or headings to the export.
        var entry = new VocabularyEntry { Selection = Selection("<b>*x*</b> #1") };
        var markdown = new VocabularyDocument { Entries = [entry] }.Markdown();
        Assert.Contains("## &lt;b&gt;\\*x\\*&lt;/b&gt; \\#1", markdown);
    }
}

public class VocabularyClientTests
{
    private static readonly VocabularySelection Selection = new() { Text = "gradient", Sentence = "We follow the gradient.", Track = MeetingTrack.Original };
    /// <summary>
    /// The ChatServer handler answers every request, so this endpoint is only checked as the
    /// address the client builds.
    /// </summary>
    private static readonly TranslationConfiguration Configuration = new() { NotesProvider = NotesProvider.Compatible, NotesEndpoint = "http://127.0.0.1:9/v1", NotesModel = "local-model" };

    /// <summary>
    /// This builds a body with one choice. The refusal argument is parsed as JSON, so the default
    /// null gives a JSON null and a quoted string gives a refusal text.
    /// </summary>
    private static string Reply(string content, string finish = "stop", string refusal = "null") =>
        JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = finish, message = new { content, refusal = JsonDocument.Parse(refusal).RootElement } } } });

    [Fact]
    public async Task ExplainsFromAChatCompletion()
    {
        // The reply is wrapped in a json code fence, and the assertions below show the client
        // still reads the fields inside it.
        var content = "```json\n{\"meaning\":\"梯度\",\"pronunciation\":{\"text\":\"ˈɡreɪdiənt\",\"system\":\"ipa\"},\"usage\":\"名词\",\"examples\":[{\"text\":\"A steep gradient.\",\"translation\":\"很陡的坡度。\"}]}\n```";
        var handler = new ChatServer(HttpStatusCode.OK, Reply(content));
        // The key is padded with spaces, and the Authorization check below expects it trimmed to
        // Bearer key.
        using var client = new VocabularyClient(Configuration, " key ", handler);
        var explanation = await client.ExplainAsync(Selection, "Chinese");
        Assert.Equal("梯度", explanation.Meaning);
        Assert.Equal("ipa", explanation.Pronunciation!.System);
        Assert.Equal("很陡的坡度。", Assert.Single(explanation.Examples).Translation);

        // The client appends chat/completions to the configured endpoint.
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", handler.Uri!.ToString());
        Assert.Equal("Bearer key", handler.Authorization);
        using var body = JsonDocument.Parse(handler.Body!);
        Assert.Equal("local-model", body.RootElement.GetProperty("model").GetString());
        // The second message must carry the selection as JSON with a selectedText field.
        Assert.Contains("\"selectedText\":\"gradient\"", body.RootElement.GetProperty("messages")[1].GetProperty("content").GetString());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "refusal")]
    [InlineData(HttpStatusCode.OK, "malformed")]
    [InlineData(HttpStatusCode.OK, "cut off")]
    [InlineData(HttpStatusCode.Unauthorized, "")]
    public async Task RejectsRepliesItCannotUse(HttpStatusCode status, string kind)
    {
        var good = "{\"meaning\":\"梯度\",\"usage\":\"\",\"examples\":[]}";
        // Each case breaks one thing: an explicit refusal, content that isn't valid JSON, a reply
        // stopped for length, or a 401 with an empty body.
        var reply = kind switch
        {
            "refusal" => Reply(good, refusal: "\"I can't help with that.\""),
            "malformed" => "{\"choices\":[{\"finish_reason\":\"stop\",\"message\":{\"content\":\"{meaning: 梯度\"}}]}",
            "cut off" => Reply(good, finish: "length"),
            _ => "{}",
        };
        using var client = new VocabularyClient(Configuration, "key", new ChatServer(status, reply));
        var error = await Assert.ThrowsAsync<VocabularyException>(() => client.ExplainAsync(Selection, "Chinese"));
        // Only the HTTP failure is checked for its wording, which must name the status code.
        if (status != HttpStatusCode.OK) Assert.Contains("HTTP 401", error.Message);
    }

    [Fact]
    public async Task NeedsAKeyBeforeSending()
    {
        var handler = new ChatServer(HttpStatusCode.OK, "{}");
        // A whitespace-only key fails before any request goes out, which is why the handler never
        // records a URI.
        using var client = new VocabularyClient(Configuration, " ", handler);
        await Assert.ThrowsAsync<VocabularyException>(() => client.ExplainAsync(Selection, "Chinese"));
        Assert.Null(handler.Uri);
    }
}

using System.Text.Json;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Tests;

public sealed class SessionRecorderTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ic-rec-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    [Fact]
    public void A_recorded_session_leaves_its_whole_story_in_the_folder()
    {
        // The root is read through a function, so each test points the recorder at its own temp
        // folder.
        var rec = new SessionRecorder(() => _root);
        var reference = new ReferenceData { Background = "Ten years of C#", Instructions = "Be brief" };
        // The slash in the title becomes a dash in the folder name.
        var folder = rec.Start("Acme/round 1", reference).Folder;
        // The context was copied at Start, so this change must not reach session.json.
        reference.Background = "changed later";
        var t = new DateTime(2026, 3, 14, 18, 42, 0);
        var hello = new TranscriptLine(t, "Hello and welcome");
        var ask = new TranscriptLine(t.AddSeconds(5), "Tell me about Kafka streams");
        rec.AppendLine(hello);
        rec.AppendLine(ask);
        // The last line is still open, so it is rewritten in place.
        rec.AmendLine(ask, ask with { Text = "Tell me about Kafka" });
        // An older line can no longer be rewritten on disk, so its new wording is appended.
        rec.AmendLine(hello, hello with { Text = "Hello" });
        // Responses are trimmed before they are written.
        rec.AppendResponse("  Kafka is a distributed log.  ");
        rec.AppendHumanized(new HumanizeOutcome("Kafka is a log, really.", true, 12, 1, null, 88));
        rec.AppendHumanized(new HumanizeOutcome("As written.", false, 3, 0, "over the limit"));
        rec.AppendSent("My chat");
        rec.WriteSummary("first summary");
        rec.WriteSummary("latest summary");
        var shot1 = rec.SaveScreenshot([1, 2, 3]);
        var shot2 = rec.SaveScreenshot([4, 5]);

        Assert.Equal(folder, rec.End());
        Assert.Null(rec.Current);
        // After End, a screenshot is refused and the next AppendLine is ignored.
        Assert.Null(rec.SaveScreenshot([9]));
        rec.AppendLine(hello);

        Assert.EndsWith("Acme-round 1", folder);
        var transcript = File.ReadAllText(Path.Combine(folder, "transcript.txt"));
        Assert.StartsWith("==== Acme/round 1 ====\r\nStarted: ", transcript);
        // The appended wording of the older line keeps its own 18:42:00 time.
        Assert.Contains("\r\n\r\n[18:42:00] Hello and welcome\r\n[18:42:05] Tell me about Kafka\r\n[18:42:00] Hello\r\n\r\nEnded: ", transcript);
        var responses = File.ReadAllText(Path.Combine(folder, "responses.txt"));
        Assert.Matches(@"---- \d\d:\d\d:\d\d Response #1 ----\r\nKafka is a distributed log\.\r\n", responses);
        Assert.Contains("12 words used, human score 88 ----\r\nKafka is a log, really.\r\n", responses);
        Assert.Contains("Part sent as written (over the limit) ----\r\nAs written.\r\n", responses);
        Assert.Contains("Sent to Telegram: My chat ----", responses);
        Assert.Contains("\r\nEnded: ", responses);
        var summary = File.ReadAllText(Path.Combine(folder, "summary.txt"));
        // Each summary replaces the last one.
        Assert.EndsWith("\r\n\r\nlatest summary\r\n", summary);
        Assert.Equal([shot1!, shot2!], SessionRecorder.ScreenshotFiles(folder).Select(Path.GetFileName));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(SessionRecorder.ScreenshotFiles(folder)[0]));

        var meta = JsonSerializer.Deserialize<SessionRecorder.SessionInfo>(File.ReadAllText(Path.Combine(folder, "session.json")))!;
        Assert.NotNull(meta.EndedAt);
        Assert.Equal("Ten years of C#", meta.Context.Background);
        // 3 lines are the two appends plus the appended amendment. 15 words are 12 + 3.
        Assert.Equal((3, 1, 1, 15), (meta.LineCount, meta.ResponseCount, meta.SentCount, meta.HumanizerWordsUsed));
    }

    [Fact]
    public void ListSessions_gives_newest_first_and_skips_a_broken_folder()
    {
        var rec = new SessionRecorder(() => _root);
        var first = rec.Start("Same", new ReferenceData());
        // Starting again ends the open session, and the same title in the same minute gets its own folder.
        var second = rec.Start("Same", new ReferenceData());
        Assert.NotEqual(first.Folder, second.Folder);
        // A folder with bad JSON and one with no session.json must both be skipped, not fail the
        // list.
        Directory.CreateDirectory(Path.Combine(_root, "broken"));
        File.WriteAllText(Path.Combine(_root, "broken", "session.json"), "{ not json");
        Directory.CreateDirectory(Path.Combine(_root, "no meta"));

        var list = rec.ListSessions();

        Assert.Equal([second.SessionId, first.SessionId], list.Select(s => s.SessionId));
        // The first session was ended by the second Start.
        Assert.NotNull(list[1].EndedAt);
        Assert.Null(list[0].EndedAt);
        Assert.Equal(first.Folder, list[1].Folder);
    }
}

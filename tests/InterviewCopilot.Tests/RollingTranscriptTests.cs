/*
 * Feeds a RollingTranscript serialized result messages and checks its Snapshot as settled text
 * plus the open guess. Apply returns true only when the text changes. CommitInterim, AppendFinal
 * and Reset edit the text directly.
 */
using System.Text.Json;
using InterviewCopilot.Services;
using Xunit;

namespace InterviewCopilot.Tests;

public sealed class RollingTranscriptTests
{
    /// <summary>
    /// Builds a results message with one alternative, in the shape Apply reads: is_final and
    /// channel.alternatives[0].transcript.
    /// </summary>
    private static string Result(string text, bool final) => JsonSerializer.Serialize(new
    {
        type = "Results", is_final = final, channel = new { alternatives = new[] { new { transcript = text } } },
    });

    [Fact]
    public void Interims_revise_the_open_part_and_finals_settle_it()
    {
        var transcript = new RollingTranscript();

        Assert.True(transcript.Apply(Result("hello", false)));
        Assert.True(transcript.Apply(Result("hello there", false)));
        Assert.False(transcript.Apply(Result("hello there", false))); // the same guess again
        // The final replaces the open guess "hello there" instead of being added after it.
        Assert.True(transcript.Apply(Result("Hello there.", true)));
        Assert.True(transcript.Apply(Result("how are", false)));
        Assert.Equal("Hello there. how are", transcript.Snapshot);

        // Messages without words, or unreadable, change nothing.
        Assert.False(transcript.Apply("""{"type":"Metadata","request_id":"r"}"""));
        Assert.False(transcript.Apply("""{"type":"Results","channel":{"alternatives":[]}}"""));
        Assert.False(transcript.Apply("not json"));

        // The stream went: its last guess stays, and the next stream's words follow it.
        transcript.CommitInterim();
        Assert.True(transcript.Apply(Result("Bye.", false)));
        Assert.Equal("Hello there. how are Bye.", transcript.Snapshot);
        // CommitInterim settled "how are", so this empty final drops only the guess "Bye.".
        Assert.True(transcript.Apply(Result("", true))); // a final with no words closes the guess
        Assert.Equal("Hello there. how are", transcript.Snapshot);

        // The padding is trimmed, and one space separates the new words from the text before them.
        transcript.AppendFinal(" Fine. ");
        Assert.Equal("Hello there. how are Fine.", transcript.Snapshot);
        transcript.Reset();
        Assert.Equal("", transcript.Snapshot);
    }
}

using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Tests;

public sealed class SnapshotCaptionSourceTests
{
    /// <summary>A source fed by the test, logging what it passes on.</summary>
    private sealed class FedSource : SnapshotCaptionSource
    {
        public readonly List<string> Log = new();
        public string Pending = "";

        public FedSource()
        {
            // The log records the kind, so captions and own words can be told apart.
            LineCommitted += l => Log.Add($"{l.Kind}: {l.Text}");
            LineAmended += (old, updated) => Log.Add($"amend: {old.Text} -> {updated.Text}");
            PendingChanged += p => Pending = p;
        }

        /// <summary>
        /// Start and Stop do nothing, because the test drives the source through Feed.
        /// </summary>
        public override void Start() { }
        public override void Stop() { }
    }

    private const string Base = "Old words already shown. And then some more words.";

    [Fact]
    public void Finished_sentences_are_committed_once_and_a_revised_last_one_amended()
    {
        var s = new FedSource();
        // What is on screen at the first read counts as already seen.
        s.Feed("Old words already shown. And");
        s.Feed(Base + " How");
        // An unchanged snapshot must commit nothing.
        s.Feed(Base + " How");
        // The question is finished by its '?'. "I" has no end yet, so it stays pending.
        s.Feed(Base + " How are you doing today? I");
        Assert.Equal("I", s.Pending);
        // A change to the last committed sentence amends it instead of adding a new line.
        s.Feed(Base + " How are you doing this day? I");

        Assert.Equal([
            "Caption: And then some more words.",
            "Caption: How are you doing today?",
            "amend: How are you doing today? -> How are you doing this day?"], s.Log);
    }

    [Fact]
    public void A_stale_pending_tail_is_flushed_and_its_revision_amends_it()
    {
        var s = new FedSource();
        // An empty first read sets an empty base, so everything after it counts as new.
        s.Feed("");
        // A minute-long flush wait keeps the words pending.
        s.Feed("so the pending words", silenceFlushMs: 60_000);
        Assert.Empty(s.Log);
        Assert.Equal("so the pending words", s.Pending);

        // A zero wait flushes the pending tail as a caption.
        s.Feed("so the pending words", silenceFlushMs: 0);
        Assert.Equal(["Caption: so the pending words"], s.Log);
        Assert.Equal("", s.Pending);

        s.Feed("so the pending words were longer", silenceFlushMs: 0);
        Assert.Equal("amend: so the pending words -> so the pending words were longer", s.Log[^1]);
        // The revision replaced the flushed line rather than adding a third.
        Assert.Equal(2, s.Log.Count);
    }

    [Fact]
    public void A_sentence_said_again_after_each_pause_is_written_once_each_time()
    {
        var s = new FedSource();
        s.Feed("");
        // Each pause flushes the tail; the next read settles that same sentence into the base.
        foreach (var text in new[] { "Yes.", "Yes. Yes.", "Yes. Yes. Yes." })
            s.Feed(text, silenceFlushMs: 0);

        Assert.Equal(["Caption: Yes.", "Caption: Yes.", "Caption: Yes."], s.Log);
    }

    [Fact]
    public void A_dot_inside_a_number_does_not_end_the_sentence()
    {
        var s = new FedSource();
        s.Feed("");
        // The dot in "2.5" is no end, so nothing is committed yet.
        s.Feed("We moved to version 2.5 of");
        s.Feed("We moved to version 2.5 of the API. Then");
        // A revised end is amended as the whole sentence, from before the number.
        s.Feed("We moved to version 2.5 of the API today. Then");

        Assert.Equal([
            "Caption: We moved to version 2.5 of the API.",
            "amend: We moved to version 2.5 of the API. -> We moved to version 2.5 of the API today."], s.Log);
    }

    [Fact]
    public void Own_words_follow_the_pending_captions_as_spoken_and_captions_start_afresh()
    {
        var s = new FedSource();
        s.Feed("");
        s.Feed("caption words pending", silenceFlushMs: 60_000);
        // Own words first commit the pending caption, keeping the log in spoken order.
        s.FeedOwnWords("I would use Kafka");
        s.Feed("Next question please. And");

        Assert.Equal([
            "Caption: caption words pending",
            "Spoken: I would use Kafka",
            "Caption: Next question please."], s.Log);
    }
}

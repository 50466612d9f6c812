using InterviewCopilot.Services;
using Xunit;

namespace InterviewCopilot.Tests;

public sealed class VoiceprintTests : IDisposable
{
    private readonly SpeechKit _kit = new();

    // The embedding is the clip's first two samples: the scores below are then plain to work out.
    private Voiceprint Print() => new(_kit.Dir, samples => [samples[0], samples[1]]);

    private static float[] Clip(float a, float b, int length = Voiceprint.MinSamples)
    {
        var clip = new float[length];
        (clip[0], clip[1]) = (a, b);
        return clip;
    }

    [Fact]
    public void Enrols_scores_and_deletes_the_voiceprint_it_keeps_on_disk()
    {
        var print = Print();
        var changes = 0;
        print.Changed += () => changes++;
        Assert.Null(print.Score(Clip(1, 0)));
        Assert.False(print.IsUser(Clip(1, 0), 0.5f));

        print.Enroll(Clip(1, 0));

        Assert.True(Print().IsSetUp); // read back from the file
        Assert.Equal(1f, print.Score(Clip(2, 0))!.Value, 3);
        Assert.Equal(0f, print.Score(Clip(0, 1))!.Value, 3);
        Assert.True(print.IsUser(Clip(1, 1), 0.7f)); // cosine 0.707
        Assert.False(print.IsUser(Clip(1, 1), 0.75f));
        Assert.Null(print.ScoreIfLongEnough(Clip(1, 0, Voiceprint.MinSamples - 1)));

        // A voiceprint made by another voice model is never compared.
        var file = Path.Combine(_kit.Dir, "voiceprint.json");
        var saved = File.ReadAllText(file);
        File.WriteAllText(file, saved.Replace("titanet_small", "ecapa_tdnn"));
        Assert.False(Print().IsSetUp);
        File.WriteAllText(file, saved);

        print.Delete();

        Assert.Equal(2, changes);
        Assert.Null(print.Score(Clip(1, 0)));
        Assert.False(File.Exists(file));
        Assert.False(Print().IsSetUp);
    }

    [Theory]
    [InlineData("9 9 9 9", "O")] // too few windows to tell: the whole phrase, as the other person's
    [InlineData("5 5 5 5 5 5", "O")] // all unsure
    [InlineData("9 9 9 9 9 9", "U")]
    [InlineData("9 9 9 9 1 1 1 1", "UO")]
    [InlineData("9 9 9 9 1 9 9 9", "U")] // a single window of the other voice is folded in
    [InlineData("1 9 9 9 9 9", "U")] // as is a short first run
    [InlineData("9 9 9 5 1 1 5", "UO")] // unsure windows carry the verdict before them
    public void Stretches_split_a_phrase_only_where_the_voice_clearly_changes(string scores, string expected)
    {
        var windows = scores.Split(' ').Select(s => float.Parse(s) / 10).ToList();
        // Loud throughout but for a pause between 50,000 and 51,000, where a cut belongs.
        var phrase = Enumerable.Range(0, (windows.Count - 1) * Voiceprint.SplitStep + Voiceprint.SplitWindow)
                               .Select(i => i is >= 50_000 and < 51_000 ? 0f : 0.5f).ToArray();

        var stretches = Voiceprint.Stretches(windows, phrase, 0.5f);

        Assert.Equal(expected, string.Concat(stretches.Select(s => s.IsUser ? 'U' : 'O')));
        Assert.Equal(0, stretches[0].Start);
        Assert.Equal(phrase.Length, stretches[^1].End);
        for (var i = 1; i < stretches.Count; i++)
        {
            Assert.Equal(stretches[i - 1].End, stretches[i].Start);
            Assert.InRange(stretches[i].Start, 50_000, 51_000);
        }
    }

    [Theory]
    [InlineData(null, null, 5.0, false)]
    [InlineData(0.6f, null, 5.0, true)]
    [InlineData(0.4f, true, 0.2, false)]
    [InlineData(0.6f, false, 0.5, false)] // just after the other person: the threshold plus the margin
    [InlineData(0.7f, false, 0.5, true)]
    [InlineData(0.6f, false, 1.5, true)] // after a real pause, the plain threshold
    public void DecideIsUser_asks_more_right_after_the_other_person(float? score, bool? previousWasUser, double gap, bool expected)
        => Assert.Equal(expected, Voiceprint.DecideIsUser(score, 0.5f, previousWasUser, gap));

    public void Dispose() => _kit.Dispose();
}

/*
 * Checks that SpeechService turns text into WAV bytes that play for more than a second and refuses
 * blank text. It also checks that EstimateDuration grows with the number of words and shrinks with
 * speed.
 */
using InterviewCopilot.Services;
using NAudio.Wave;
using Xunit;

namespace InterviewCopilot.Tests;

public sealed class SpeechServiceTests
{
    /// <summary>
    /// NAudio's WaveFileReader reads the header of the in-memory WAV, and TotalTime gives its
    /// playing length.
    /// </summary>
    private static TimeSpan Length(byte[] wav)
    {
        using var reader = new WaveFileReader(new MemoryStream(wav));
        return reader.TotalTime;
    }

    [Fact]
    public async Task Speaks_the_answer_into_a_wav()
    {
        var speech = new SpeechService();

        var answer = await speech.SynthesizeAsync("I would start by measuring where the time actually goes.", slow: false, default);

        Assert.Equal(("audio/wav", "answer.wav", false), (answer.Mime, answer.FileName, answer.IsVoiceNote));
        Assert.True(Length(answer.Data) > TimeSpan.FromSeconds(1));
        // Text made only of spaces counts as blank and is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => speech.SynthesizeAsync("  ", false, default));
    }

    /// <summary>
    /// Thirteen words take 5 seconds at speed 1.0 but 10 at speed 0.1, so slow speeds count as half
    /// speed. Empty text still gives 1 second.
    /// </summary>
    [Theory]
    [InlineData("", 1.0, 1)]
    [InlineData("one two three four five six seven eight nine ten eleven twelve thirteen", 1.0, 5)]
    [InlineData("one two three four five six seven eight nine ten eleven twelve thirteen", 0.1, 10)] // at least half speed
    public void EstimateDuration_follows_the_words_and_the_speed(string text, double speed, int seconds)
        => Assert.Equal(seconds, SpeechService.EstimateDuration(text, speed));
}

using InterviewCopilot.Services;
using NAudio.Wave;
using Xunit;

namespace InterviewCopilot.Tests;

public sealed class SpeechServiceTests
{
    private static TimeSpan Length(byte[] wav)
    {
        using var reader = new WaveFileReader(new MemoryStream(wav));
        return reader.TotalTime;
    }

    [Fact]
    public async Task Speaks_the_answer_into_a_wav_slower_when_asked()
    {
        var speech = new SpeechService();
        const string text = "I would start by measuring where the time actually goes.";

        var normal = await speech.SynthesizeAsync(text, slow: false, default);
        var slow = await speech.SynthesizeAsync(text, slow: true, default);

        Assert.Equal(("audio/wav", "answer.wav", false), (normal.Mime, normal.FileName, normal.IsVoiceNote));
        Assert.True(Length(normal.Data) > TimeSpan.FromSeconds(1));
        Assert.True(Length(slow.Data) > Length(normal.Data));
        Assert.Equal(SpeechService.EstimateDuration(text, 1.0), normal.DurationSeconds);
        Assert.Equal(SpeechService.EstimateDuration(text, 0.8), slow.DurationSeconds);
        await Assert.ThrowsAsync<ArgumentException>(() => speech.SynthesizeAsync("  ", false, default));
    }

    [Theory]
    [InlineData("", 1.0, 1)]
    [InlineData("one two three four five six seven eight nine ten eleven twelve thirteen", 1.0, 5)]
    [InlineData("one two three four five six seven eight nine ten eleven twelve thirteen", 0.8, 6)]
    [InlineData("one two three four five six seven eight nine ten eleven twelve thirteen", 0.1, 10)] // at least half speed
    public void EstimateDuration_follows_the_words_and_the_speed(string text, double speed, int seconds)
        => Assert.Equal(seconds, SpeechService.EstimateDuration(text, speed));
}

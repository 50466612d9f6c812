using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using InterviewServer;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>
/// Shares the device environment variable with LocalAudioTests, so the collection runs these tests
/// one at a time.
/// </summary>
[Collection("audio device")]
public sealed class CloudCaptionsTests : IDisposable
{
    private readonly SpeechKit _kit = new();
    /// <summary>
    /// Short silence-flush and poll intervals keep each run to a few seconds.
    /// </summary>
    private readonly CaptionSettings _settings = new() { Input = AudioInput.Microphone, SilenceFlushMs = 300, PollMs = 100 };
    /// <summary>
    /// Concurrent queues, because the source raises its events from its own threads while the test
    /// polls.
    /// </summary>
    private readonly ConcurrentQueue<TranscriptLine> _lines = new();
    private readonly ConcurrentQueue<(ServiceStatus Status, string Text)> _statuses = new();

    private static void Device(string? wav) => Environment.SetEnvironmentVariable(WasapiCapture.WavVariable, wav);

    private DeepgramCaptionSource Source(RunningServer server)
    {
        // The proxy URL points at the test server, and "s1" is the session id the source sends.
        var source = new DeepgramCaptionSource(() => _settings,
            () => new OpenAiSettings { ProxyBaseUrl = server.BaseUrl, ProxyToken = "test-token" }, () => "s1", new OpenAiService());
        source.LineCommitted += _lines.Enqueue;
        source.StatusChanged += (status, text) => _statuses.Enqueue((status, text));
        return source;
    }

    /// <summary>
    /// Turns the server's reply into a number, for example "Received 1 second and 100 milliseconds
    /// of audio." gives 1 * 1000 + 100 = 1100.
    /// </summary>
    private static int Milliseconds(TranscriptLine line)
    {
        var m = Regex.Match(line.Text, @"^Received (\d+) seconds? and (\d+) milliseconds? of audio\.$");
        Assert.True(m.Success, line.Text);
        return int.Parse(m.Groups[1].Value) * 1000 + int.Parse(m.Groups[2].Value);
    }

    [Fact]
    public async Task Cloud_captions_stream_the_chosen_input_and_commit_what_the_server_heard()
    {
        await using var server = await InterviewServer.Program.StartAsync();
        // The microphone is missing at first: its own problem shows, and the capture keeps trying it.
        Device(null);
        using var source = Source(server);

        source.Start();
        SpeechKit.WaitFor(() => _statuses.Any(s => s.Status == ServiceStatus.Error
                                                   && s.Text.StartsWith("The microphone can't be recorded: No audio device")));
        // Then it plays 1.1 s of sound, whose stream the server settles when the cloud source finalizes it.
        Device(_kit.Wav(new WaveFormat(16000, 16, 1), (300, 1.1)));
        // The 1.1 s of sound may arrive split over several committed lines, so the test waits on
        // their sum.
        SpeechKit.WaitFor(() => _lines.Sum(Milliseconds) >= 1100);
        source.Stop();

        // Exactly 1100 after stopping: no audio was counted twice or dropped across the lines.
        Assert.Equal(1100, _lines.Sum(Milliseconds));
        Assert.All(_lines, line => Assert.Equal(TranscriptKind.Caption, line.Kind));
        Assert.Contains((ServiceStatus.Ready, "Listening to the call audio (cloud)"), _statuses);
        // The last status is the stop, so nothing is reported after Stop.
        Assert.Equal((ServiceStatus.Off, "Stopped"), _statuses.Last());
    }

    [Fact]
    public async Task A_refused_token_stops_cloud_captions_with_the_servers_message()
    {
        await using var server = await InterviewServer.Program.StartAsync();
        // The server refuses the token for an account without cloud captions.
        server.Account.CloudCaptions = false;
        using var source = Source(server);

        source.Start();
        SpeechKit.WaitFor(() => _statuses.Contains((ServiceStatus.Error, "Cloud captions are not enabled for this account.")));

        // It ends there, never having listened: asking again would be refused again.
        Assert.Equal(ServiceStatus.Error, source.Status);
        Assert.DoesNotContain(_statuses, s => s.Status == ServiceStatus.Ready);
    }

    /// <summary>
    /// Clears the device so the next test in the collection starts without one.
    /// </summary>
    public void Dispose()
    {
        Device(null);
        _kit.Dispose();
    }
}

using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>The audio device stand-in plays the WAV one environment variable names: one test at a time.</summary>
[CollectionDefinition("audio device", DisableParallelization = true)]
public sealed class AudioDeviceCollection;

/// <summary>
/// In the same collection as CloudCaptionsTests, because both set the one device environment
/// variable.
/// </summary>
[Collection("audio device")]
public sealed class LocalAudioTests : IDisposable
{
    private readonly SpeechKit _kit = new();

    private static void Device(string? wav) => Environment.SetEnvironmentVariable(WasapiCapture.WavVariable, wav);

    [Fact]
    public void Local_captions_commit_each_phrase_and_tell_the_users_voice_apart()
    {
        var model = _kit.Installed();
        // The user's voice is enrolled as 2 s of a 220 Hz tone, the pitch the first phrase below
        // uses.
        var voice = new Voiceprint(_kit.Dir, model);
        voice.Enroll(SpeechKit.Tones((220, 2)));
        // What the device hears: the user's voice, a pause, then the other person's.
        Device(_kit.Wav(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), (0, 0.3), (220, 0.8), (0, 1.5), (700, 1.2), (0, 0.4)));
        // A 300 ms silence flush ends each phrase in the 1.5 s pause between the two voices.
        var settings = new CaptionSettings { Input = AudioInput.Microphone, SilenceFlushMs = 300, PollMs = 100 };
        var lines = new ConcurrentQueue<TranscriptLine>();
        var statuses = new ConcurrentQueue<(ServiceStatus, string)>();
        using var source = new LocalCaptionSource(() => settings, model, voice);
        source.LineCommitted += lines.Enqueue;
        source.StatusChanged += (status, text) => statuses.Enqueue((status, text));

        source.Start();
        SpeechKit.WaitFor(() => lines.Count >= 2);
        source.Stop();

        Assert.Contains((ServiceStatus.Ready, "Listening to the microphone, telling your voice apart"), statuses);
        // The 220 Hz phrase matches the enrolled voice and is marked as spoken by the user; the
        // 700 Hz phrase is a caption from the other person.
        Assert.Equal([TranscriptKind.Spoken, TranscriptKind.Caption], lines.Select(l => l.Kind));
        var ms = lines.Select(l => int.Parse(Regex.Match(l.Text, @"^Speech lasting (\d+) milliseconds\.$").Groups[1].Value)).ToArray();
        // The 0.8 s and 1.2 s tones must come back within 100 ms of their lengths.
        Assert.InRange(ms[0], 700, 900);
        Assert.InRange(ms[1], 1100, 1300);
    }

    [Theory]
    [InlineData(false, LocalCaptionSource.NotInstalledText)]
    [InlineData(true, LocalCaptionSource.OlderModelText)]
    public void Without_the_model_local_captions_say_what_to_download(bool older, string expected)
    {
        // A folder for the older model makes the source ask for the newer one rather than report
        // nothing installed.
        if (older) Directory.CreateDirectory(Path.Combine(_kit.Models, "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8"));
        var statuses = new ConcurrentQueue<(ServiceStatus, string)>();
        using var source = new LocalCaptionSource(() => new CaptionSettings(), _kit.Model());
        source.StatusChanged += (status, text) => statuses.Enqueue((status, text));

        source.Start();
        SpeechKit.WaitFor(() => statuses.Contains((ServiceStatus.Error, expected)));
    }

    [Fact]
    public async Task Voice_recorder_keeps_only_the_speech_the_microphone_heard()
    {
        // Mono 16-bit audio at 44.1 kHz: 0.4 s of silence, 1 s of tone, then 0.5 s of silence.
        Device(_kit.Wav(new WaveFormat(44100, 16, 1), (0, 0.4), (300, 1.0), (0, 0.5)));
        var recorder = new VoiceRecorder(_kit.Installed());
        var levels = new ConcurrentQueue<double>();
        recorder.Level += levels.Enqueue;

        var speech = await recorder.RecordSpeechAsync(TimeSpan.FromSeconds(2.2), CancellationToken.None);

        // The speech comes back at 16 kHz, so length / 16000 is in seconds, about the 1 s tone.
        Assert.InRange(speech.Length / 16000.0, 0.9, 1.1);
        // 0.3 * 32768 is about 9,830, and 9,830 / 20,000 is about 0.49.
        Assert.InRange(levels.Max(), 0.4, 0.55); // a 0.3 tone, on a meter that is full at 20,000 of 32,768
    }

    [Fact]
    public async Task Voice_recorder_without_a_device_fails_with_the_devices_problem()
    {
        Device(null);
        var recorder = new VoiceRecorder(_kit.Installed());

        // With no device, the recording fails at once with an IOException carrying the device's
        // problem.
        var error = await Assert.ThrowsAsync<IOException>(() => recorder.RecordSpeechAsync(TimeSpan.FromMilliseconds(300), default));

        Assert.StartsWith("The microphone can't be recorded: No audio device", error.Message);
    }

    public void Dispose()
    {
        // Clears the device so the next test in the collection starts without one.
        Device(null);
        _kit.Dispose();
    }
}

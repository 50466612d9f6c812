using System.IO;
using System.Speech.Synthesis;

namespace InterviewCopilot.Services;

/// <summary>
/// Spoken answers. Uses Windows' built-in speech (System.Speech, shipped with Windows, works
/// offline) rendered to WAV. The boundary between this service and the caller is a WAV byte
/// array, so another text-to-speech engine could take its place without the caller changing.
/// </summary>
public sealed class SpeechService
{
    public sealed record SpeechResult(
        byte[] Data, string Mime, string FileName, bool IsVoiceNote, int DurationSeconds, string Engine);

    /// <summary>Renders the text to speech. "Slow" lowers the speaking rate.</summary>
    public Task<SpeechResult> SynthesizeAsync(string text, bool slow, CancellationToken ct)
    {
        // Whitespace-only text becomes empty and is rejected below.
        text = text.Trim();
        if (text.Length == 0) throw new ArgumentException("Nothing to speak.");
        // Cancellation is checked only before synthesis starts; once Speak runs it finishes.
        ct.ThrowIfCancellationRequested();

        // System.Speech is synchronous; the result is produced before the task is returned.
        return Task.FromResult(WindowsSpeech(text, slow));
    }

    private static SpeechResult WindowsSpeech(string text, bool slow)
    {
        using var synth = new SpeechSynthesizer();
        synth.Rate = slow ? -3 : 0;   // SAPI5 scale is -10..10; -3 is noticeably slower, still natural
        using var ms = new MemoryStream();
        synth.SetOutputToWaveStream(ms);
        synth.Speak(text);
        // The stream is detached from the synthesizer before its bytes are copied out.
        synth.SetOutputToNull();
        return new SpeechResult(
            ms.ToArray(), "audio/wav", "answer.wav", IsVoiceNote: false,
            DurationSeconds: EstimateDuration(text, slow ? 0.8 : 1.0),
            Engine: "Windows voice");
    }

    /// <summary>
    /// An estimated duration in seconds for the given text, from a typical speaking pace scaled
    /// by the speed factor. Never less than one second.
    /// </summary>
    public static int EstimateDuration(string text, double speed)
    {
        const double wordsPerSecond = 2.6;
        double words = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
        // Speed is clamped to at least 0.5. For example, 13 words at speed 1.0 give 5 seconds;
        // empty text gives 1.
        return Math.Max(1, (int)Math.Round(words / (wordsPerSecond * Math.Max(0.5, speed))));
    }
}

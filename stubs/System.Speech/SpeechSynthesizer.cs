// Stand-in for System.Speech's SpeechSynthesizer (the Windows voice), used off Windows: only what
// SpeechService calls. It writes a 16 kHz mono 16-bit WAV in which each word is a tone as long as the word,
// with a pause after it, all stretched or squeezed by the speaking rate, so the length follows the text.
using System.Text;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    private const int SampleRate = 16000;
    private Stream? _output;

    /// <summary>The speaking rate, -10 (slowest, a third of normal speed) to 10 (three times as fast).</summary>
    public int Rate { get; set; }

    public void SetOutputToWaveStream(Stream audioDestination) => _output = audioDestination;

    public void SetOutputToNull() => _output = null;

    public void Speak(string textToSpeak)
    {
        if (_output is null) return;
        var speed = Math.Pow(3, Rate / 10.0);
        var samples = new List<short>();
        foreach (var word in textToSpeak.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var pitch = 120 + char.ToLowerInvariant(word[0]) % 32 * 5;
            var sound = (int)(SampleRate * (0.08 + 0.05 * word.Length) / speed);
            for (var i = 0; i < sound; i++)
                samples.Add((short)(8000 * Math.Sin(2 * Math.PI * pitch * i / SampleRate)));
            samples.AddRange(new short[(int)(SampleRate * 0.1 / speed)]);
        }

        var data = samples.Count * 2;
        using var writer = new BinaryWriter(_output, Encoding.ASCII, leaveOpen: true);
        writer.Write("RIFF"u8);
        writer.Write(36 + data);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(data);
        foreach (var sample in samples) writer.Write(sample);
    }

    public void Dispose() => _output = null;
}

using System.IO;
using SherpaOnnx;

namespace InterviewCopilot.Services;

/// <summary>
/// Records the user's own voice for the voiceprint, then cuts the recording down to speech.
///
/// Speech-only rather than the whole recording: silence would dilute the embedding and bake the room in
/// instead of the voice. The voice activity detector does the cutting.
/// </summary>
public sealed class VoiceRecorder
{
    private readonly LocalSpeechModel _model;

    public VoiceRecorder(LocalSpeechModel model) => _model = model;

    /// <summary>
    /// The microphone's loudest moment in each chunk, 0–1, fired while recording. Enrolment has to listen
    /// as well as tell the person to talk: an embedding of street noise is confidently somebody's voice,
    /// and every comparison afterwards is made against it.
    /// </summary>
    public event Action<double>? Level;

    /// <summary>
    /// Records from the microphone for the given length, then returns only the parts with speech in them.
    /// The audio stays in memory only, so nothing recorded here reaches the disk.
    /// </summary>
    public async Task<float[]> RecordSpeechAsync(TimeSpan length, CancellationToken ct)
    {
        var samples = new List<float>(16000 * (int)Math.Ceiling(length.TotalSeconds));
        string? problem = null;

        using var capture = new LoopbackAudioCapture { Input = Models.AudioInput.Microphone };
        capture.ChunkReady += chunk =>
        {
            var peak = 0;
            lock (samples)
            {
                for (var i = 0; i + 1 < chunk.Length; i += 2)
                {
                    var sample = (short)(chunk[i] | (chunk[i + 1] << 8));
                    samples.Add(sample / 32768f);
                    peak = Math.Max(peak, Math.Abs((int)sample));
                }
            }
            // 20,000 of 32,768 is as loud as any speech gets, so anything reaching it clips the meter.
            Level?.Invoke(Math.Min(1, peak / 20000.0));
        };
        capture.Problem += text => problem = text;

        capture.Start();
        try { await Task.Delay(length, ct).ConfigureAwait(false); }
        finally { capture.Stop(); }

        // Only fatal when there is nothing at all: a device reporting trouble mid-way still delivered what
        // it captured, and that is enough if enough speech survives the cut.
        if (problem != null && samples.Count == 0) throw new IOException(problem);

        float[] recorded;
        lock (samples) recorded = samples.ToArray();
        return await Task.Run(() => SpeechOnly(recorded), ct).ConfigureAwait(false);
    }

    private float[] SpeechOnly(float[] samples)
    {
        using var vad = new VoiceActivityDetector(LocalCaptionSource.VadConfig(_model), 60);
        for (var start = 0; start + 512 <= samples.Length; start += 512)
            vad.AcceptWaveform(samples.AsSpan(start, 512).ToArray());
        vad.Flush();
        var speech = new List<float>(samples.Length);
        while (!vad.IsEmpty())
        {
            speech.AddRange(vad.Front().Samples);
            vad.Pop();
        }
        return speech.ToArray();
    }
}

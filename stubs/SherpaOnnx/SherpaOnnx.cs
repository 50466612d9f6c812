// Stand-in for the sherpa-onnx .NET package (org.k2fsa.sherpa.onnx), used off Windows: only the members
// LocalCaptionSource, VoiceRecorder and Voiceprint call. No model is run. The voice activity detector cuts
// phrases on loudness, the recogniser's text names the phrase's length, and the speaker embedding is a
// coarse pitch histogram of the samples. The model files must be there, as the real runtime needs them.
using System.Globalization;

namespace SherpaOnnx;

public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; } = new();
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public float MaxSpeechDuration { get; set; } = 20f;
    public int WindowSize { get; set; } = 512;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

public sealed class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

internal static class ModelFile
{
    public static void Require(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Model file not found: " + path, path);
    }
}

public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;
    public string Text { get; }
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal int SampleRate = 16000;
    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void Dispose() { }
}

/// <summary>Names how long the speech it was given lasts; silence gives no text, as with the real model.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var path in new[] { model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens })
            ModelFile.Require(path);
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        var loud = stream.Samples.Count > 0 && stream.Samples.Max(Math.Abs) >= VoiceActivityDetector.SpeechLevel;
        var ms = stream.Samples.Count * 1000L / Math.Max(1, stream.SampleRate);
        stream.Result = new OfflineRecognizerResult(loud
            ? string.Format(CultureInfo.InvariantCulture, "Speech lasting {0} milliseconds.", ms)
            : "");
    }

    public void Dispose() { }
}

public sealed class SpeechSegment
{
    internal SpeechSegment(int start, float[] samples)
    {
        Start = start;
        Samples = samples;
    }

    public int Start { get; }
    public float[] Samples { get; }
}

/// <summary>
/// Cuts phrases on loudness: a window whose RMS level reaches <see cref="SpeechLevel"/> scaled by the threshold is
/// speech; the configured silence closes a phrase, shorter phrases than the minimum are dropped, longer ones than
/// the maximum are cut.
/// </summary>
public sealed class VoiceActivityDetector : IDisposable
{
    internal const float SpeechLevel = 0.02f;

    private readonly VadModelConfig _config;
    private readonly Queue<SpeechSegment> _ready = new();
    private readonly List<float> _pending = new();
    private readonly List<float> _phrase = new();
    private int _position; // samples judged so far
    private int _phraseStart = -1;
    private int _silence; // trailing quiet samples inside the open phrase

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        ModelFile.Require(config.SileroVad.Model);
        _config = config;
    }

    private int Samples(float seconds) => (int)(seconds * _config.SampleRate);

    public void AcceptWaveform(float[] samples)
    {
        _pending.AddRange(samples);
        var size = Math.Max(1, _config.SileroVad.WindowSize);
        while (_pending.Count >= size)
        {
            var window = _pending.GetRange(0, size);
            _pending.RemoveRange(0, size);
            Judge(window);
        }
    }

    private void Judge(List<float> window)
    {
        var rms = Math.Sqrt(window.Sum(s => (double)s * s) / window.Count);
        var speech = rms >= SpeechLevel * _config.SileroVad.Threshold;
        if (speech)
        {
            if (_phraseStart < 0) _phraseStart = _position;
            _silence = 0;
        }
        else if (_phraseStart >= 0)
        {
            _silence += window.Count;
        }
        if (_phraseStart >= 0) _phrase.AddRange(window);
        _position += window.Count;

        if (_phraseStart >= 0 && (_silence >= Samples(_config.SileroVad.MinSilenceDuration)
                                  || _phrase.Count >= Samples(_config.SileroVad.MaxSpeechDuration)))
            Close();
    }

    private void Close()
    {
        var length = _phrase.Count - _silence;
        if (length >= Samples(_config.SileroVad.MinSpeechDuration))
            _ready.Enqueue(new SpeechSegment(_phraseStart, _phrase.GetRange(0, length).ToArray()));
        _phrase.Clear();
        _phraseStart = -1;
        _silence = 0;
    }

    public void Flush()
    {
        if (_pending.Count > 0) Judge(_pending.ToList());
        _pending.Clear();
        if (_phraseStart >= 0) Close();
    }

    public bool IsEmpty() => _ready.Count == 0;

    public SpeechSegment Front() => _ready.Peek();

    public void Pop() => _ready.Dequeue();

    public void Dispose() { }
}

public sealed class OnlineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal int SampleRate = 16000;
    internal bool Finished;

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void InputFinished() => Finished = true;

    public void Dispose() { }
}

/// <summary>
/// The embedding is a histogram of how often the voice crosses zero in each 25 ms frame (a rough pitch),
/// over the frames loud enough to be speech: the same voice gives nearly the same vector, another pitch another.
/// </summary>
public sealed class SpeakerEmbeddingExtractor
{
    private const int Bins = 16;

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config) => ModelFile.Require(config.Model);

    public OnlineStream CreateStream() => new();

    public float[] Compute(OnlineStream stream)
    {
        if (!stream.Finished) throw new InvalidOperationException("InputFinished was not called on the stream.");
        var embedding = new float[Bins];
        var frame = Math.Max(1, stream.SampleRate / 40);
        var samples = stream.Samples;
        for (var start = 0; start + frame <= samples.Count; start += frame)
        {
            double energy = 0;
            var crossings = 0;
            for (var i = start; i < start + frame; i++)
            {
                energy += samples[i] * samples[i];
                if (i > start && (samples[i - 1] < 0) != (samples[i] < 0)) crossings++;
            }
            if (Math.Sqrt(energy / frame) < VoiceActivityDetector.SpeechLevel / 2) continue;
            // Crossings per sample, 0 to 0.25 (up to 2 kHz at 16 kHz), spread over two neighbouring bins.
            var position = Math.Min(Bins - 1.001, crossings / (double)frame / 0.25 * (Bins - 1));
            var low = (int)position;
            embedding[low] += (float)(1 - (position - low));
            embedding[low + 1] += (float)(position - low);
        }
        return embedding;
    }
}

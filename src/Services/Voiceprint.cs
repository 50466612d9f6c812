using System.IO;
using System.Text.Json;
using SherpaOnnx;

namespace InterviewCopilot.Services;

/// <summary>
/// Tells the user's voice apart from the interviewer's by who is speaking, not by where the sound comes from.
/// A voiceprint recorded once locally is compared against each utterance; cosine similarity at or above the
/// caller's threshold means it's the user. Everything here is device-local: no network, no telemetry.
/// </summary>
public sealed class Voiceprint
{
    /// <summary>
    /// Below this much speech (500 ms at 16 kHz), a score is noise, so anything shorter is called "unsure"
    /// and no score is given.
    /// </summary>
    public const int MinSamples = 8000;

    /// <summary>
    /// The speaker-embedding model in use. Checked again when the file loads, so swapping models can't compare
    /// embeddings across two spaces (the vectors have different lengths) and silently read as noise.
    /// </summary>
    private const string ModelName = "titanet_small";

    private readonly string _path;
    private readonly Func<float[], float[]> _embed;
    private SpeakerEmbeddingExtractor? _extractor;
    private readonly LocalSpeechModel? _model;
    private Saved? _saved;

    /// <summary>
    /// Called after the voiceprint is saved or deleted.
    /// </summary>
    public event Action? Changed;

    private readonly object _sync = new();

    public Voiceprint(string dir, LocalSpeechModel model)
    {
        _path = Path.Combine(dir, "voiceprint.json");
        _model = model;
        _embed = EmbedWithModel;
        Load();
    }

    /// <summary>
    /// Test seam: bring your own embedder, so the disk round-trip and identity checks run without the model.
    /// </summary>
    internal Voiceprint(string dir, Func<float[], float[]> embed)
    {
        _path = Path.Combine(dir, "voiceprint.json");
        _embed = embed;
        Load();
    }

    public bool IsSetUp { get { lock (_sync) return _saved != null; } }

    public DateTime? CreatedAt { get { lock (_sync) return _saved?.Created; } }

    /// <summary>Whether the local voice model has finished downloading. Without it there is nothing to
    /// compare against, so enrolment cannot work.</summary>
    public bool ModelAvailable => _model == null || _model.HasVoiceModel;

    /// <summary>
    /// Records what this person sounds like. The audio itself is discarded: only the voiceprint survives, so
    /// nothing the user said while setting this up is stored.
    /// </summary>
    public void Enroll(float[] speech)
    {
        var saved = new Saved(ModelName, DateTime.Now, _embed(speech));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(saved));
        lock (_sync) _saved = saved;
        Changed?.Invoke();
    }

    public void Delete()
    {
        lock (_sync) _saved = null;
        try { File.Delete(_path); } catch (IOException) { }
        Changed?.Invoke();
    }

    /// <summary>
    /// Similarity of this audio to the stored voiceprint, or null when there's no voiceprint yet.
    /// </summary>
    public float? Score(float[] samples)
    {
        float[]? reference;
        lock (_sync) reference = _saved?.Embedding;
        return reference == null ? null : Cosine(reference, _embed(samples));
    }

    /// <summary>
    /// Whether this speech is the person who set the voiceprint up rather than the interviewer. False when
    /// setup has not finished (or the clip is too short) — i.e. until there is a print, everything counts as
    /// the interviewer.
    /// </summary>
    public bool IsUser(float[] samples, float threshold)
    {
        var score = ScoreIfLongEnough(samples);
        return score != null && score.Value >= threshold;
    }

    /// <summary>
    /// The similarity score, or null when there's no voiceprint yet or the clip is too short to score (see
    /// MinSamples). Applying the user's threshold is the caller's job, so the number can be shown while
    /// they talk.
    /// </summary>
    public float? ScoreIfLongEnough(float[] samples)
    {
        return samples.Length < MinSamples ? null : Score(samples);
    }

    /// <summary>How much above the threshold the user has to score right after the other person spoke.</summary>
    public const float SwitchMargin = 0.15f;

    /// <summary>Pauses longer than this are breathing space; anything shorter is the same person still talking.</summary>
    public const double ContinuationGapSeconds = 1.0;

    /// <summary>Utterances shorter than this (3 s at 16 kHz) get no mid-utterance split — too few windows is noise.</summary>
    public const int SplitMinSamples = 48000;

    /// <summary>1.5 s at 16 kHz: the short end of what actually identifies a voice.</summary>
    internal const int SplitWindow = 24000;

    /// <summary>A window each 0.75 s, so neighbouring windows overlap by half.</summary>
    internal const int SplitStep = 12000;

    /// <summary>Inside this of the threshold either side, a window is too uncertain to count as evidence.</summary>
    internal const float SplitUnsure = 0.05f;

    /// <summary>The fewest windows a run of the user's voice needs to count as a switch.</summary>
    internal const int SplitMinUserWindows = 3;

    /// <summary>The fewest windows a run of the other person's voice needs to count as a switch.</summary>
    internal const int SplitMinOtherWindows = 2;

    /// <summary>
    /// Either side of the cut candidate is searched this wide for silence, so a cut never lands mid-word.
    /// </summary>
    private const int SplitCutSearch = SplitWindow / 4;

    /// <summary>
    /// Two speakers can trade turns inside a single spoken utterance, and that's exactly where their words get
    /// picked up as the user's. Returns those stretches in time order, or null when the score can't be read:
    /// no voiceprint set up, or an utterance short enough that every window would be noise.
    ///
    /// The whole utterance is scored per window, and <see cref="Stretches"/> picks out runs of each side
    /// that are both long enough to be a person's voice and confident enough to be real. Each boundary is
    /// then nudged to the nearest pause, so the words spoken around a turn change stay with the right side.
    /// </summary>
    public IReadOnlyList<(int Start, int End, bool IsUser)>? SpeakerStretches(float[] phrase, float threshold)
    {
        if (phrase.Length < SplitMinSamples || !IsSetUp) return null;

        var scores = new List<float>();
        for (var start = 0; start + SplitWindow <= phrase.Length; start += SplitStep)
        {
            var score = Score(phrase[start..(start + SplitWindow)]);
            if (score == null) return null;
            scores.Add(score.Value);
        }
        return Stretches(scores, phrase, threshold);
    }

    /// <summary>
    /// Internal for testing the stretch logic directly: given a score per window, decides which runs are a
    /// different person and where they change. Window i covers [i * SplitStep, i * SplitStep + SplitWindow).
    /// </summary>
    internal static List<(int Start, int End, bool IsUser)> Stretches(IReadOnlyList<float> scores, float[] phrase,
                                                                      float threshold)
    {
        var whole = new List<(int Start, int End, bool IsUser)> { (0, phrase.Length, false) };
        if (scores.Count < 5) return whole;

        bool? Classify(float score)
        {
            if (score >= threshold + SplitUnsure) return true;
            if (score < threshold - SplitUnsure) return false;
            return null;
        }

        var side = new bool?[scores.Count];
        for (var i = 0; i < scores.Count; i++) side[i] = Classify(scores[i]);
        if (side.All(s => s == null)) return whole;
        // An unsure window carries the previous confident verdict, never flips one. The leading run takes
        // the first confident verdict.
        for (var i = 0; i < side.Length; i++)
            side[i] ??= i > 0 ? side[i - 1] : null;
        for (var i = side.Length - 1; i >= 0; i--)
            side[i] ??= side[i + 1];

        var raw = new List<(int Start, int End, bool IsUser)>();
        for (var i = 0; i < side.Length; i++)
        {
            if (raw.Count > 0 && raw[^1].IsUser == side[i]!.Value)
                raw[^1] = (raw[^1].Start, i, side[i]!.Value);
            else
                raw.Add((i, i, side[i]!.Value));
        }

        // Too short to count (a breath, a stray noise between the two people's turns) is folded into the
        // previous stretch rather than deleted, which keeps the windows covered; a short first run goes to the
        // next one. Folding can make two neighbouring runs of the same person one.
        var changed = true;
        while (changed && raw.Count > 1)
        {
            changed = false;
            for (var i = 0; i < raw.Count; i++)
            {
                var length = raw[i].End - raw[i].Start + 1;
                if (length >= (raw[i].IsUser ? SplitMinUserWindows : SplitMinOtherWindows)) continue;
                if (i > 0) raw[i - 1] = (raw[i - 1].Start, raw[i].End, raw[i - 1].IsUser);
                else raw[1] = (raw[0].Start, raw[1].End, raw[1].IsUser);
                raw.RemoveAt(i);
                for (var j = raw.Count - 1; j > 0; j--)
                    if (raw[j].IsUser == raw[j - 1].IsUser) { raw[j - 1] = (raw[j - 1].Start, raw[j].End, raw[j].IsUser); raw.RemoveAt(j); }
                changed = true;
                break;
            }
        }
        if (raw.Count == 1) return new List<(int, int, bool)> { (0, phrase.Length, raw[0].IsUser) };

        var result = new List<(int Start, int End, bool IsUser)>();
        var previousCut = 0;
        for (var i = 0; i < raw.Count; i++)
        {
            var cut = phrase.Length;
            if (i < raw.Count - 1)
            {
                var runEnd = raw[i].End * SplitStep + SplitStep;
                var nextStart = raw[i + 1].Start * SplitStep + SplitStep;
                cut = QuietestPoint(phrase, Math.Max(previousCut, runEnd - SplitCutSearch),
                    Math.Min(phrase.Length, nextStart + SplitCutSearch));
            }
            result.Add((previousCut, cut, raw[i].IsUser));
            previousCut = cut;
        }
        return result;
    }

    /// <summary>The moment to cut within [from, to): the boundary lands in the silence between words
    /// rather than mid-word.</summary>
    private static int QuietestPoint(float[] samples, int from, int to)
    {
        const int Half = 256, Whole = Half * 2;
        var best = (from + to) / 2;
        var bestEnergy = double.MaxValue;
        for (var start = from; start + Whole <= Math.Min(to, samples.Length); start += Half)
        {
            double energy = 0;
            for (var i = start; i < start + Whole; i++) energy += samples[i] * samples[i];
            if (energy < bestEnergy) { bestEnergy = energy; best = start + Half; }
        }
        return best;
    }

    /// <summary>Cosine similarity; 0 for a degenerate (all-zero) vector.</summary>
    internal static float Cosine(float[] a, float[] b)
    {
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        return normA == 0 || normB == 0 ? 0f : (float)(dot / Math.Sqrt(normA * normB));
    }

    /// <summary>Whether this turn is the user's, given its score and the turn before it.</summary>
    /// <remarks>
    /// Shortly after the other person spoke, the most likely thing is that they go on speaking, so switching to
    /// the user takes the threshold plus <see cref="SwitchMargin"/>. After a longer pause, or after the user,
    /// the plain threshold applies.
    /// </remarks>
    public static bool DecideIsUser(float? score, float threshold, bool? previousWasUser, double gapSeconds)
        => score is { } s
           && s >= (previousWasUser == false && gapSeconds < ContinuationGapSeconds
                       ? threshold + SwitchMargin
                       : threshold);

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            // A voiceprint from another embedding model is dropped rather than compared across model spaces.
            if (loaded != null && loaded.Model == ModelName && loaded.Embedding is { Length: > 0 })
                _saved = loaded;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The real embedder: the downloaded TitaNet model, one embedding per clip.</summary>
    private float[] EmbedWithModel(float[] samples)
    {
        lock (_sync)
        {
            _extractor ??= new SpeakerEmbeddingExtractor(new SpeakerEmbeddingExtractorConfig
            {
                Model = _model!.VoiceModelPath, NumThreads = 1, Provider = "cpu",
            });
            using var stream = _extractor.CreateStream();
            stream.AcceptWaveform(16000, samples);
            stream.InputFinished();
            return _extractor.Compute(stream);
        }
    }

    private sealed record Saved(string Model, DateTime Created, float[] Embedding);
}

using System.Threading.Channels;
using InterviewCopilot.Models;
using SherpaOnnx;

namespace InterviewCopilot.Services;

/// <summary>
/// Local speech recognition over the capture device with sherpa-onnx: a Silero VAD cuts the audio into phrases, and each
/// finalized phrase is transcribed offline and committed whole to the transcript.
///
/// Captured 16-bit chunks are queued through a bounded channel, converted to float samples on the recognition thread
/// and segmented in 512-sample VAD windows.
/// </summary>
public sealed class LocalCaptionSource : SnapshotCaptionSource
{
    public const string NotInstalledText =
        "The local speech model isn't downloaded yet. Open Settings → Captions to download it.";

    /// <summary>Shown when only an older version of the local speech model is installed.</summary>
    public const string OlderModelText =
        "The local speech model needs a one-time update (it now understands Russian and other languages too). Open Settings → Captions to download it.";

    private const int SampleRate = 16000;
    internal const int VadWindow = 512;
    /// <summary>
    /// 16000 x 6 / 10 = 9600 zero samples.
    /// </summary>
    private const int PadSamples = SampleRate * 6 / 10; // 0.6 s, past the VAD's min silence of 0.4 s

    // How long no audio must arrive before silence is appended, so the VAD can close the last phrase.
    private static readonly TimeSpan QuietBeforePad = TimeSpan.FromMilliseconds(300);

    private readonly Func<CaptionSettings> _settings;
    private readonly LocalSpeechModel _model;
    private readonly Voiceprint? _voice;
    private readonly RollingTranscript _transcript = new();
    private readonly LoopbackAudioCapture _audio = new();
    private Channel<byte[]>? _chunks;
    private CancellationTokenSource? _cts;
    private Task? _run, _poll;
    private string _listeningText = "";
    private volatile bool _audioProblem; // set while the device failed or ran silent, cleared on the next good chunk

    /// <param name="voice">
    /// Only used for microphone captures, to tell the user's own voice apart from other voices. A null voice, or one that
    /// isn't set up, means no phrase is taken as the user's own.
    /// </param>
    public LocalCaptionSource(Func<CaptionSettings> settings, LocalSpeechModel model, Voiceprint? voice = null)
    {
        _settings = settings;
        _model = model;
        _voice = voice;
        _audio.ChunkReady += chunk =>
        {
            _chunks?.Writer.TryWrite(chunk); // bounded, drop-oldest: the recognizer falling behind must never block the capture thread
            if (_audioProblem) // the device came back after a failure
            {
                _audioProblem = false;
                SetStatus(ServiceStatus.Ready, _listeningText);
            }
        };
        _audio.Problem += text =>
        {
            _audioProblem = true;
            SetStatus(ServiceStatus.Error, text);
        };
    }

    public override void Start()
    {
        var finished = _run;
        if (finished is { IsCompleted: true }) Stop(); // a run that died without Stop() would otherwise silently keep returning here
        if (_run is not null) return;
        _audioProblem = false;
        _audio.Input = _settings().Input;
        _listeningText = ListeningText();
        _cts = new CancellationTokenSource();
        ResetDiffer();
        _transcript.Reset();
        // 600 queued chunks at most; when full the oldest is dropped. SingleReader holds because
        // only Run reads.
        _chunks = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(600)
        {
            FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true
        });
        var ct = _cts.Token;
        _poll = Task.Run(() => PollAsync(ct));
        // LongRunning gives the blocking decode loop its own thread instead of tying up a pool
        // thread.
        _run = Task.Factory.StartNew(() => Run(ct), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public override void Stop()
    {
        if (_run is null) return;
        _cts?.Cancel();
        // Capture stops right after cancellation, so no further chunks are queued for a loop that
        // is ending.
        _audio.Stop();
        // Bounded join like LiveCaptionsService: both loops check ct regularly, the recognition thread may first finish
        // its current decode.
        try
        {
            // Waits at most 5 s; after that the fields are cleared whether or not both tasks have
            // finished.
            Task.WaitAll([_run, _poll!], TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
            /* OperationCanceled or a transient handle error */
        }
        _run = _poll = null;
        _cts?.Dispose();
        _cts = null;
        // With the channel gone, the ChunkReady handler's TryWrite has nowhere to write.
        _chunks = null;
        // a last snapshot so what is left of the transcript gets flushed
        ProcessSnapshot(_transcript.Snapshot, int.MaxValue);
        FinishStopped("Stopped");
    }

    // A separate loop so the transcript keeps being checked between phrases, off the recognition thread so a slow
    // decode can never delay it.
    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var cfg = _settings();
            ProcessSnapshot(() => _transcript.Snapshot, cfg.SilenceFlushMs);
            try
            {
                // The delay never drops below 100 ms, and cancellation ends the loop instead of
                // surfacing as an error.
                await Task.Delay(Math.Max(100, cfg.PollMs), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Run(CancellationToken ct)
    {
        // Without the model no capture is started; the status tells an older install apart from
        // none.
        if (!_model.IsInstalled)
        {
            SetStatus(ServiceStatus.Error, _model.HasOlderModel ? OlderModelText : NotInstalledText);
            return;
        }

        OfflineRecognizer? recognizer = null;
        VoiceActivityDetector? vad = null;
        try
        {
            SetStatus(ServiceStatus.Connecting, "Loading the local speech model...");
            recognizer = new OfflineRecognizer(RecognizerConfig());
            vad = new VoiceActivityDetector(VadConfig(), 60f);
            // Loading the model can be slow; a Stop during it must not start the capture
            // afterwards.
            if (ct.IsCancellationRequested) return;

            _audio.Start();
            // Starting capture may already have reported a device error, which a Ready status
            // would hide.
            if (!_audioProblem) SetStatus(ServiceStatus.Ready, _listeningText);

            var reader = _chunks!.Reader;
            var buffer = new List<float>(SampleRate); // 16 kHz mono samples awaiting a full VAD window
            var lastHeard = DateTime.UtcNow; // when audio last arrived
            bool settled = true; // whether we've already padded the current quiet stretch, so we don't do it again every loop iteration
            bool? previousWasOwn = null;
            long previousEnd = -1; // end of the previous phrase in samples, -1 before the first one

            while (!ct.IsCancellationRequested)
            {
                // A new linked source each iteration gives the wait a 100 ms timeout while still
                // honouring ct, since CancelAfter cannot be undone.
                using var pump = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    pump.CancelAfter(100);
                    reader.WaitToReadAsync(pump.Token).AsTask().Wait(ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // no chunk within 100 ms: drop through
                }
                catch (AggregateException) when (!ct.IsCancellationRequested)
                {
                    // the timed-out wait can also surface wrapped
                }

                bool heard = false;
                while (reader.TryRead(out var bytes))
                {
                    // Little-endian 16-bit PCM to a float in [-1, 1): bytes 0x00, 0x40 give 16384,
                    // so 0.5. An odd trailing byte is left out.
                    for (int i = 0; i + 1 < bytes.Length; i += 2)
                        buffer.Add((short)(bytes[i] | (bytes[i + 1] << 8)) / 32768f);
                    heard = true;
                }

                // pad only once the quiet has truly settled, so the pad sits after a phrase's last word rather than
                // before a still-open phrase; resets on every chunk
                var now = DateTime.UtcNow;
                if (heard)
                {
                    lastHeard = now;
                    settled = false;
                }
                else if (!settled && now - lastHeard >= QuietBeforePad)
                {
                    // Zeros long enough for the VAD's 0.4 s silence to close the last open phrase.
                    buffer.AddRange(new float[PadSamples]);
                    settled = true;
                }

                // Only whole windows are fed: 1300 buffered samples feed 1024 and keep 276 for the
                // next round.
                int count = buffer.Count - buffer.Count % VadWindow;
                for (int i = 0; i < count; i += VadWindow)
                    vad.AcceptWaveform(buffer.GetRange(i, VadWindow).ToArray());
                buffer.RemoveRange(0, count);

                while (!vad.IsEmpty() && !ct.IsCancellationRequested)
                {
                    var segment = vad.Front();
                    float[] phrase = segment.Samples;
                    long phraseStart = segment.Start;
                    // Samples and start are read before Pop, which removes the segment from the
                    // VAD.
                    vad.Pop();
                    // Read per phrase, so a changed threshold applies without restarting.
                    float threshold = _settings().VoiceMatchThreshold;
                    // score and split the phrase by voice in the background while it is transcribed
                    var voiceScore = TellsVoicesApart
                        ? Task.Run(() => UsersVoiceScore(phrase))
                        : null;
                    var stretches = TellsVoicesApart
                        ? Task.Run(() => SpeakerStretches(phrase, threshold))
                        : null;
                    string text = Transcribe(recognizer, phrase);
                    // Blocks until the split is known; the whole-phrase decode above has run
                    // meanwhile.
                    var splits = stretches?.Result;
                    if (splits is { Count: > 1 })
                    {
                        // the voice changes within the phrase: transcribe and commit each stretch on its own
                        foreach (var (start, end, own) in splits)
                        {
                            var sliceText = Transcribe(recognizer, phrase[start..end]);
                            // Slices that decode to nothing are not committed.
                            if (sliceText.Length > 0) Commit(sliceText, own);
                        }
                        previousWasOwn = splits[^1].own;
                        previousEnd = phraseStart + phrase.Length;
                    }
                    else if (text.Length > 0)
                    {
                        // one voice: judge the whole phrase, taking the previous phrase and the gap since it into account
                        double gapSeconds = previousEnd < 0 ? double.MaxValue : (phraseStart - previousEnd) / (double)SampleRate;
                        // Without a voice score the phrase is never taken as the user's.
                        var judged = voiceScore is not null && Voiceprint.DecideIsUser(voiceScore.Result, threshold, previousWasOwn, gapSeconds);
                        previousWasOwn = judged;
                        previousEnd = phraseStart + phrase.Length;
                        Commit(text, judged);
                    }
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only failures outside cancellation are reported; a cancelled run ends silently.
            SetStatus(ServiceStatus.Error, "Local captions stopped: " + ex.Message);
        }
        catch (Exception)
        {
            // cancelled
        }
        finally
        {
            // Both native objects are released however the loop ends, including an early return.
            vad?.Dispose();
            recognizer?.Dispose();
        }
    }

    /// <summary>
    /// Commits a finalized phrase: the user's own words go through CommitOwnWords and reset the running transcript, anyone
    /// else's are appended to it.
    /// </summary>
    private void Commit(string text, bool own)
    {
        if (own)
        {
            // The transcript's Reset is handed over so CommitOwnWords decides when the running
            // transcript is cleared.
            CommitOwnWords(text, _transcript.Reset);
            return;
        }
        _transcript.AppendFinal(text);
        ProcessSnapshot(() => _transcript.Snapshot, _settings().SilenceFlushMs);
    }

    // A failed split must not lose the phrase: null makes the caller judge it as a whole.
    private IReadOnlyList<(int start, int end, bool own)>? SpeakerStretches(float[] phrase, float threshold)
    {
        try
        {
            // Only called when TellsVoicesApart is true, which requires a non-null voice.
            return _voice!.SpeakerStretches(phrase, threshold);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Transcribe(OfflineRecognizer recognizer, float[] samples)
    {
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(SampleRate, samples);
        recognizer.Decode(stream);
        return stream.Result.Text.Trim();
    }

    private OfflineRecognizerConfig RecognizerConfig()
    {
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = _model.PathOf("encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = _model.PathOf("decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = _model.PathOf("joiner.int8.onnx");
        config.ModelConfig.Tokens = _model.PathOf("tokens.txt");
        config.ModelConfig.ModelType = "nemo_transducer";
        // Half the cores, kept between 1 and 4: 12 cores give 4, 2 cores give 1.
        config.ModelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        config.ModelConfig.Provider = "cpu";
        config.DecodingMethod = "greedy_search";
        return config;
    }

    /// <summary>
    /// Telling voices apart only applies to microphone captures with a voice that is set up and whose model is available.
    /// </summary>
    private bool TellsVoicesApart => _audio.Input is AudioInput.Microphone && _voice is { IsSetUp: true, ModelAvailable: true };

    private float? UsersVoiceScore(float[] phrase)
    {
        try
        {
            return _voice!.ScoreIfLongEnough(phrase);
        }
        catch (Exception)
        {
            return null; // an embedding error must not lose the caption line
        }
    }

    private string ListeningText()
    {
        if (_audio.Input is AudioInput.Microphone)
        {
            if (TellsVoicesApart) return "Listening to the microphone, telling your voice apart";
            // A null voice gets the plain text; only a voice that exists but isn't set up gets the
            // setup hint.
            return _voice is { IsSetUp: false }
                ? "Listening to the microphone. Set up your voice in Settings to tell you apart"
                : "Listening to the microphone";
        }
        return "Listening to the call audio (local)";
    }

    /// <summary>The VAD settings for this source's model.</summary>
    internal SherpaOnnx.VadModelConfig VadConfig() => VadConfig(_model);

    /// <summary>Builds the VAD settings for the given model.</summary>
    internal static SherpaOnnx.VadModelConfig VadConfig(LocalSpeechModel model)
    {
        var config = new SherpaOnnx.VadModelConfig();
        config.SileroVad.Model = model.PathOf("silero_vad.onnx");
        config.SileroVad.Threshold = 0.5f;
        config.SileroVad.MinSilenceDuration = 0.4f; // s, a 0.4 s pause ends a phrase
        config.SileroVad.MinSpeechDuration = 0.25f; // s, shorter blips (sniffing, clicks) are discarded
        config.SileroVad.MaxSpeechDuration = 15f; // s, an un-paused song or stage just gets cut into 15 s phrases instead of buffering forever
        config.SileroVad.WindowSize = VadWindow;
        config.SampleRate = SampleRate;
        config.NumThreads = 1;
        config.Provider = "cpu";
        return config;
    }
}

using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace InterviewCopilot.Services;

/// <summary>
/// The files of the local speech model: the multilingual Parakeet TDT transducer (int8) that LocalCaptionSource
/// runs, the Silero voice activity detector, and the TitaNet small voice model that tells the user's voice apart.
/// They ship beside the program or are downloaded once into the data folder, in the background, each into a
/// ".part" file that a broken download resumes from and that only takes the real name once whole.
/// </summary>
public sealed class LocalSpeechModel
{
    public sealed record ModelFile(string Name, long Size, string Url);

    /// <summary>This model's folder name; the English-only model before it used the older one.</summary>
    private const string ModelFolder = "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8";
    private const string OlderModelFolder = "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8";

    private const string ParakeetUrl = "https://huggingface.co/csukuangfj/" + ModelFolder + "/resolve/main/";
    private const string ReleasesUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/";
    private const string VoiceModelName = "nemo_en_titanet_small.onnx";

    /// <summary>
    /// Every file with its expected size (what the progress counts on until the server says the real length)
    /// and where it downloads from.
    /// </summary>
    public static readonly IReadOnlyList<ModelFile> Files =
    [
        new("encoder.int8.onnx", 652_184_281, ParakeetUrl + "encoder.int8.onnx"),
        new("decoder.int8.onnx", 11_845_275, ParakeetUrl + "decoder.int8.onnx"),
        new("joiner.int8.onnx", 6_355_277, ParakeetUrl + "joiner.int8.onnx"),
        new("tokens.txt", 93_939, ParakeetUrl + "tokens.txt"),
        new("silero_vad.onnx", 644_000, ReleasesUrl + "asr-models/silero_vad.onnx"),
        new(VoiceModelName, 38_400_000, ReleasesUrl + "speaker-recongition-models/" + VoiceModelName),
    ];

    public static long TotalBytes { get; } = Files.Sum(f => f.Size);

    // The speech model proper; the voice model is optional (only voice setup needs it).
    private static readonly IReadOnlyList<ModelFile> SpeechFiles = Files.Where(f => f.Name != VoiceModelName).ToList();

    private readonly string _dir;
    private readonly string _olderDir;
    private readonly string _bundledDir;
    private readonly HttpClient _http;
    private readonly string? _baseUrl;
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private volatile bool _downloading;

    /// <summary>(bytes done, bytes in all) while downloading, counting the files already there.</summary>
    public event Action<long, long>? Progress;

    /// <summary>Raised once a download ends: null when every file is in place, otherwise what went wrong.</summary>
    public event Action<string?>? Finished;

    public LocalSpeechModel()
        : this(Path.Combine(SettingsService.Dir, "models"), Path.Combine(AppContext.BaseDirectory, "models"),
               new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
    {
    }

    /// <summary>
    /// Test seam: any models folder and bundle folder, the client to fetch with, and a base URL every file is
    /// fetched from by its name instead of its own address.
    /// </summary>
    internal LocalSpeechModel(string modelsDir, string bundledDir, HttpClient http, string? baseUrl = null)
    {
        _dir = Path.Combine(modelsDir, ModelFolder);
        _olderDir = Path.Combine(modelsDir, OlderModelFolder);
        _bundledDir = Path.Combine(bundledDir, ModelFolder);
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>Where a file is: the copy shipped beside the program when there is one, else the data folder.</summary>
    public string PathOf(string name)
    {
        var bundled = Path.Combine(_bundledDir, name);
        return File.Exists(bundled) ? bundled : Path.Combine(_dir, name);
    }

    public bool IsInstalled => SpeechFiles.All(f => File.Exists(PathOf(f.Name)));

    public bool IsBundled => SpeechFiles.All(f => File.Exists(Path.Combine(_bundledDir, f.Name)));

    /// <summary>Only the older model is there: the user is asked to update rather than to download.</summary>
    public bool HasOlderModel => !IsInstalled && Directory.Exists(_olderDir);

    public string VoiceModelPath => PathOf(VoiceModelName);

    public bool HasVoiceModel => File.Exists(VoiceModelPath);

    public bool IsDownloading => _downloading;

    /// <summary>Fetches whatever is missing in the background. A download already running is left to go on.</summary>
    public void StartDownload()
    {
        CancellationToken ct;
        lock (_sync)
        {
            if (_downloading) return;
            _downloading = true;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }
        _ = Task.Run(() => DownloadAsync(ct));
    }

    /// <summary>Stops the download; what arrived stays, and the next download resumes from it.</summary>
    public void CancelDownload()
    {
        lock (_sync) _cts?.Cancel();
    }

    private async Task DownloadAsync(CancellationToken ct)
    {
        string? error = null;
        try
        {
            Directory.CreateDirectory(_dir);
            // Sizes start as expected (or as found on disk) and become the server's once it tells them.
            var sizes = Files.ToDictionary(f => f.Name, f => File.Exists(PathOf(f.Name)) ? new FileInfo(PathOf(f.Name)).Length : f.Size);
            long done = Files.Where(f => File.Exists(PathOf(f.Name))).Sum(f => sizes[f.Name]);
            void Report(long now) => Progress?.Invoke(now, sizes.Values.Sum());

            Report(done);
            foreach (var file in Files.Where(f => !File.Exists(PathOf(f.Name))))
            {
                long reported = -1;
                await FetchAsync(file, (got, length) =>
                {
                    sizes[file.Name] = length;
                    // Every half percent of a file is enough for a progress bar, and keeps the UI from being flooded.
                    if (got - reported < length / 200) return;
                    reported = got;
                    Report(done + got);
                }, ct).ConfigureAwait(false);
                done += sizes[file.Name];
                Report(done);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            error = "Download cancelled.";
        }
        catch (Exception ex)
        {
            error = "Download failed: " + ex.Message;
        }

        lock (_sync)
        {
            _cts?.Dispose();
            _cts = null;
            // Cleared before Finished, so a handler can start the next download straight away.
            _downloading = false;
        }
        Finished?.Invoke(error);
    }

    /// <summary>Downloads one file into its ".part" file, resuming what is there, then gives it its name.</summary>
    private async Task FetchAsync(ModelFile file, Action<long, long> progress, CancellationToken ct)
    {
        var target = Path.Combine(_dir, file.Name);
        var part = target + ".part";
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl is null ? file.Url : _baseUrl + file.Name);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A server that ignores the range sends the whole file (200): the partial one is then written afresh.
        var resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resumed) offset = 0;
        var length = response.Content.Headers.ContentRange?.Length
                     ?? (response.Content.Headers.ContentLength is { } rest ? offset + rest : file.Size);

        await using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            var buffer = new byte[81920];
            var got = offset;
            progress(got, length);
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                got += read;
                progress(got, length);
            }
        }
        File.Move(part, target, overwrite: true);
    }
}

/*
 * SpeechKit gives each speech test a temporary folder, placeholder model files, WAVs built from
 * tone recipes, and a polling wait. LocalSpeechModelTests runs LocalSpeechModel's downloader
 * against a local HttpListener that serves generated bytes for each file name. The listener can
 * answer 500, or stall halfway until released, which lets the tests check progress reporting,
 * cancel-and-resume through a ".part" file with a Range request, failure messages, and files found
 * beside the program.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using InterviewCopilot.Services;
using NAudio.Wave;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>Temp folders, placeholder model files, WAVs made in code and polling, for the speech tests.</summary>
internal sealed class SpeechKit : IDisposable
{
    /// <summary>
    /// A unique temp folder per kit; Models and Bundled are subfolders of it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("ic-speech-").FullName;
    public string Models => Path.Combine(Dir, "models");
    public string Bundled => Path.Combine(Dir, "bundled");

    /// <summary>
    /// A download base URL is given only by tests that download.
    /// </summary>
    public LocalSpeechModel Model(HttpClient? http = null, string? baseUrl = null) =>
        new(Models, Bundled, http ?? new HttpClient(), baseUrl);

    /// <summary>A model whose files are placeholders: the stand-in runtime only needs them to be there.</summary>
    public LocalSpeechModel Installed()
    {
        var model = Model();
        foreach (var file in LocalSpeechModel.Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(model.PathOf(file.Name))!);
            // Each placeholder file holds its own name; only its existence matters.
            File.WriteAllText(model.PathOf(file.Name), file.Name);
        }
        return model;
    }

    /// <summary>A tone at the given pitch (0 = silence) per part, in seconds, as 16 kHz samples.</summary>
    public static float[] Tones(params (double Hz, double Seconds)[] parts) =>
        parts.SelectMany(p => Enumerable.Range(0, (int)(p.Seconds * 16000))
                                        .Select(i => p.Hz == 0 ? 0f : (float)(0.3 * Math.Sin(2 * Math.PI * p.Hz * i / 16000))))
             .ToArray();

    /// <summary>Writes a WAV of the parts in the device's format, resampled by repeating or skipping samples.</summary>
    public string Wav(WaveFormat format, params (double Hz, double Seconds)[] parts)
    {
        // A fresh name per call, so one kit can write several WAVs.
        var path = Path.Combine(Dir, Guid.NewGuid() + ".wav");
        var mono = Tones(parts);
        using var writer = new WaveFileWriter(path, format);
        // Frames at the device rate for the 16 kHz samples, computed in long to avoid overflow;
        // for example 0.3 s is 4,800 samples, which at 48 kHz gives 4,800 * 48000 / 16000 = 14,400
        // frames.
        var frames = (int)((long)mono.Length * format.SampleRate / 16000);
        // Every channel of a frame gets the same sample, at index i * 16000 / rate; at 48 kHz each
        // sample is written three times.
        for (var i = 0; i < frames; i++)
            for (var c = 0; c < format.Channels; c++)
                writer.WriteSample(mono[(int)((long)i * 16000 / format.SampleRate)]);
        return path;
    }

    /// <summary>
    /// Polls every 20 ms until done or the timeout, then asserts once more, so a condition met at
    /// the deadline still passes.
    /// </summary>
    public static void WaitFor(Func<bool> done, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.True(done(), "timed out");
    }

    public void Dispose()
    {
        // A folder still locked by a file in use is left behind rather than failing the test.
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}

public sealed class LocalSpeechModelTests : IDisposable
{
    private readonly SpeechKit _kit = new();
    private readonly HttpListener _server = new();
    private readonly string _url;
    private readonly ConcurrentQueue<string> _ranges = new();
    /// <summary>
    /// Holds a stalled response until the test releases it; continuations run asynchronously so
    /// SetResult does not run the server's remaining write on the test's thread.
    /// </summary>
    private readonly TaskCompletionSource _release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _pauseFirstHalf, _fail;

    public LocalSpeechModelTests()
    {
        // Binding port 0 finds a free port, which is released so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        // The accept loop serves each request on its own task, so a stalled response does not hold
        // up others; it ends when Close makes GetContextAsync throw.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                try { var ctx = await _server.GetContextAsync(); _ = Task.Run(() => Serve(ctx)); }
                catch (Exception) { return; }
            }
        });
    }

    /// <summary>
    /// Deterministic bytes per file name, 2000 + 100 per name character long; for example a
    /// 10-character name gives 3,000 bytes, and the byte values wrap past 255.
    /// </summary>
    private static byte[] Content(string name) =>
        Enumerable.Range(0, 2000 + name.Length * 100).Select(i => (byte)(i * 7 + name[i % name.Length])).ToArray();

    /// <summary>Each file by its name, honouring "Range: bytes=N-"; optionally a 500, or a pause half way.</summary>
    private async Task Serve(HttpListenerContext ctx)
    {
        try
        {
            var body = Content(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            var range = ctx.Request.Headers["Range"];
            // Every Range header is recorded so the resume test can check exactly which requests
            // resumed.
            if (range != null) _ranges.Enqueue(range);
            if (_fail) { ctx.Response.StatusCode = 500; ctx.Response.Close(); return; }
            // Only the "bytes=N-" form is parsed, giving the start offset N.
            var from = range == null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            // A resumed request gets 206 and a Content-Range covering the rest of the file.
            if (from > 0)
            {
                ctx.Response.StatusCode = 206;
                ctx.Response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            }
            ctx.Response.ContentLength64 = body.Length - from;
            var output = ctx.Response.OutputStream;
            // Only a fresh request stalls: half is written and flushed so the client can store it,
            // then the response waits up to 10 s for release.
            if (_pauseFirstHalf && from == 0)
            {
                await output.WriteAsync(body.AsMemory(0, body.Length / 2));
                await output.FlushAsync();
                await _release.Task.WaitAsync(TimeSpan.FromSeconds(10));
                from = body.Length / 2;
            }
            await output.WriteAsync(body.AsMemory(from));
            ctx.Response.Close();
        }
        catch (Exception)
        {
            // the client went away
        }
    }

    /// <summary>
    /// Progress is collected under a lock, because the downloader reports it from another thread
    /// while the test reads it.
    /// </summary>
    private (LocalSpeechModel Model, List<(long Done, long Total)> Progress, ConcurrentQueue<string?> Finished) Start()
    {
        var model = _kit.Model(new HttpClient(), _url);
        var progress = new List<(long, long)>();
        var finished = new ConcurrentQueue<string?>();
        model.Progress += (done, total) => { lock (progress) progress.Add((done, total)); };
        model.Finished += finished.Enqueue;
        model.StartDownload();
        return (model, progress, finished);
    }

    [Fact]
    public void Downloads_every_file_with_progress_then_reports_installed()
    {
        // An older model's folder makes HasOlderModel true before the download and false once the
        // new model is installed.
        Directory.CreateDirectory(Path.Combine(_kit.Models, "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8"));
        Assert.True(_kit.Model().HasOlderModel);

        var (model, progress, finished) = Start();
        SpeechKit.WaitFor(() => !finished.IsEmpty);

        // A null Finished message means success.
        Assert.Null(finished.Single());
        Assert.True(model is { IsInstalled: true, HasVoiceModel: true, HasOlderModel: false, IsBundled: false, IsDownloading: false });
        foreach (var file in LocalSpeechModel.Files)
            Assert.Equal(Content(file.Name), File.ReadAllBytes(model.PathOf(file.Name)));
        var total = LocalSpeechModel.Files.Sum(f => (long)Content(f.Name).Length);
        Assert.Equal((total, total), progress[^1]);
        // More progress reports than files, so progress is reported within files, and Done never
        // goes down.
        Assert.True(progress.Count > LocalSpeechModel.Files.Count);
        Assert.Equal(progress.Select(p => p.Done).Order(), progress.Select(p => p.Done));
        // A fresh download sends no Range header.
        Assert.Empty(_ranges);
    }

    [Fact]
    public void Cancelled_download_keeps_its_part_and_the_next_one_resumes_it()
    {
        _pauseFirstHalf = true;
        var (model, progress, finished) = Start();
        var first = LocalSpeechModel.Files[0].Name;
        var half = Content(first).Length / 2;
        // Waits until the first half of the first file has been reported before cancelling.
        SpeechKit.WaitFor(() => { lock (progress) return progress.Any(p => p.Done >= half); });
        model.CancelDownload();
        SpeechKit.WaitFor(() => !finished.IsEmpty);

        Assert.Equal("Download cancelled.", finished.Single());
        Assert.False(model.IsInstalled);
        // The partial file holds exactly the half the server sent before stalling.
        Assert.Equal(half, new FileInfo(model.PathOf(first) + ".part").Length);

        // Releases the stalled response so the server can finish it and the listener is free for
        // the resumed download.
        _release.SetResult();
        model.StartDownload();
        SpeechKit.WaitFor(() => finished.Count == 2);

        Assert.Null(finished.Last());
        // Exactly one resumed request, for the first file from its half; the other files had not
        // been started.
        Assert.Equal(new[] { $"bytes={half}-" }, _ranges);
        Assert.Equal(Content(first), File.ReadAllBytes(model.PathOf(first)));
        Assert.True(model.IsInstalled);
    }

    [Fact]
    public void Failing_server_ends_the_download_with_its_error()
    {
        _fail = true;
        var (model, _, finished) = Start();
        SpeechKit.WaitFor(() => !finished.IsEmpty);

        // The Finished message carries the server's 500 status.
        Assert.Contains("500", finished.Single());
        Assert.False(model.IsInstalled);
        Assert.False(model.IsDownloading);
    }

    [Fact]
    public void Files_shipped_beside_the_program_are_used_in_place()
    {
        var model = _kit.Model();
        var bundled = Path.Combine(_kit.Bundled, "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8");
        Directory.CreateDirectory(bundled);
        // Every file in Files but the last is enough for the model to count as installed from the
        // bundled folder.
        foreach (var file in LocalSpeechModel.Files.SkipLast(1)) File.WriteAllText(Path.Combine(bundled, file.Name), "x");

        Assert.True(model.IsInstalled);
        // Files are then resolved inside the bundled folder instead of the models folder.
        Assert.Equal(Path.Combine(bundled, "tokens.txt"), model.PathOf("tokens.txt"));
    }

    public void Dispose()
    {
        // Releases any stalled response before the listener closes.
        _release.TrySetResult();
        _server.Close();
        _kit.Dispose();
    }
}

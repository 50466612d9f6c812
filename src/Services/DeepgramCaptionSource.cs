using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Services;

/// <summary>
/// Cloud captions: the loopback audio, sent over a Deepgram WebSocket whose token comes from
/// this project's server. This works for any call app — Teams, Zoom, Webex, a browser —
/// because it listens to the audio, not the app's own captions.
///
/// <para>Deepgram's streaming results are <em>revisions</em> — every interim is a better guess at
/// the same audio, not a new sentence — and the <see cref="RollingTranscript"/> turns them into
/// one snapshot that the differ reads.</para>
///
/// <para>Two things need care: Deepgram times out a silent stream and closes it, so KeepAlive
/// goes out in quiet stretches, and a result is settled only once the speaker has actually
/// stopped — so after a short silence the socket is told to <c>Finalize</c>. Audio capture
/// starts only once the first connection is open.</para>
/// </summary>
public sealed class DeepgramCaptionSource : SnapshotCaptionSource
{
    private static readonly TimeSpan KeepAliveEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FinalizeAfterQuiet = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private readonly RollingTranscript _transcript = new();
    private readonly LoopbackAudioCapture _audio = new();
    private readonly Func<CaptionSettings> _settings;
    private readonly Func<OpenAiSettings> _server;
    private readonly Func<string> _sessionId;
    private readonly OpenAiService _openAi;

    private Channel<byte[]>? _chunks;
    private CancellationTokenSource? _cts;
    private Task? _run, _poll;

    // The audio capture's events write this, the connection loop reads it — on their own threads.
    private volatile bool _audioProblem;

    public DeepgramCaptionSource(Func<CaptionSettings> settings, Func<OpenAiSettings> server,
                                 Func<string> sessionId, OpenAiService openAi)
    {
        _settings = settings;
        _server = server;
        _sessionId = sessionId;
        _openAi = openAi;
        _audio.ChunkReady += chunk =>
        {
            // _chunks is null between Stop and the next Start, so chunks arriving then are
            // dropped.
            _chunks?.Writer.TryWrite(chunk);
            // Audio is flowing again: a problem reported earlier no longer holds.
            if (_audioProblem)
            {
                _audioProblem = false;
                SetStatus(ServiceStatus.Ready, "Listening to the call audio (cloud)");
            }
        };
        // While this flag is set, a reconnect does not overwrite the problem with Ready; only the
        // next audio chunk clears it.
        _audio.Problem += text => { _audioProblem = true; SetStatus(ServiceStatus.Error, text); };
    }

    public override void Start()
    {
        // A link that ended on its own (refused, server unreachable) has wound everything down
        // already — brought back up fresh instead of being mistaken for a running source.
        if (_run is { IsCompleted: true }) Stop();
        // Already running, so a second Start does nothing.
        if (_run is not null) return;

        _audioProblem = false;
        _audio.Input = _settings().Input;
        _cts = new CancellationTokenSource();
        ResetDiffer();
        _transcript.Reset();
        // Holds fifty chunks at most. While the link is down or sending stalls, the oldest audio
        // is dropped, so memory stays bounded and the newest audio is sent first on reconnect.
        // Only the current send loop reads it.
        _chunks = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(50)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

        var ct = _cts.Token;
        // CancellationToken.None: the loops watch ct themselves, so they always start and exit on
        // their own terms.
        _poll = Task.Run(() => PollAsync(ct), CancellationToken.None);
        _run = Task.Run(() => RunAsync(ct), CancellationToken.None);
    }

    public override void Stop()
    {
        if (_run is null) return;

        _cts?.Cancel();
        _audio.Stop();
        try
        {
            // A loop still running after three seconds is left behind, and Stop goes on
            // regardless.
            Task.WaitAll([_run, _poll!], TimeSpan.FromSeconds(3));
        }
        catch (Exception) { /* the loops were cooperatively cancelled; the listen session ends regardless */ }

        _run = _poll = null;
        _cts?.Dispose();
        _cts = null;
        _chunks = null;
        _transcript.CommitInterim();    // whatever Deepgram had not finalised when we stopped
        ProcessSnapshot(_transcript.Snapshot, int.MaxValue);
        FinishStopped("Stopped");
    }

    // ── Loops ─────────────────────────────────────────────────────────────────

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var settings = _settings();
            ProcessSnapshot(_transcript.Snapshot, settings.SilenceFlushMs);
            // The 100 ms floor keeps a zero or negative PollMs from spinning the loop.
            try { await Task.Delay(Math.Max(100, settings.PollMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Waits run 1, 2, 4, 8 and 16 s, then 30 s per attempt, and drop back to 1 s once a
        // connection opens.
        var backoff = TimeSpan.FromSeconds(1);
        var audioStarted = false;

        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? ws = null;
            try
            {
                SetStatus(ServiceStatus.Connecting, "Connecting to cloud captions...");
                var token = await _openAi.FetchSttTokenAsync(_server(), _sessionId(), _settings().Language, ct)
                                         .ConfigureAwait(false);

                ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + token.Token);
                // These are transport-level pings, separate from the KeepAlive text message that
                // Deepgram itself watches for.
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await ws.ConnectAsync(new Uri(ListenUrl(token.Url)), ct).ConfigureAwait(false);

                // Only once the link is open: connecting can be refused for a while (a rejected
                // sign-in, a server without a transcription key) and Stop is not shown during that
                // phase — audio that nothing will take is audio left running after the indicator
                // has gone.
                if (!audioStarted)
                {
                    _audio.Start();
                    audioStarted = true;
                }

                // A problem the audio capture already reported stays shown: the link works, but
                // audio does not flow yet.
                if (!_audioProblem) SetStatus(ServiceStatus.Ready, "Listening to the call audio (cloud)");
                backoff = TimeSpan.FromSeconds(1);

                // Linked so that whichever loop ends first cancels the other without cancelling
                // the whole run.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var send = SendLoopAsync(ws, linked.Token);
                var receive = ReceiveLoopAsync(ws, linked.Token);

                var first = await Task.WhenAny(send, receive).ConfigureAwait(false);
                linked.Cancel();
                try { await Task.WhenAll(send, receive).ConfigureAwait(false); } catch { /* the loop's own error wins below */ }
                // A Stop cancels ct and leaves through the OperationCanceledException filter
                // below, so it is not reported as a dropped link.
                ct.ThrowIfCancellationRequested();

                // Unwrapped so the status shows the loop's own message instead of the
                // AggregateException wrapper.
                if (first.IsFaulted)
                    throw first.Exception!.InnerException ?? first.Exception!;
                // Neither loop faulted, so the socket left the Open state; this is treated as a
                // server-side close.
                throw new IOException("the stream ended");   // server-side close: reconnect
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (SttRefusedException stopping)
            {
                // Asking again would just be refused again — nothing for the retry to fix.
                _audio.Stop();
                SetStatus(ServiceStatus.Error, stopping.Message);
                break;
            }
            catch (Exception ex)
            {
                SetStatus(ServiceStatus.Connecting,
                    $"Cloud captions dropped, retrying in {backoff.TotalSeconds:0} s: {ex.Message}");
            }
            finally
            {
                ws?.Dispose();
            }

            // Whatever Deepgram had not finalised when the link went is settled as it stands
            // before the gap: otherwise the live line freezes at that wording for as long as the
            // connection takes to come back, and the snapshot silence rule would eventually count
            // that frozen moment as settled. Anything the new stream revises supersedes it.
            if (ct.IsCancellationRequested) return;
            _transcript.CommitInterim();
            try { await Task.Delay(backoff, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Each failure doubles the wait, capped at MaxBackoff.
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
        }
    }

    /// <summary>
    /// The audio format the stream carries — 16 kHz mono 16-bit PCM — appended to the server's URL.
    /// </summary>
    internal static string ListenUrl(string serverUrl) =>
        serverUrl
        + (serverUrl.Contains('?') ? '&' : '?')
        + "encoding=linear16&sample_rate=16000&channels=1";

    private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var reader = _chunks!.Reader;
        // Starting lastSend at now delays the first KeepAlive by five seconds. With unfinalized
        // false, no Finalize goes out before any audio has been sent.
        var lastSend = DateTime.UtcNow;
        var lastAudio = DateTime.MinValue;
        var unfinalized = false;        // audio sent since the last Finalize/KeepAlive going out

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // A read with a 250 ms budget: long enough not to wake up twice a second, short
            // enough that the 5 s keep-alive (and the finalize poll) come out late by less than
            // a tenth of the time they are waited for.
            using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tick.CancelAfter(250);
            try { await reader.WaitToReadAsync(tick.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* nothing arrived: the budget elapsed */ }

            while (reader.TryRead(out var chunk))
            {
                // Each chunk goes out as its own complete binary message.
                await ws.SendAsync(chunk, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
                lastAudio = lastSend = DateTime.UtcNow;
                unfinalized = true;
            }

            // Ask for a settled answer once the speaker has actually stopped: Finalize is what
            // makes Deepgram close off the words it only guessed at. KeepAlive keeps the stream
            // from being timed out as silent in between.
            var now = DateTime.UtcNow;
            // Finalize takes priority over KeepAlive and also counts as a send. A quiet stretch
            // therefore yields one Finalize after 1 s, then KeepAlives every 5 s.
            if (unfinalized && now - lastAudio >= FinalizeAfterQuiet)
            {
                await SendControlAsync(ws, "Finalize", ct).ConfigureAwait(false);
                unfinalized = false;
                lastSend = now;
            }
            else if (now - lastSend >= KeepAliveEvery)
            {
                await SendControlAsync(ws, "KeepAlive", ct).ConfigureAwait(false);
                lastSend = now;
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var got = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (got.MessageType == WebSocketMessageType.Close)
                throw new IOException("the cloud service closed the stream");

            // A result over 16 KB (a long final) arrives in several frames with the protocol
            // only parseable on the last one — hence the buffering.
            message.Write(buffer, 0, got.Count);
            if (!got.EndOfMessage) continue;

            // Binary messages are ignored, and the differ runs only when Apply returns true.
            if (got.MessageType == WebSocketMessageType.Text
                && _transcript.Apply(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)))
            {
                // Every revision is its own differ pass, not only finals.
                ProcessSnapshot(_transcript.Snapshot, _settings().SilenceFlushMs);
            }

            // Cleared for the next message, keeping its capacity.
            message.SetLength(0);
        }
    }

    /// <summary>
    /// type is only ever one of the two literals here, so it is concatenated without JSON escaping.
    /// </summary>
    private static Task SendControlAsync(ClientWebSocket ws, string type, CancellationToken ct)
        => ws.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"" + type + "\"}"),
                        WebSocketMessageType.Text, endOfMessage: true, ct);
}

// Stands in for the Deepgram-style listen socket that /v1/stt/token points the program at (cloud captions):
// binary audio frames and the text control messages KeepAlive and Finalize come in, Results messages go
// out. Speech is not recognised: each final names how much audio it settles, worked out from the
// bytes received.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace InterviewServer;

internal static class Listen
{
    public static async Task RunAsync(HttpContext http, ConcurrentDictionary<string, byte> issued, CancellationToken stopping)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            await Program.Refuse(400, "This address takes a WebSocket.").ExecuteAsync(http);
            return;
        }
        // Only a token this server issued opens the socket, as the real service checks its own.
        if (Program.Bearer(http.Request) is not { } token || !issued.ContainsKey(token))
        {
            await Program.Refuse(401, "The captions token is not one this server issued.").ExecuteAsync(http);
            return;
        }
        // The stream's format as the address names it, 16 kHz mono 16-bit PCM when it does not.
        var bytesPerSecond = 2 * Number(http.Request.Query["sample_rate"], 16000) * Number(http.Request.Query["channels"], 1);

        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        // A stopping server ends its sockets rather than waiting for the clients to hang up.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, stopping);
        var ct = cts.Token;
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        long settled = 0, received = 0; // bytes of audio a final has covered, and received in all
        try
        {
            while (true)
            {
                var got = await ws.ReceiveAsync(buffer, ct);
                if (got.MessageType == WebSocketMessageType.Close) break;
                if (got.MessageType == WebSocketMessageType.Binary)
                {
                    received += got.Count;
                    continue;
                }
                message.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage) continue;
                var type = TypeOf(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);

                // Finalize settles the audio since the last final; KeepAlive, like anything else, only keeps
                // the stream open.
                if (type == "Finalize")
                {
                    await ws.SendAsync(Encoding.UTF8.GetBytes(Final(settled, received, bytesPerSecond)),
                        WebSocketMessageType.Text, endOfMessage: true, ct);
                    settled = received;
                }
            }
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException)
        {
            // the client went away without closing, or the server is stopping
        }
    }

    /// <summary>A final result naming the length of the audio from byte <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static string Final(long from, long to, int bytesPerSecond)
    {
        var ms = (to - from) * 1000 / bytesPerSecond;
        // Whole units, no decimal point: a caption reader would take "1.5" for a sentence end.
        var transcript = ms == 0 ? "" : $"Received {Unit(ms / 1000, "second")} and {Unit(ms % 1000, "millisecond")} of audio.";
        return JsonSerializer.Serialize(new
        {
            type = "Results",
            start = (double)from / bytesPerSecond,
            duration = (double)(to - from) / bytesPerSecond,
            is_final = true,
            speech_final = true,
            from_finalize = true,
            channel = new { alternatives = new[] { new { transcript } } },
        });
    }

    private static string Unit(long count, string unit) => $"{count} {unit}{(count == 1 ? "" : "s")}";

    private static int Number(string? text, int fallback) => int.TryParse(text, out var n) && n > 0 ? n : fallback;

    private static string? TypeOf(string json)
    {
        try { return (string?)JsonNode.Parse(json)?["type"]; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }
}

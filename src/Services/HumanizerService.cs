using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>Raised when a rewrite request yields nothing usable.</summary>
public sealed class HumanizerException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is kept with it.
    /// </summary>
    public HumanizerException(string message) : base(message)
    {
    }
}

/// <summary>What one rewrite produced and what it cost.</summary>
public sealed record HumanizeResult(
    string Text,
    int WordsUsed,
    int? WordsRemaining = null,
    int? Score = null,
    bool PayAsYouGo = false);

/// <summary>
/// Rewrites answer text with the humanizer the user picked (WriteHuman or StealthGPT), reached
/// through the program's server with the user's own key for that service.
/// </summary>
public sealed class HumanizerService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // The settings' time limit is the session's rule, not the request's: the Settings test still
    // waits for a slow rewrite to say how slow it was.
    private readonly HttpClient _http = AppIdentity.NewServerClient(TimeSpan.FromSeconds(30));
    private Timer? _keepAlive;

    /// <summary>One rewrite of <paramref name="text"/>; a refusal or an empty reply is a <see cref="HumanizerException"/>.</summary>
    public async Task<HumanizeResult> HumanizeAsync(HumanizerSettings settings, string text, CancellationToken ct)
    {
        var stealth = settings.Provider == HumanizerProvider.StealthGpt;
        var body = new JsonObject
        {
            ["provider"] = settings.ProviderName,
            ["apiKey"] = settings.ActiveApiKey.Trim(),
            ["baseUrl"] = (stealth ? settings.StealthGptBaseUrl : settings.BaseUrl).Trim(),
            ["tone"] = settings.Tone,
            ["model"] = settings.StealthGptModel,
            ["quality"] = settings.StealthGptQualityMode,
            ["text"] = text,
        };
        using var request = OpenAiService.ServerRequest(settings.ProxyBaseUrl, settings.ProxyToken, "/v1/humanize", body);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HumanizerException(settings.ProviderName + ": " + await OpenAiService.ErrorTextAsync(response, ct).ConfigureAwait(false));

        HumanizeResult? result;
        try { result = await response.Content.ReadFromJsonAsync<HumanizeResult>(Json, ct).ConfigureAwait(false); }
        catch (JsonException) { throw new HumanizerException(settings.ProviderName + " sent a reply that could not be read."); }
        // A blank rewrite would send nothing where the answer should be.
        if (string.IsNullOrWhiteSpace(result?.Text))
            throw new HumanizerException(settings.ProviderName + " returned no text.");
        return result with { Text = result.Text.Trim() };
    }

    /// <summary>
    /// The rewrite when it comes back within <paramref name="limit"/>; otherwise the text as written,
    /// with the reason (past the limit, or what failed). Never throws.
    /// </summary>
    public async Task<HumanizeOutcome> HumanizeWithinAsync(HumanizerSettings settings, string text, TimeSpan limit)
    {
        var started = Stopwatch.StartNew();
        using var cts = new CancellationTokenSource(limit);
        try
        {
            var result = await HumanizeAsync(settings, text, cts.Token).ConfigureAwait(false);
            return new HumanizeOutcome(result.Text, true, result.WordsUsed, started.Elapsed.TotalSeconds, null, result.Score);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return new HumanizeOutcome(text, false, 0, started.Elapsed.TotalSeconds, $"over the {limit.TotalSeconds:0.#} s limit");
        }
        catch (Exception ex)
        {
            return new HumanizeOutcome(text, false, 0, started.Elapsed.TotalSeconds, ex.Message);
        }
    }

    /// <summary>
    /// The answer after the first sentence already sent, trimmed. With no first sentence, or an answer
    /// that does not start with it, the whole answer: sending a sentence twice beats losing one.
    /// </summary>
    public static string RestAfter(string? answer, string? firstSentence)
    {
        var whole = (answer ?? "").Trim();
        if (string.IsNullOrEmpty(firstSentence)) return whole;
        return (HumanizePipeline.RestOf(whole, firstSentence) ?? whole).Trim();
    }

    /// <summary>Opens the connection ahead of the first rewrite, only while the humanizer is in use. Never throws.</summary>
    public Task WarmUpAsync(HumanizerSettings settings) =>
        OpenAiService.PingAsync(_http, settings.IsReady ? settings.ProxyBaseUrl : null);

    /// <summary>Keeps the connection warm for a session, reading the settings afresh on each ping.</summary>
    public void StartKeepAlive(Func<HumanizerSettings> settings) =>
        OpenAiService.StartPinging(ref _keepAlive, () => WarmUpAsync(settings()));

    public void StopKeepAlive() => Interlocked.Exchange(ref _keepAlive, null)?.Dispose();
}

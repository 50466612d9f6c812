using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>A word of an answer that is hard to say aloud, and how to say it.</summary>
public sealed record HardWord(string Word, string Say);

/// <summary>
/// The administrator's flags and the account's credits as the server gives them. A field the server
/// leaves out stays null, and the window then keeps what it had.
/// </summary>
public sealed record ServerConfig(
    bool? Humanize = null,
    bool? CodeReview = null,
    int? CodeReviewsRemaining = null,
    bool? Stealth = null,
    bool? Practice = null,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    bool? UpdateRequired = null,
    int? ContextBudget = null,
    bool? CloudCaptions = null,
    int? InterviewsRemaining = null,
    int? FreeAnswersLeftToday = null);

/// <summary>A short-lived key for the cloud captions socket, and the socket's address.</summary>
public sealed record SttToken(string Token, string Url);

/// <summary>
/// Every call to the program's server: answers (streamed), summaries, knowledge digests and
/// analyses, practice questions, hard words, the server's config and the cloud captions token.
/// The server speaks the OpenAI chat format; the upstream key stays there and the user's token
/// (Bearer) unlocks it.
/// </summary>
public sealed class OpenAiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Servers drop a connection left idle for about a minute, so a ping this often keeps one warm.
    private static readonly TimeSpan KeepAliveEvery = TimeSpan.FromSeconds(25);

    // The config only sets flags: a slow server must not hold them up for long.
    private static readonly TimeSpan ConfigTimeout = TimeSpan.FromSeconds(10);

    // One client for every call, so the connection a warm-up opens is the one the answer uses.
    private readonly HttpClient _http = AppIdentity.NewServerClient(TimeSpan.FromSeconds(100));
    private Timer? _keepAlive;

    /// <summary>Why the last answer ended ("stop", "length", ...); null until one ends.</summary>
    public string? LastFinishReason { get; private set; }

    // ── Answers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Streams an answer to what was said last. <paramref name="onPartial"/> gets the whole answer
    /// so far after every piece; the finished answer is returned and its finish reason kept in
    /// <see cref="LastFinishReason"/>.
    /// </summary>
    public async Task<string> GenerateAsync(OpenAiSettings settings, ReferenceData reference,
        IReadOnlyList<TranscriptLine> lines, string? pendingText, CancellationToken ct,
        string? summary = null, Action<string>? onPartial = null, string? knowledge = null,
        IReadOnlyList<byte[]>? screenshots = null, string? operation = null, string? model = null,
        int maxTokens = 600, AnswerSizing? sizing = null, bool meetingMode = false, string? sessionId = null)
    {
        LastFinishReason = null;

        var system = new StringBuilder(
            "You help me speak in a live call. Write what I say next, in first person, as spoken words: plain " +
            "sentences, no lists, no markdown, no preamble. Use what the sections below give; never invent " +
            "employers, dates or numbers they do not give.");
        Section(system, "Mode", meetingMode
            ? "A work meeting: speak as a participant, not as a candidate."
            : "A job interview: speak as the candidate.");
        Section(system, "Background", reference.Background);
        Section(system, "Session context", reference.SessionContext);
        Section(system, "Instructions", reference.Instructions);
        Section(system, "Knowledge", knowledge);
        Section(system, "Earlier conversation", summary);
        // A normal length needs no instruction, which is what an empty label means.
        if (sizing is not null && AnswerSizer.Label(sizing.Length) is { Length: > 0 } label)
            Section(system, "Length", sizing.Length == AnswerLength.Short
                ? $"A {label}: at most {AnswerSizer.ShortMaxWords} words."
                : $"A {label}: {AnswerSizer.LongMinWords} to {AnswerSizer.LongMaxWords} words, with a concrete example.");

        var user = new StringBuilder();
        Section(user, "Conversation", string.Join("\n", lines.Select(l => l.Format(withTimestamp: false))));
        Section(user, "Still being said", pendingText);
        var images = screenshots ?? [];
        Section(user, "Task", images.Count > 0
            ? "The screenshots show the code or task on screen. Say what it asks, then the solution step by step, with any code exact."
            : "Reply to the last thing the other side said; the text still being said, if any, comes last.");

        // Screenshots go as image parts beside the text, as the chat format carries pictures.
        JsonNode content = images.Count == 0
            ? JsonValue.Create(user.ToString().Trim())!
            : new JsonArray(images.Select(png => (JsonNode)new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) },
                }).Prepend(new JsonObject { ["type"] = "text", ["text"] = user.ToString().Trim() }).ToArray());

        var body = Body(model ?? settings.ActiveModel, system.ToString(), content, maxTokens);
        body["stream"] = true;
        using var request = Request(settings, "/v1/chat/completions", body, operation ?? "answer", sessionId);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        await EnsureOkAsync(response, ct).ConfigureAwait(false);

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        var answer = new StringBuilder();
        string? finish = null;
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Server-sent events: only data lines carry anything, and [DONE] closes the stream.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") break;

            var choice = JsonNode.Parse(data)?["choices"]?[0];
            if (choice?["finish_reason"] is JsonValue reason) finish = reason.GetValue<string>();
            if (choice?["delta"]?["content"] is JsonValue piece && piece.GetValue<string>() is { Length: > 0 } text)
            {
                answer.Append(text);
                onPartial?.Invoke(answer.ToString());
            }
        }
        // A cancel from inside onPartial after the last piece still counts as a cancel.
        ct.ThrowIfCancellationRequested();
        LastFinishReason = finish;
        return answer.ToString().Trim();
    }

    /// <summary>Folds <paramref name="lines"/> into the running summary and returns the new one.</summary>
    public Task<string> SummarizeAsync(OpenAiSettings settings, string? summary, IReadOnlyList<TranscriptLine> lines,
        CancellationToken ct, string? sessionId = null)
    {
        var user = new StringBuilder();
        Section(user, "Summary so far", summary);
        Section(user, "New lines", string.Join("\n", lines.Select(l => l.Format(withTimestamp: false))));
        return AskAsync(settings, "summary",
            "Keep the running summary of a live call for the person answering in it. Fold the new lines into " +
            "the summary: who asked what, what was answered, names, facts and numbers worth keeping. Plain prose, " +
            "at most 200 words. Reply with the new summary only.",
            user, 600, ct, sessionId);
    }

    /// <summary>A digest of the knowledge files that keeps every fact worth asking about.</summary>
    public Task<string> CondenseKnowledgeAsync(OpenAiSettings settings, string source, CancellationToken ct)
    {
        var user = new StringBuilder();
        Section(user, "Notes", source);
        return AskAsync(settings, "condense",
            "Condense my notes into a digest that keeps every fact an interviewer could ask about: roles, dates, " +
            "projects, technologies, numbers. Drop repetition and filler. Plain text, one fact group per line.",
            user, 4000, ct);
    }

    /// <summary>What the notes cover against the role in the reference fields, and what they lack.</summary>
    public Task<string> AnalyzeKnowledgeAsync(OpenAiSettings settings, ReferenceData reference, string knowledge,
        CancellationToken ct)
    {
        var user = ReferenceSections(reference, knowledge);
        return AskAsync(settings, "analyze",
            "Read my notes against the role I am preparing for. In a few short lines say what the notes cover " +
            "well, what the role asks for that they lack, and anything that contradicts itself.",
            user, 800, ct);
    }

    /// <summary>Questions an interviewer for this role is likely to ask, at most <paramref name="count"/>.</summary>
    public async Task<IReadOnlyList<string>> PracticeQuestionsAsync(OpenAiSettings settings, ReferenceData reference,
        string? knowledge, int count, CancellationToken ct)
    {
        var user = ReferenceSections(reference, knowledge);
        Section(user, "Task", $"Write {count} questions, one per line.");
        var reply = await AskAsync(settings, "practice-questions",
            "You are the interviewer for the role below. Write the questions you would most likely ask, one per " +
            "line, no answers, no other text.",
            user, 1500, ct).ConfigureAwait(false);
        return ParseQuestionLines(reply).Take(count).ToList();
    }

    /// <summary>The words of <paramref name="answer"/> a speaker may stumble on, each with how to say it.</summary>
    public async Task<IReadOnlyList<HardWord>> HardWordsAsync(OpenAiSettings settings, string answer,
        CancellationToken ct, string? sessionId = null)
    {
        var user = new StringBuilder();
        Section(user, "Answer", answer);
        var reply = await AskAsync(settings, "hard-words",
            "From the answer pick the words a non-native speaker may stumble over when saying it aloud. One per " +
            "line as: word — how to say it (syllables, the stressed one in capitals). No other text.",
            user, 400, ct, sessionId).ConfigureAwait(false);

        var words = new List<HardWord>();
        foreach (var line in ParseQuestionLines(reply))
        {
            // A line without the dash is the model talking, not a word.
            var dash = line.IndexOf('—');
            if (dash <= 0) continue;
            var word = line[..dash].Trim();
            var say = line[(dash + 1)..].Trim();
            if (word.Length > 0 && say.Length > 0) words.Add(new HardWord(word, say));
        }
        return words;
    }

    // ── Server config, captions token, warm connection ────────────────────────

    /// <summary>
    /// The server's flags and credits. Any failure (no server, a refusal, a malformed reply) gives an
    /// empty config, so the window keeps running on what it had.
    /// </summary>
    public async Task<ServerConfig> FetchServerConfigAsync(OpenAiSettings settings)
    {
        // The placeholder address names no server at all.
        if (OpenAiSettings.IsPlaceholderUrl(settings.ProxyBaseUrl)) return new ServerConfig();
        try
        {
            using var cts = new CancellationTokenSource(ConfigTimeout);
            using var request = Request(settings, "/v1/config", null, null, null);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new ServerConfig();
            return await response.Content.ReadFromJsonAsync<ServerConfig>(Json, cts.Token).ConfigureAwait(false)
                   ?? new ServerConfig();
        }
        catch (Exception)
        {
            return new ServerConfig();
        }
    }

    /// <summary>
    /// A token for the cloud captions socket in <paramref name="language"/>. A refusal (401/403) throws
    /// <see cref="SttRefusedException"/> with the server's message; other failures throw as they are, so
    /// the caller retries them.
    /// </summary>
    public async Task<SttToken> FetchSttTokenAsync(OpenAiSettings settings, string? sessionId, CaptionLanguage language,
        CancellationToken ct)
    {
        var body = new JsonObject { ["language"] = CaptionSettings.LanguageCode(language) };
        using var request = Request(settings, "/v1/stt/token", body, null, sessionId);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A refused token or account is refused again on every retry.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SttRefusedException(await ErrorTextAsync(response, ct).ConfigureAwait(false));
        await EnsureOkAsync(response, ct).ConfigureAwait(false);

        var token = await response.Content.ReadFromJsonAsync<SttToken>(Json, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token?.Token) || string.IsNullOrEmpty(token.Url))
            throw new IOException("the server sent no captions token");
        return token;
    }

    /// <summary>Opens the connection ahead of the first answer. Never throws.</summary>
    public Task WarmUpAsync(OpenAiSettings settings) =>
        PingAsync(_http, settings.ProxyConfigured ? settings.ProxyBaseUrl : null);

    /// <summary>Keeps the connection warm for a session, reading the settings afresh on each ping.</summary>
    public void StartKeepAlive(Func<OpenAiSettings> settings) => StartPinging(ref _keepAlive, () => WarmUpAsync(settings()));

    public void StopKeepAlive() => Interlocked.Exchange(ref _keepAlive, null)?.Dispose();

    /// <summary>Puts a timer that runs <paramref name="ping"/> every <see cref="KeepAliveEvery"/> in <paramref name="slot"/>, ending the one before.</summary>
    internal static void StartPinging(ref Timer? slot, Func<Task> ping)
    {
        var timer = new Timer(_ => _ = ping(), null, KeepAliveEvery, KeepAliveEvery);
        Interlocked.Exchange(ref slot, timer)?.Dispose();
    }

    /// <summary>A HEAD request to the server's root, whatever it answers; nothing when no server is set.</summary>
    internal static async Task PingAsync(HttpClient http, string? baseUrl)
    {
        if (baseUrl is null) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, baseUrl.Trim().TrimEnd('/') + "/");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        }
        catch (Exception) { /* a warm-up that fails costs nothing: the real call connects itself */ }
    }

    // ── Text rules ────────────────────────────────────────────────────────────

    // Numbering and bullets are list dressing, not part of the line. The space after them is required,
    // so "2.5 years" keeps its number.
    private static readonly Regex ListMarker = new(@"^\s*(\d+[.)]|[-•*])\s+", RegexOptions.Compiled);

    /// <summary>The non-empty lines of <paramref name="text"/>, each without its numbering or bullet.</summary>
    public static IReadOnlyList<string> ParseQuestionLines(string? text) =>
        (text ?? "").Split('\n')
            .Select(line => ListMarker.Replace(line, "").Trim())
            .Where(line => line.Length > 0)
            .ToList();

    /// <summary>
    /// The start of <paramref name="text"/> (leading space dropped) up to the first sentence end that
    /// is at least <paramref name="minChars"/> characters in, or null while there is none. A sentence
    /// ends at a run of .!? (with closing quotes or brackets) followed by whitespace, so a dot inside
    /// "v1.2" or at the very end of a text still streaming does not end one.
    /// </summary>
    public static string? FirstSentence(string? text, int minChars)
    {
        var s = (text ?? "").TrimStart();
        var end = 0;
        while (true)
        {
            var next = HumanizePipeline.FirstSentenceEnd(s, end);
            if (next == end) return null;
            // A short first sentence ("Sure.") runs on to the next end, so the piece is worth sending.
            if (next >= minChars) return s[..next];
            end = next;
        }
    }

    /// <summary>Words separated by whitespace; a lone dash or other punctuation is not a word.</summary>
    public static int CountWords(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? 0
            : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(char.IsLetterOrDigit));

    /// <summary>What the status line adds when an answer did not end on its own; empty when it did.</summary>
    public static string TruncationNote(string? finishReason) => finishReason switch
    {
        null or "" or "stop" => "",
        "length" => " (cut off: the answer reached its length limit)",
        "content_filter" => " (cut off by the content filter)",
        _ => $" (ended early: {finishReason})",
    };

    // ── Requests ──────────────────────────────────────────────────────────────

    private async Task<string> AskAsync(OpenAiSettings settings, string operation, string system, StringBuilder user,
        int maxTokens, CancellationToken ct, string? sessionId = null)
    {
        var body = Body(settings.ActiveModel, system, JsonValue.Create(user.ToString().Trim())!, maxTokens);
        using var request = Request(settings, "/v1/chat/completions", body, operation, sessionId);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureOkAsync(response, ct).ConfigureAwait(false);
        var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return (reply?["choices"]?[0]?["message"]?["content"] is JsonValue text ? text.GetValue<string>() : "").Trim();
    }

    private static JsonObject Body(string model, string system, JsonNode userContent, int maxTokens) => new()
    {
        ["model"] = model,
        ["max_tokens"] = maxTokens,
        ["messages"] = new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = system },
            new JsonObject { ["role"] = "user", ["content"] = userContent }),
    };

    private static HttpRequestMessage Request(OpenAiSettings settings, string path, JsonNode? body, string? operation,
        string? sessionId)
    {
        var request = ServerRequest(settings.ProxyBaseUrl, settings.ProxyToken, path, body);
        if (operation is not null) request.Headers.Add("X-Operation", operation);
        if (!string.IsNullOrEmpty(sessionId)) request.Headers.Add("X-Session-Id", sessionId);
        return request;
    }

    /// <summary>A request to the program's server: a GET without a body, a JSON POST with one.</summary>
    internal static HttpRequestMessage ServerRequest(string baseUrl, string? token, string path, JsonNode? body)
    {
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, baseUrl.Trim().TrimEnd('/') + path);
        // Without a token the request still goes: the config's flags need none, and the rest are
        // refused by the server with a message worth showing.
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return request;
    }

    private static async Task EnsureOkAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Server: " + await ErrorTextAsync(response, ct).ConfigureAwait(false),
                null, response.StatusCode);
    }

    /// <summary>
    /// The server's own words for a failure: the OpenAI-style error.message, a plain error or message
    /// field, or the body's start; the status when the body says nothing.
    /// </summary>
    internal static async Task<string> ErrorTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
        try
        {
            var json = JsonNode.Parse(text);
            var error = json?["error"];
            var found = error is JsonObject ? error["message"] : error ?? json?["message"];
            if (found is JsonValue value && value.GetValue<string>() is { Length: > 0 } message) return message;
        }
        catch (Exception) { /* not JSON: the body itself is the message */ }
        if (text.Length > 0) return text.Length > 200 ? text[..200] : text;
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    private static void Section(StringBuilder prompt, string title, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        prompt.Append("\n\n## ").Append(title).Append('\n').Append(text.Trim());
    }

    private static StringBuilder ReferenceSections(ReferenceData reference, string? knowledge)
    {
        var user = new StringBuilder();
        Section(user, "Background", reference.Background);
        Section(user, "Session context", reference.SessionContext);
        Section(user, "Instructions", reference.Instructions);
        Section(user, "Notes", knowledge);
        return user;
    }
}

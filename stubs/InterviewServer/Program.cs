// Stands in for the program's own server (OpenAiSettings.ProxyBaseUrl and HumanizerSettings.ProxyBaseUrl):
// the OpenAI-style chat endpoint (streamed or not), the config flags and credits, the cloud captions
// token and its listen socket (Listen.cs), and the humanizer. Every reply is worked out from the request
// it answers (see Writer.cs).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InterviewServer;

/// <summary>
/// The one account the stand-in serves. It starts unpaid (no interviews, no code reviews, no free
/// answers) with the administrator's flags on; only code in the same process, a test, changes it.
/// The chat endpoint uses its credits up (see <c>Charge</c>).
/// </summary>
public sealed class Account
{
    public int InterviewsRemaining { get; set; }
    public int CodeReviewsRemaining { get; set; }
    public int FreeAnswersLeftToday { get; set; }
    public bool Humanize { get; set; } = true;
    public bool CodeReview { get; set; } = true;
    public bool Stealth { get; set; } = true;
    public bool Practice { get; set; } = true;
    public bool CloudCaptions { get; set; } = true;
    public int ContextBudget { get; set; } = 24000;
}

/// <summary>A server started in this process: the app, the address it listens on, and its account.</summary>
public sealed record RunningServer(WebApplication App, string BaseUrl, Account Account) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

public static class Program
{
    public static Task Main(string[] args) => Build(args, new Account()).RunAsync();

    /// <summary>
    /// Starts a server in this process on <paramref name="url"/>; port 0 takes a free port, and
    /// <see cref="RunningServer.BaseUrl"/> names the one taken (no trailing slash).
    /// </summary>
    public static async Task<RunningServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var account = new Account();
        var app = Build(["--urls", url], account);
        await app.StartAsync();
        return new RunningServer(app, app.Urls.First().TrimEnd('/'), account);
    }

    /// <summary>The app with every endpoint mapped, not yet started.</summary>
    public static WebApplication Build(string[] args, Account account)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Without --urls it still listens on this machine only, at the README's address.
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var app = builder.Build();
        // The captions tokens issued so far: the listen socket opens for these only.
        var issued = new ConcurrentDictionary<string, byte>();
        // The sessions whose interview is paid for: their later answers cost nothing more.
        var paidSessions = new HashSet<string>();
        app.UseWebSockets();
        app.MapMethods("/", ["GET", "HEAD"], () => "InterviewServer stand-in");
        app.MapGet("/v1/config", (HttpRequest request) => Config(request, account, app.Configuration));
        app.MapPost("/v1/stt/token", (HttpRequest request) => SttTokenAsync(request, account, issued));
        app.Map("/v1/listen", (HttpContext http) => Listen.RunAsync(http, issued, app.Lifetime.ApplicationStopping));
        app.MapPost("/v1/chat/completions", (HttpContext http) => ChatAsync(http, account, paidSessions));
        app.MapPost("/v1/humanize", (HttpRequest request) => HumanizeAsync(request));
        return app;
    }

    internal static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim() is { Length: > 0 } token
            ? token : null;
    }

    internal static IResult Refuse(int status, string message) =>
        Results.Json(new { error = new { message } }, statusCode: status);

    private const string NoToken = "No server token was sent: set it in Settings.";

    private static IResult Config(HttpRequest request, Account account, IConfiguration release)
    {
        var config = new Dictionary<string, object?>
        {
            ["humanize"] = account.Humanize,
            ["codeReview"] = account.CodeReview,
            ["stealth"] = account.Stealth,
            ["practice"] = account.Practice,
            ["cloudCaptions"] = account.CloudCaptions,
            ["contextBudget"] = account.ContextBudget,
            // A release named at the start (--LatestVersion, --DownloadUrl, --UpdateRequired) is offered;
            // without one the newest release is the one asking, so no update is offered.
            ["latestVersion"] = release["LatestVersion"] ?? request.Headers["X-App-Version"].FirstOrDefault(),
            ["downloadUrl"] = release["DownloadUrl"],
            ["updateRequired"] = release.GetValue<bool>("UpdateRequired"),
        };
        // Credits belong to an account, and only a token names one.
        if (Bearer(request) is not null)
        {
            config["interviewsRemaining"] = account.InterviewsRemaining;
            config["codeReviewsRemaining"] = account.CodeReviewsRemaining;
            config["freeAnswersLeftToday"] = account.FreeAnswersLeftToday;
        }
        return Results.Json(config);
    }

    private static async Task<IResult> SttTokenAsync(HttpRequest request, Account account, ConcurrentDictionary<string, byte> issued)
    {
        if (Bearer(request) is null) return Refuse(403, "Cloud captions need a server token: set it in Settings.");
        if (!account.CloudCaptions) return Refuse(403, "Cloud captions are not enabled for this account.");
        var body = await JsonNode.ParseAsync(request.Body);
        var language = (string?)body?["language"] is { Length: > 0 } code ? code : "en";
        var token = Guid.NewGuid().ToString("N");
        issued[token] = 0;
        // The listen socket is on this same server, at the address the client used to get here.
        return Results.Json(new
        {
            token,
            url = $"ws://{request.Host}/v1/listen?language={Uri.EscapeDataString(language)}",
        });
    }

    /// <summary>
    /// Takes what a request costs from the account, or says why it can't: a code review costs a code
    /// review; an answer costs one of today's free answers while there are any, else its session's
    /// interview, paid once for the whole session. Summaries, digests, questions and hard words are free.
    /// </summary>
    private static string? Charge(HttpRequest request, Account account, HashSet<string> paidSessions)
    {
        var operation = request.Headers["X-Operation"].ToString();
        var session = request.Headers["X-Session-Id"].ToString();
        lock (account)
        {
            if (operation == "code-review")
            {
                if (account.CodeReviewsRemaining <= 0) return "No code reviews left on this account.";
                account.CodeReviewsRemaining--;
            }
            else if (operation == "answer" && !paidSessions.Contains(session))
            {
                if (account.FreeAnswersLeftToday > 0) account.FreeAnswersLeftToday--;
                else if (account.InterviewsRemaining <= 0) return "No interviews or free answers left on this account.";
                else
                {
                    account.InterviewsRemaining--;
                    // An answer with no session is a session of its own.
                    if (session.Length > 0) paidSessions.Add(session);
                }
            }
        }
        return null;
    }

    private static async Task ChatAsync(HttpContext http, Account account, HashSet<string> paidSessions)
    {
        if (Bearer(http.Request) is null)
        {
            await Refuse(401, NoToken).ExecuteAsync(http);
            return;
        }
        if (Charge(http.Request, account, paidSessions) is { } refusal)
        {
            await Refuse(402, refusal).ExecuteAsync(http);
            return;
        }
        var body = await JsonNode.ParseAsync(http.Request.Body) ?? new JsonObject();
        var reply = Writer.Reply(http.Request.Headers["X-Operation"].ToString(), Prompt.Read(body["messages"]));

        // A word counts as a token here: max_tokens stops the reply after that many, as a model stops at its limit.
        var pieces = Regex.Matches(reply, @"\S+\s*").Select(m => m.Value).ToList();
        var max = body["max_tokens"] is JsonValue limit ? limit.GetValue<int>() : int.MaxValue;
        var finish = pieces.Count > max ? "length" : "stop";
        pieces = pieces.Take(max).ToList();

        if (body["stream"] is not JsonValue stream || !stream.GetValue<bool>())
        {
            var message = new { role = "assistant", content = string.Concat(pieces).TrimEnd() };
            await http.Response.WriteAsJsonAsync(new { choices = new[] { new { index = 0, message, finish_reason = finish } } });
            return;
        }

        // Server-sent events, a word to an event, each flushed so the client sees the answer grow.
        http.Response.ContentType = "text/event-stream";
        foreach (var piece in pieces)
            await EventAsync(http, new { choices = new[] { new { index = 0, delta = new { content = piece }, finish_reason = (string?)null } } });
        await EventAsync(http, new { choices = new[] { new { index = 0, delta = new { }, finish_reason = finish } } });
        await http.Response.WriteAsync("data: [DONE]\n\n", http.RequestAborted);
    }

    private static async Task EventAsync(HttpContext http, object data)
    {
        await http.Response.WriteAsync("data: " + JsonSerializer.Serialize(data) + "\n\n", http.RequestAborted);
        await http.Response.Body.FlushAsync(http.RequestAborted);
    }

    private static async Task<IResult> HumanizeAsync(HttpRequest request)
    {
        if (Bearer(request) is null) return Refuse(401, NoToken);
        var body = await JsonNode.ParseAsync(request.Body);
        var text = (string?)body?["text"] ?? "";
        if (string.IsNullOrWhiteSpace(text)) return Refuse(400, "There is no text to rewrite.");

        var (rewrite, changed, sentences) = Writer.Rewrite(text, (string?)body?["tone"] ?? "casual");
        return Results.Json(new
        {
            text = rewrite,
            wordsUsed = Writer.CountWords(text),
            // The share of sentences the rewrite changed, as the human score.
            score = sentences == 0 ? 0 : 100 * changed / sentences,
            // Without the user's own key the server's account pays, word by word.
            payAsYouGo = string.IsNullOrWhiteSpace((string?)body?["apiKey"]),
        });
    }
}

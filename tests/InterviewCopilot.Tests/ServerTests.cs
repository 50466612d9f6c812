using System.Net.Http;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using InterviewServer;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>One server stand-in on a free 127.0.0.1 port for the tests of a class.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// xUnit sets this in InitializeAsync before any test of the class runs.
    /// </summary>
    public RunningServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await InterviewServer.Program.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class ServerTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The server is shared by the whole class, so a test that changes its account must put it
    /// back.
    /// </summary>
    private OpenAiSettings Ai => new() { ProxyBaseUrl = fx.Server.BaseUrl, ProxyToken = "test-token" };
    private HumanizerSettings Humanizer => new() { Enabled = true, ProxyBaseUrl = fx.Server.BaseUrl, ProxyToken = "test-token", ApiKey = "k" };
    /// <summary>
    /// Port 1 on loopback, where the connection is expected to be refused.
    /// </summary>
    private const string Unreachable = "http://127.0.0.1:1";

    [Fact]
    public async Task AnAnswerStreamsWithItsContextEndsWithAReasonAndACancelStopsIt()
    {
        var ai = new OpenAiService();
        var reference = new ReferenceData { Background = "Platform engineer who ran Kubernetes clusters at Acme." };
        TranscriptLine[] lines = [new(DateTime.Now, "Thanks for joining."), new(DateTime.Now, "Glad to be here.", TranscriptKind.Answer)];
        var partials = new List<string>();
        // The account pays for the two answers asked here.
        fx.Server.Account.FreeAnswersLeftToday = 2;

        var answer = await ai.GenerateAsync(Ai, reference, lines, "How do you roll out a risky change?", CancellationToken.None,
            "They asked about on-call.", partials.Add, "Canary releases halved our incidents.", [new byte[] { 1, 2, 3 }],
            operation: null, model: null, maxTokens: 600, sizing: new AnswerSizing(AnswerLength.Long, Forced: true),
            meetingMode: true, sessionId: "s1");

        Assert.True(partials.Count > 10);
        // Each partial extends the one before it, so the UI can show a growing answer.
        Assert.All(partials.Zip(partials.Skip(1)), pair => Assert.StartsWith(pair.First, pair.Second));
        // The first sentence of a partial three quarters of the way in (index 15 of 20) must
        // already start the final answer.
        Assert.StartsWith(OpenAiService.FirstSentence(partials[3 * partials.Count / 4], 12)!, answer);
        Assert.Equal("stop", ai.LastFinishReason);
        // Each phrase traces to one input: the question, background, notes, snippet, the one
        // image, the sizing and meeting mode.
        foreach (var sent in new[] { "risky change", "Kubernetes", "on-call", "Canary", "1 screenshot", "long answer", "meeting" })
            Assert.Contains(sent, answer);

        using var cts = new CancellationTokenSource();
        // The first partial cancels, so the stream is cut mid-way. ThrowsAny also accepts
        // subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ai.GenerateAsync(Ai, reference, lines, "And then?", cts.Token, onPartial: _ => cts.Cancel()));
    }

    [Fact]
    public async Task SummaryDigestAnalysisQuestionsAndHardWordsComeBackParsed()
    {
        var ai = new OpenAiService();
        var ct = CancellationToken.None;
        var summary = await ai.SummarizeAsync(Ai, "We met the team.",
            [new(DateTime.Now, "Why did you leave Acme?"), new(DateTime.Now, "To lead a platform group.", TranscriptKind.Answer)], ct, "s1");
        Assert.StartsWith("We met the team.", summary);
        Assert.Contains("platform group", summary);

        var digest = await ai.CondenseKnowledgeAsync(Ai, "Led the payments team. It had six people.\nMoved billing to Postgres.", ct);
        // Only the first sentence of each line is kept, so "It had six people." is dropped.
        Assert.Equal("Led the payments team.\nMoved billing to Postgres.", digest);

        var role = new ReferenceData { Background = "Backend role: Kafka streaming, Postgres tuning, Terraform modules." };
        var analysis = await ai.AnalyzeKnowledgeAsync(Ai, role, "Ran Postgres for years.", ct);
        // The analysis is checked in lower case.
        Assert.Contains("cover postgres", analysis);
        Assert.Contains("kafka", analysis);

        var questions = await ai.PracticeQuestionsAsync(Ai, role, "Ran Postgres for years.", 3, ct);
        Assert.Equal(3, questions.Count);
        // Each question is one line that starts with a capital and ends with '?'.
        Assert.All(questions, q => Assert.Matches(@"^[A-Z][^\n]*\?$", q));

        var words = await ai.HardWordsAsync(Ai, "We moved to Kubernetes for scheduling.", ct, "s1");
        Assert.Equal(["Kubernetes", "scheduling"], words.Select(w => w.Word));
        // Each pronunciation is split with hyphens.
        Assert.All(words, w => Assert.Contains('-', w.Say));
    }

    [Theory]
    [InlineData("1. What is Kafka?\n\n2) Why Postgres?\n- How?\n2.5 years of Go?", "What is Kafka?|Why Postgres?|How?|2.5 years of Go?")]
    [InlineData("  \n", "")]
    public void QuestionLinesLoseTheirNumbering(string text, string expected) =>
        Assert.Equal(expected, string.Join("|", OpenAiService.ParseQuestionLines(text)));

    [Fact]
    public async Task ConfigAnswersUnpaidUntilATestPaysAndEmptyWhenTheServerIsUnreachable()
    {
        var ai = new OpenAiService();
        var unpaid = await ai.FetchServerConfigAsync(Ai);
        // An unpaid account has 0 of each count, both features on, and the running version as
        // latest.
        Assert.Equal((0, 0, true, true, AppIdentity.Version),
            (unpaid.InterviewsRemaining, unpaid.CodeReviewsRemaining, unpaid.CodeReview, unpaid.Humanize, unpaid.LatestVersion));

        fx.Server.Account.InterviewsRemaining = 3;
        try { Assert.Equal(3, (await ai.FetchServerConfigAsync(Ai)).InterviewsRemaining); }
        finally { fx.Server.Account.InterviewsRemaining = 0; }

        // An unreachable server gives an empty config instead of an error.
        Assert.Equal(new ServerConfig(), await ai.FetchServerConfigAsync(new OpenAiSettings { ProxyBaseUrl = Unreachable, ProxyToken = "t" }));
    }

    [Fact]
    public async Task AnSttTokenIsFetchedAndARefusalCarriesTheServersMessage()
    {
        var ai = new OpenAiService();
        var token = await ai.FetchSttTokenAsync(Ai, "s1", CaptionLanguage.Spanish, CancellationToken.None);
        Assert.NotEmpty(token.Token);
        Assert.Equal("ws" + fx.Server.BaseUrl[4..] + "/v1/listen?language=es", token.Url);

        var refused = await Assert.ThrowsAsync<SttRefusedException>(() =>
            ai.FetchSttTokenAsync(new OpenAiSettings { ProxyBaseUrl = fx.Server.BaseUrl }, "s1", CaptionLanguage.English, CancellationToken.None));
        Assert.Equal("Cloud captions need a server token: set it in Settings.", refused.Message);
        // An unreachable server is no refusal: the captions retry it.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            ai.FetchSttTokenAsync(new OpenAiSettings { ProxyBaseUrl = Unreachable, ProxyToken = "t" }, "s1", CaptionLanguage.English, CancellationToken.None));
    }

    [Fact]
    public async Task ARewriteWithinTheLimitIsUsedAndOnePastItGoesAsWrittenWithTheReason()
    {
        var humanizer = new HumanizerService();
        const string text = "I do not think it is the cache.";
        var done = await humanizer.HumanizeWithinAsync(Humanizer, text, TimeSpan.FromSeconds(10));
        Assert.Equal(("I don't think it's the cache.", true, 8, null), (done.Text, done.Humanized, done.WordsUsed, done.Problem));

        // A zero limit lets no rewrite finish in time, so the text goes as written with the
        // reason.
        var late = await humanizer.HumanizeWithinAsync(Humanizer, text, TimeSpan.Zero);
        Assert.Equal((text, false, "over the 0 s limit"), (late.Text, late.Humanized, late.Problem));

        var refused = await Assert.ThrowsAsync<HumanizerException>(() =>
            humanizer.HumanizeAsync(new HumanizerSettings { ProxyBaseUrl = fx.Server.BaseUrl }, text, CancellationToken.None));
        Assert.Equal("WriteHuman: No server token was sent: set it in Settings.", refused.Message);
    }

    [Fact]
    public async Task ThePipelineSendsItsPiecesInOrderAndLeavesCodeAsWritten()
    {
        var humanizer = new HumanizerService();
        var sent = new List<string>();
        var pipeline = new HumanizePipeline((text, limit) => humanizer.HumanizeWithinAsync(Humanizer, text, limit),
            text => { sent.Add(text); return Task.CompletedTask; }, null, TimeSpan.FromSeconds(10), Task.CompletedTask);
        const string first = "I do not think the cache is the problem, because it is warmed on every deploy.";
        const string code = "You would call `cache.Get(key)` again and retry that same call when the lookup fails, " +
                            "as long as the key stays the same for each and every single attempt that you make.";
        var rest = first + " " + code + " That is all.";

        // Every prefix is fed in turn, as a stream delivers it, before the full text completes it.
        for (var i = 1; i <= rest.Length; i++) pipeline.OnRestSoFar(rest[..i]);
        var note = await pipeline.CompleteAsync(rest);

        // The first sentence is rewritten. The code sentence stays as written despite its length,
        // and "That is all." is too short to rewrite.
        Assert.Equal(["I don't think the cache is the problem, because it's warmed on every deploy.", code, "That is all."], sent);
        Assert.StartsWith("Humanized 1 of 3 parts", note);
        Assert.EndsWith("(as written: under 15 words)", note);
    }

    [Theory]
    [InlineData("Sure. I built the cache in Go. Then", 12, "Sure. I built the cache in Go.")]
    [InlineData("  We shipped v1.2 today! More", 5, "We shipped v1.2 today!")]
    [InlineData("He said \"stop.\" Then left", 5, "He said \"stop.\"")]
    [InlineData("It ends here.", 5, null)]
    public void FirstSentenceEndsOnlyWhereAnEndIsProven(string text, int minChars, string? expected) =>
        Assert.Equal(expected, OpenAiService.FirstSentence(text, minChars));

    [Fact]
    public void TheRestAfterTheFirstSentenceIsTheWholeAnswerWhenItStartsOtherwise()
    {
        Assert.Equal("Then the rest.", HumanizerService.RestAfter("First one. Then the rest.", "First one."));
        // The answer does not start with the given first sentence, so all of it is the rest.
        Assert.Equal("Whole answer.", HumanizerService.RestAfter("Whole answer.", "Another start."));
    }
}

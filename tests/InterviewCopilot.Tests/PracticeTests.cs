using System.Text.RegularExpressions;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using InterviewCopilot.ViewModels;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>The practice pack through PracticeViewModel, on the server, Telegram and Windows voice stand-ins.</summary>
public sealed class PracticeTests(ServerFixture fx) : IClassFixture<ServerFixture>, IDisposable
{
    /// <summary>
    /// Closes each question's messages in the chat.
    /// </summary>
    private const string End = "———— End ————";
    private readonly string _dir = Directory.CreateTempSubdirectory("practice-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string DataDir => Path.Combine(_dir, "data");
    private string Recordings => Path.Combine(_dir, "sessions");

    /// <summary>
    /// Answers the login-code prompt with the code written to the data folder; a masked prompt gets
    /// null.
    /// </summary>
    private sealed class CodePrompt(string dir) : IUserPrompt
    {
        // The user types the code Telegram sent; the account has no password.
        public Task<string?> AskAsync(string title, string label, bool masked) =>
            Task.FromResult<string?>(masked ? null : File.ReadAllText(Path.Combine(dir, "telegram-code.txt")));
    }

    /// <summary>A practice page whose settings point at the server stand-in, logged in to Telegram with chat 42 chosen.</summary>
    private async Task<PracticeViewModel> NewPracticeAsync(string token = "test-token", string background = "Backend role: Kafka streaming, Postgres tuning, Terraform modules.",
        string context = "", bool login = true)
    {
        // A pack's answers share one session, so one interview pays for a run.
        fx.Server.Account.InterviewsRemaining = 1;
        var settings = new SettingsService(DataDir);
        settings.Load();
        settings.Settings.OpenAi.ProxyBaseUrl = fx.Server.BaseUrl;
        settings.Settings.OpenAi.ProxyToken = token;
        var tg = settings.Settings.Telegram;
        (tg.ApiId, tg.ApiHash, tg.Phone, tg.SelectedPeerId, tg.SelectedPeerTitle) = (12345, "0a1b2c", "+1 555 0100", 42, "Answers");
        // The chats the account can see: the chosen chat 42 and one other.
        File.WriteAllLines(Path.Combine(DataDir, "telegram-chats.txt"), ["42\tAnswers", "-1001\tWork notes"]);
        var telegram = new TelegramService(() => settings.Settings.Telegram, new CodePrompt(DataDir), DataDir);
        if (login) Assert.True(await telegram.LoginAsync());
        var reference = new ReferenceData { Background = background, SessionContext = context };
        return new PracticeViewModel(settings, new OpenAiService(), new SpeechService(), telegram, reference,
            "Ran Postgres for years.", Recordings, "Mock round 1");
    }

    /// <summary>What reached the chats: a text as written, an audio as [name bytes].</summary>
    private string[] Sent()
    {
        var file = Path.Combine(DataDir, "telegram-sent.txt");
        // Each line is chat, kind, then escaped text or an audio name with its size; every message
        // must go to chat 42.
        return !File.Exists(file) ? [] : File.ReadAllLines(file).Select(line => line.Split('\t')).Select(f =>
        {
            Assert.Equal("42", f[0]);
            return f[1] == "text" ? Regex.Unescape(f[2]) : $"[{f[2]} {f[3]}]";
        }).ToArray();
    }

    private string PackFolder() => Assert.Single(Directory.GetDirectories(Recordings));

    /// <summary>
    /// An audio counts as sent only if its size matches the file saved in the pack.
    /// </summary>
    private static string Audio(string folder, string name) => $"[{name} {new FileInfo(Path.Combine(folder, name)).Length}]";

    [Fact]
    public async Task GeneratedQuestionsRunIntoAPackSavedAndSentInOrder()
    {
        var vm = await NewPracticeAsync();
        Assert.True(vm.SendToTelegram);
        vm.QuestionCount = "2";

        await vm.GenerateQuestionsCommand.ExecuteAsync(null);

        var questions = vm.QuestionsText.Split(Environment.NewLine);
        Assert.Equal(2, questions.Length);
        Assert.All(questions, q => Assert.Matches(@"^[A-Z][^\n]*\?$", q));
        // Postgres comes first because the background and the notes both name it: the notes went with the request.
        Assert.StartsWith("Can you tell me about your experience with postgres?", vm.QuestionsText);
        Assert.StartsWith("2 questions.", vm.Status);

        await vm.RunCommand.ExecuteAsync(null);

        Assert.False(vm.IsBusy);
        var folder = PackFolder();
        Assert.EndsWith(" - Practice - Mock round 1", folder);
        Assert.Equal(["01-answer.wav", "01-hard-words.wav", "02-answer.wav", "02-hard-words.wav", "practice.txt"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal($"Done. 2 questions sent to Answers and saved to {folder}", vm.Status);

        var sent = Sent();
        // Seven messages per question: header, question, answer, its audio, hard words, their
        // audio and the end line.
        Assert.Equal(14, sent.Length);
        var pack = "";
        for (int i = 0; i < 2; i++)
        {
            var n = $"{i + 1:00}";
            var (answer, hardWords) = (sent[7 * i + 2], sent[7 * i + 4]);
            Assert.Equal([$"———— Practice {i + 1}/2 ————", "Q: " + questions[i], answer, Audio(folder, n + "-answer.wav"),
                hardWords, Audio(folder, n + "-hard-words.wav"), End], sent[(7 * i)..(7 * i + 7)]);
            // The answer replies to its own question, and its long words come back with how to say them.
            Assert.Contains(questions[i].TrimEnd('?'), answer);
            // Each hard word has at least nine word characters, then its spelling with a
            // capitalised stress.
            Assert.Matches(@"^Hard words:(\n• \w{9,}  →  [A-Z]+(-[a-z]+)*)+$", hardWords);
            // Rebuilds what practice.txt should end with from what was sent.
            pack += $"{sent[7 * i]}\nQ: {questions[i]}\nA: {answer}\n{hardWords}\n\n";
        }
        var text = File.ReadAllText(Path.Combine(folder, "practice.txt")).ReplaceLineEndings("\n");
        Assert.StartsWith("==== Practice pack: Mock round 1 ====\nCreated: ", text);
        Assert.EndsWith("\n\n" + pack, text);
    }

    [Fact]
    public async Task ACancelPartWayKeepsWhatWasDoneAndNothingAfter()
    {
        var vm = await NewPracticeAsync();
        vm.QuestionsText = "";
        // With no questions the run is refused before any folder is made.
        await vm.RunCommand.ExecuteAsync(null);
        Assert.StartsWith("Add at least one question", vm.Status);
        Assert.False(Directory.Exists(Recordings));

        // Numbering like "1.", "2)" and "-" is stripped, as the sent "Q: Why Postgres?" shows.
        vm.QuestionsText = "1. What is Kafka?\n2) Why Postgres?\n- How do Terraform modules help?";
        vm.PropertyChanged += (_, e) =>
        {
            // Cancels just as the second answer starts.
            if (e.PropertyName == nameof(vm.Status) && vm.Status == "Question 2 of 3: writing the answer...")
                vm.CancelCommand.Execute(null);
        };

        await vm.RunCommand.ExecuteAsync(null);

        var folder = PackFolder();
        Assert.Equal("Cancelled. What was finished is saved to " + folder, vm.Status);
        Assert.False(vm.IsBusy);
        Assert.Equal(["01-answer.wav", "01-hard-words.wav", "practice.txt"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var sent = Sent();
        // Question 2 had been announced before the cancel reached its answer.
        Assert.Equal([End, "———— Practice 2/3 ————", "Q: Why Postgres?"], sent[6..]);
        var text = File.ReadAllText(Path.Combine(folder, "practice.txt")).ReplaceLineEndings("\n");
        // The pack file ends at question 2's question, with no answer after it.
        Assert.EndsWith($"A: {sent[2]}\n{sent[4]}\n\n———— Practice 2/3 ————\nQ: Why Postgres?\n", text);
    }

    [Theory]
    [InlineData("", "Backend role.", "", false, "Enter your server URL and access token in Settings")]
    [InlineData("test-token", "", " ", true, "Fill in About you and About this session")]
    [InlineData("test-token", "", "Platform team.", true, "")]
    public async Task TheNoticeWarnsOfMissingContextButOnlyAMissingServerStopsThePack(string token, string background,
        string context, bool ready, string notice)
    {
        var vm = await NewPracticeAsync(token, background, context, login: false);

        Assert.Equal((ready, ready), (vm.IsReady, vm.RunCommand.CanExecute(null)));
        Assert.Equal(ready, vm.GenerateQuestionsCommand.CanExecute(null));
        if (notice.Length == 0) Assert.Equal("", vm.Notice);
        else Assert.StartsWith(notice, vm.Notice);
        // Without a login there is no chat to send to, so the pack is only saved.
        Assert.False(vm.SendToTelegram);
        Assert.Equal("Create practice pack", vm.RunButtonText);
    }
}

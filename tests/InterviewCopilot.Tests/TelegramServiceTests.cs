/*
 * Drives TelegramService through login, listing chats, sending and logout, with a scripted
 * IUserPrompt in place of a person. The service keeps its account in files in a temporary data
 * folder. It lists chats from telegram-chats.txt and takes the code from telegram-code.txt, and
 * each send adds a tab-separated line to telegram-sent.txt. Each test reads those files back and
 * records the order of prompts to check the results.
 */
using System.Text.RegularExpressions;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using Xunit;

namespace InterviewCopilot.Tests;

/// <summary>TelegramService over the WTelegramClient stand-in, whose account lives in files in the data folder.</summary>
public sealed class TelegramServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tg-tests-").FullName;
    private readonly TelegramSettings _tg = new() { ApiId = 12345, ApiHash = "0a1b2c", Phone = "+1 555 0100" };
    /// <summary>
    /// Holds the masked flag of each prompt in order: false for the login code, true for the
    /// password.
    /// </summary>
    private readonly List<bool> _asked = new();
    // What the user types: by default the code that came in, and no password.
    private Func<bool, string?> _answer;

    public TelegramServiceTests()
    {
        // The code file is read only when the prompt comes, so it holds the code that came in. A
        // masked prompt gets null, meaning no password is typed.
        _answer = masked => masked ? null : File.ReadAllText(InDir("telegram-code.txt"));
        // Each chat line is an id, a tab and a title. The line starting with # is not a chat,
        // since only two chats come back.
        File.WriteAllLines(InDir("telegram-chats.txt"), ["# the account's chats", "-1001\tWork notes", "42\tAnswers"]);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string InDir(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Settings come through a delegate, so a test can change _tg after the service is built and
    /// the service sees the change.
    /// </summary>
    private TelegramService NewService() => new(() => _tg, new Prompt(this), _dir);

    /// <summary>
    /// Gives an empty array until the first send creates the file.
    /// </summary>
    private string[] Sent() => File.Exists(InDir("telegram-sent.txt")) ? File.ReadAllLines(InDir("telegram-sent.txt")) : [];

    private sealed class Prompt(TelegramServiceTests test) : IUserPrompt
    {
        public Task<string?> AskAsync(string title, string label, bool masked)
        {
            lock (test._asked) test._asked.Add(masked);
            return Task.FromResult(test._answer(masked));
        }
    }

    [Fact]
    public async Task Login_AsksTheCodeThenThePassword_AndTheSessionSignsInLaterWithoutAPrompt()
    {
        // The account needs a password here. The typed "my pass " keeps its trailing space and
        // must match the file's line without its break.
        File.WriteAllText(InDir("telegram-password.txt"), "my pass \n");
        var code = _answer;
        _answer = masked => masked ? "my pass " : code(false);
        var statuses = new List<ServiceStatus>();
        using (var telegram = NewService())
        {
            telegram.StatusChanged += (status, _) => statuses.Add(status);
            Assert.False(telegram.HasSessionFile);

            Assert.True(await telegram.LoginAsync());

            // The code is asked first, then the password.
            Assert.Equal([false, true], _asked);
            Assert.Equal([ServiceStatus.Connecting, ServiceStatus.Ready], statuses);
            Assert.True(telegram.IsLoggedIn);
            Assert.Equal("+1 555 0100", telegram.DisplayName);
            Assert.True(telegram.HasSessionFile);
        }

        _asked.Clear();
        // A second service on the same folder signs in from the session file without asking
        // anything.
        using var restarted = NewService();
        Assert.True(await restarted.LoginAsync());
        Assert.Empty(_asked);
        Assert.Equal(ServiceStatus.Ready, restarted.Status);
    }

    [Fact]
    public async Task CancelledPrompt_GivesFalse_AndLeavesNoSessionBehind()
    {
        // A null answer to every prompt cancels the login.
        _answer = _ => null;
        using var telegram = NewService();

        Assert.False(await telegram.LoginAsync());

        Assert.False(telegram.IsLoggedIn);
        Assert.Equal(ServiceStatus.NeedsSetup, telegram.Status);
        // The next start must not take a half-made session for a login.
        Assert.False(telegram.HasSessionFile);
    }

    [Fact]
    public async Task WrongCode_Throws_WithStatusErrorAndNoSession()
    {
        // A code that doesn't match makes LoginAsync throw, and the status becomes Error.
        _answer = _ => "00000";
        using var telegram = NewService();

        await Assert.ThrowsAnyAsync<Exception>(telegram.LoginAsync);

        Assert.Equal(ServiceStatus.Error, telegram.Status);
        Assert.False(telegram.IsLoggedIn);
        Assert.False(telegram.HasSessionFile);
    }

    [Fact]
    public async Task MissingApiHash_Throws_BeforeAnyPrompt()
    {
        // An API hash of only spaces counts as missing.
        _tg.ApiHash = " ";
        using var telegram = NewService();

        await Assert.ThrowsAsync<InvalidOperationException>(telegram.LoginAsync);

        Assert.Empty(_asked);
        Assert.Equal(ServiceStatus.NeedsSetup, telegram.Status);
        Assert.False(telegram.HasSessionFile);
    }

    [Fact]
    public async Task Chats_AreListedByTitle_AndTextAndAudioGoToTheChosenChat()
    {
        using var telegram = NewService();
        Assert.True(await telegram.LoginAsync());

        var chats = await telegram.GetChatsAsync();
        // Chats come back sorted by title, so "Answers" (42) comes before "Work notes" (-1001),
        // unlike the file order.
        Assert.Equal([new TelegramPeerInfo(42, "Answers"), new TelegramPeerInfo(-1001, "Work notes")], chats);

        await telegram.SendAsync(chats[0].Id, "Q: why?\nA: because");
        await telegram.SendAudioAsync(chats[0].Id, new byte[3000], "01-answer.wav", "audio/wav", false, 7, null);
        await telegram.SendAudioAsync(chats[1].Id, new byte[12], "02-hard-words.ogg", "audio/ogg", true, 2, "listen");

        // A text line holds peer, "text" and the text with line breaks escaped. An audio line
        // holds peer, "audio", name, byte count, duration, "voice" or "file" from the voice-note
        // flag, mime and caption, which is empty when null.
        Assert.Equal([
            "42\ttext\tQ: why?\\nA: because",
            "42\taudio\t01-answer.wav\t3000\t7\tfile\taudio/wav\t",
            "-1001\taudio\t02-hard-words.ogg\t12\t2\tvoice\taudio/ogg\tlisten",
        ], Sent());
    }

    [Fact]
    public async Task LongText_GoesAsSeveralMessagesWithinTheLimit_ThatJoinBack()
    {
        var text = string.Join("\n", Enumerable.Range(1, 700).Select(i => $"Point {i}: a line of the answer."));
        using var telegram = NewService();
        Assert.True(await telegram.LoginAsync());

        await telegram.SendAsync(42, text);

        // Regex.Unescape turns the escaped \n back into line breaks.
        var parts = Sent().Select(line => Regex.Unescape(line.Split('\t')[2])).ToList();
        Assert.True(parts.Count > 1);
        Assert.All(parts, p => Assert.InRange(p.Length, 1, TelegramService.MaxMessageLength));
        // Every part but the last ends in a line break, so cuts fall between lines and the parts
        // join back into the exact text.
        Assert.All(parts.SkipLast(1), p => Assert.EndsWith("\n", p));
        Assert.Equal(text, string.Concat(parts));
    }

    [Fact]
    public async Task Send_FindsTheChatWithoutAListingFirst_AndRefusesOneThatHasGone()
    {
        _tg.SelectedPeerId = 7;
        _tg.SelectedPeerTitle = "Old group";
        using var telegram = NewService();
        // Sending before login throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => telegram.SendAsync(42, "too early"));
        Assert.True(await telegram.LoginAsync());
        var notices = new List<string>();
        telegram.Notice += notices.Add;

        await telegram.SendAsync(42, "hello");
        // Peer 7 is missing from the chat list, so the send throws, and the notice names the saved
        // title.
        await Assert.ThrowsAsync<InvalidOperationException>(() => telegram.SendAsync(7, "lost"));

        Assert.Equal(["42\ttext\thello"], Sent());
        Assert.Contains("Old group", notices.Last());
    }

    [Fact]
    public async Task Logout_RemovesTheSessionFile_AndTheNextLoginAsksTheCodeAgain()
    {
        using var telegram = NewService();
        Assert.True(await telegram.LoginAsync());

        await telegram.LogoutAsync();

        Assert.False(telegram.HasSessionFile);
        Assert.False(telegram.IsLoggedIn);
        Assert.Equal(ServiceStatus.NeedsSetup, telegram.Status);
        _asked.Clear();
        Assert.True(await telegram.LoginAsync());
        // After logout only the code is asked again. No password prompt comes because no password
        // file exists.
        Assert.Equal([false], _asked);
    }
}

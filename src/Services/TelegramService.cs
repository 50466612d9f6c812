using System.Globalization;
using System.IO;
using InterviewCopilot.Models;
using TL;

namespace InterviewCopilot.Services;

/// <summary>
/// The user's own Telegram account (a user session, not a bot), through WTelegramClient: login, the
/// chat list, and the texts and audio forwarded to the chosen chat.
///
/// The login is kept in a session file in the data folder, so later starts sign in without a prompt.
/// The login code, and the account password where it has one, are asked through <see cref="IUserPrompt"/>.
/// </summary>
public sealed class TelegramService : IDisposable
{
    /// <summary>Telegram refuses a text message longer than this.</summary>
    internal const int MaxMessageLength = 4096;

    private const string PromptTitle = "Telegram login";

    private readonly Func<TelegramSettings> _settings;
    private readonly IUserPrompt _prompt;
    private readonly string _sessionPath;
    private readonly SemaphoreSlim _loginGate = new(1, 1);
    private WTelegram.Client? _client;
    // Replaced whole on each refresh, never changed in place, so a send can read it from any thread.
    private Dictionary<long, ChatBase> _chats = new();

    public TelegramService(Func<TelegramSettings> settings, IUserPrompt prompt, string dataDir)
    {
        _settings = settings;
        _prompt = prompt;
        _sessionPath = Path.Combine(dataDir, "telegram.session");
    }

    public event Action<ServiceStatus, string>? StatusChanged;
    public event Action<string>? Notice;

    public ServiceStatus Status { get; private set; } = ServiceStatus.NeedsSetup;
    public bool HasSessionFile => File.Exists(_sessionPath);
    public bool IsLoggedIn => _client is not null;
    public string DisplayName { get; private set; } = "";

    /// <summary>
    /// Signs in, from the session file when there is one, otherwise with the code (and password) asked
    /// of the user. False when the user cancels a prompt; a refused login throws.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        await _loginGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_client is not null) return true;
            var tg = _settings();
            // Without these the library would ask for them on a console the program does not have.
            if (tg.ApiId <= 0 || string.IsNullOrWhiteSpace(tg.ApiHash) || string.IsNullOrWhiteSpace(tg.Phone))
                throw new InvalidOperationException("Enter the Telegram api_id, api_hash and phone number first.");

            SetStatus(ServiceStatus.Connecting, "Logging in...");
            bool codeAsked = false, cancelled = false;

            string? Config(string what)
            {
                switch (what)
                {
                    case "api_id": return tg.ApiId.ToString(CultureInfo.InvariantCulture);
                    case "api_hash": return tg.ApiHash.Trim();
                    case "phone_number": return tg.Phone.Trim();
                    case "session_pathname": return _sessionPath;
                    case "verification_code":
                        codeAsked = true;
                        return Ask($"Enter the login code Telegram sent to {tg.Phone.Trim()}:", masked: false);
                    case "password":
                        return Ask("Enter your Telegram account password (two-step verification):", masked: true);
                    default: return null;
                }
            }

            // The library asks its questions synchronously, so each prompt is waited for here, on a
            // pool thread: the prompt itself goes over to the UI thread.
            string Ask(string label, bool masked)
            {
                var answer = _prompt.AskAsync(PromptTitle, label, masked).GetAwaiter().GetResult();
                if (answer is not null) return answer;
                cancelled = true;
                throw new OperationCanceledException("Telegram login cancelled.");
            }

            WTelegram.Client? client = null;
            try
            {
                var user = await Task.Run(async () =>
                {
                    client = new WTelegram.Client(Config);
                    return await client.LoginUserIfNeeded().ConfigureAwait(false);
                }).ConfigureAwait(false);
                _client = client;
                var name = $"{user.first_name} {user.last_name}".Trim();
                DisplayName = name.Length > 0 ? name : tg.Phone.Trim();
                SetStatus(ServiceStatus.Ready, "Logged in as " + DisplayName);
                return true;
            }
            catch (Exception)
            {
                client?.Dispose();
                // The library writes the session file on connecting, before any sign-in. Once a code
                // was asked that file holds no login, and left behind it would send every start into
                // a code prompt.
                if (codeAsked) File.Delete(_sessionPath);
                if (!cancelled)
                {
                    SetStatus(ServiceStatus.Error, "Login failed");
                    throw;
                }
                SetStatus(ServiceStatus.NeedsSetup, "Not logged in");
                return false;
            }
        }
        finally
        {
            _loginGate.Release();
        }
    }

    /// <summary>Signs out on Telegram's side and removes the session file, even when Telegram cannot be reached.</summary>
    public async Task LogoutAsync()
    {
        await _loginGate.WaitAsync().ConfigureAwait(false);
        var client = _client;
        _client = null;
        _chats = new();
        DisplayName = "";
        try
        {
            if (client is not null) await client.Auth_LogOut().ConfigureAwait(false);
        }
        finally
        {
            try
            {
                client?.Dispose();
                File.Delete(_sessionPath);
                SetStatus(ServiceStatus.NeedsSetup, "Not logged in");
            }
            finally { _loginGate.Release(); }
        }
    }

    /// <summary>The groups and channels the account is in, by title.</summary>
    public async Task<IReadOnlyList<TelegramPeerInfo>> GetChatsAsync()
    {
        var all = await RequireClient().Messages_GetAllChats().ConfigureAwait(false);
        // A group moved to a supergroup stays in the list, deactivated, under its old id.
        var chats = all.chats.Values.Where(c => c.IsActive).ToDictionary(c => c.ID);
        _chats = chats;

        // The chosen chat is kept by id: when it has gone, sends to it would fail until another is chosen.
        var tg = _settings();
        if (tg.SelectedPeerId is { } selected && !chats.ContainsKey(selected))
            Notice?.Invoke($"Telegram: the chat \"{tg.SelectedPeerTitle}\" is no longer in your chat list. Choose another in Settings.");

        return chats.Values.Select(c => new TelegramPeerInfo(c.ID, c.Title))
            .OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Sends a text; one longer than Telegram takes goes as several messages, in order.</summary>
    public async Task SendAsync(long peerId, string text)
    {
        var (client, chat) = await ResolveAsync(peerId).ConfigureAwait(false);
        foreach (var part in SplitMessage(text))
            await client.SendMessageAsync(chat, part).ConfigureAwait(false);
    }

    /// <summary>Uploads the audio and posts it, as a voice note when <paramref name="isVoiceNote"/>.</summary>
    public async Task SendAudioAsync(long peerId, byte[] data, string fileName, string mime, bool isVoiceNote,
        int durationSeconds, string? caption)
    {
        var (client, chat) = await ResolveAsync(peerId).ConfigureAwait(false);
        using var stream = new MemoryStream(data, writable: false);
        var file = await client.UploadFileAsync(stream, fileName).ConfigureAwait(false);
        var media = new InputMediaUploadedDocument
        {
            file = file,
            mime_type = mime,
            attributes =
            [
                new DocumentAttributeAudio
                {
                    duration = durationSeconds,
                    flags = isVoiceNote ? DocumentAttributeAudio.Flags.voice : default,
                },
                new DocumentAttributeFilename { file_name = fileName },
            ],
        };
        await client.SendMessageAsync(chat, caption ?? "", media).ConfigureAwait(false);
    }

    public void Dispose()
    {
        var client = _client;
        _client = null;
        client?.Dispose();
    }

    /// <summary>
    /// Cuts a text into messages Telegram accepts: at the last line break of each piece, else the last
    /// space, else at the limit (never between the halves of a surrogate pair). The pieces join back
    /// to the text.
    /// </summary>
    internal static IEnumerable<string> SplitMessage(string text)
    {
        for (int start = 0; start < text.Length;)
        {
            int length = Math.Min(MaxMessageLength, text.Length - start);
            if (start + length < text.Length)
            {
                int end = start + length - 1;
                int cut = text.LastIndexOf('\n', end, length);
                if (cut <= start) cut = text.LastIndexOf(' ', end, length);
                if (cut > start) length = cut + 1 - start;
                else if (char.IsHighSurrogate(text[end])) length--;
            }
            yield return text.Substring(start, length);
            start += length;
        }
    }

    private WTelegram.Client RequireClient() =>
        _client ?? throw new InvalidOperationException("Telegram is not logged in.");

    /// <summary>
    /// Telegram needs each chat's access key, which only the chat list gives: the list is asked once
    /// more when the chat is not in it yet.
    /// </summary>
    private async Task<(WTelegram.Client Client, ChatBase Chat)> ResolveAsync(long peerId)
    {
        var client = RequireClient();
        if (!_chats.ContainsKey(peerId)) await GetChatsAsync().ConfigureAwait(false);
        return _chats.TryGetValue(peerId, out var chat)
            ? (client, chat)
            : throw new InvalidOperationException("The chosen Telegram chat is not in your chat list. Choose another in Settings.");
    }

    private void SetStatus(ServiceStatus status, string text)
    {
        Status = status;
        StatusChanged?.Invoke(status, text);
    }
}

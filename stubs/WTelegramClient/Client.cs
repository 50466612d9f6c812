// Stand-in for WTelegram.Client of the WTelegramClient package (a Telegram user-account client), holding
// only the members InterviewCopilot's TelegramService calls. Nothing goes to Telegram: the account and
// its chats live in plain files in the folder of the session file (config "session_pathname"):
//
//   <session file>        written on connect ("api_id=N"), then "phone=DIGITS" once signed in;
//                         a file with a phone line resumes without any prompt.
//   telegram-code.txt     the login code "sent" at each sign-in (5 digits); config("verification_code")
//                         must give it back.
//   telegram-password.txt if present, the account has two-step verification: config("password") must
//                         equal its text (a trailing line break ignored).
//   telegram-chats.txt    the account's chats, read by Messages_GetAllChats: one per line,
//                         "<id><TAB><title>"; blank lines and lines starting with '#' skipped.
//                         No file, no chats.
//   telegram-sent.txt     every send appended as one line (UTF-8, fields split by TAB):
//                           <chat id> TAB text  TAB <text>
//                           <chat id> TAB audio TAB <file name> TAB <bytes> TAB <duration s> TAB voice|file
//                                     TAB <mime> TAB <caption>
//                         where text and caption escape '\' as \\, line feed as \n, CR as \r, tab as \t
//                         (Regex.Unescape reads them back).
//
// As Telegram does, a text over 4096 characters, an empty message, a chat not in the list and any call
// before sign-in are refused.
using System.Security.Cryptography;
using System.Text;
using TL;

namespace WTelegram;

public sealed class Client : IDisposable
{
    private const int MaxMessageLength = 4096;
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly Func<string, string?> _config;
    private readonly string _sessionPath;
    private readonly string _dir;
    private readonly object _sendLock = new();
    private User? _user;
    private bool _disposed;

    public Client(Func<string, string?> configProvider)
    {
        _config = configProvider;
        _sessionPath = Path.GetFullPath(configProvider("session_pathname") ?? "WTelegram.session");
        _dir = Path.GetDirectoryName(_sessionPath)!;
    }

    public Task<User> LoginUserIfNeeded()
    {
        CheckOpen();
        if (_user is not null) return Task.FromResult(_user);
        if (!int.TryParse(_config("api_id"), out var apiId) || apiId <= 0) throw new InvalidOperationException("API_ID_INVALID");
        if (string.IsNullOrWhiteSpace(_config("api_hash"))) throw new InvalidOperationException("API_ID_INVALID");

        var session = File.Exists(_sessionPath) ? File.ReadAllLines(_sessionPath) : [];
        if (session.Any(l => l.StartsWith("phone=", StringComparison.Ordinal)))
            return Task.FromResult(_user = new User());

        // Connecting makes the session file before any sign-in, as the real client does.
        Directory.CreateDirectory(_dir);
        File.WriteAllText(_sessionPath, $"api_id={apiId}\n", Utf8NoBom);

        var phone = new string((_config("phone_number") ?? "").Where(char.IsAsciiDigit).ToArray());
        if (phone.Length == 0) throw new InvalidOperationException("PHONE_NUMBER_INVALID");

        var code = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
        File.WriteAllText(Path.Combine(_dir, "telegram-code.txt"), code, Utf8NoBom);
        if (_config("verification_code")?.Trim() != code) throw new InvalidOperationException("PHONE_CODE_INVALID");

        var passwordFile = Path.Combine(_dir, "telegram-password.txt");
        if (File.Exists(passwordFile) && _config("password") != File.ReadAllText(passwordFile).TrimEnd('\r', '\n'))
            throw new InvalidOperationException("PASSWORD_HASH_INVALID");

        File.AppendAllText(_sessionPath, $"phone={phone}\n", Utf8NoBom);
        return Task.FromResult(_user = new User());
    }

    public Task<Messages_Chats> Messages_GetAllChats()
    {
        CheckSignedIn();
        var file = Path.Combine(_dir, "telegram-chats.txt");
        var chats = new Dictionary<long, ChatBase>();
        foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : [])
        {
            if (line.Trim().Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split('\t', 2);
            if (parts.Length < 2 || !long.TryParse(parts[0], out var id))
                throw new FormatException("telegram-chats.txt: expected \"<id><TAB><title>\", got: " + line);
            chats[id] = new Chat(id, parts[1].Trim());
        }
        return Task.FromResult(new Messages_Chats { chats = chats });
    }

    public async Task<InputFileBase> UploadFileAsync(Stream stream, string filename)
    {
        CheckSignedIn();
        var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return new InputFileBase(filename, buffer.Length);
    }

    public async Task SendMessageAsync(InputPeer peer, string? text, InputMedia? media = null)
    {
        CheckSignedIn();
        text ??= "";
        if (text.Length > MaxMessageLength) throw new InvalidOperationException("MESSAGE_TOO_LONG");
        if (media is null && text.Trim().Length == 0) throw new InvalidOperationException("MESSAGE_EMPTY");
        if (!(await Messages_GetAllChats()).chats.ContainsKey(peer.Id)) throw new InvalidOperationException("PEER_ID_INVALID");

        string line = media switch
        {
            null => $"{peer.Id}\ttext\t{Escape(text)}",
            InputMediaUploadedDocument doc => AudioLine(peer.Id, doc, text),
            _ => throw new NotSupportedException(media.GetType().Name),
        };
        lock (_sendLock)
            File.AppendAllText(Path.Combine(_dir, "telegram-sent.txt"), line + "\n", Utf8NoBom);
    }

    public Task Auth_LogOut()
    {
        CheckSignedIn();
        _user = null;
        // The key is dropped on the server's side: what stays on disk no longer signs anybody in.
        File.WriteAllLines(_sessionPath, File.ReadAllLines(_sessionPath).Where(l => !l.StartsWith("phone=", StringComparison.Ordinal)));
        return Task.CompletedTask;
    }

    public void Dispose() => _disposed = true;

    private static string AudioLine(long peer, InputMediaUploadedDocument doc, string caption)
    {
        var audio = doc.attributes?.OfType<DocumentAttributeAudio>().FirstOrDefault();
        var name = doc.attributes?.OfType<DocumentAttributeFilename>().FirstOrDefault()?.file_name ?? doc.file.Name;
        var kind = audio is not null && audio.flags.HasFlag(DocumentAttributeAudio.Flags.voice) ? "voice" : "file";
        return $"{peer}\taudio\t{name}\t{doc.file.Length}\t{audio?.duration ?? 0}\t{kind}\t{doc.mime_type}\t{Escape(caption)}";
    }

    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    private void CheckOpen() => ObjectDisposedException.ThrowIf(_disposed, this);

    private void CheckSignedIn()
    {
        CheckOpen();
        if (_user is null) throw new InvalidOperationException("AUTH_KEY_UNREGISTERED");
    }
}

using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// Records each Start-to-End run as one readable folder under sessions/, so a run can be studied
/// afterwards.
///
///   sessions/2026-03-14 18-42 - Example Title/
///       session.json      title, started/ended, the Background facts and Session instructions used,
///                         loaded knowledge, and counts
///       transcript.txt    the interviewer/you conversation, one line per entry,
///                         an amended fragment overwritten in place
///       responses.txt     the AI answers, numbered, each tagged when it was sent to Telegram
///       summary.txt       the conversation summary, overwritten with the latest version
/// </summary>
public sealed class SessionRecorder
{
    /// <summary>
    /// The root is fetched through this function on every use, so a changed location applies to the
    /// next listing or Start without rebuilding the recorder.
    /// </summary>
    private readonly Func<string> _rootDir;

    public SessionRecorder(Func<string> rootDir) => _rootDir = rootDir;

    /// <summary>
    /// Where finished sessions live. Under a source checkout (a folder holding the .sln) they go in
    /// a folder at the repo root, so they survive a rebuild and live next to the code; in an
    /// install the sln is absent and they go to the app's data folder (SettingsService.Dir).
    /// </summary>
    public static string DefaultRootDir()
    {
        // Walks up from the executable's folder through every parent, so a build output nested at
        // any depth still finds the solution file.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "InterviewCopilot.sln")))
                return Path.Combine(d.FullName, "sessions");
        // Reached when no ancestor holds the solution file.
        return Path.Combine(SettingsService.Dir, "sessions");
    }

    /// <summary>
    /// Non-null exactly while a session is open; every write method returns without effect when it
    /// is null.
    /// </summary>
    public SessionInfo? Current { get; private set; }
    public bool IsActive => Current != null;

    /// <summary>The folder sessions go in, as supplied by the owner.</summary>
    public string RootDir => _rootDir();

    public IReadOnlyList<SessionInfo> ListSessions()
    {
        var root = RootDir;
        var found = new List<SessionInfo>();
        if (!Directory.Exists(root)) return found;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var meta = Path.Combine(dir, "session.json");
            if (!File.Exists(meta)) continue;
            // A session.json that cannot be read or parsed is skipped, so one damaged folder never
            // hides the rest of the history.
            try
            {
                var info = JsonSerializer.Deserialize<SessionInfo>(File.ReadAllText(meta));
                if (info == null) continue;
                // The live path is used, so a renamed or moved folder still opens correctly.
                info.Folder = dir;
                // An explicit null Context in the file would otherwise reach the Has* properties
                // and DisplayTitle.
                info.Context ??= new ReferenceData();
                found.Add(info);
            }
            catch { }
        }
        // Newest first.
        return found.OrderByDescending(s => s.StartedAt).ToList();
    }

    /// <summary>
    /// Valid only while a session is open, because these dereference Current.
    /// </summary>
    private string TranscriptPath => Path.Combine(Current!.Folder, "transcript.txt");
    private string ResponsesPath => Path.Combine(Current!.Folder, "responses.txt");

    public SessionInfo Start(string title, ReferenceData context)
    {
        // Starting over an open session ends it first, so its files get their closing lines.
        if (Current != null) End();
        var now = DateTime.Now;
        var clean = Sanitize(title);
        var root = RootDir;
        Directory.CreateDirectory(root);
        // For example "2026-03-14 18-42 - Example Title"; the clock is read once so folder name,
        // StartedAt and headers agree.
        var folder = Path.Combine(root, $"{now:yyyy-MM-dd HH-mm} - {clean}");
        // A second start in the same minute with the same title becomes "... (2)", then "(3)",
        // never reusing an existing folder.
        for (var n = 2; Directory.Exists(folder); n++) folder = Path.Combine(root, $"{now:yyyy-MM-dd HH-mm} - {clean} ({n})");
        Directory.CreateDirectory(folder);
        Current = new SessionInfo
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Title = string.IsNullOrWhiteSpace(title) ? "Session" : title.Trim(),
            StartedAt = now,
            Folder = folder,
            Context = Clone(context)
        };
        // Trailing blank line separates the header from the first caption.
        File.WriteAllText(TranscriptPath, $"==== {Current.Title} ====\r\nStarted: {now:yyyy-MM-dd HH:mm:ss}\r\n\r\n", Utf8NoBom);
        // No blank line here because each response block begins with its own line break.
        File.WriteAllText(ResponsesPath, $"==== {Current.Title} ====\r\nStarted: {now:yyyy-MM-dd HH:mm:ss}\r\n", Utf8NoBom);
        // Forgets the previous session's last line, so an amend can never truncate this new file
        // at a stale offset.
        _lastLine = null;
        // Written at once, so the folder shows in history even if End is never reached.
        WriteMeta();
        return Current;
    }

    /// <summary>The user changed Background or Instructions mid-session; keep meta truthful.</summary>
    public void UpdateContext(ReferenceData context)
    {
        if (Current == null) return;
        Current.Context = Clone(context);
        WriteMeta();
    }

    /// <summary>Knowledge load may complete after Start; record it when it lands.</summary>
    public void SetKnowledge(IEnumerable<string> descriptions, int tokens)
    {
        if (Current == null) return;
        Current.Knowledge = descriptions.ToList();
        Current.KnowledgeTokens = tokens;
        WriteMeta();
    }

    /// <summary>
    /// Appends one caption line and advances <see cref="SessionInfo.LineCount"/>.
    /// </summary>
    public void AppendLine(TranscriptLine line)
    {
        if (Current == null) return;
        // FileShare.Read lets the transcript be opened for viewing while it is being written.
        using (var fs = new FileStream(TranscriptPath, FileMode.Append, FileAccess.Write, FileShare.Read))
        {
            // Capture the offset, so a later AmendLine truncates exactly this line.
            _lastLineOffset = fs.Position;
            var bytes = Utf8NoBom.GetBytes(line.Display + "\r\n");
            fs.Write(bytes, 0, bytes.Length);
        }
        _lastLine = line;
        // The new count reaches session.json only at the next WriteMeta.
        Current.LineCount++;
    }

    private TranscriptLine? _lastLine;
    private long _lastLineOffset;

    /// <summary>
    /// Replaces a fragment that amended in place. On disk the only fragment that can still change
    /// is the most recent one, because it is the last thing written, so the file is rewritten only
    /// when `old` is still the last line and appended as its own entry otherwise.
    /// </summary>
    public void AmendLine(TranscriptLine old, TranscriptLine updated)
    {
        if (Current == null) return;
        // Matched with Equals, not reference identity.
        if (_lastLine == null || !_lastLine.Equals(old)) { AppendLine(updated); return; }
        // Only the most recent line is rewritten; everything before the saved offset stays
        // untouched.
        using (var fs = new FileStream(TranscriptPath, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
            // Cutting at the saved offset drops the old line whatever its length, so a shorter
            // replacement leaves no leftover bytes.
            fs.SetLength(_lastLineOffset);
            fs.Position = _lastLineOffset;
            var bytes = Utf8NoBom.GetBytes(updated.Display + "\r\n");
            fs.Write(bytes, 0, bytes.Length);
        }
        // LineCount stays the same because one line was replaced, not added.
        _lastLine = updated;
    }

    // ---- screenshots ---------------------------------------------------------

    /// <summary>The saved screenshots for a session, oldest first. Empty when there are none.</summary>
    public static IReadOnlyList<string> ScreenshotFiles(string sessionFolder)
    {
        var dir = Path.Combine(sessionFolder, "screenshots");
        if (string.IsNullOrWhiteSpace(sessionFolder) || !Directory.Exists(dir)) return Array.Empty<string>();
        try
        {
            // Write times are compared in whole seconds so shots from the same second fall back to
            // name order.
            return new DirectoryInfo(dir).GetFiles("*.png")
                .OrderBy(f => f.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerSecond)
                .ThenBy(f => ShotOrder(f.Name).Base, StringComparer.Ordinal)
                .ThenBy(f => ShotOrder(f.Name).Number).Select(f => f.FullName).ToList();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>Name components used when two shots land in the same second.</summary>
    private static (string Base, int Number) ShotOrder(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var m = System.Text.RegularExpressions.Regex.Match(name, @"^(.*) \((\d+)\)$");
        // "18-42-07" gives ("18-42-07", 1) and "18-42-07 (3)" gives ("18-42-07", 3), so the
        // unsuffixed shot sorts first and (10) sorts after (9) numerically.
        return m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (name, 1);
    }

    /// <summary>Display form of a screenshot's file name, in local wall-clock time.</summary>
    public static string ScreenshotTime(string path)
        => Path.GetFileNameWithoutExtension(path).Replace('-', ':');

    /// <summary>
    /// Writes one screenshot and returns its file name (not a path), or null with nothing on disk
    /// when there is no active session. Named by wall-clock time; a
    /// same-second press is possible, so a collision gets a " (2)" Explorer style suffix rather than
    /// overwriting.
    /// </summary>
    public string? SaveScreenshot(byte[] png)
    {
        if (Current == null) return null;
        string dir = Path.Combine(Current.Folder, "screenshots");
        Directory.CreateDirectory(dir);
        // Hyphens instead of colons because ':' is not allowed in Windows file names;
        // ScreenshotTime turns them back.
        string stamp = DateTime.Now.ToString("HH-mm-ss"), name = stamp + ".png";
        for (int n = 2; File.Exists(Path.Combine(dir, name)); n++) name = $"{stamp} ({n}).png";
        File.WriteAllBytes(Path.Combine(dir, name), png);
        return name;
    }

    /// <summary>The caption stream before any normalising, from the recognizer, so a transcript
    /// problem can be reproduced by replaying it.</summary>
    public void AppendRawCaption(string raw)
    {
        // Read once, so every use below refers to the same session.
        var session = Current;
        if (session == null) return;
        // Line breaks inside a caption are escaped so each caption stays on exactly one log line.
        var r = raw.Replace("\r", "\\r").Replace("\n", "\\n");
        File.AppendAllText(Path.Combine(session.Folder, "captions_raw.log"),
            $"[{DateTime.Now:HH:mm:ss.fff}] {r}\r\n", Utf8NoBom);
    }

    public void AppendResponse(string response)
    {
        if (Current == null) return;
        // Responses are numbered from 1 in the order they were recorded.
        Current.ResponseCount++;
        File.AppendAllText(ResponsesPath,
            $"\r\n---- {DateTime.Now:HH:mm:ss} Response #{Current.ResponseCount} ----\r\n{response.Trim()}\r\n", Utf8NoBom);
        WriteMeta();
    }

    /// <summary>
    /// One part as it was actually sent, with what the Humanizer did to it alongside. Counts the
    /// words used against the session's total.
    /// </summary>
    public void AppendHumanized(HumanizeOutcome outcome)
    {
        if (Current == null) return;
        // Words are counted whether or not the part came back humanized.
        Current.HumanizerWordsUsed += outcome.WordsUsed;
        var line = outcome.Humanized
            ? $"---- {DateTime.Now:HH:mm:ss} Humanized part in {outcome.Seconds:0.0} s, {outcome.WordsUsed} words used" +
              (outcome.Score is int score ? $", human score {score}" : "") + " ----\r\n" + outcome.Text + "\r\n"
            : $"---- {DateTime.Now:HH:mm:ss} Part sent as written ({outcome.Problem})" +
              (outcome.Seconds > 0 ? $" after {outcome.Seconds:0.0} s" : "") + " ----\r\n" + outcome.Text + "\r\n";
        File.AppendAllText(ResponsesPath, line, Utf8NoBom);
        WriteMeta();
    }

    public void AppendSent(string target)
    {
        if (Current == null) return;
        Current.SentCount++;
        File.AppendAllText(ResponsesPath,
            $"---- {DateTime.Now:HH:mm:ss} Sent to Telegram: {target} ----\r\n", Utf8NoBom);
        WriteMeta();
    }

    public void WriteSummary(string summary)
    {
        if (Current == null) return;
        // Overwritten on each call; only the latest summary is kept.
        File.WriteAllText(Path.Combine(Current.Folder, "summary.txt"),
            $"Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n{summary.Trim()}\r\n", Utf8NoBom);
    }

    /// <summary>Closes the session and returns its folder (null when nothing was active).</summary>
    public string? End()
    {
        if (Current == null) return null;
        // The end time goes into both text files and the metadata before Current is cleared,
        // because the paths depend on it.
        Current.EndedAt = DateTime.Now;
        File.AppendAllText(TranscriptPath, $"\r\nEnded: {Current.EndedAt:yyyy-MM-dd HH:mm:ss}\r\n", Utf8NoBom);
        File.AppendAllText(ResponsesPath, $"\r\nEnded: {Current.EndedAt:yyyy-MM-dd HH:mm:ss}\r\n", Utf8NoBom);
        WriteMeta();
        var folder = Current.Folder;
        Current = null;
        return folder;
    }

    private void WriteMeta()
    {
        if (Current == null) return;
        File.WriteAllText(Path.Combine(Current.Folder, "session.json"),
            JsonSerializer.Serialize(Current, JsonOptions), Utf8NoBom);
    }

    /// <summary>
    /// A separate copy, so later changes to the caller's object do not alter what this session
    /// recorded.
    /// </summary>
    private static ReferenceData Clone(ReferenceData r) => new()
    {
        Background = r.Background,
        SessionContext = r.SessionContext,
        Instructions = r.Instructions
    };

    internal static string Sanitize(string title)
    {
        var s = (title ?? "").Trim();
        if (s.Length == 0) return "Session";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        // Each character invalid in a file name becomes '-', so "a/b: c" becomes "a-b- c".
        foreach (var c in s) sb.Append(invalid.Contains(c) ? '-' : c);
        // Trailing dots are removed because Windows drops them from folder names.
        var result = sb.ToString().Trim().TrimEnd('.');
        // Capped at 60 characters; the trim keeps the cut from ending in a space.
        if (result.Length > 60) result = result[..60].TrimEnd();
        return result.Length > 0 ? result : "Session";
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Written without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// The recorder's read face: one entry in the session history. Plain data plus derived display
    /// strings; the History view renders from these without going near the filesystem again.
    /// </summary>
    public sealed class SessionInfo
    {
        /// <summary>Stable id of the run.</summary>
        public string SessionId { get; set; } = "";
        public string Title { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        /// <summary>The session's absolute folder. Set from the live path on List, not from the file.</summary>
        public string Folder { get; set; } = "";
        /// <summary>The Background and Session instructions in force for this session.</summary>
        public ReferenceData Context { get; set; } = new();
        /// <summary>Loaded knowledge: short descriptions only, contents are never persisted.</summary>
        public List<string> Knowledge { get; set; } = new();
        public int KnowledgeTokens { get; set; }
        public int LineCount { get; set; }
        public int ResponseCount { get; set; }
        public int SentCount { get; set; }
        /// <summary>Words used by the Humanizer across the whole session.</summary>
        public int HumanizerWordsUsed { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string When => StartedAt.ToString("MMM d, yyyy  HH:mm");

        [System.Text.Json.Serialization.JsonIgnore]
        public string Stats => $"{Count(LineCount, "line")} · {Count(ResponseCount, "answer")}";

        /// <summary>Title as recorded; for an untitled session, the opening of the Session context.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayTitle
        {
            get
            {
                // "Session" is what Start stores for a blank title, so it counts as untitled here.
                if (!string.IsNullOrWhiteSpace(Title) && Title != "Session") return Title.Trim();
                var first = (Context.SessionContext ?? "").Split('\n')
                    .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                if (first == null) return "Untitled session";
                // A longer line is cut to 69 characters plus an ellipsis, 70 in total.
                return first.Length > 70 ? first[..69].TrimEnd() + "…" : first;
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsEmpty => LineCount == 0 && ResponseCount == 0;

        /// <summary>
        /// 1 gives "1 line", 0 or 2 give "0 lines" or "2 lines".
        /// </summary>
        private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasBackground => !string.IsNullOrWhiteSpace(Context.Background);
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasSessionContext => !string.IsNullOrWhiteSpace(Context.SessionContext);
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasInstructions => !string.IsNullOrWhiteSpace(Context.Instructions);
    }
}

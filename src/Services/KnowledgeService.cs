using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// The knowledge library: your own documents the AI uses to ground answers. Files are copied into the data folder, and their
/// extracted text is cached next to them, so nothing depends on the original still being there.
/// </summary>
public sealed class KnowledgeService
{
    private readonly string _dir;
    private readonly string _libraryPath;

    public KnowledgeLibrary Library { get; private set; } = new();

    public KnowledgeService(string dataDir)
    {
        _dir = Path.Combine(dataDir, "knowledge");
        _libraryPath = Path.Combine(_dir, "library.json");
    }

    public void Load()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "files"));
        Directory.CreateDirectory(Path.Combine(_dir, "text"));
        // A missing or unreadable library.json starts an empty library instead of failing the
        // load; copied and cached files on disk are left where they are.
        try
        {
            if (File.Exists(_libraryPath))
                Library = JsonSerializer.Deserialize<KnowledgeLibrary>(File.ReadAllText(_libraryPath), JsonOptions) ?? new KnowledgeLibrary();
        }
        catch { Library = new KnowledgeLibrary(); }

        // Drop entries whose cached text has vanished (deleted on disk).
        Library.Files.RemoveAll(f => !File.Exists(f.TextPath));
    }

    public void Save()
    {
        Directory.CreateDirectory(_dir);
        // Writing to a temp file and then moving it over means an interrupted write leaves the
        // previous library.json whole.
        var tmp = _libraryPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Library, JsonOptions), Utf8NoBom);
        File.Move(tmp, _libraryPath, overwrite: true);
    }

    /// <summary>
    /// Copies a file into the library and caches its extracted text. Throws for unsupported types or unreadable files;
    /// binary formats that yield no text are kept but flagged with a warning.
    /// </summary>
    public KnowledgeFile Add(string sourcePath)
    {
        if (!TextExtractor.IsSupported(sourcePath))
            throw new NotSupportedException(Path.GetFileName(sourcePath) + ": unsupported type. Use txt, md, html, pdf or docx.");

        // Text is extracted before anything is copied, so a file that fails to read throws before
        // it touches the folder or the library.
        var text = TextExtractor.Extract(sourcePath);
        var entry = new KnowledgeFile { Name = Path.GetFileName(sourcePath), Bytes = new FileInfo(sourcePath).Length };
        // The Id prefix keeps two documents with the same file name from overwriting each other's
        // stored copy.
        entry.StoredPath = Path.Combine(_dir, "files", entry.Id + "_" + entry.Name);
        entry.TextPath = Path.Combine(_dir, "text", entry.Id + ".txt");

        File.Copy(sourcePath, entry.StoredPath, overwrite: true);
        File.WriteAllText(entry.TextPath, text, Utf8NoBom);
        entry.Tokens = ContextBuilder.EstimateTokens(text);
        // Under 20 estimated tokens counts as empty; a warned entry stays listed but IncludedFiles
        // leaves it out of the prompt.
        if (entry.Tokens < 20)
            entry.Warning = "No readable text found (a scanned PDF or an empty file). It will add nothing to the knowledge.";

        Library.Files.Add(entry);
        Save();
        return entry;
    }

    public void Remove(string id)
    {
        var entry = Library.Files.FirstOrDefault(f => f.Id == id);
        if (entry is null) return;
        Library.Files.Remove(entry);
        TryDelete(entry.StoredPath);
        TryDelete(entry.TextPath);
        Save();
    }

    /// <summary>The files that actually go into the prompt: included and empty-free.</summary>
    public IReadOnlyList<KnowledgeFile> IncludedFiles() => Library.Files.Where(f => f.Included && f.Warning is null).ToList();

    public int IncludedTokens() => IncludedFiles().Sum(f => f.Tokens);

    /// <summary>
    /// Identifies the current set of included documents (and their sizes), so a condensed digest built for one selection is
    /// never silently used with another.
    /// </summary>
    public string SelectionKey()
    {
        // Ordering by Id makes the key independent of list order, and the token count changes it
        // when the same entry's text differs; "a:120|b:40" hashes to 64 hex chars, of which the
        // first 16 are kept.
        var parts = IncludedFiles().OrderBy(f => f.Id).Select(f => f.Id + ":" + f.Tokens);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).Substring(0, 16);
    }

    /// <summary>
    /// A digest built for another selection is kept on disk but ignored until the selection matches
    /// again or it is regenerated.
    /// </summary>
    public bool CondensedIsCurrent() =>
        Library.UseCondensed && File.Exists(Library.CondensedTextPath) && Library.CondensedForKey == SelectionKey();

    public int EffectiveTokens() => CondensedIsCurrent() ? Library.CondensedTokens : IncludedTokens();

    /// <summary>
    /// The text that actually gets sent: the condensed digest when a current one exists, otherwise the raw included documents.
    /// </summary>
    public string BuildKnowledgeText()
    {
        if (CondensedIsCurrent()) return File.ReadAllText(Library.CondensedTextPath).Trim();
        var included = IncludedFiles();
        if (included.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var f in included)
        {
            sb.Append("### ").AppendLine(f.Name);
            sb.AppendLine(File.ReadAllText(f.TextPath).Trim());
            sb.AppendLine();
        }
        return sb.ToString().Trim();
    }

    /// <summary>The raw, unrendered text of the included documents, used as input when generating a new condensed digest.</summary>
    public string RawIncludedText()
    {
        var sb = new StringBuilder();
        foreach (var f in IncludedFiles())
        {
            sb.Append("### ").AppendLine(f.Name);
            sb.AppendLine(File.ReadAllText(f.TextPath).Trim());
            sb.AppendLine();
        }
        return sb.ToString().Trim();
    }

    public void StoreCondensed(string digest)
    {
        Directory.CreateDirectory(_dir);
        // The path is fixed, so each new digest replaces the previous one.
        Library.CondensedTextPath = Path.Combine(_dir, "condensed.txt");
        File.WriteAllText(Library.CondensedTextPath, digest.Trim(), Utf8NoBom);
        Library.CondensedTokens = ContextBuilder.EstimateTokens(digest);
        Library.CondensedForKey = SelectionKey();
        Library.UseCondensed = true;
        Save();
    }

    public void ClearCondensed()
    {
        Library.UseCondensed = false;
        Library.CondensedForKey = "";
        Library.CondensedTokens = 0;
        // The file is deleted before its path is cleared, because TryDelete needs the path.
        TryDelete(Library.CondensedTextPath);
        Library.CondensedTextPath = "";
        Save();
    }

    private static void TryDelete(string? path)
    {
        // A locked or already missing file never stops Remove or ClearCondensed from saving the
        // library.
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly UTF8Encoding Utf8NoBom = new(false);
}

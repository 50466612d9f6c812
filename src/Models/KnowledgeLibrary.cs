namespace InterviewCopilot.Models;

/// <summary>A reference file in the knowledge library, kept as uploaded and as extracted text.</summary>
public sealed class KnowledgeFile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";

    /// <summary>The file as uploaded, copied for safekeeping.</summary>
    public string StoredPath { get; set; } = "";

    /// <summary>The extracted plain text; everything downstream reads this.</summary>
    public string TextPath { get; set; } = "";

    public long Bytes { get; set; }

    /// <summary>Tokens in the extracted text.</summary>
    public int Tokens { get; set; }

    /// <summary>Added to the prompts, or left in the library but switched out. Adding a file and
    /// deploying it are two different decisions.</summary>
    public bool Included { get; set; } = true;

    /// <summary>The problem found reading the file, shown where the file is listed.</summary>
    public string? Warning { get; set; }

    public DateTime AddedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// Background knowledge files, with an optional condensed version and the key it was made for.
/// </summary>
public sealed class KnowledgeLibrary
{
    public List<KnowledgeFile> Files { get; set; } = [];
    public bool UseCondensed { get; set; }
    public string CondensedTextPath { get; set; } = "";
    public int CondensedTokens { get; set; }
    public string CondensedForKey { get; set; } = "";
}

/*
 * Exercises KnowledgeService over a fresh temporary folder per test. Each test makes txt, md,
 * html, pdf or docx files in an "in" subfolder, adds them, and checks the plain text, headings and
 * token counts the service builds for the prompt. The tests also cover how including, excluding,
 * removing and a stored condensed digest change that text, and that all of it survives reloading
 * from the same folder.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using InterviewCopilot.Services;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace InterviewCopilot.Tests;

public sealed class KnowledgeServiceTests : IDisposable
{
    /// <summary>
    /// Long enough to be added without a warning, unlike the two-character "hi" used later.
    /// </summary>
    private const string Notes = "Built a payments ledger on Kafka and Postgres that served two million users a day with no lost events.";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ic-kn-" + Guid.NewGuid().ToString("N"));
    private readonly KnowledgeService _k;

    public KnowledgeServiceTests()
    {
        _k = new KnowledgeService(_dir);
        // Load runs before each test, as the service needs it before adding files.
        _k.Load();
    }

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>Writes <paramref name="text"/> as a file of the type its name says.</summary>
    private string Make(string name, string text = Notes)
    {
        // Source files go under "in", apart from the service's own "knowledge" folder, so the
        // refusal test can count what the service stored.
        var path = Path.Combine(_dir, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        switch (Path.GetExtension(name))
        {
            case ".pdf":
                var pdf = new PdfDocumentBuilder();
                var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
                // One line of Helvetica text at size 8 on an A4 page, enough for the text to be
                // extracted back.
                pdf.AddPage(PageSize.A4).AddText(text, 8, new PdfPoint(20, 700), font);
                File.WriteAllBytes(path, pdf.Build());
                break;
            case ".docx":
                using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                    doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
                break;
            case ".html":
                // The style, the script and the &amp; entity check that the extracted text keeps
                // only the visible words, decoded.
                File.WriteAllText(path, $"<html><head><style>p {{ color: red }}</style><script>var secret = 1;</script></head><body><p>{text} &amp; co</p></body></html>");
                break;
            default:
                File.WriteAllText(path, text);
                break;
        }
        return path;
    }

    [Theory]
    [InlineData("notes.txt")]
    [InlineData("notes.html")]
    [InlineData("notes.pdf")]
    [InlineData("notes.docx")]
    public void Each_supported_type_is_added_as_its_plain_text(string name)
    {
        var entry = _k.Add(Make(name));

        Assert.Null(entry.Warning);
        Assert.True(File.Exists(entry.StoredPath));
        var text = _k.BuildKnowledgeText();
        // Each file contributes a "### <name>" heading line followed by its text; line endings are
        // normalised so the check holds on any platform.
        Assert.StartsWith("### " + name + "\n", text.ReplaceLineEndings("\n"));
        Assert.Contains("Kafka", text);
        Assert.DoesNotContain("secret", text);
        Assert.DoesNotContain("<", text);
        Assert.DoesNotContain("&amp;", text);
        // The reported token count is the estimate for the stored text file, not for the original
        // file.
        Assert.Equal(ContextBuilder.EstimateTokens(File.ReadAllText(entry.TextPath)), _k.IncludedTokens());
    }

    [Fact]
    public void An_unsupported_or_unreadable_file_is_refused_and_leaves_nothing_behind()
    {
        var ex = Assert.Throws<NotSupportedException>(() => _k.Add(Make("tool.exe")));
        Assert.Contains("Use txt, md, html, pdf or docx", ex.Message);
        File.WriteAllText(Path.Combine(_dir, "in", "broken.pdf"), "not a pdf at all");
        // A .pdf that is not a real PDF fails while being read, not by its extension.
        Assert.ThrowsAny<Exception>(() => _k.Add(Path.Combine(_dir, "in", "broken.pdf")));

        Assert.Empty(_k.Library.Files);
        // Neither refusal leaves an entry in the library or a stored copy in knowledge/files.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "knowledge", "files")));
    }

    [Fact]
    public void Include_exclude_and_remove_decide_what_the_prompt_gets()
    {
        var a = _k.Add(Make("a.txt"));
        var b = _k.Add(Make("b.md", "Led the move of twelve services to Kubernetes over a single quarter without downtime."));
        var empty = _k.Add(Make("empty.txt", "hi"));
        // Too little text gives a warning, and that file is left out of the included files.
        Assert.NotNull(empty.Warning);
        Assert.Equal([a, b], _k.IncludedFiles());

        b.Included = false;
        // Save persists the Included flag, which the reload below relies on.
        _k.Save();
        // With only a.txt included, the text is its heading, a newline and its contents.
        Assert.Equal($"### a.txt{Environment.NewLine}{Notes}", _k.BuildKnowledgeText());
        Assert.Equal(a.Tokens, _k.IncludedTokens());

        // Remove deletes both the stored copy and the extracted text.
        _k.Remove(a.Id);
        Assert.False(File.Exists(a.StoredPath) || File.Exists(a.TextPath));
        var reloaded = new KnowledgeService(_dir);
        reloaded.Load();
        // After reloading, the remaining files keep their order and b keeps Included = false, so
        // no file contributes and the text is empty.
        Assert.Equal(["b.md", "empty.txt"], reloaded.Library.Files.Select(f => f.Name));
        Assert.False(reloaded.Library.Files[0].Included);
        Assert.Equal("", reloaded.BuildKnowledgeText());
    }

    [Fact]
    public void A_condensed_digest_is_used_only_while_its_selection_stands()
    {
        var a = _k.Add(Make("a.txt"));
        var b = _k.Add(Make("b.txt", Notes + " Again."));
        // The digest is trimmed when stored, and it replaces the per-file text while it is
        // current.
        _k.StoreCondensed("  digest of both  ");
        Assert.Equal("digest of both", _k.BuildKnowledgeText());
        Assert.Equal(_k.Library.CondensedTokens, _k.EffectiveTokens());

        // Changing the selection makes the digest stale without deleting it, and the text and
        // tokens fall back to the included files.
        b.Included = false;
        Assert.False(_k.CondensedIsCurrent());
        Assert.StartsWith("### a.txt", _k.BuildKnowledgeText());
        Assert.Equal(a.Tokens, _k.EffectiveTokens());

        b.Included = true;
        var reloaded = new KnowledgeService(_dir);
        reloaded.Load();
        // A fresh service loaded from the same folder uses the digest again, so the digest and the
        // selection it was made for are kept on disk.
        Assert.Equal("digest of both", reloaded.BuildKnowledgeText());

        var digest = reloaded.Library.CondensedTextPath;
        reloaded.ClearCondensed();
        // Clearing the digest deletes its file, and the text returns to the per-file form.
        Assert.False(File.Exists(digest));
        Assert.StartsWith("### a.txt", reloaded.BuildKnowledgeText());
    }
}

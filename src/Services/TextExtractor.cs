using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;

namespace InterviewCopilot.Services;

/// <summary>
/// Reads the plain text out of the document types the knowledge library accepts: txt, md, html, pdf and docx.
/// </summary>
public static class TextExtractor
{
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".html", ".htm", ".pdf", ".docx",
    };

    // Scripts and styles hold code, not prose, so their whole content goes along with the tags.
    private static readonly Regex ScriptOrStyle = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Comment = new(@"<!--.*?-->", RegexOptions.Singleline);
    // Block-level tags end a line, so paragraphs and list items do not run together.
    private static readonly Regex BlockBreak = new(@"<(br|/p|/div|/li|/h[1-6]|/tr|/title)\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new(@"<[^>]+>");
    private static readonly Regex Spaces = new(@"[ \t\f\v]+");
    private static readonly Regex BlankLines = new(@"\n\s*\n\s*\n+");

    public static bool IsSupported(string path) => Supported.Contains(Path.GetExtension(path));

    /// <summary>Extracts the text; throws when the file cannot be read as its type.</summary>
    public static string Extract(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".txt" or ".md" => File.ReadAllText(path),
            ".html" or ".htm" => FromHtml(File.ReadAllText(path)),
            ".pdf" => FromPdf(path),
            ".docx" => FromDocx(path),
            _ => throw new NotSupportedException(Path.GetFileName(path) + ": unsupported type."),
        };
    }

    private static string FromHtml(string html)
    {
        var text = ScriptOrStyle.Replace(html, " ");
        text = Comment.Replace(text, " ");
        text = BlockBreak.Replace(text, "\n");
        text = Tag.Replace(text, " ");
        // Entities are decoded after the tags are gone, so an escaped "&lt;" stays text.
        text = WebUtility.HtmlDecode(text);
        text = Spaces.Replace(text, " ");
        text = string.Join("\n", text.Split('\n').Select(l => l.Trim()));
        return BlankLines.Replace(text, "\n\n").Trim();
    }

    private static string FromPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            text.AppendLine(page.Text);
        }
        return text.ToString().Trim();
    }

    private static string FromDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body
            ?? throw new InvalidDataException(Path.GetFileName(path) + ": the document has no body.");
        // One line per paragraph keeps the document's structure readable.
        var paragraphs = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText);
        return string.Join("\n", paragraphs).Trim();
    }
}

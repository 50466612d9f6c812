// Stands in for the language model and the humanizer behind the program's server: each reply is
// plain text work on the request's own sections ("## Title" blocks), with no model behind it.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InterviewServer;

/// <summary>What a chat request carried: its "## Title" sections, and the size of each picture.</summary>
internal sealed class Prompt
{
    private readonly Dictionary<string, string> _sections = new(StringComparer.OrdinalIgnoreCase);

    public List<int> ImageBytes { get; } = [];

    public string this[string title] => _sections.TryGetValue(title, out var text) ? text : "";

    public static Prompt Read(JsonNode? messages)
    {
        var prompt = new Prompt();
        foreach (var message in messages as JsonArray ?? [])
        {
            var content = message?["content"];
            if (content is JsonValue) prompt.Add((string?)content);
            foreach (var part in content as JsonArray ?? [])
            {
                if ((string?)part?["type"] == "text") prompt.Add((string?)part["text"]);
                else if ((string?)part?["image_url"]?["url"] is { } url) prompt.ImageBytes.Add(DataBytes(url));
            }
        }
        return prompt;
    }

    // A section runs from its "## Title" line to the next one.
    private void Add(string? text)
    {
        string? title = null;
        var body = new StringBuilder();
        foreach (var line in (text ?? "").Split('\n'))
        {
            if (!line.StartsWith("## ", StringComparison.Ordinal)) { body.AppendLine(line); continue; }
            Keep();
            title = line[3..].Trim();
        }
        Keep();

        void Keep()
        {
            if (title is not null) _sections[title] = body.ToString().Trim();
            body.Clear();
        }
    }

    private static int DataBytes(string url)
    {
        try { return Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]).Length; }
        catch (FormatException) { return 0; }
    }
}

/// <summary>The replies, each drawn from the text it was sent.</summary>
internal static class Writer
{
    public static string Reply(string operation, Prompt p) => operation switch
    {
        "summary" => Summary(p["Summary so far"], p["New lines"]),
        "condense" => Digest(p["Notes"]),
        "analyze" => Analysis(p),
        "practice-questions" => Questions(p),
        "hard-words" => HardWords(p["Answer"]),
        _ => Answer(p),
    };

    public static int CountWords(string text) => Words(text).Count(w => w.Any(char.IsLetterOrDigit));

    private static string Answer(Prompt p)
    {
        var question = Question(p);
        var length = Regex.Match(p["Length"], @"\b(short|long) answer\b").Value;
        var said = new List<string> { $"To the question \"{Clause(question, 14)}\", here is how I see it." };
        if (p.ImageBytes.Count > 0)
            said.Add($"I read {Plural(p.ImageBytes.Count, "screenshot")} on screen, {p.ImageBytes.Sum()} bytes in all.");
        // A short answer is the point and nothing else.
        if (length != "short answer")
        {
            Add("From my background, {0}.", p["Background"], 10);
            Add("For this role, {0}.", p["Session context"], 10);
            Add("Keeping to the instructions, {0}.", p["Instructions"], 8);
            Add("My notes say {0}.", p["Knowledge"], 10);
            Add("As we said earlier, {0}.", p["Earlier conversation"], 8);
        }
        // A long answer walks through the question's own key terms.
        if (length == "long answer")
            foreach (var term in KeyTerms(question).Take(3))
                said.Add($"Take {term}: that is where the question turns, so I would start there.");
        if (length.Length > 0) said.Add($"That is my {length}.");
        if (p["Mode"].StartsWith("A work meeting", StringComparison.OrdinalIgnoreCase))
            said.Add("I say this as a participant in the meeting.");
        said.Add($"That covers the {Plural(CountWords(question), "word")} of the question.");
        return string.Join(" ", said);

        void Add(string sentence, string source, int words)
        {
            if (source.Length > 0) said.Add(string.Format(sentence, Clause(source, words)));
        }
    }

    // What is still being said is the question; otherwise the other side's last line.
    private static string Question(Prompt p)
    {
        if (p["Still being said"].Length > 0) return p["Still being said"];
        return Lines(p["Conversation"]).LastOrDefault(l => !l.StartsWith("(you", StringComparison.Ordinal)) is { } last
            ? Unmarked(last) : "the task on screen";
    }

    private static string Summary(string previous, string lines)
    {
        var points = Lines(lines).Select(l =>
            (l.StartsWith("(you", StringComparison.Ordinal) ? "I answered " : "They said ") + Clause(Unmarked(l), 12) + ".");
        return Clause(string.Join(" ", points.Prepend(previous)), 200, trim: false);
    }

    // Each note line's first sentence, once.
    private static string Digest(string notes) =>
        string.Join("\n", Lines(notes).Select(l => Clause(Regex.Match(l, @"^.*?[.!?](?=\s|$)|^.*").Value, 25, trim: false))
            .Distinct(StringComparer.OrdinalIgnoreCase));

    private static string Analysis(Prompt p)
    {
        var notes = p["Notes"];
        var inNotes = Words(notes.ToLowerInvariant()).Select(w => w.Trim(',', '.', ';', ':', '!', '?')).ToHashSet();
        var wanted = KeyTerms($"{p["Background"]} {p["Session context"]} {p["Instructions"]}").Take(8).ToList();
        var covered = wanted.Where(inNotes.Contains).ToList();
        var missing = wanted.Where(w => !inNotes.Contains(w)).ToList();
        return $"The notes run {Plural(CountWords(notes), "word")}.\n"
            + (covered.Count > 0 ? $"They cover {string.Join(", ", covered)}." : "They cover none of the role's terms.") + "\n"
            + (missing.Count > 0 ? $"The role asks for {string.Join(", ", missing)}, which the notes do not mention." : "Nothing the role names is missing.");
    }

    private static readonly string[] QuestionShapes =
    [
        "Can you tell me about your experience with {0}?",
        "How would you explain {0} to a new colleague?",
        "What was the hardest problem you solved with {0}?",
    ];

    // Numbered, one per line, as many as the task asks for while the role's terms last.
    private static string Questions(Prompt p)
    {
        var count = int.TryParse(Regex.Match(p["Task"], @"\d+").Value, out var n) ? n : 5;
        var terms = KeyTerms($"{p["Background"]} {p["Session context"]} {p["Notes"]}").Take(count);
        return string.Join("\n", terms.Select((t, i) => $"{i + 1}. " + string.Format(QuestionShapes[i % QuestionShapes.Length], t)));
    }

    // The long words of the answer, each cut into syllables with the first one stressed.
    private static string HardWords(string answer) =>
        string.Join("\n", Regex.Matches(answer, @"\b[A-Za-z]{9,}\b").Select(m => m.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(6)
            .Select(w => $"{w} — {Syllables(w)}"));

    // A cut goes before a consonant that opens a vowel: "kubernetes" is KU-ber-ne-tes.
    private static string Syllables(string word)
    {
        var w = word.ToLowerInvariant();
        var parts = new List<string>();
        var start = 0;
        for (var i = 1; i < w.Length - 1; i++)
        {
            if (IsVowel(w[i]) || !IsVowel(w[i + 1])) continue;
            if (IsVowel(w[i - 1]) || (i >= 2 && i - 1 > start && IsVowel(w[i - 2])))
            {
                parts.Add(w[start..i]);
                start = i;
            }
        }
        parts.Add(w[start..]);
        parts[0] = parts[0].ToUpperInvariant();
        return string.Join("-", parts);

        static bool IsVowel(char c) => "aeiouy".Contains(c);
    }

    private static readonly (string Long, string Short)[] Contractions =
    [
        ("do not", "don't"), ("does not", "doesn't"), ("did not", "didn't"), ("is not", "isn't"),
        ("are not", "aren't"), ("was not", "wasn't"), ("cannot", "can't"), ("will not", "won't"),
        ("I am", "I'm"), ("it is", "it's"), ("that is", "that's"), ("we are", "we're"), ("they are", "they're"),
        ("you are", "you're"), ("I have", "I've"), ("I will", "I'll"), ("we will", "we'll"), ("there is", "there's"),
    ];

    /// <summary>
    /// The humanizer's rewrite: a casual tone contracts ("do not" to "don't"), any other tone spells
    /// contractions out. Returns the text, how many sentences changed and how many there were.
    /// </summary>
    public static (string Text, int Changed, int Sentences) Rewrite(string text, string tone)
    {
        var casual = tone.Equals("casual", StringComparison.OrdinalIgnoreCase);
        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?])\s+");
        var changed = 0;
        for (var i = 0; i < sentences.Length; i++)
        {
            var before = sentences[i];
            foreach (var (longForm, shortForm) in Contractions)
            {
                var (from, to) = casual ? (longForm, shortForm) : (shortForm, longForm);
                sentences[i] = Regex.Replace(sentences[i], $@"\b{Regex.Escape(from)}\b",
                    m => char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(to[0]) + to[1..] : to, RegexOptions.IgnoreCase);
            }
            if (sentences[i] != before) changed++;
        }
        return (string.Join(" ", sentences), changed, sentences.Length);
    }

    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "about", "after", "again", "being", "could", "every", "other", "their", "there", "these", "thing",
        "things", "those", "where", "which", "while", "would", "years", "should", "because", "before", "really",
        "through", "having", "asked", "question", "still", "since", "using", "worked", "working",
    };

    // Words of five letters or more that are not everyday ones, most frequent first.
    private static IEnumerable<string> KeyTerms(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[a-z][a-z0-9#+]{4,}").Select(m => m.Value)
            .Where(w => !Common.Contains(w))
            .GroupBy(w => w).OrderByDescending(g => g.Count()).Select(g => g.Key);

    private static IEnumerable<string> Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static IEnumerable<string> Lines(string text) => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    // The "(you) ", "(you said) " or "(typed) " that marks who said a transcript line.
    private static string Unmarked(string line) => Regex.Replace(line, @"^\([^)]*\)\s*", "");

    private static string Clause(string text, int words, bool trim = true)
    {
        var clause = string.Join(" ", Words(text).Take(words));
        return trim ? clause.TrimEnd('.', '!', '?', ',', ';', ':') : clause;
    }

    private static string Plural(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
}

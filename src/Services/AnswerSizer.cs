using System.Text.RegularExpressions;

namespace InterviewCopilot.Services;

/// <summary>How long an answer should run.</summary>
public enum AnswerLength { Short, Normal, Long }

/// <summary>
/// How long the answer should run, and whether that selection was forced
/// rather than left to the classifier.
/// </summary>
public sealed record AnswerSizing(AnswerLength Length, bool Forced)
{
    /// <summary>The condition of answering at no particular length.</summary>
    public static readonly AnswerSizing Auto = new(AnswerLength.Normal, Forced: false);
}

/// <summary>
/// Decides whether a question is asking for a short factual reply, a long
/// story-style answer, or a normal one.
/// </summary>
public static class AnswerSizer
{
    /// <summary>Lower word bound on an answer to a long-form question.</summary>
    public const int LongMinWords = 150;

    /// <summary>Word ceiling on a short answer.</summary>
    public const int ShortMaxWords = 50;

    /// <summary>The upper edge of the long-form band — see <see cref="LongMinWords"/>.</summary>
    public const int LongMaxWords = 200;

    /// <summary>
    /// Shared options for the word tokenizer; the other patterns spell out their own flags.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>True when the text carries something a reader expects to be verbatim: an identifier, a member access, an operator.</summary>
    public static bool LooksLikeCode(string text) => CodeToken.IsMatch(text);

    /// <summary>
    /// Word keeps '#', '.' and '+' inside a token, so "c#" and "node.js" reach the set whole.
    /// Punctuation is trimmed from the end so a sentence-final "redis?" still matches "redis",
    /// and a leading dot stays, so ".net" matches too.
    /// </summary>
    private static bool HasTechWord(string text) =>
        Word.Matches(text).Any(m => TechWords.Contains(m.Value.TrimEnd('.', ',', '?', '!', ':', ';')));

    /// <summary>Decides the length of a question deterministically — no randomness, no contact with the model.</summary>
    public static AnswerLength Classify(string question)
    {
        // Blank or null input gets the default length rather than a guess.
        if (string.IsNullOrWhiteSpace(question)) return AnswerLength.Normal;
        var q = question.Trim();

        // Long cues are tested against the whole text, not only the last sentence, and they win
        // over every short rule.
        if (LongCues.IsMatch(q)) return AnswerLength.Long;
        // SimpleFacts is anchored at the start, so it is tested on the last sentence before
        // lead-ins are stripped. "What's your name?" after earlier chatter still comes out short.
        if (SimpleFacts.IsMatch(LastSentence(q))) return AnswerLength.Short;

        // A short answer is for a question about a thing, not about a person. Strip
        // conversational lead-ins so "so, what's the difference between X and Y" is
        // judged on its content, and decline either way if it asks about the speaker —
        // "what difference did you see", "compare your experience with X and Y".
        var last = LeadIn.Replace(LastSentence(q), "");
        // Words are counted after the lead-in is removed, so "can you tell me" does not count
        // toward the 20- and 16-word limits.
        var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // AcronymOrNumber is case-sensitive, so "API" or "ES6" counts as technical but lowercase
        // "api" counts only through the word list.
        var technical = HasTechWord(last) || LooksLikeCode(last) || AcronymOrNumber.IsMatch(last);
        var aboutPerson = AboutTheCandidate.IsMatch(last);

        // A comparison of two technical things gets a short answer.
        if (technical && !aboutPerson && DifferenceBetween.IsMatch(last) && words <= 20)
            return AnswerLength.Short;

        // "What is X" wants one thing said about one thing. The same phrasing with
        // no technical term in it is left at normal length.
        if (technical && !aboutPerson && DefinitionShape.IsMatch(last) && words <= 16)
            return AnswerLength.Short;

        // Short needs a technical signal. Long comes only from the long cues. Everything else is
        // normal.
        return AnswerLength.Normal;
    }

    /// <summary>
    /// The last sentence of the text, or the whole text when it cannot be split.
    /// </summary>
    internal static string LastSentence(string text)
    {
        var parts = Regex.Split(text.Trim(), "(?<=[.!?])\\s+").Where(p => p.Length > 0).ToList();
        return parts.Count != 0 ? parts[parts.Count - 1] : text;
    }

    /// <summary>What the prompt calls the request. Empty for a normal answer, which needs no instruction.</summary>
    public static string Label(AnswerLength length) => length switch
    {
        AnswerLength.Short => "short answer",
        AnswerLength.Long => "long answer",
        _ => "",
    };

    // A request for an example, a story, a design or a self-introduction wants a long answer.
    private static readonly Regex LongCues = new(
        @"\b(" +
        @"tell (me|us) about (a|an|the|one) (time|project|situation|challenge|moment|case|bug|incident|decision|mistake|failure|conflict|disagreement)" +
        @"|tell (me|us) (a (little|bit) |a little bit )?about yourself" +
        @"|introduce yourself" +
        @"|walk (me|us) through your (background|resume|career)" +
        @"|walk (me|us) through" +
        @"|talk (me|us) through" +
        @"|take (me|us) through" +
        @"|describe (a|an|the|your|one) (time|situation|project|challenge|experience|process|approach|architecture|system|incident)" +
        @"|give (me|us) (some|a few) examples" +
        @"|give (me|us) (an|a|one) example" +
        @"|share (an|a|one) example" +
        @"|can you share (a|an) (time|story|example|situation)" +
        @"|elaborate on (any|a|one|the) (specific )?projects?" +
        @"|how would you (design|build|architect|structure|scale|implement|approach|set up|migrate|handle)" +
        @"|design (a|an)\b" +
        @"|system design" +
        @"|imagine|suppose|let's say|scenario|situation where|what would you do" +
        @"|a time (when|you|where)" +
        @"|most (challenging|difficult|complex|interesting)" +
        @"|hardest|proud of|biggest (challenge|mistake|failure|win|project)" +
        @")",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A definition opens with a wh-word or an auxiliary before the subject, either at
    // the start or after a conversational connective.
    private static readonly Regex DefinitionShape = new(
        @"(^\s*|[,:;]\s+|\b(so|and|okay|ok|know|tell me|explain( to me)?)\s+)(what|which|is (it|there|the|a|an)\b|are (the|there)\b|does\b|do (the|a)\b|how (do|does) (the|a|an)? ?\w+ (work|differ))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches two to six capitals with an optional plural "s" (excluding "OK"), letters followed
    /// by digits such as "ES6" or "HTTP/2", or capitals then a separate number such as "HTTP 2".
    /// </summary>
    private static readonly Regex AcronymOrNumber = new(
        @"\b(?!I\b|OK\b)[A-Z]{2,6}s?\b|\b[A-Za-z]+[/-]?\d+\b|\b[A-Z]+ \d+\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Either "difference" or "differences" counts, and only when it is followed by "between".
    /// </summary>
    private static readonly Regex DifferenceBetween = new(
        @"\bdifference(s)? between\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A question that addresses the speaker is about the person, not about a thing.
    private static readonly Regex AboutTheCandidate = new(
        @"\b(you|your|you've|you're|you'd|yourself)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Conversational scaffolding stripped before the content is judged.
    private static readonly Regex LeadIn = new(
        @"^\s*(so,?\s+|and\s+|ok(ay)?,?\s+)?(can you (tell me|explain)( to me)?|do you know|could you (tell me|explain))\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Plain factual questions about the speaker that want a one-line reply.
    private static readonly Regex SimpleFacts = new(
        @"^\s*(what('s| is) your (name|email|phone|location|address|nationality|time ?zone)|where are you (from|based|located)|how old|what time|which (city|country|time ?zone)|can you hear|are you (there|ready|able to hear))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// '.' and '+' are allowed inside a word so dotted and plus-suffixed names stay one token.
    /// </summary>
    private static readonly Regex Word = new(@"[\w#.+]+", Options);

    /// <summary>
    /// Case-sensitive on purpose, because the last alternative detects camelCase by its capital. A
    /// few lowercase-prefixed operating system names are excluded because they would otherwise read
    /// as identifiers.
    /// </summary>
    private static readonly Regex CodeToken = new(
        @"`|=>|[{};]|\w\(\)|\w\[\]|==|!=|\b[a-z]+_[a-z_]+\b|\b(?!(?:macOS|iPadOS|watchOS|tvOS|visionOS)\b)[a-z]{2,}[A-Z][A-Za-z0-9]*\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lookup ignores case. Entries must be single tokens as Word produces them, since a multi-word
    /// entry can never match. Repeated entries are harmless because HashSet.Add ignores them.
    /// </summary>
    private static readonly HashSet<string> TechWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "typescript", "javascript", "js", "ts", "python", "java", "c#", "csharp", ".net", "dotnet",
        "golang", "rust", "kotlin", "php", "ruby", "sql", "nosql", "postgres", "postgresql", "mysql",
        "mongodb", "redis", "kafka", "react", "angular", "vue", "node", "nodejs", "node.js", "django",
        "flask", "fastapi", "linq", "http", "https", "graphql", "grpc", "api", "json", "xml", "yaml",
        "docker", "kubernetes", "k8s", "git", "aws", "azure", "gcp", "lambda", "const", "let", "var",
        "async", "await", "promise", "promises", "closure", "closures", "interface", "interfaces",
        "generic", "generics", "enum", "null", "undefined", "nullable", "struct", "inheritance",
        "polymorphism", "hoisting", "thread", "threads", "mutex", "deadlock", "transaction",
        "transactions", "acid", "hashmap", "array", "arrays", "recursion", "regex", "cors", "jwt", "oauth",
        "tcp", "udp", "dns", "cache", "caching", "middleware", "orm", "useeffect", "usestate", "hook",
        "hooks", "prototype", "typeof", "readonly", "immutable", "mutable", "keyword", "syntax",
        "runtime", "compiler", "abstract", "lambda", "linq", "decorator", "decorators", "iterator",
        "generator", "coroutine", "goroutine", "pointer", "pointers", "heap", "stack", "queue", "tuple",
        "dictionary", "garbage", "di", "mvc", "mvvm", "microservice", "microservices", "websocket",
        "authentication", "authorization", "encryption", "decryption", "symmetric", "asymmetric",
        "hashing", "salting", "injection", "cybersecurity", "triad", "certificate", "firewall",
        "algorithm", "algorithms", "complexity", "sorting", "valuetask", "ienumerable", "iqueryable",
        "enumerable", "queryable", "idempotent", "idempotency", "sharding", "replication",
        "normalization", "denormalization", "rehash", "hashtable", "protocol", "cookie", "cookies",
        "csrf", "xss", "tls", "ssl", "gil", "mro",
    };
}

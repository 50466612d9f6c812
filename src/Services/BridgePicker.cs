using System.Text.RegularExpressions;

namespace InterviewCopilot.Services;

/// <summary>
/// Selects a quick bridging phrase to play while a turn's answer generates.
/// </summary>
public static class BridgePicker
{
    /// <summary>
    /// True when the line is worth a bridge. The question mark is not required:
    /// spoken questions rarely carry one, so an opening question word also counts.
    /// </summary>
    public static bool LooksLikeQuestion(string lastLine)
    {
        // Blank lines never get a bridge.
        if (string.IsNullOrWhiteSpace(lastLine)) return false;
        var text = lastLine.Trim();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        // With a question mark only length matters. Fewer than four words, such as "Really?", gets
        // nothing.
        if (text.EndsWith('?')) return words >= 4;
        // Without a question mark the line must also open with a question word, because the
        // pattern is anchored at the start.
        return words >= 4 && QuestionWords.IsMatch(text);
    }

    /// <summary>
    /// True when the question is long or contains multiple clauses and so
    /// deserves a longer bridge.
    /// </summary>
    public static bool IsComplexQuestion(string line)
    {
        // Only lines that pass the question test can be complex, so every complex line has at
        // least four words.
        if (!LooksLikeQuestion(line)) return false;
        var text = line.Trim();
        // Simple factual probes get short bridges.
        if (SimpleCues.IsMatch(text)) return false;
        // This counts words split on single spaces only. Tabs or newlines inside the line do not
        // separate words.
        var wordCount = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        // Long questions: 14+ words.
        if (wordCount >= 14) return true;
        // Two question marks signal two separate asks.
        if (text.Count(c => c == '?') >= 2) return true;
        // A cue alone is not enough. "Why is that slow?" has five words and stays simple.
        return ComplexCues.IsMatch(text) && wordCount >= 6;
    }

    /// <summary>
    /// Picks a phrase from <paramref name="pool"/>, excluding the lines whose text
    /// matches <paramref name="previous"/> so the same phrase isn't said twice in a
    /// row. Returns <c>null</c> when the pool is empty or the exclusion would leave nothing.
    /// </summary>
    public static string? Pick(IReadOnlyList<string> pool, string? previous, Random random)
    {
        // Lines are trimmed so padding in the pool does not defeat the comparison with the
        // previous phrase.
        var usable = pool.Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Trim()).ToList();
        if (usable.Count == 0) return null;

        // A pool with one usable line is never filtered, so that line repeats. The previous phrase
        // is compared as given, ignoring case.
        if (usable.Count > 1 && previous is not null)
        {
            usable.RemoveAll(l => string.Equals(l, previous, StringComparison.OrdinalIgnoreCase));
            // This is reached when every usable line equals the previous phrase, for example a
            // pool of duplicates.
            if (usable.Count == 0) return null;
        }
        return usable[random.Next(usable.Count)];
    }

    /// <summary>
    /// Starts with an interrogative — "what about...", "why is...", "how would...", "is there", "tell me", "describe", "explain", "give me".
    /// Also covers "you said/mentioned" probes, which ask about something said earlier.
    /// </summary>
    private static readonly Regex QuestionWords = new(
        @"^\s*(what|why|how|when|where|which|who|can|could|would|do|does|did|is there|are there|tell me|describe|walk me|explain|give me|talk me|you (said|mentioned)|earlier you|so you)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Engineering-interview cues — design, architecture, experience, trade-off.
    /// </summary>
    private static readonly Regex ComplexCues = new(
        @"\b(how (would|do|did|can|could|should)|why|describe|explain|walk me through|tell me about a time|give me an example|what would you do|how do you (handle|approach|deal|decide|prioriti[sz]e|balance|ensure)|trade[- ]?off|compare|difference between|design|architect|scale|debug|optimi[sz]e|migrat|disagree|conflict|challenge|hardest|most difficult|biggest|weakness|strength|failure|mistake|experience with|in your experience|what if|imagine|suppose|scenario|situation where)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Simple probe cues — light conversational back-and-forth that doesn't
    /// warrant a lengthy bridge.
    /// </summary>
    private static readonly Regex SimpleCues = new(
        @"^\s*(what('s| is) your (name|email|phone|location|address|age|nationality)|where are you (from|based|located)|how old|what time|which (city|country|company)|are you|do you have|can you hear|is that|did you)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

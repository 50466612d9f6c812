using System.Text;
using System.Text.RegularExpressions;

namespace InterviewCopilot.Services;

/// <summary>
/// Turns the whole caption text of a transcriber, read a few times a second, into
/// finished sentences.
///
/// The text ends with the "pending tail": the words after the last sentence mark that
/// has words after it. It can still change ("Hello my" -> "Hello, my name"), so it is
/// shown but not written out yet. Everything before it is the "base": base sentences
/// that were not seen before are written out once.
///
/// The line most recently written out may still be revised by the transcriber. When the
/// new wording reads as the same sentence, it comes back as
/// <see cref="DiffResult.AmendedLine"/> instead of as a new line.
///
/// A pending tail that stops changing is written out by the caller through
/// <see cref="FlushPendingIfStale"/> or <see cref="FlushPending"/>.
///
/// <see cref="DuplicateWindow"/> (recently written sentences) stops doubles when
/// the old base could only be found roughly in a new snapshot.
/// </summary>
public sealed class CaptionDiffer
{
    /// <summary>sentence-ending marks</summary>
    private const string Term = ".!?。！？";

    /// <summary>spaces and sentence marks at the start (not part of the words)</summary>
    private static readonly Regex LeadingJunk = new(@"^[\s.!?。！？]+", RegexOptions.Compiled);

    /// <summary>sentence ends followed by white space, and separate lines</summary>
    private static readonly Regex SentenceSplit = new(@"(?<=[.!?。！？])\s+|\r?\n", RegexOptions.Compiled);

    /// <summary>
    /// a line break not after a sentence end: the display is narrow, the line is
    /// just wrapping (the words go on), so the break becomes a space rather than a
    /// sentence end
    /// </summary>
    private static readonly Regex MidSentenceBreak = new(@"(?<![.!?。！？])[ \t]*\r?\n[ \t]*", RegexOptions.Compiled);

    /// <summary>how long a sentence just written out still counts as recently shown</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(90);

    private readonly Func<DateTime> _clock;
    private string _prevRaw = "";
    private string _lastCurFinal = "";
    private string _prevFinal = "";            // for the next snapshot's new base words
    private string _pendingTail = "";
    private DateTime _pendingChangedAt;
    private bool _firstSnapshot = true;

    private string? _last;            // line most recently written out
    private string _lastN = "";       // ... normalized
    private bool _lastCommitted;      // written out (not just taken from the first snapshot)
    private bool _lastFlushed;        // written out from the pending tail, not yet seen in the base
    private readonly List<(string n, DateTime at)> _recent = new();

    public CaptionDiffer() : this(() => DateTime.UtcNow) { }

    internal CaptionDiffer(Func<DateTime> clock)
    {
        _clock = clock;
        _pendingChangedAt = clock();
    }

    /// <summary>the current unfinished words</summary>
    public string PendingTail => _pendingTail;

    /// <summary>forget everything after a pause in captioning</summary>
    public void Reset()
    {
        _prevRaw = _lastCurFinal = _prevFinal = _pendingTail = "";
        _last = null;
        _lastN = "";
        _lastCommitted = false;
        _recent.Clear();
        _firstSnapshot = true;
    }

    /// <summary>feed the whole text read from the source</summary>
    public DiffResult Update(string raw)
    {
        raw ??= "";

        // an unchanged snapshot arrives a few times a second for the whole duration of a
        // meeting, and re-diffing it each time is costly. (Reset clears the memory, so a
        // clean start is never skipped.)
        if (!_firstSnapshot && raw == _prevRaw)
            return new DiffResult(Array.Empty<string>(), null, _pendingTail, false);
        _prevRaw = raw;

        // The final part is kept only up to a sentence mark that has words after it, so for "Hi.
        // Bye." it is "Hi." and the tail is "Bye.".
        string curFinal = GetFinalPart(raw);
        string curTail = raw.Length > curFinal.Length
            ? raw[curFinal.Length..].Trim()
            : "";

        // The text already on screen at the first snapshot is taken as seen: it is not
        // written out again.
        if (_firstSnapshot)
        {
            _firstSnapshot = false;

            // An empty final part leaves the stored base alone, so text that only looked
            // unfinished at start-up is still compared with the earlier base later.
            if (curFinal.Length > 0)
                _prevFinal = _lastCurFinal = curFinal;

            // If the pending tail already ends with a sentence mark, that sentence is
            // taken as the last line rather than as pending words.
            if (curTail.Length > 0 && EndsWithTerminator(curTail))
            {
                // Taken with committed false, so ShouldAmend is never consulted for it and a
                // revision of it is dropped instead of sent as an amendment.
                SetLast(curTail, committed: false);
                curTail = "";
            }
        }

        var newLines = new List<string>();
        string? amended = null;
        bool lastIsInBatch = false;

        // The last line changed wording (same sentence, revised words): change the line
        // already written out, or, if it was written in this same batch, its entry in
        // the batch, rather than adding the changed line twice.
        void Amend(string text, string normalized)
        {
            if (lastIsInBatch) newLines[^1] = text;
            else amended = text;
            _last = text;
            _lastN = normalized;
            Remember(normalized);
        }

        if (curFinal != _lastCurFinal)
        {
            // start is where the new text begins in curFinal. truncated is true only when the old
            // base was found roughly or not at all.
            var (delta, start, truncated) = GetNewText(curFinal);
            _lastCurFinal = curFinal;

            var sentences = SplitSentences(delta);
            bool mergeFirst = false;
            if (sentences.Count > 0 && start > 0 && !AtSentenceBoundary(curFinal, start))
            {
                // the new text starts mid-sentence: take that whole sentence as the
                // first new one
                int prevEnd = LastSentenceEnd(curFinal, start - 1) + 1;
                int end = start;
                while (end < curFinal.Length && !EndsSentence(curFinal, end)) end++;
                string rest = end == curFinal.Length ? curFinal[prevEnd..] : curFinal[prevEnd..(end + 1)];
                // The whole sentence replaces the first piece of the delta, and its wraps are
                // joined with spaces as SplitSentences does.
                sentences[0] = MidSentenceBreak.Replace(LeadingJunk.Replace(rest, ""), " ").Trim();
                mergeFirst = true;
            }

            // The old base before start still ends with the last line, so that line is unchanged.
            // The first new sentence is then a new line even if it looks similar. A line flushed
            // from the tail is not in the old base: its words there are an earlier sentence.
            bool zoomedFirst = _last != null && !mergeFirst && !_lastFlushed
                               && Normalize(curFinal[..Math.Min(start, curFinal.Length)]).n
                                   .EndsWith(_lastN, StringComparison.Ordinal);

            foreach (string s in sentences)
            {
                string n = Normalize(s).n;
                if (_last != null)
                {
                    // Left empty on purpose: this falls through to the duplicate check and adds
                    // the sentence. Once this batch adds a line, lastIsInBatch is true and later
                    // sentences are compared again.
                    if (zoomedFirst && !lastIsInBatch)
                    {
                    }
                    else if (SameSentence(_lastN, n))           // the last line again
                    {
                        // The last line now stands in the base, flushed or not.
                        _lastFlushed = false;
                        // A last line taken from the first snapshot is never amended, and its
                        // repeat is never written out.
                        if (!_lastCommitted || !ShouldAmend(_last, _lastN, s, n))
                            continue;
                        Amend(s, n);
                        continue;
                    }
                }
                // Only a roughly found base can bring back sentences already written, so the
                // recent list is checked only then.
                if (truncated && IsRecentDuplicate(n))
                    continue;
                newLines.Add(s);
                Remember(n);
                SetLast(s, committed: true);
                lastIsInBatch = true;
            }
        }

        // The pending tail may repeat the last line when that line is no longer at the
        // end of the base: amend it rather than show it as pending.
        if (_last != null && curTail.Length > 0 && !Normalize(curFinal).n.EndsWith(_lastN, StringComparison.Ordinal))
        {
            string tailN = Normalize(curTail).n;
            if (SameSentence(_lastN, tailN))              // pending tail repeats that same sentence
            {
                if (_lastCommitted && ShouldAmend(_last, _lastN, curTail, tailN))
                    Amend(curTail, tailN);
                // The tail is cleared even when no amendment is sent, so a repeat of the last line
                // is never shown as pending.
                curTail = "";
            }
        }

        if (curTail != _pendingTail)
        {
            _pendingTail = curTail;
            // The time is reset only when the tail changes, so FlushPendingIfStale measures how
            // long the words have stayed the same.
            _pendingChangedAt = _clock();
        }

        return new DiffResult(newLines, amended, _pendingTail, true);
    }

    /// <summary>
    /// If the pending tail hasn't changed for <paramref name="silence"/>, write it out
    /// and return it; otherwise return null.
    /// </summary>
    public string? FlushPendingIfStale(TimeSpan silence)
    {
        if (_pendingTail.Length == 0) return null;
        // A tail that has stayed the same for less than the silence stays pending.
        if (_clock() - _pendingChangedAt < silence) return null;
        return FlushPending();
    }

    /// <summary>
    /// Write out the pending tail no matter what (e.g. captioning stopped).
    /// </summary>
    public string? FlushPending()
    {
        if (_pendingTail.Length == 0) return null;
        string text = _pendingTail;
        _pendingTail = "";
        // Committed, so a later revision of these words by the transcriber comes back as an
        // amendment.
        SetLast(text, committed: true);
        _lastFlushed = true;
        Remember(_lastN);
        return text;
    }

    /// <summary>remember the last line; committed says whether it was written out</summary>
    private void SetLast(string text, bool committed)
    {
        _last = text;
        _lastN = Normalize(text).n;
        _lastCommitted = committed;
        _lastFlushed = false;
    }

    /// <summary>
    /// The "final" part of the text read from the source: up to the last sentence mark
    /// that has words after it. A sentence that ends the text is still pending, since
    /// the transcriber may still revise it.
    /// </summary>
    internal static string GetFinalPart(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        int last = LastSentenceEnd(text, text.Length - 1);
        if (last < 0) return "";
        // Only letters or digits count as words, so trailing spaces or quotes after the last mark
        // leave that sentence pending.
        if (HasContent(text, last + 1))
            return text[..(last + 1)];

        // no words after the last mark: that sentence is still pending, so end at the
        // mark before it
        int end = last;
        // Walk back over the closing marks and spaces to the last sentence's words. For "Hi. Bye."
        // end stops at 'e' (6), the previous mark is at 2, and the result is "Hi.".
        while (end >= 0 && (Term.IndexOf(text[end]) >= 0 || char.IsWhiteSpace(text[end])))
            end--;
        if (end < 0) return "";                               // only marks so far
        int prev = LastSentenceEnd(text, end);
        return prev >= 0 ? text[..(prev + 1)] : "";
    }

    /// <summary>
    /// whether text[i] ends a sentence: the last mark of a run ("...", "?!") does, unless it is a
    /// dot, ! or ? with a letter or digit right after it, inside a number or name (2.5, node.js)
    /// </summary>
    private static bool EndsSentence(string text, int i) =>
        Term.IndexOf(text[i]) >= 0
        && (i + 1 == text.Length || Term.IndexOf(text[i + 1]) < 0
            && (text[i] is not ('.' or '!' or '?') || !char.IsLetterOrDigit(text[i + 1])));

    /// <summary>the last index at or before <paramref name="from"/> where a sentence ends, or -1</summary>
    private static int LastSentenceEnd(string text, int from)
    {
        while (from >= 0 && !EndsSentence(text, from)) from--;
        return from;
    }

    private static bool HasContent(string text, int from)
    {
        for (int i = from; i < text.Length; i++)
            if (char.IsLetterOrDigit(text[i]))
                return true;
        return false;
    }

    private static bool EndsWithTerminator(string s)
    {
        string t = s.TrimEnd();
        return t.Length > 0 && Term.IndexOf(t[^1]) >= 0;
    }

    /// <summary>whether index <paramref name="i"/> starts a new sentence (nothing but the sentence end before the spaces)</summary>
    private static bool AtSentenceBoundary(string text, int i)
    {
        for (int p = i - 1; p >= 0; p--)
            if (!char.IsWhiteSpace(text[p]))
                return EndsSentence(text, p);
        // The start of the text counts as a sentence boundary.
        return true;
    }

    /// <summary>
    /// Normalize for comparison: letters only, in lower case, together with the index
    /// in <paramref name="s"/> of each letter kept.
    /// </summary>
    private static (string n, List<int> map) Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        var map = new List<int>(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsLetter(c))
            {
                sb.Append(char.ToLowerInvariant(c));
                map.Add(i);
            }
        }
        return (sb.ToString(), map);
    }

    /// <summary>
    /// Same sentence read more than once: equal, or sharing a start of at least 8 letters
    /// and, with the shared end, half of the shorter one, or nearly all letters in the
    /// same order.
    /// </summary>
    internal static bool SameSentence(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        int min = Math.Min(a.Length, b.Length);
        // Short sentences must match exactly. Under 8 letters, a shared start would be too weak a
        // sign.
        if (min < 8) return false;

        int pre = 0;
        while (pre < min && a[pre] == b[pre]) pre++;
        if (pre < 8) return false;           // different start: not what the transcriber's edits look like
        int suf = 0;
        while (suf < min - pre && a[^(1 + suf)] == b[^(1 + suf)]) suf++;
        // Example: 20 and 24 letters with an 8-letter shared start and a 2-letter shared end gives
        // (8+2)*2 = 20 >= 20, so they count as the same.
        if ((pre + suf) * 2 >= min) return true;

        // otherwise nearly all letters must appear in the same order
        return LongestCommonSubsequence(a, b) * 10 >= min * 9;
    }

    /// <summary>number of letters the two have in the same order (not necessarily adjacent)</summary>
    private static int LongestCommonSubsequence(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
                cur[j] = a[i - 1] == b[j - 1] ? prev[j - 1] + 1 : Math.Max(prev[j], cur[j - 1]);
            (prev, cur) = (cur, prev);
        }
        // After the last swap, prev holds the final row.
        return prev[b.Length];
    }

    /// <summary>whether the changed sentence is worth sending as an amendment (changed letters, or a sentence mark added)</summary>
    private static bool ShouldAmend(string oldText, string oldN, string newText, string newN)
        => newText != oldText && (newN != oldN || (EndsWithTerminator(newText) && !EndsWithTerminator(oldText)));

    /// <summary>remember a sentence just written out so a repeat within <see cref="DuplicateWindow"/> isn't written twice</summary>
    private void Remember(string norm)
    {
        if (norm.Length == 0) return;
        var now = _clock();
        // Old entries are dropped on each add, so the list holds only the last 90 seconds.
        _recent.RemoveAll(r => now - r.at > DuplicateWindow);
        _recent.Add((norm, now));
    }

    /// <summary>whether the same sentence was written out within <see cref="DuplicateWindow"/></summary>
    private bool IsRecentDuplicate(string norm)
    {
        if (norm.Length == 0) return false;
        var now = _clock();
        return _recent.Any(r => r.n == norm && now - r.at <= DuplicateWindow);
    }

    /// <summary>
    /// The text added to the final part since the previous update, its start in
    /// <paramref name="curFinal"/>, and whether the previous final part could only be
    /// found roughly (truncated). A final part that grew from the previous one gives
    /// the rest; otherwise the previous one's last letters are looked up in the new
    /// one, then a stretch before them; failing that, all of a short final part (under
    /// 300 chars) or nothing of a long one counts as new.
    /// </summary>
    private (string text, int start, bool truncated) GetNewText(string curFinal)
    {
        // An unchanged base gives nothing new. An empty one leaves _prevFinal as it was.
        if (curFinal == _prevFinal || curFinal.Length == 0)
            return ("", 0, false);                    // same base as before

        // new-text start in curFinal (null: not found yet)
        int? start = null;
        bool truncated = false;
        int prevNorm = 0;

        if (_prevFinal.Length == 0)
        {
            start = 0;
        }
        else if (curFinal.StartsWith(_prevFinal, StringComparison.Ordinal))
        {
            start = _prevFinal.Length;
        }
        else
        {
            string prev = Normalize(_prevFinal).n;
            var (cur, curMap) = Normalize(curFinal);
            prevNorm = prev.Length;               // after normalization the base's length

            // the new base is a shorter start of the previous one: nothing new yet
            if (cur.Length < prevNorm && prev.StartsWith(cur, StringComparison.Ordinal))
            {
                // The base shrank: later growth is measured from this shorter base.
                _prevFinal = curFinal;                // next time treat this as the base
                return ("", curFinal.Length, false);
            }

            // look up the previous base's last letters: 40 of them, halving down to 12
            for (int take = Math.Min(40, prevNorm); take >= 12; take /= 2)
            {
                string part = prev[^take..];
                // The last occurrence is used, so an earlier repeat of the same words doesn't move
                // the start back into text already written.
                int idx = cur.LastIndexOf(part, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    // curMap turns a letter index back into a position in curFinal. Start is just
                    // after the last matched letter.
                    start = curMap[idx + take - 1] + 1;
                    break;
                }
            }

            // not found: look up a stretch of the previous base before its last words
            if (start == null && prevNorm >= 36)
            {
                truncated = true;
                const int skippedLetters = 24;
                // Example: with 100 letters, letters 28 to 76 (48) are looked up. With 36, it
                // looks up letters 0 to 12, the least this tries.
                int from = Math.Max(0, prevNorm - skippedLetters - 48);
                int to = prevNorm - skippedLetters;               // the last letters may have been revised
                string begin = prev[from..to];
                int idx = cur.LastIndexOf(begin, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    // The 24 skipped last letters are taken as still present after the match,
                    // capped at the new base's end.
                    int matched = Math.Min(idx + begin.Length + skippedLetters, cur.Length) - 1;
                    int after = curMap[matched] + 1;                        // match + skipped part
                    // start at the sentence start when it is close by
                    int zoomed = after > 0 ? LastSentenceEnd(curFinal, after - 1) : -1;
                    // Moving back to a sentence start may bring back a sentence already written.
                    // truncated lets the duplicate check drop it.
                    start = zoomed >= 0 && after - zoomed <= 200 ? zoomed + 1 : after;
                }
            }

            if (start == null)
            {
                truncated = true;
                // A short base is all re-read, and duplicates are filtered because truncated is
                // true. A long base gives nothing, rather than re-send a long history.
                start = curFinal.Length < 300 ? 0 : curFinal.Length;   // not found: all of a short base, nothing of a long one
            }
        }

        _prevFinal = curFinal;

        // skip spaces and sentence marks before the new text
        int s = start.Value;
        // The returned start is after these skipped characters, so AtSentenceBoundary looks back
        // past them.
        while (s < curFinal.Length && (char.IsWhiteSpace(curFinal[s]) || Term.IndexOf(curFinal[s]) >= 0))
            s++;
        return (curFinal[s..], s, truncated);
    }

    /// <summary>
    /// New text as whole lines: a new line starts only after sentence endings
    /// (followed by white space) or after a line break; a line break in the middle of a
    /// sentence is the display's wrap (the words continue with a space)
    /// </summary>
    private static List<string> SplitSentences(string delta)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(delta)) return result;
        // Wraps are joined before splitting; otherwise a wrapped line would split into two
        // sentences.
        delta = MidSentenceBreak.Replace(delta, " ");
        foreach (string part in SentenceSplit.Split(delta))
        {
            string s = LeadingJunk.Replace(part, "").Trim();
            if (s.Length > 0) result.Add(s);
        }
        return result;
    }

    /// <summary>
    /// What Update produced: new sentences to write out in order, the new wording of the
    /// line most recently written out (null if unchanged), the current pending tail, and
    /// whether the snapshot differed from the previous one (false: skipped).
    /// </summary>
    public sealed record DiffResult(IReadOnlyList<string> NewSentences, string? AmendedLine, string PendingTail, bool Changed);
}

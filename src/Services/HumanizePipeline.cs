using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace InterviewCopilot.Services;

/// <summary>
/// Cuts a streaming answer into pieces at sentence boundaries, rewrites each piece in its own
/// request, and still delivers the pieces to TTS one at a time, in order.
/// </summary>
public sealed class HumanizePipeline
{
    // Minimum size of a piece before it is cut off: the first piece may be short so it reaches
    // speech early; later ones must be long enough to rewrite well.
    public const int FirstPieceMinWords = 8;
    public const int LaterPieceMinWords = 30;

    private readonly Func<string, TimeSpan, Task<HumanizeOutcome>> _humanize;
    private readonly Func<string, Task> _send;
    private readonly Action<HumanizeOutcome>? _record;
    private readonly TimeSpan _limit;

    private Task _tail;               // previous send, so pieces reach the TTS queue in order
    private int _cut;                 // characters of the answer already handed off
    private int _pieces;
    private int _humanized, _words;
    private string? _lastProblem;

    public HumanizePipeline(Func<string, TimeSpan, Task<HumanizeOutcome>> humanize,
                            Func<string, Task> send, Action<HumanizeOutcome>? record,
                            TimeSpan limit, Task after)
    {
        _humanize = humanize;
        _send = send;
        _record = record;
        _limit = limit;
        // With a null predecessor, the first send goes out at once.
        _tail = after ?? Task.CompletedTask;
    }

    /// <summary>
    /// Called as the answer streams in, with the rest of the answer so far.
    /// Cuts + sends whenever a piece is ready.
    /// </summary>
    public void OnRestSoFar(string restSoFar)
    {
        // A rest shorter than what was already cut off holds nothing new.
        if (_cut > restSoFar.Length) return;              // nothing new past the last cut

        // This is the end of the last complete sentence, so one piece may hold several sentences.
        // For example, "It works. Next" from 0 gives 9.
        var end = CompleteSentencesEnd(restSoFar, _cut);
        if (end <= _cut) return;                          // only a partial sentence so far — not yet

        var piece = restSoFar[_cut..end].Trim();
        var minWords = _pieces == 0 ? FirstPieceMinWords : LaterPieceMinWords;
        // LaterPieceMinWords also serves as a 30-character floor for every piece. A piece that is
        // too short leaves _cut alone, so the next call measures from the same start with more
        // sentences.
        if (OpenAiService.CountWords(piece) < minWords || piece.Length < LaterPieceMinWords) return;

        _cut = end;
        Dispatch(piece, humanize: true);
    }

    /// <summary>
    /// Called once the answer ends. Sends whatever is left (rewritten if worthwhile) and waits
    /// for all queued sends, so the caller knows every word has reached TTS.
    /// </summary>
    public async Task<string> CompleteAsync(string? finalRest)
    {
        var started = Stopwatch.StartNew();

        if (finalRest is not null && finalRest.Length > _cut)
        {
            var last = finalRest[_cut..].Trim();
            _cut = finalRest.Length;
            if (last.Length > 0)
            {
                // Rewriting a trailing fragment under 15 words rarely pays.
                var worthIt = OpenAiService.CountWords(last) >= 15 && last.Length >= LaterPieceMinWords;
                // reason is used only when the piece is not rewritten.
                Dispatch(last, humanize: worthIt, reason: "under 15 words");
            }
        }
        // A failed rewrite or send is swallowed by the piece after it, but a failure in the last
        // piece surfaces here.
        await _tail;

        if (_pieces == 0) return string.Empty;
        // Time is measured from the start of CompleteAsync until every piece has been sent.
        var note = $"Humanized {_humanized} of {_pieces} parts ({_words} words), last {started.Elapsed.TotalSeconds:0.0} s after the answer";
        return _lastProblem is null ? note : note + " (as written: " + _lastProblem + ")";
    }

    private void Dispatch(string piece, bool humanize, string? reason = null)
    {
        _pieces++;
        if (humanize && AnswerSizer.LooksLikeCode(piece))
        {
            humanize = false;               // a rewrite would strip the code
            reason = "contains code";
        }

        // The rewrite starts at once, so pieces are rewritten in parallel; only their sends are
        // chained in order.
        var rewrite = humanize ? _humanize(piece, _limit) : Task.FromResult(new HumanizeOutcome(piece, false, 0, 0, reason));
        _tail = SendInOrderAsync(_tail, rewrite);
    }

    private async Task SendInOrderAsync(Task previous, Task<HumanizeOutcome> rewrite)
    {
        try { await previous; } catch { /* a failed send must not hold up the rest */ }
        var outcome = await rewrite;

        // These counters change only after the previous piece has finished, so updates never
        // overlap.
        if (outcome.Humanized) _humanized++;
        else _lastProblem = outcome.Problem;
        _words += outcome.WordsUsed;
        try { _record?.Invoke(outcome); } catch { /* recording must not affect a session */ }

        // An empty rewrite is still counted but is not sent.
        if (outcome.Text.Length > 0) await _send(outcome.Text);
    }

    // ── Splitting ─────────────────────────────────────────────────────────────

    /// <summary>
    /// The whole answer as the pipeline would send it piece by piece, in order. Used when there
    /// is no delivery to pipeline into (the result card), which still gets the multi-piece,
    /// min-words text. Yields at least one piece for a non-empty answer.
    /// </summary>
    public static IReadOnlyList<string> SplitIntoParts(string? answer)
    {
        answer = (answer ?? string.Empty).Trim();
        if (answer.Length == 0) return Array.Empty<string>();

        var first = OpenAiService.FirstSentence(answer, 12);
        // When no first sentence is found, the whole answer is one piece.
        if (first is null) return [answer];

        var parts = new List<string> { first.Trim() };
        var rest = (RestOf(answer, first) ?? string.Empty).Trim();

        var cut = 0;
        int end;
        for (var offset = 0; offset < rest.Length; offset = end)
        {
            end = FirstSentenceEnd(rest, offset);
            if (end <= offset) break;                    // the end punctuation is open, no split can be proven

            var text = rest[cut..end].Trim();
            var minWords = parts.Count == 1 ? FirstPieceMinWords : LaterPieceMinWords;
            // A short candidate keeps cut where it is, so text grows to the next sentence end.
            // These are the same minimums as OnRestSoFar.
            if (OpenAiService.CountWords(text) < minWords || text.Length < LaterPieceMinWords) continue;
            parts.Add(text);
            cut = end;
        }

        // Whatever follows the last cut is added, whatever its size.
        if (rest[cut..].Trim() is { Length: > 0 } tail) parts.Add(tail);
        return parts;
    }

    /// <summary>
    /// The end of the first sentence of <paramref name="text"/>, from <paramref name="from"/> —
    /// a terminator run followed by whitespace, so a dot inside a word (a version number,
    /// mid-URL) does not end it; returns <paramref name="from"/> when no provable end exists yet.
    /// </summary>
    internal static int FirstSentenceEnd(string text, int from)
    {
        // Stops before the final character, so a terminator at the very end never counts.
        for (var i = from; i < text.Length - 1; i++)
        {
            if (text[i] is not ('.' or '!' or '?')) continue;

            var end = i + 1;
            while (end < text.Length && text[end] is '.' or '!' or '?' or '"' or '\'' or '”' or '’' or ')' or ']') end++;
            if (end < text.Length && char.IsWhiteSpace(text[end])) return end;
            // Skips the rest of the run so "?!" or "..." is not scanned again.
            i = end - 1;
        }
        return from;
    }

    /// <summary>
    /// Everything in <paramref name="answerSoFar"/> after <paramref name="firstSentence"/>, or
    /// null when the answer does not start with that exact sentence.
    /// </summary>
    public static string? RestOf(string answerSoFar, string firstSentence)
    {
        // Leading whitespace is ignored, and the match is ordinal and exact.
        var trimmed = answerSoFar.TrimStart();
        return trimmed.StartsWith(firstSentence, StringComparison.Ordinal)
            ? trimmed[firstSentence.Length..] : null;
    }

    /// <summary>
    /// Index just past the last <b>complete</b> sentence at or after <paramref name="from"/>:
    /// a terminator run (.!?) with any closing characters after it, followed by whitespace.
    /// A terminator at the very end of the text does not count yet (more may arrive).
    /// Returns <paramref name="from"/> when there is none.
    /// </summary>
    internal static int CompleteSentencesEnd(string text, int from)
    {
        var last = from;
        for (var i = from; i < text.Length - 1; i++)
        {
            if (text[i] is not ('.' or '!' or '?')) continue;

            // End of the terminator run and any closing characters after it.
            var end = i + 1;
            while (end < text.Length && text[end] is '.' or '!' or '?' or '\'' or '"' or ')' or ']' or '”' or '’') end++;

            // "v1.2 is out. Yes" ends at 12; the dot in "v1.2" is followed by a digit, not
            // whitespace.
            if (end < text.Length && char.IsWhiteSpace(text[end])) last = end;
            i = end - 1;
        }
        return last;
    }
}

using System.Collections.Generic;
using System.Linq;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// Chooses what goes to the model each time: the folded older context (the summary) plus the
/// most recent wording kept verbatim.
///
/// <para>While everything since the summary fits in the budget, we send it all and fold
/// nothing — wording that can be carried verbatim is never thinned out on a schedule. Only when
/// it no longer fits does folding begin: a batch of the oldest wording is then marked to be
/// folded into the summary.</para>
///
/// <para>Sizes are rough — roughly four characters to a token — hence the shared
/// <see cref="EstimateTokens"/>.</para>
/// </summary>
public static class ContextBuilder
{
    /// <summary>
    /// Room kept for the summary itself. A 10,000-token budget folds until the verbatim tail fits
    /// in 7,000 − 800 = 6,200 tokens.
    /// </summary>
    private const int SummaryReserveTokens = 800;

    // Fold down to 70% of the budget rather than just under it, so each fold is a real batch
    // and the summary is not rewritten on every single turn.
    private const double FoldTargetShare = 0.7;

    // And never less than this — a one-or-two-line summary buys nothing and costs an API call.
    private const int MinLinesToFold = 10;

    public sealed record Selection(
        string Summary,
        IReadOnlyList<TranscriptLine> Lines,
        bool NeedsSummary,
        int SummarizeUpTo);

    /// <summary>≈4 characters per token, good enough for fitting a budget.</summary>
    public static int EstimateTokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    /// <summary>
    /// Every line costs four tokens on top of its text, so even an empty line costs something. A
    /// 10-character line counts 3 + 4 = 7.
    /// </summary>
    private static int LineTokens(TranscriptLine line) => EstimateTokens(line.Text) + 4;

    /// <summary>
    /// <paramref name="all"/> is the whole transcript in order; <paramref name="ctx"/> says how
    /// much of its head has already been folded into the summary.
    /// </summary>
    public static Selection Select(IReadOnlyList<TranscriptLine> all, ConversationContext ctx, int budgetTokens)
    {
        // At the 2,000 floor the fold target is 1,400 − 800 = 600 tokens.
        budgetTokens = System.Math.Max(2000, budgetTokens);
        var covered = System.Math.Min(System.Math.Max(0, ctx.CoveredCount), all.Count);
        var recent = all.Skip(covered).ToList();

        // Everything since the summary was written still fits: send it intact, fold nothing.
        // The summary covers a head of the transcript, so it must be shipped for as long as it
        // stands for something — dropping it while its head is still missing from what is sent
        // would silently take captured wording out of the prompt.
        if (EstimateTokens(ctx.Summary) + recent.Sum(LineTokens) <= budgetTokens)
            return new Selection(ctx.Summary, recent, NeedsSummary: false, SummarizeUpTo: 0);

        // Too much to carry verbatim: fold as much of the oldest wording as the budget needs.
        var target = (int)(budgetTokens * FoldTargetShare) - SummaryReserveTokens;
        var kept = 0;
        var cut = recent.Count;                  // recent[cut..] stays verbatim
        // Walks newest first, and the line that crosses the target is folded too. If even the
        // newest line crosses it, cut stays at Count and every recent line is marked.
        for (var i = recent.Count - 1; i >= 0; i--)
        {
            kept += LineTokens(recent[i]);
            if (kept > target) break;
            cut = i;
        }

        var upTo = covered + cut;
        // Lines is always every line since the summary; the cut only marks what to fold. With
        // fewer than ten lines to fold, no summary is asked for this turn.
        var needsSummary = cut >= MinLinesToFold;
        return new Selection(ctx.Summary, recent, needsSummary, needsSummary ? upTo : 0);
    }
}

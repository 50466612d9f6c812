/*
 * Immutable record carrying the resulting text, status flag, word count, seconds and optional
 * problem.
 */
namespace InterviewCopilot.Services
{
    /// <summary>
    /// Score defaults to null when omitted, while Problem must always be passed, even as null.
    /// </summary>
    public sealed record HumanizeOutcome(
        string Text,
        bool Humanized,
        int WordsUsed,
        double Seconds,
        string? Problem,
        int? Score = null);
}

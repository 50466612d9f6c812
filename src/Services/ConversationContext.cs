namespace InterviewCopilot.Services;

/// <summary>
/// A summary of the earlier conversation and how many of the oldest transcript lines
/// it covers.
/// </summary>
public sealed class ConversationContext
{
    /// <summary>how many of the oldest transcript lines the summary covers</summary>
    public int CoveredCount { get; set; }

    public string Summary { get; set; } = "";

    public void Reset()
    {
        Summary = "";
        CoveredCount = 0;
    }

    /// <summary>the oldest transcript line was dropped: one fewer covered line remains</summary>
    public void OnOldestLineRemoved()
    {
        // Kept at zero or above, so the covered lines stay the oldest ones after each removal.
        if (CoveredCount > 0)
            CoveredCount--;
    }
}

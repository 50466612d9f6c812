namespace InterviewCopilot.Models;

public static class Prompts
{
    public static readonly string[] CodeReviewBridges =
    [
        "Okay, let me take a look at this for a second.",
        "Alright, let me read through this real quick.",
        "Sure, give me a moment to look at this code.",
        "Let me look at this for a second.",
    ];
}

public sealed class ReferenceData
{
    public string Background { get; set; } = "";
    public string SessionContext { get; set; } = "";
    public string Instructions { get; set; } = "";
}

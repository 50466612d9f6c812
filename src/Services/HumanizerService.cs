using System;

namespace InterviewCopilot.Services;

/// <summary>Raised when a rewrite request yields nothing usable.</summary>
public sealed class HumanizerException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is kept with it.
    /// </summary>
    public HumanizerException(string message) : base(message)
    {
    }
}

/// <summary>What one rewrite produced and what it cost.</summary>
public sealed record HumanizeResult(
    string Text,
    int WordsUsed,
    int? WordsRemaining = null,
    int? Score = null,
    bool PayAsYouGo = false);

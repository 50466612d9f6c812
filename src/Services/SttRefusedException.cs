using System;

namespace InterviewCopilot.Services;

/// <summary>
/// The server refused a cloud captions token (a rejected token, an account without cloud captions).
/// Asking again gets the same answer, so this ends the captions instead of starting a retry.
/// </summary>
public sealed class SttRefusedException : Exception
{
    /// <summary>The message is the server's own, shown to the user as it stands.</summary>
    public SttRefusedException(string message) : base(message)
    {
    }
}

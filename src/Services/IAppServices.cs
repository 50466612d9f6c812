using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>A source of transcript lines from spoken audio.</summary>
public interface ICaptionSource : IDisposable
{
    event Action<TranscriptLine>? LineCommitted;
    event Action<TranscriptLine, TranscriptLine>? LineAmended;
    event Action<string>? PendingChanged;
    event Action<string>? RawChanged;
    event Action<ServiceStatus, string>? StatusChanged;

    ServiceStatus Status { get; }

    void Start();
    void Stop();

    /// <summary>Closes the pending text into a line now, if there is any.</summary>
    TranscriptLine? FlushPendingNow();
}

/// <summary>Asks the user for a single value.</summary>
public interface IUserPrompt
{
    Task<string?> AskAsync(string title, string label, bool masked);
}

using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// Caption sources that read the whole caption text a few times a second and let the
/// <see cref="CaptionDiffer"/> work out what's new. Derived sources only differ in
/// how they find the caption text.
/// </summary>
public abstract class SnapshotCaptionSource : ICaptionSource, IDisposable
{
    private readonly CaptionDiffer _differ = new();
    private readonly object _sync = new();
    private TranscriptLine? _lastLine;

    public event Action<TranscriptLine>? LineCommitted;
    public event Action<TranscriptLine, TranscriptLine>? LineAmended;
    public event Action<string>? PendingChanged;
    public event Action<string>? RawChanged;
    public event Action<ServiceStatus, string>? StatusChanged;

    /// <summary>the last status reported</summary>
    public ServiceStatus Status { get; private set; }

    public abstract void Start();
    public abstract void Stop();
    public void Dispose() => Stop();

    /// <summary>remember the line as the one a later amendment changes, then pass it on</summary>
    private void Commit(TranscriptLine line)
    {
        _lastLine = line;
        LineCommitted?.Invoke(line);
    }

    protected void ProcessSnapshot(string raw, int silenceFlushMs)
        => ProcessSnapshot(() => raw, silenceFlushMs);

    protected void ProcessSnapshot(Func<string> snapshot, int silenceFlushMs)
    {
        lock (_sync)
        {
            // The text is read inside the lock, so reads and diffs by different threads stay in
            // order.
            var currentRaw = snapshot();
            var diff = _differ.Update(currentRaw);
            if (diff.Changed)
            {
                RawChanged?.Invoke(currentRaw);
                // The amendment goes first: it changes the line written before this batch, and
                // Commit then moves _lastLine to the new sentences.
                if (diff.AmendedLine != null && _lastLine is not null)
                {
                    // the line already written out was revised: pass the new wording on
                    var updated = _lastLine with { Text = diff.AmendedLine };
                    LineAmended?.Invoke(_lastLine, updated);
                    _lastLine = updated;
                }
                foreach (var sentence in diff.NewSentences)
                    Commit(new TranscriptLine(DateTime.Now, sentence, TranscriptKind.Caption));
                PendingChanged?.Invoke(diff.PendingTail);
            }

            // pending words that stopped changing for a while are written out
            var flushed = _differ.FlushPendingIfStale(
                TimeSpan.FromMilliseconds(silenceFlushMs));
            if (flushed != null)
            {
                Commit(new TranscriptLine(DateTime.Now, flushed, TranscriptKind.Caption));
                PendingChanged?.Invoke("");
            }
        }
    }

    /// <summary>
    /// Write out the user's own words: the pending caption words go first, the source
    /// is cleared and the differ starts afresh, then the words are committed as spoken.
    /// </summary>
    protected void CommitOwnWords(string text, Action clearSource)
    {
        lock (_sync)
        {
            var flushed = _differ.FlushPending();
            if (flushed != null)
                Commit(new TranscriptLine(DateTime.Now, flushed, TranscriptKind.Caption));

            clearSource();

            _differ.Reset();
            // This uses up the first-snapshot rule on empty text, so captions after the user's
            // words are written out rather than taken as already seen.
            _differ.Update("");
            PendingChanged?.Invoke("");

            Commit(new TranscriptLine(DateTime.Now, text, TranscriptKind.Spoken));
            // Later caption revisions must never amend the user's own words.
            _lastLine = null;
        }
    }

    internal void Feed(string raw, int silenceFlushMs = 3000) => ProcessSnapshot(raw, silenceFlushMs);

    internal void FeedOwnWords(string text) => CommitOwnWords(text, () => { });

    /// <summary>write out the pending words now and return them as a line (null if there were none)</summary>
    public TranscriptLine? FlushPendingNow()
    {
        lock (_sync)
        {
            var flushed = _differ.FlushPending();
            if (flushed == null)
                return null;
            // LineCommitted is not raised here; the caller gets the line. Setting _lastLine lets a
            // later revision amend it.
            _lastLine = new TranscriptLine(DateTime.Now, flushed, TranscriptKind.Caption);
            return _lastLine;
        }
    }

    protected void ResetDiffer()
    {
        lock (_sync)
        {
            // _lastLine is kept, so a later amendment can still target the last line written.
            _differ.Reset();
        }
    }

    protected void FinishStopped(string statusText)
    {
        lock (_sync)
        {
            var flushed = _differ.FlushPending();
            if (flushed != null)
                Commit(new TranscriptLine(DateTime.Now, flushed, TranscriptKind.Caption));
            _lastLine = null;
        }
        // These events are raised outside the lock.
        PendingChanged?.Invoke("");
        SetStatus(ServiceStatus.Off, statusText);
    }

    /// <summary>Report a status, e.g. "connecting", "off"</summary>
    protected void SetStatus(ServiceStatus status, string text)
    {
        Status = status;
        StatusChanged?.Invoke(status, text);
    }
}

using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// One <see cref="ICaptionSource"/> that picks what to run between the three
/// options: Windows' Live Captions, a cloud transcriber or a local model.
/// (See <see cref="CaptionSettings"/> for the source and language.) Only the
/// active source's events are passed on.
/// </summary>
public sealed class CaptionRouter : ICaptionSource, IDisposable
{
    /// <summary>what to say when the account does not allow cloud captions</summary>
    public const string CloudNotAllowedText =
        "Cloud captions aren't enabled for your account. Ask your administrator to turn them on.";

    private readonly Func<CaptionSettings> _settings;
    private readonly ICaptionSource _live;
    private readonly ICaptionSource _cloud;
    private readonly ICaptionSource _local;
    private readonly bool _liveCaptionsAvailable;
    private readonly object _sync = new();
    /// <summary>
    /// Starts allowed. Setting it to false applies the settings again, which stops cloud captions.
    /// </summary>
    private bool _cloudAllowed = true;
    private ICaptionSource _active;      // Apply shuts it down before changing
    private bool _started;                // Start/Stop: whether any captions are wanted at all
    private bool _sessionActive;
    private AudioInput _input;
    private CaptionLanguage _language;

    public CaptionRouter(Func<CaptionSettings> settings,
                         ICaptionSource live, ICaptionSource cloud, ICaptionSource local,
                         bool? liveCaptionsAvailable = null)
    {
        _settings = settings;
        _live = live;
        _cloud = cloud;
        _local = local;
        // null means the platform check decides. Tests can pass a fixed value.
        _liveCaptionsAvailable = liveCaptionsAvailable ?? CaptionSettings.LiveCaptionsAvailable;
        _active = live;

        // Only the active source passes on; a source cut off by a setting change must
        // not write into the shared transcript.
        foreach (ICaptionSource source in new[] { live, cloud, local })
        {
            // Each handler keeps its own source, since the foreach variable is new for each pass.
            // _active is read without the lock.
            source.LineCommitted += line => { if (ReferenceEquals(_active, source)) LineCommitted?.Invoke(line); };
            source.LineAmended += (old, updated) => { if (ReferenceEquals(_active, source)) LineAmended?.Invoke(old, updated); };
            source.PendingChanged += text => { if (ReferenceEquals(_active, source)) PendingChanged?.Invoke(text); };
            source.RawChanged += raw => { if (ReferenceEquals(_active, source)) RawChanged?.Invoke(raw); };
            source.StatusChanged += (status, text) => { if (ReferenceEquals(_active, source)) Report(status, text); };
        }
    }

    public event Action<TranscriptLine>? LineCommitted;
    public event Action<TranscriptLine, TranscriptLine>? LineAmended;
    public event Action<string>? PendingChanged;
    public event Action<string>? RawChanged;
    public event Action<ServiceStatus, string>? StatusChanged;

    /// <summary>the last status reported</summary>
    public ServiceStatus Status { get; private set; }

    /// <summary>
    /// the source the settings resolve to right now (live/cloud/local), so a Live
    /// Captions problem is not reported when another source is in use
    /// </summary>
    public CaptionSourceKind ActiveKind => Resolve();

    private CaptionSourceKind Resolve()
    {
        CaptionSettings set = _settings();
        // The requested source may resolve to another one when cloud captions are not allowed,
        // Live Captions is missing, or the input calls for it.
        return CaptionSettings.Resolve(set.Source, _cloudAllowed, _liveCaptionsAvailable, set.Input);
    }

    private ICaptionSource SourceFor(CaptionSourceKind kind) => kind switch
    {
        CaptionSourceKind.Cloud => _cloud,
        CaptionSourceKind.Local => _local,
        _ => _live
    };

    /// <summary>
    /// Whether cloud captions may run. Changing it applies the settings again, so
    /// cloud captions stop when they are no longer allowed.
    /// </summary>
    public bool CloudAllowed
    {
        get { return _cloudAllowed; }
        set
        {
            lock (_sync)
            {
                if (_cloudAllowed == value) return;
                _cloudAllowed = value;
                Apply();
            }
        }
    }

    /// <summary>Start captioning as the settings say (idempotent)</summary>
    public void Start()
    {
        lock (_sync)
        {
            _started = true;
            Apply();
        }
    }

    /// <summary>Stop captioning (idempotent)</summary>
    public void Stop()
    {
        lock (_sync)
        {
            _started = false;
            // All three are stopped, not only the active one. Status is left as it was.
            _live.Stop();
            _cloud.Stop();
            _local.Stop();
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Whether a session is running now. Cloud and local captions run only during a
    /// session; Live Captions runs whenever captioning is started.
    /// </summary>
    public bool SessionActive
    {
        set
        {
            lock (_sync)
            {
                if (_sessionActive == value) return;
                _sessionActive = value;
                Apply();
            }
        }
    }

    /// <summary>Apply the current settings again (after they change)</summary>
    public void Refresh()
    {
        lock (_sync) Apply();
    }

    /// <summary>
    /// This goes to the active source without taking the lock.
    /// </summary>
    public TranscriptLine? FlushPendingNow() => _active.FlushPendingNow();

    private void Apply()
    {
        var kind = Resolve();
        ICaptionSource want = SourceFor(kind);
        AudioInput input = _settings().Input;
        CaptionLanguage language = _settings().Language;
        // The old source is stopped before the switch, so both never pass events at once.
        if (!ReferenceEquals(want, _active))
        {
            _active.Stop();   // never leave two sources writing into the transcript
            _active = want;
        }
        else if (input != _input && kind != CaptionSourceKind.LiveCaptions)
        {
            // the local and cloud sources set up their input when they start, so a
            // new input has to restart them
            want.Stop();
        }
        else if (language != _language && kind == CaptionSourceKind.Cloud)
        {
            // the cloud source sets its language up when it starts
            want.Stop();
        }
        // Stored even when captioning is off, so the next Apply compares against the settings last
        // seen.
        _input = input;
        _language = language;

        if (!_started)
        {
            want.Stop();
            return;
        }
        // Live Captions ignores the session and runs whenever captioning is started.
        if (kind == CaptionSourceKind.LiveCaptions)
        {
            _live.Start();
            return;
        }
        if (_sessionActive)
        {
            want.Start();
            return;
        }
        want.Stop();   // waiting for a session to begin
        // Reported through Report because the source just stopped no longer passes its own status.
        Report(ServiceStatus.Off,
            $"{(kind == CaptionSourceKind.Cloud ? "Cloud" : "Local")} captions start with the session");
    }

    private void Report(ServiceStatus status, string text)
    {
        Status = status;
        StatusChanged?.Invoke(status, text);
    }
}

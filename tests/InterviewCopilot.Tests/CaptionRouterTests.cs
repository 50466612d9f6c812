/*
 * Drives CaptionRouter over three fake caption sources (live captions, cloud and local) and
 * records every event it forwards as text in _heard. The tests show how the chosen source kind,
 * the audio input, cloud permission and live-caption availability resolve to one active source.
 * They also show that cloud and local start only while a session is active, and that only the
 * active source's events get through. Settings are one shared object that the router reads through
 * a delegate, so a test changes it and then calls Refresh.
 */
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Tests;

public sealed class CaptionRouterTests
{
    /// <summary>
    /// A source whose running state and stop count the tests inspect, and whose events fire only
    /// when Emit is called.
    /// </summary>
    private sealed class FakeSource : ICaptionSource
    {
        public bool Running;
        /// <summary>
        /// Counted separately from Running so a stop followed by a start, that is a restart, shows
        /// up even though the source ends up running.
        /// </summary>
        public int Stops;
        public event Action<TranscriptLine>? LineCommitted;
        public event Action<TranscriptLine, TranscriptLine>? LineAmended;
        public event Action<string>? PendingChanged;
        public event Action<string>? RawChanged;
        public event Action<ServiceStatus, string>? StatusChanged;
        /// <summary>
        /// Always Off, so any Ready status the router reports must come from a forwarded
        /// StatusChanged event.
        /// </summary>
        public ServiceStatus Status => ServiceStatus.Off;
        public void Start() => Running = true;
        public void Stop() { Running = false; Stops++; }
        public void Dispose() { }
        public TranscriptLine? FlushPendingNow() => null;

        /// <summary>Raises every event once, each carrying <paramref name="text"/>.</summary>
        public void Emit(string text)
        {
            var line = new TranscriptLine(DateTime.Now, text);
            LineCommitted?.Invoke(line);
            LineAmended?.Invoke(line, line);
            PendingChanged?.Invoke(text);
            RawChanged?.Invoke(text);
            StatusChanged?.Invoke(ServiceStatus.Ready, text);
        }
    }

    /// <summary>
    /// Read through the router's settings delegate on each use, so a change made here reaches the
    /// router at its next Refresh or property change.
    /// </summary>
    private readonly CaptionSettings _set = new();
    private readonly FakeSource _live = new(), _cloud = new(), _local = new();
    /// <summary>
    /// Forwarded events in arrival order, written as "line", "amend", "pending", "raw" or
    /// "&lt;status&gt; &lt;text&gt;" so one list assertion checks both which events passed and
    /// their order.
    /// </summary>
    private readonly List<string> _heard = new();

    private CaptionRouter Router(bool liveCaptionsAvailable = true)
    {
        // liveCaptionsAvailable tells the router whether the live-captions source can be used at
        // all, which the resolution cases vary.
        var r = new CaptionRouter(() => _set, _live, _cloud, _local, liveCaptionsAvailable);
        r.LineCommitted += l => _heard.Add("line " + l.Text);
        r.LineAmended += (_, l) => _heard.Add("amend " + l.Text);
        r.PendingChanged += t => _heard.Add("pending " + t);
        r.RawChanged += t => _heard.Add("raw " + t);
        r.StatusChanged += (s, t) => _heard.Add($"{s} {t}");
        return r;
    }

    [Theory]
    [InlineData(CaptionSourceKind.Auto, true, true, AudioInput.SystemAudio, CaptionSourceKind.LiveCaptions)]
    [InlineData(CaptionSourceKind.Auto, true, false, AudioInput.SystemAudio, CaptionSourceKind.Local)]
    [InlineData(CaptionSourceKind.Auto, true, true, AudioInput.Microphone, CaptionSourceKind.Local)]
    [InlineData(CaptionSourceKind.LiveCaptions, true, true, AudioInput.Microphone, CaptionSourceKind.Local)]
    [InlineData(CaptionSourceKind.Cloud, true, true, AudioInput.Microphone, CaptionSourceKind.Cloud)]
    [InlineData(CaptionSourceKind.Cloud, false, true, AudioInput.SystemAudio, CaptionSourceKind.LiveCaptions)]
    [InlineData(CaptionSourceKind.Cloud, false, false, AudioInput.SystemAudio, CaptionSourceKind.Local)]
    [InlineData(CaptionSourceKind.Local, true, true, AudioInput.SystemAudio, CaptionSourceKind.Local)]
    public void The_chosen_source_resolves_by_auto_the_microphone_and_cloud_rules(
        CaptionSourceKind chosen, bool cloudAllowed, bool liveAvailable, AudioInput input, CaptionSourceKind expected)
    {
        _set.Source = chosen;
        _set.Input = input;
        var r = Router(liveAvailable);
        // Set after construction, so ActiveKind must be worked out when it is read rather than
        // when the router is built.
        r.CloudAllowed = cloudAllowed;
        Assert.Equal(expected, r.ActiveKind);
    }

    [Fact]
    public void Live_captions_run_without_a_session()
    {
        // Default settings resolve to live captions, which start at once without SessionActive.
        Router().Start();
        Assert.True(_live.Running);
    }

    [Theory]
    [InlineData(CaptionSourceKind.Cloud, "Cloud")]
    [InlineData(CaptionSourceKind.Local, "Local")]
    public void Cloud_and_local_wait_for_a_session(CaptionSourceKind kind, string name)
    {
        _set.Source = kind;
        var source = kind == CaptionSourceKind.Cloud ? _cloud : _local;
        var r = Router();
        r.Start();
        Assert.False(source.Running);
        Assert.Equal(ServiceStatus.Off, r.Status);
        // The last status heard is the router's own Off message naming the source that is waiting.
        Assert.Equal($"Off {name} captions start with the session", _heard[^1]);

        r.SessionActive = true;
        Assert.True(source.Running);
        r.SessionActive = false;
        Assert.False(source.Running);
        // Ending the session stops the session source without falling back to live captions.
        Assert.False(_live.Running);
    }

    [Fact]
    public void Cloud_stops_when_it_is_no_longer_allowed()
    {
        _set.Source = CaptionSourceKind.Cloud;
        var r = Router();
        r.Start();
        r.SessionActive = true;
        // Withdrawing cloud permission mid-session stops the cloud source and switches to live
        // captions, the fallback for default system-audio input.
        r.CloudAllowed = false;
        Assert.False(_cloud.Running);
        Assert.True(_live.Running);
    }

    [Fact]
    public void Only_the_active_sources_events_are_passed_on()
    {
        _set.Source = CaptionSourceKind.Local;
        var r = Router();
        r.Start();
        r.SessionActive = true;
        // Events from start-up are dropped so the assertion sees only what Emit causes.
        _heard.Clear();
        _live.Emit("live");
        _cloud.Emit("cloud");
        _local.Emit("local");
        Assert.Equal(["line local", "amend local", "pending local", "raw local", "Ready local"], _heard);

        _set.Source = CaptionSourceKind.Cloud;
        r.Refresh();
        Assert.False(_local.Running);
        _heard.Clear();
        // Events from the source just switched away from are no longer forwarded, even though the
        // fake still raises them.
        _local.Emit("late");
        _cloud.Emit("cloud");
        Assert.Equal(["line cloud", "amend cloud", "pending cloud", "raw cloud", "Ready cloud"], _heard);

        r.Stop();
        // Stop stops every source, whichever one was active.
        Assert.False(_live.Running || _cloud.Running || _local.Running);
    }

    /// <summary>
    /// Changing the input restarts the local source, while changing the language leaves it running;
    /// the cloud source restarts on a language change.
    /// </summary>
    [Theory]
    [InlineData(CaptionSourceKind.Local, false, true)]
    [InlineData(CaptionSourceKind.Local, true, false)]
    [InlineData(CaptionSourceKind.Cloud, true, true)]
    public void A_changed_input_or_cloud_language_restarts_the_running_source(CaptionSourceKind kind, bool changeLanguage, bool restarts)
    {
        _set.Source = kind;
        var source = kind == CaptionSourceKind.Cloud ? _cloud : _local;
        var r = Router();
        r.Start();
        r.SessionActive = true;
        // The stop count before the change is the baseline: a restart adds exactly one stop, and
        // the source must still be running afterwards.
        var stops = source.Stops;
        if (changeLanguage) _set.Language = CaptionLanguage.Spanish;
        else _set.Input = AudioInput.Microphone;
        r.Refresh();
        Assert.Equal(restarts ? stops + 1 : stops, source.Stops);
        Assert.True(source.Running);
    }
}

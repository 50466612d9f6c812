using System.Diagnostics;
using System.Windows.Automation;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// Reads the caption text straight out of the screen: Windows' Live Captions app exposes its caption block as a
/// UI Automation element, which the app rewrites on every recognition update, so polling it is enough. Nothing is
/// injected into the LiveCaptions process. The one cost is polling cadence (see CaptionSettings.PollMs).
///
/// - placeholder texts such as "Ready to caption" are read as no caption text.
/// - a failed read resets the element handle and the window is resolved again on the next poll.
/// - when the configured AutomationId isn't present, the window is scanned for the largest text control after a
///   while, and the AutomationId lookup is retried every few seconds.
/// </summary>
public sealed class LiveCaptionsService : SnapshotCaptionSource
{
    // The poll loop waits this many consecutive misses (Live Captions running, caption block not found) before trying
    // the largest-text-control fallback.
    private const int FallbackAfterMisses = 40; // 40 x ~500ms polls, ~20s of Live Captions running but nothing found

    private readonly Func<CaptionSettings> _settings;
    private Thread? _thread;
    private CancellationTokenSource? _cts;

    public LiveCaptionsService(Func<CaptionSettings> settings) => _settings = settings;

    public override void Start()
    {
        // Start does nothing while a poller thread exists.
        if (_thread is not null) return;
        _cts = new CancellationTokenSource();
        ResetDiffer();
        _thread = new Thread(() => Loop(_cts.Token)) { IsBackground = true, Name = "LiveCaptionsPoller" };
        _thread.Start();
    }

    public override void Stop()
    {
        if (_thread is null) return;
        _cts?.Cancel();
        // The join is bounded at 2 s; the loop waits on the token's handle, so cancellation wakes
        // it without waiting out a full poll. The source is disposed only once the loop has ended.
        if (_thread.Join(2000)) _cts?.Dispose();
        _thread = null;
        _cts = null;
        FinishStopped("Stopped");
    }

    private void Loop(CancellationToken ct)
    {
        AutomationElement? element = null;
        bool isFallback = false; // resolved by the largest-text-control scan, not by AutomationId
        int misses = 0;          // consecutive lookups with nothing at all, used to gate the fallback
        DateTime lastRevalidate = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            var cfg = _settings();
            var poll = Math.Max(100, cfg.PollMs);
            try
            {
                if (element is null)
                {
                    bool allowFallback = misses >= FallbackAfterMisses;
                    element = FindCaptionElement(cfg, allowFallback, out var note, out var fallback);
                    if (element is null)
                    {
                        if (note.Length == 0) // no Live Captions window at all
                        {
                            // Resetting here makes the fallback count start over each time Live
                            // Captions comes back up.
                            misses = 0;
                            SetStatus(ServiceStatus.Off, "Live Captions is not running");
                            poll = 1000;
                        }
                        else // LiveCaptions is running but the element isn't resolving yet, keep looking
                        {
                            misses++;
                            SetStatus(ServiceStatus.Connecting, note);
                            poll = 500;
                        }
                        // The continue still runs the finally wait, so the 1000 or 500 ms cadence
                        // set above applies.
                        continue; // nothing else changed, so don't wipe the differ
                    }
                    isFallback = fallback;
                    // Revalidation of a fallback element starts counting from when it was
                    // resolved, so the first retry comes at least 5 s later.
                    lastRevalidate = DateTime.UtcNow;
                    SetStatus(ServiceStatus.Ready, note);
                }
                else if (isFallback && DateTime.UtcNow - lastRevalidate > TimeSpan.FromSeconds(5))
                {
                    // the element came from the fallback scan; switch to the AutomationId match once it shows up
                    lastRevalidate = DateTime.UtcNow;
                    var primary = FindCaptionElement(cfg, allowFallback: false, out var revalNote, out _);
                    if (primary is not null)
                    {
                        element = primary;
                        isFallback = false;
                        // The diff baseline came from the fallback element's text, which the
                        // AutomationId element need not share.
                        ResetDiffer();
                        SetStatus(ServiceStatus.Ready, revalNote);
                    }
                }

                string text;
                try
                {
                    // The element is non-null here: it was either already set or resolved above,
                    // since the not-found branch continues.
                    text = element!.Current.Name ?? "";
                    if (IsPlaceholder(text)) text = ""; // placeholders count as no caption text
                }
                catch (Exception)
                {
                    // the handle went stale (app restart, UIA tree rebuild): re-resolve on the next iteration
                    element = null;
                    misses = 0; // start over with the strict AutomationId lookup
                    SetStatus(ServiceStatus.Off, "Lost the Live Captions window, reattaching...");
                    continue;
                }

                ProcessSnapshot(text, cfg.SilenceFlushMs);
            }
            catch (Exception ex)
            {
                // Any other failure drops the element so the next poll, a second later, resolves
                // the window again.
                element = null;
                SetStatus(ServiceStatus.Error, ex.Message);
                poll = 1000;
            }
            finally
            {
                ct.WaitHandle.WaitOne(poll);
            }
        }
    }

    /// <summary>
    /// Resolves Live Captions' own window first (by class name, else by the LiveCaptions process), then its caption element.
    /// When the AutomationId isn't found and <paramref name="allowFallback"/> is true, the window is scanned for its largest
    /// text control and <paramref name="isFallback"/> is set so the caller can revalidate it later. An empty
    /// <paramref name="note"/> means no Live Captions window was found.
    /// </summary>
    private static AutomationElement? FindCaptionElement(CaptionSettings cfg, bool allowFallback,
        out string note, out bool isFallback)
    {
        isFallback = false;
        AutomationElement? window = null;
        try
        {
            // Children of the root are the top-level windows only, so this search stays cheap.
            window = AutomationElement.RootElement.FindFirst(TreeScope.Children,
                new PropertyCondition(AutomationElement.ClassNameProperty, cfg.WindowClassName));
        }
        catch
        {
            /* discovery can throw while a window is being torn down; treated as not found */
        }

        if (window is null)
        {
            // Only a LiveCaptions process with a main window handle can be used; one without a
            // visible window is skipped.
            var process = Process.GetProcessesByName("LiveCaptions").FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
            if (process is not null) window = AutomationElement.FromHandle(process.MainWindowHandle);
        }

        if (window is null)
        {
            // An empty note is the caller's signal that no Live Captions window exists at all.
            note = "";
            return null;
        }

        var primary = window.FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, cfg.TextBlockAutomationId));
        if (primary is not null)
        {
            note = "Tracking";
            return primary;
        }

        if (!allowFallback)
        {
            // the window is up but its caption block isn't resolving yet, so keep waiting for it
            note = $"Waiting for caption text block '{cfg.TextBlockAutomationId}'...";
            return null;
        }

        // fallback: take the text control with the longest text in the window
        AutomationElement? best = null;
        // Starting at -1 lets a text control with an empty name be chosen when it is the only one;
        // on equal lengths the first found is kept.
        int bestLength = -1;
        foreach (AutomationElement candidate in window.FindAll(TreeScope.Descendants,
                     new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text)))
        {
            int length = candidate.Current.Name?.Length ?? 0;
            if (length > bestLength)
            {
                best = candidate;
                bestLength = length;
            }
        }

        isFallback = best is not null;
        note = best is not null
            ? $"Tracking (fallback: '{cfg.TextBlockAutomationId}' not found, using largest text control)"
            : $"Caption text block '{cfg.TextBlockAutomationId}' not found";
        return best;
    }

    private static readonly string[] PlaceholderPrefixes =
        ["Ready to caption", "Ready to show live captions", "Captions will appear", "Setting up", "Downloading", "Live captions"];

    // The placeholder (e.g. "Ready to caption") lives in the same element as the captions and must never be kept as a
    // caption line.
    internal static bool IsPlaceholder(string text)
    {
        var trimmed = text.Trim();
        // Empty text is not a placeholder; the caller already treats it as no caption text.
        if (trimmed.Length is 0) return false;
        foreach (var prefix in PlaceholderPrefixes)
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Launches Windows' Live Captions and returns a status string for the UI. When LiveCaptions.exe can't be started,
    /// the captioning settings page is opened instead and the user is pointed to the Win+Ctrl+L shortcut.
    /// </summary>
    public static string Launch()
    {
        try
        {
            // Disposing only releases this process handle; the launched Live Captions keeps
            // running.
            using var process = Process.Start(new ProcessStartInfo("LiveCaptions.exe") { UseShellExecute = true });
            return "Launching Live Captions...";
        }
        catch
        {
            try
            {
                // An ms-settings URI only opens through the shell, hence UseShellExecute.
                using var settings = Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-captioning")
                    { UseShellExecute = true });
            }
            catch
            {
                /* ignore secondary launch errors */
            }
            return "Could not start LiveCaptions.exe. Press Win+Ctrl+L to open Live Captions.";
        }
    }
}

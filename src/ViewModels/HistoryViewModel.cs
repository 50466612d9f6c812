/*
 * Backs a history screen that lists recorded sessions, and defines a row type for knowledge files
 * that can be toggled on and off. Refresh fills Sessions from the recorder and selects the first
 * one. Each change of Selected hides the transcript and starts a screenshot load, and a generation
 * counter discards results from any earlier selection. Commands read the selected session's
 * transcript file, open its folder in the shell, or raise events carrying reference text or
 * screenshot paths. KnowledgeFileItem writes its Included flag back to the wrapped file and then
 * calls the callback it was given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly SessionRecorder _recorder;

    /// <summary>
    /// Each change of Selected re-evaluates CanExecute for these three commands, so they turn on
    /// and off with the selection.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UseConfigurationCommand),
                                                     nameof(OpenFolderCommand),
                                                     nameof(ViewTranscriptCommand))]
    private SessionRecorder.SessionInfo? _selected;
    [ObservableProperty] private bool _showTranscript;

    public HistoryViewModel(SessionRecorder recorder)
    {
        _recorder = recorder;
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        Sessions.Clear();
        foreach (var s in _recorder.ListSessions()) Sessions.Add(s);
        // Setting Selected here runs OnSelectedChanged, so the first session's screenshots start
        // loading during construction; with no sessions it becomes null.
        Selected = Sessions.FirstOrDefault();
        EmptyMessage = Sessions.Count == 0
            ? "No past sessions yet. They appear here after you start recording a session."
            : "";
    }

    public ObservableCollection<SessionRecorder.SessionInfo> Sessions { get; } = new();
    [ObservableProperty] private string _emptyMessage = "";

    public event Action<ReferenceData>? UseConfigurationRequested;

    private bool HasSelection => Selected != null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void UseConfiguration()
    {
        if (Selected == null) return;
        // Null context fields become empty strings, and handlers receive a new ReferenceData
        // object rather than the session's own one.
        var ctx = Selected.Context ?? new ReferenceData();
        UseConfigurationRequested?.Invoke(new ReferenceData
        {
            Background = ctx.Background ?? "",
            SessionContext = ctx.SessionContext ?? "",
            Instructions = ctx.Instructions ?? "",
        });
    }

    /// <summary>
    /// ViewTranscript is enabled only for a selected session whose IsEmpty is false.
    /// </summary>
    private bool HasTranscript => Selected is { IsEmpty: false };

    [RelayCommand(CanExecute = nameof(HasTranscript))]
    private void ViewTranscript()
    {
        var folder = Selected?.Folder;
        if (string.IsNullOrWhiteSpace(folder)) return;
        var file = Path.Combine(folder, "transcript.txt");
        try
        {
            TranscriptText = File.Exists(file)
                ? File.ReadAllText(file)
                : "This session has no transcript file.";
        }
        catch (Exception ex)
        {
            // A read failure becomes the displayed text instead of propagating, and the panel
            // below still opens.
            TranscriptText = "Could not read the transcript: " + ex.Message;
        }
        ShowTranscript = true;
    }

    [RelayCommand]
    private void HideTranscript() => ShowTranscript = false;
    [ObservableProperty] private string _transcriptText = "";

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void OpenFolder()
    {
        var folder = Selected?.Folder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch { /* nothing to open; the session data is all still there */ }
    }

    public ObservableCollection<ScreenshotItem> Screenshots { get; } = new();
    [ObservableProperty] private string _screenshotsTitle = "";

    public sealed record ScreenshotItem(string Path, string Taken, ImageSource? Preview);

    /// <summary>Generation counter. Switching sessions begins a new load and lets the
    /// in-flight one stop.</summary>
    private int _screenshotLoad;

    public const int PreviewWidth = 320;

    private async Task LoadScreenshotsAsync(SessionRecorder.SessionInfo? session)
    {
        // Each call increments the counter and keeps its own value. For example, if load 1 is
        // running when the selection changes, the counter becomes 2, and load 1 breaks at its next
        // file check and never publishes its results.
        var load = ++_screenshotLoad;
        Screenshots.Clear();
        ScreenshotsTitle = "";
        if (session == null || string.IsNullOrWhiteSpace(session.Folder)) return;

        // Decoding runs on the thread pool into a local list, and the bound collection is only
        // filled after the await.
        var items = await Task.Run(() =>
        {
            var made = new List<ScreenshotItem>();
            foreach (var path in SessionRecorder.ScreenshotFiles(session.Folder))
            {
                if (load != _screenshotLoad) break;
                try { made.Add(new ScreenshotItem(path, SessionRecorder.ScreenshotTime(path),
                    ScreenshotCodec.Read(path, PreviewWidth))); }
                catch { /* one bad file leaves this session's other screenshots showing */ }
            }
            return made;
        });
        if (load != _screenshotLoad) return;
        foreach (var item in items) Screenshots.Add(item);
        ScreenshotsTitle = items.Count == 0
            ? ""
            : $"Code review screenshots ({items.Count})";
    }

    partial void OnSelectedChanged(SessionRecorder.SessionInfo? value)
    {
        ShowTranscript = false;
        // The returned task is discarded, and the generation counter alone handles overlapping
        // loads.
        _ = LoadScreenshotsAsync(value);
    }

    // Gallery: every screenshot of the selected session, opened at the chosen one.
    public event Action<IReadOnlyList<string>, int>? ScreenshotRequested;

    [RelayCommand]
    private void OpenScreenshot(ScreenshotItem? item)
    {
        if (item == null) return;
        var paths = Screenshots.Select(s => s.Path).ToList();
        // IndexOf returns -1 when the path is missing, and Math.Max clamps that so the gallery
        // opens at the first image.
        ScreenshotRequested?.Invoke(paths, Math.Max(0, paths.IndexOf(item.Path)));
    }
}

public sealed partial class KnowledgeFileItem : ObservableObject
{
    private readonly Action<KnowledgeFileItem> _changed;

    [ObservableProperty] private bool _included;

    public KnowledgeFile File { get; }

    public KnowledgeFileItem(KnowledgeFile file, Action<KnowledgeFileItem> changed)
    {
        File = file;
        _changed = changed;
        // Assigning the backing field directly avoids running OnIncludedChanged and the callback
        // during construction.
        _included = file.Included;
    }

    public string Name => File.Name;

    /// <summary>
    /// A file with a warning shows "unreadable" in place of a page estimate.
    /// </summary>
    public string TokensText
        => File.Warning != null ? "unreadable" : PagesText(File.Tokens);

    public static string PagesText(int tokens)
    {
        // Uses 667 tokens per page. For example, 1000 tokens gives 1.499, which rounds to 1 and
        // shows "about 1 page"; 300 tokens rounds to 0 and shows "under a page"; 2000 tokens shows
        // "about 3 pages".
        int pages = (int)Math.Round(tokens / 667.0);
        return pages >= 1 ? $"about {pages} page{(pages == 1 ? "" : "s")}" : "under a page";
    }

    public string? Warning => File.Warning;
    public bool HasWarning => File.Warning != null;

    /// <summary>
    /// Runs only when the value actually changes: it updates the file's flag first and then
    /// notifies the owner.
    /// </summary>
    partial void OnIncludedChanged(bool value)
    {
        File.Included = value;
        _changed(this);
    }
}

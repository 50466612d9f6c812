using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private const int MaxTranscriptLines = 5000;

    private readonly SettingsService _settings;
    private readonly CaptionRouter _captions;
    private readonly OpenAiService _openAi;
    private readonly HumanizerService _humanizer;
    private readonly TelegramService _telegram;
    private readonly SessionRecorder _recorder;
    private readonly KnowledgeService _knowledge;
    private readonly SpeechService _speech;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _generateCts;

    public ObservableCollection<TranscriptLine> Transcript { get; } = new();

    public ObservableCollection<KnowledgeFileItem> KnowledgeFiles { get; } = new();

    [ObservableProperty]
    private KnowledgeFileItem? _selectedKnowledgeFile;

    partial void OnSelectedKnowledgeFileChanged(KnowledgeFileItem? value) =>
        RemoveKnowledgeFileCommand.NotifyCanExecuteChanged();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddKnowledgeFilesCommand),
        nameof(RemoveKnowledgeFileCommand), nameof(CondenseKnowledgeCommand),
        nameof(UseOriginalKnowledgeCommand), nameof(AnalyzeKnowledgeCommand))]
    private bool _isKnowledgeBusy;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UseOriginalKnowledgeCommand))]
    private bool _knowledgeIsCondensed;

    [ObservableProperty]
    private string _knowledgeSummary = "No knowledge files attached.";

    [ObservableProperty]
    private string _knowledgeWarning = "";

    /// <summary>The model's reading of the knowledge files.</summary>
    [ObservableProperty]
    private string _knowledgeAnalysis = "";

    private string _knowledgeText = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand), nameof(GenerateLongCommand),
        nameof(GenerateShortCommand), nameof(AddTypedLineAndGenerateCommand), nameof(CodeReviewCommand))]
    private bool _sessionStarted;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EndSessionCommand), nameof(StartSessionCommand)),
     NotifyPropertyChangedFor(nameof(StartButtonText))]
    private bool _sessionActive;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand), nameof(GenerateLongCommand),
        nameof(GenerateShortCommand), nameof(AddTypedLineAndGenerateCommand), nameof(CodeReviewCommand),
        nameof(StopGeneratingCommand)), NotifyPropertyChangedFor(nameof(ShowTranscriptProgress))]
    private bool _isGenerating;

    // The caption line still being spoken; committed to the transcript when generating.
    [ObservableProperty]
    private string _pendingText = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendToTelegramCommand)), NotifyCanExecuteChangedFor(nameof(CopyResponseCommand))]
    private string _responseText = "";

    [ObservableProperty]
    private string _liveAnswer = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendToTelegramCommand))]
    private bool _isSending;

    [ObservableProperty]
    private string _sessionTitle = "";

    [ObservableProperty]
    private string _sessionLabel = "";

    // The human's own line, e.g. what the candidate said. Becomes a transcript entry of its own.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddTypedLineCommand)),
     NotifyCanExecuteChangedFor(nameof(AddTypedLineAndGenerateCommand)),
     NotifyCanExecuteChangedFor(nameof(CodeReviewCommand))]
    private string _typedText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLaunchCaptions)),
     NotifyPropertyChangedFor(nameof(CaptionsSourceLabel))]
    private CaptionSourceKind _activeCaptionSource = CaptionSourceKind.LiveCaptions;

    // The capture source to show in the heading.
    public string CaptionsSourceLabel => ActiveCaptionSource switch
    {
        CaptionSourceKind.Cloud => "Cloud captions: ",
        CaptionSourceKind.Local => "Local captions: ",
        _ => "Live Captions: ",
    };

    public bool IsCloudCaptionsAllowed => _captions.CloudAllowed;

    /// <summary>Token budget the server applies to recent conversation (changes without prompt edits).</summary>
    public int ContextBudget => _settings.Settings.OpenAi.ContextTokenBudget;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand)), NotifyCanExecuteChangedFor(nameof(GenerateLongCommand)), NotifyCanExecuteChangedFor(nameof(GenerateShortCommand)), NotifyCanExecuteChangedFor(nameof(AddTypedLineAndGenerateCommand)), NotifyCanExecuteChangedFor(nameof(CodeReviewCommand)),
     NotifyPropertyChangedFor(nameof(CaptionsOff)), NotifyPropertyChangedFor(nameof(ShowLaunchCaptions))]
    private ServiceStatus _captionsStatus;

    [ObservableProperty]
    private string _captionsStatusText = "Starting...";

    /// <summary>The button only appears when Live Captions is idle or off.</summary>
    public bool ShowLaunchCaptions => CaptionsOff && ActiveCaptionSource == CaptionSourceKind.LiveCaptions;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendToTelegramCommand))]
    private ServiceStatus _telegramStatus = ServiceStatus.NeedsSetup;

    [ObservableProperty]
    private string _telegramStatusText = "Not logged in";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand)), NotifyCanExecuteChangedFor(nameof(GenerateLongCommand)), NotifyCanExecuteChangedFor(nameof(GenerateShortCommand)), NotifyCanExecuteChangedFor(nameof(AddTypedLineAndGenerateCommand)), NotifyCanExecuteChangedFor(nameof(CodeReviewCommand)),
     NotifyPropertyChangedFor(nameof(ShowSetupHint))]
    private ServiceStatus _openAiStatus = ServiceStatus.NeedsSetup;

    public bool ShowSetupHint => OpenAiStatus != ServiceStatus.Ready;

    [ObservableProperty]
    private string _openAiStatusText = "API key not set";

    /// <summary>"Set up your voiceprint so only you trigger answers" — shown until it's done.</summary>
    [ObservableProperty]
    private bool _showVoiceHint;

    private void RefreshVoiceHint() =>
        ShowVoiceHint = _settings.Settings.Captions.Input == AudioInput.Microphone
            && _voice is { IsSetUp: false };

    /// <summary>"A new version is available" — set from the config the app fetches from the server.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowUpdate))]
    private string _updateText = "";

    private string? _downloadUrl;

    [ObservableProperty] private bool _isUpdateRequired;

    // Only drawn while there's a message, so it stays out of the way otherwise.
    public bool ShowUpdate => UpdateText.Length > 0;

    public string AppVersion => AppIdentity.Version;

    private void ApplyRelease(string? latest, string? url, bool required)
    {
        _downloadUrl = url;
        IsUpdateRequired = required;
        UpdateText = required
            ? $"This version ({AppIdentity.Version}) is no longer supported. Install version {latest ?? "the latest"} to keep using {AppIdentity.Name}."
            : AppIdentity.IsOlderThan(latest) ? $"Version {latest} is available (you have {AppIdentity.Version})." : "";
        DownloadUpdateCommand.NotifyCanExecuteChanged();
    }

    private bool CanDownloadUpdate() => !string.IsNullOrWhiteSpace(_downloadUrl);

    [RelayCommand(CanExecute = nameof(CanDownloadUpdate))]
    private void DownloadUpdate()
    {
        // Only web links are opened; anything else would be run by the shell.
        if (!Uri.TryCreate(_downloadUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            StatusMessage = "Could not open the download link: it is not a web address.";
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { StatusMessage = "Could not open the download link: " + ex.Message; }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartSessionCommand)),
     NotifyPropertyChangedFor(nameof(IsOutOfInterviews))]
    private int? _interviewsRemaining;

    public bool IsOutOfInterviews => InterviewsRemaining is 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CodeReviewCommand)), NotifyPropertyChangedFor(nameof(IsOutOfCodeReviews)), NotifyPropertyChangedFor(nameof(CodeReviewButtonText))]
    private int? _codeReviewsRemaining;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CodeReviewCommand))]
    private bool _isCodeReviewAllowed = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PracticeTooltip))]
    private bool _isPracticeAllowed = true;

    public bool IsOutOfCodeReviews => IsCodeReviewAllowed && CodeReviewsRemaining is 0;

    public string CodeReviewButtonText =>
        IsCodeReviewAllowed && CodeReviewsRemaining is { } left ? $"Code review ({left})" : "Code review";

    public string? PracticeTooltip =>
        IsPracticeAllowed ? null : "Practice mode isn't enabled for your account. Ask your administrator to turn it on.";

    public bool CaptionsOff => CaptionsStatus == ServiceStatus.Off;

    public string StartButtonText => SessionActive ? "Resume session" : "Start session";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendToTelegramCommand))]
    private string _telegramTargetText = "";

    [ObservableProperty]
    private string _background = "";

    [ObservableProperty]
    private string _sessionContext = "";

    [ObservableProperty]
    private string _instructions = "";

    // The server decides whether humanization is used (user setting still applies).
    private bool _serverAllowsHumanize = true;

    private readonly ConversationContext _context = new();
    private readonly Voiceprint? _voice;
    private readonly Random _random = new();
    private string? _lastBridge;

    // Screenshots for a code review: one fresh capture by default, or several if the user
    // has built up a batch. Kept until the user says otherwise (not cleared after each review).
    private readonly System.Collections.Generic.List<byte[]> _screenshots = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScreenshots)), NotifyPropertyChangedFor(nameof(ScreenshotInfo)),
     NotifyCanExecuteChangedFor(nameof(CodeReviewCommand)), NotifyCanExecuteChangedFor(nameof(ClearScreenshotsCommand))]
    private int _screenshotCount;

    // True once the screenshots went out with a code review; the next capture replaces them.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScreenshotInfo))] private bool _screenshotsSent;

    /// <summary>Most screenshots one code review sends. The newest stay, so it's always the current screen.</summary>
    public const int MaxScreenshots = 4;

    public bool HasScreenshots => ScreenshotCount > 0;

    private string ScreenshotCountText => ScreenshotCount == 1 ? "1 screenshot" : $"{ScreenshotCount} screenshots";

    public string ScreenshotInfo => ScreenshotsSent
        ? $"{ScreenshotCountText} from the last code review (a new screenshot replaces them)"
        : $"{ScreenshotCountText} attached for Code review";

    [ObservableProperty]
    private string _codeReviewHotkeyText = DisplaySettings.DefaultCodeReviewHotkey;

    [ObservableProperty]
    private string _codeReviewAddHotkeyText = "Ctrl+Alt+Shift+R";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTranscriptProgress))]
    private bool _isAnswerPanelVisible = true;

    public bool ShowTranscriptProgress => IsGenerating && !IsAnswerPanelVisible;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TranscriptLineHeight))]
    private double _transcriptFontSize = DisplaySettings.DefaultTranscriptFontSize;

    public double TranscriptLineHeight => Math.Round(TranscriptFontSize * 1.45);

    [ObservableProperty]
    private double _windowOpacity = DisplaySettings.DefaultWindowOpacity;

    private DispatcherTimer? _opacitySaveTimer;

    partial void OnWindowOpacityChanged(double value)
    {
        var opacity = DisplaySettings.ClampOpacity((int)Math.Round(value));
        if (_settings.Settings.Display.WindowOpacity == opacity) return;
        _settings.Settings.Display.WindowOpacity = opacity;

        // A slider drag changes it many times: save once it settles.
        _opacitySaveTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
        {
            _opacitySaveTimer!.Stop();
            SaveDisplaySettings();
        }, _dispatcher);
        _opacitySaveTimer.Stop();
        _opacitySaveTimer.Start();
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ToggleStealthCommand)),
     NotifyPropertyChangedFor(nameof(StealthTooltip))]
    private bool _isStealthAllowed = true;

    [ObservableProperty]
    private bool _isStealthOn;

    partial void OnIsStealthOnChanged(bool value)
    {
        if (_settings.Settings.Display.StealthEnabled == value) return;
        _settings.Settings.Display.StealthEnabled = value;
        SaveDisplaySettings();
    }

    [ObservableProperty]
    private bool _isAlwaysOnTop;

    partial void OnIsAlwaysOnTopChanged(bool value)
    {
        if (_settings.Settings.Display.AlwaysOnTop == value) return;
        _settings.Settings.Display.AlwaysOnTop = value;
        SaveDisplaySettings();
    }

    [RelayCommand]
    private void ResetWindowOpacity() => WindowOpacity = DisplaySettings.DefaultWindowOpacity;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StealthTooltip))]
    private string _stealthStatusText = "Visible to screen capture";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StealthTooltip))]
    private string _stealthHotkeyText = DisplaySettings.DefaultStealthHotkey;

    public string StealthTooltip => IsStealthAllowed
        ? StealthStatusText + "  (" + StealthHotkeyText + ")"
        : "Stealth mode isn't enabled for your account. Ask your administrator to turn it on.";

    [ObservableProperty]
    private string _windowHotkeyText = DisplaySettings.DefaultWindowHotkey;

    [ObservableProperty]
    private string _generateHotkeyText = DisplaySettings.DefaultGenerateHotkey;

    private bool CanToggleStealth() => IsStealthAllowed;

    [RelayCommand(CanExecute = nameof(CanToggleStealth))]
    private void ToggleStealth()
    {
        if (!IsStealthAllowed) { IsStealthOn = false; return; }
        IsStealthOn = !IsStealthOn;
    }

    [RelayCommand]
    private void ToggleAlwaysOnTop() => IsAlwaysOnTop = !IsAlwaysOnTop;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel))]
    private bool _isMeetingMode;

    partial void OnIsMeetingModeChanged(bool value)
    {
        if (_settings.Settings.MeetingMode == value) return;
        _settings.Settings.MeetingMode = value;
        SaveDisplaySettings();
    }

    public string ModeLabel => IsMeetingMode ? "Meeting" : "Interview";

    [ObservableProperty]
    private string _llmProviderLabel = "OpenAI:";

    [ObservableProperty]
    private string _interviewsText = "";

    private Task _delivery = Task.CompletedTask;

    public MainViewModel(
        SettingsService settings, CaptionRouter captions, OpenAiService openAi,
        TelegramService telegram, SessionRecorder recorder, KnowledgeService knowledge,
        SpeechService speech, HumanizerService humanizer, Dispatcher dispatcher,
        Voiceprint? voice = null)
    {
        _voice = voice;
        if (voice is not null) voice.Changed += () => OnUi(RefreshVoiceHint);
        _settings = settings;
        _captions = captions;
        _openAi = openAi;
        _humanizer = humanizer;
        _telegram = telegram;
        _recorder = recorder;
        _knowledge = knowledge;
        _speech = speech;
        _dispatcher = dispatcher;

        foreach (var file in knowledge.Library.Files)
            KnowledgeFiles.Add(new KnowledgeFileItem(file, OnKnowledgeItemChanged));
        RefreshKnowledgeSummary();

        Background = settings.Reference.Background;
        SessionContext = settings.Reference.SessionContext;
        Instructions = settings.Reference.Instructions;

        _captions.LineCommitted += line => OnUi(() => AppendLine(line));
        _captions.LineAmended += (old, updated) => OnUi(() => AmendLine(old, updated));
        _captions.RawChanged += raw =>
        {
            try { _recorder.AppendRawCaption(raw); } catch (Exception) { /* never break captions */ }
        };
        _captions.PendingChanged += text => OnUi(() => PendingText = text);
        _captions.StatusChanged += (status, text) => OnUi(() =>
        {
            CaptionsStatus = status;
            CaptionsStatusText = text;
        });
        _telegram.StatusChanged += (status, text) => OnUi(() =>
        {
            TelegramStatus = status;
            TelegramStatusText = text;
        });
        _telegram.Notice += text => OnUi(() => StatusMessage = text);

        RefreshFromSettings();
    }

    public void Start()
    {
        _captions.Start();
        TryAutoLoginTelegramAsync();
        // Opening the connection at start moves the handshake out of the first answer.
        _openAi.WarmUpAsync(_settings.Settings.OpenAi);
    }

    private void OnKnowledgeItemChanged(KnowledgeFileItem _)
    {
        _knowledge.Save();
        RefreshKnowledgeSummary();
        CondenseKnowledgeCommand.NotifyCanExecuteChanged();
    }

    private void RefreshKnowledgeSummary()
    {
        KnowledgeIsCondensed = _knowledge.CondensedIsCurrent();
        try
        {
            _knowledgeText = _knowledge.BuildKnowledgeText();
        }
        catch (Exception ex)
        {
            _knowledgeText = "";
            KnowledgeWarning = "Could not read knowledge files: " + ex.Message;
            return;
        }

        var tokens = _knowledge.EffectiveTokens();
        var included = _knowledge.IncludedFiles().Count;
        if (tokens == 0)
        {
            KnowledgeSummary = KnowledgeFiles.Count == 0 ? "No knowledge files attached." : "No files selected.";
            KnowledgeWarning = "";
        }
        else
        {
            var text = KnowledgeFileItem.PagesText(tokens);
            KnowledgeSummary = KnowledgeIsCondensed
                ? $"Short digest of {included} file(s) ({text}), included with every answer"
                : $"{included} file(s) selected ({text}), included with every answer";
            KnowledgeWarning = tokens > _settings.Settings.Knowledge.TokenBudget
                ? $"Your files are long ({text}), so answers start slower. Untick files you don't need, or press Condense to shrink them to a short digest (it keeps facts and contact details)."
                : "";
        }
        CondenseKnowledgeCommand.NotifyCanExecuteChanged();
        AnalyzeKnowledgeCommand.NotifyCanExecuteChanged();
        UseOriginalKnowledgeCommand.NotifyCanExecuteChanged();
    }

    private bool KnowledgeIdle() => !IsKnowledgeBusy;

    // --- Knowledge files ---

    [RelayCommand(CanExecute = nameof(KnowledgeIdle))]
    private void AddKnowledgeFiles() => KnowledgeFilesRequested?.Invoke();

    public async Task AddKnowledgeFilesAsync(System.Collections.Generic.IEnumerable<string> paths)
    {
        IsKnowledgeBusy = true;
        var errors = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var path in paths)
            {
                try
                {
                    var file = await Task.Run(() => _knowledge.Add(path));
                    KnowledgeFiles.Add(new KnowledgeFileItem(file, OnKnowledgeItemChanged));
                }
                catch (Exception ex) { errors.Add(ex.Message); }
            }
        }
        finally { IsKnowledgeBusy = false; }
        RefreshKnowledgeSummary();
        StatusMessage = errors.Count == 0 ? "Knowledge files added" : string.Join(" | ", errors);
    }

    private bool CanRemoveKnowledgeFile(KnowledgeFileItem? item) => !IsKnowledgeBusy && (item ?? SelectedKnowledgeFile) is not null;

    [RelayCommand(CanExecute = nameof(CanRemoveKnowledgeFile))]
    private void RemoveKnowledgeFile(KnowledgeFileItem? item)
    {
        var target = item ?? SelectedKnowledgeFile;
        if (target is null) return;
        _knowledge.Remove(target.File.Id);
        KnowledgeFiles.Remove(target);
        if (SelectedKnowledgeFile == target) SelectedKnowledgeFile = null;
        RefreshKnowledgeSummary();
    }

    private bool CanCondense() =>
        !IsKnowledgeBusy && OpenAiStatus == ServiceStatus.Ready
        && _knowledge.IncludedTokens() > _settings.Settings.Knowledge.TokenBudget
        && !KnowledgeIsCondensed;

    [RelayCommand(CanExecute = nameof(CanCondense))]
    private async Task CondenseKnowledgeAsync()
    {
        IsKnowledgeBusy = true;
        StatusMessage = "Condensing knowledge...";
        try
        {
            var source = _knowledge.RawIncludedText();
            var summary = await _openAi.CondenseKnowledgeAsync(_settings.Settings.OpenAi, source, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(summary)) throw new InvalidOperationException("The model returned an empty digest.");
            _knowledge.StoreCondensed(summary);
            StatusMessage = $"Condensed {_knowledge.IncludedTokens():N0} tokens into {_knowledge.Library.CondensedTokens:N0}";
        }
        catch (Exception ex) { StatusMessage = "Condense failed: " + ex.Message; }
        finally { IsKnowledgeBusy = false; }
        RefreshKnowledgeSummary();
    }

    private bool CanUseOriginal() => !IsKnowledgeBusy && KnowledgeIsCondensed;

    [RelayCommand(CanExecute = nameof(CanUseOriginal))]
    private void UseOriginalKnowledge()
    {
        _knowledge.ClearCondensed();
        RefreshKnowledgeSummary();
        StatusMessage = "Using the original file texts";
    }

    private bool CanAnalyze() =>
        !IsKnowledgeBusy && _knowledgeText.Length > 0 && OpenAiStatus == ServiceStatus.Ready;

    /// <summary>
    /// Has the model read the files against the Background/Context fields.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeKnowledgeAsync()
    {
        IsKnowledgeBusy = true;
        KnowledgeAnalysis = "Analyzing...";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var reference = new ReferenceData
            {
                Background = Background ?? "",
                SessionContext = SessionContext ?? "",
                Instructions = Instructions ?? "",
            };
            var analysis = await _openAi.AnalyzeKnowledgeAsync(
                _settings.Settings.OpenAi, reference, _knowledgeText, CancellationToken.None);
            KnowledgeAnalysis = analysis.Trim();
            StatusMessage = $"Knowledge ready ({_knowledge.EffectiveTokens():N0} tokens, checked in {stopwatch.Elapsed.TotalSeconds:0.0} s)";
        }
        catch (Exception ex)
        {
            KnowledgeAnalysis = "";
            StatusMessage = "Analyze failed: " + ex.Message;
        }
        finally { IsKnowledgeBusy = false; }
    }

    public event Action? KnowledgeFilesRequested;

    /// <summary>Stops generation, captions and the session recording.</summary>
    public void Shutdown()
    {
        _generateCts?.Cancel();
        _openAi.StopKeepAlive();
        _humanizer.StopKeepAlive();
        _captions.Stop();
        _recorder.End();
        _telegram.Dispose();
    }

    /// <summary>Re-reads settings and refreshes status of every service.</summary>
    public void RefreshFromSettings()
    {
        var s = _settings.Settings;
        var proxyOk = s.OpenAi.ProxyConfigured;

        IsAnswerPanelVisible = s.Display.ShowAnswerPanel;
        TranscriptFontSize = DisplaySettings.ClampFontSize(s.Display.TranscriptFontSize);
        WindowOpacity = DisplaySettings.ClampOpacity(s.Display.WindowOpacity);
        IsStealthOn = s.Display.StealthEnabled;
        IsAlwaysOnTop = s.Display.AlwaysOnTop;
        IsMeetingMode = s.MeetingMode;

        LlmProviderLabel = "Server:";
        _captions.Refresh();
        RefreshVoiceHint();
        ActiveCaptionSource = _captions.ActiveKind;

        OpenAiStatus = proxyOk ? ServiceStatus.Ready : ServiceStatus.NeedsSetup;
        OpenAiStatusText = proxyOk ? "Ready (via server)" : "Server URL or token not set";

        TelegramTargetText = s.Telegram.SelectedPeerId == null
            ? ""
            : "   Target: " + s.Telegram.SelectedPeerTitle + (s.Telegram.AutoSend ? " (auto)" : "");
        if (_telegram.Status == ServiceStatus.NeedsSetup && !_telegram.HasSessionFile)
            TelegramStatusText = "Not logged in";

        // Warm connections now so the first answer doesn't pay for DNS/TCP/TLS.
        _openAi.WarmUpAsync(s.OpenAi);
        _humanizer.WarmUpAsync(s.Humanizer);
        RefreshKnowledgeSummary();
        RefreshServerConfigAsync(s.OpenAi, proxyOk);
    }

    /// <summary>Fetches backoffice-managed config (feature flags) from the server.</summary>
    private async Task RefreshServerConfigAsync(OpenAiSettings openAi, bool ready)
    {
        var cfg = await _openAi.FetchServerConfigAsync(openAi).ConfigureAwait(false);
        if (cfg.Humanize is not null) _serverAllowsHumanize = cfg.Humanize.Value;
        if (cfg.CodeReview is not null) OnUi(() =>
        {
            IsCodeReviewAllowed = cfg.CodeReview.Value;
            CodeReviewsRemaining = cfg.CodeReviewsRemaining;
            OnPropertyChanged(nameof(IsOutOfCodeReviews));
            OnPropertyChanged(nameof(CodeReviewButtonText));
        });
        if (cfg.Stealth is not null) OnUi(() =>
        {
            IsStealthAllowed = cfg.Stealth.Value;
            if (!cfg.Stealth.Value) IsStealthOn = false;    // a hotkey can't re-enable it
        });
        if (cfg.Practice is not null) OnUi(() => IsPracticeAllowed = cfg.Practice.Value);
        OnUi(() => ApplyRelease(cfg.LatestVersion, cfg.DownloadUrl, cfg.UpdateRequired == true));
        if (cfg.ContextBudget is > 0) OnUi(() =>
        {
            // Server may change recent-conversation budget without a prompt edit or an update.
            _settings.Settings.OpenAi.ContextTokenBudget = cfg.ContextBudget.Value;
            RefreshKnowledgeSummary();
        });
        if (cfg.CloudCaptions is not null) OnUi(() =>
        {
            _captions.CloudAllowed = cfg.CloudCaptions.Value;
            ActiveCaptionSource = _captions.ActiveKind;
        });
        if (ready) OnUi(() =>
        {
            InterviewsRemaining = cfg.InterviewsRemaining;
            InterviewsText = CreditsText(cfg.InterviewsRemaining, cfg.FreeAnswersLeftToday);
        });
    }

    internal static string CreditsText(int? interviewsLeft, int? freeToday)
    {
        if (interviewsLeft is not { } left) return "";
        var text = $"{left} interview{(left == 1 ? "" : "s")} left";
        if (left > 0 && freeToday is { } free) text += $" · {free} free today";
        return text;
    }

    private async Task TryAutoLoginTelegramAsync()
    {
        var tg = _settings.Settings.Telegram;
        if (!_telegram.HasSessionFile || tg.ApiId <= 0 || string.IsNullOrWhiteSpace(tg.ApiHash) || string.IsNullOrWhiteSpace(tg.Phone))
            return;

        try
        {
            if (await _telegram.LoginAsync() && _settings.Settings.Telegram.SelectedPeerId is not null)
                await _telegram.GetChatsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Telegram: " + ex.Message;
        }
    }

    private void AmendLine(TranscriptLine old, TranscriptLine updated)
    {
        var index = Transcript.IndexOf(old);
        if (index < 0)
        {
            AppendLine(updated);
            return;
        }

        Transcript[index] = updated;
        try { _recorder.AmendLine(old, updated); }
        catch (Exception ex) { StatusMessage = "Recording failed: " + ex.Message; }
    }

    private void AppendLine(TranscriptLine line)
    {
        Transcript.Add(line);
        while (Transcript.Count > MaxTranscriptLines)
        {
            Transcript.RemoveAt(0);
            _context.OnOldestLineRemoved();
        }
        try { _recorder.AppendLine(line); }
        catch (Exception ex) { StatusMessage = "Recording failed: " + ex.Message; }
        _ = MaybeSummarizeAsync();
    }

    private ContextBuilder.Selection SelectContext()
    {
        var openAi = _settings.Settings.OpenAi;
        return ContextBuilder.Select(Transcript.ToList(), _context, openAi.ContextTokenBudget);
    }

    private bool _summarizing;

    /// <summary>
    /// Compacts the older conversation into the rolling summary, so long sessions stay
    /// inside the prompt without losing what was said.
    /// </summary>
    private async Task MaybeSummarizeAsync()
    {
        if (_summarizing || !SessionStarted || OpenAiStatus != ServiceStatus.Ready)
            return;

        var selection = SelectContext();
        if (!selection.NeedsSummary)
            return;

        var from = _context.CoveredCount;
        var lines = Transcript.Skip(from).Take(selection.SummarizeUpTo - from).ToList();
        if (lines.Count == 0)
            return;

        _summarizing = true;
        try
        {
            var summary = await _openAi.SummarizeAsync(
                _settings.Settings.OpenAi, _context.Summary, lines, CancellationToken.None, _recorder.Current?.SessionId);
            // A transcript cleared meanwhile no longer holds these lines, and its reset context
            // keeps no summary of them.
            if (!string.IsNullOrWhiteSpace(summary) && Transcript.Contains(lines[^1]))
            {
                _context.Summary = summary;
                _context.CoveredCount = selection.SummarizeUpTo;
                try { _recorder.WriteSummary(summary); } catch { /* never mind */ }
                StatusMessage = $"Earlier conversation summarised ({_context.CoveredCount} lines folded)";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Summary failed: " + ex.Message;
        }
        finally
        {
            _summarizing = false;
        }
    }

    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    // --- Session ---

    private bool CanStartSession() => SessionActive || InterviewsRemaining != 0;

    [RelayCommand(CanExecute = nameof(CanStartSession))]
    private void StartSession()
    {
        var reference = _settings.Reference;
        reference.Background = Background ?? "";
        reference.SessionContext = SessionContext ?? "";
        reference.Instructions = Instructions ?? "";
        _settings.SaveReference();

        try
        {
            if (_recorder.IsActive)
            {
                _recorder.UpdateContext(reference);
                StatusMessage = "Context updated";
            }
            else
            {
                Transcript.Clear();
                _context.Reset();
                _lastBridge = null;
                ResponseText = "";
                var info = _recorder.Start(SessionTitle, reference);
                SessionActive = true;
                _captions.SessionActive = true;   // cloud captions start
                _openAi.StartKeepAlive(() => _settings.Settings.OpenAi);
                _humanizer.StartKeepAlive(() => _settings.Settings.Humanizer);

                SessionLabel = "Session: " + info.Title + "   ";
                StatusMessage = "Recording to " + info.Folder;
                RefreshKnowledgeSummary();
                if (_knowledgeText.Length > 0)
                {
                    _recorder.SetKnowledge(
                        _knowledge.IncludedFiles().Select(f => $"{f.Name} ({f.Tokens:N0} tokens)")
                            .Concat(KnowledgeIsCondensed ? new[] { "sent as condensed digest" } : Array.Empty<string>()),
                        _knowledge.EffectiveTokens());

                    // Analyze once per session, not on every Start click.
                    if (_settings.Settings.Knowledge.AnalyzeOnStart && CanAnalyze())
                        _ = AnalyzeKnowledgeAsync();
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not start recording: " + ex.Message;
            return;
        }

        SessionStarted = true;
    }

    [RelayCommand]
    private void EditContext() => SessionStarted = false;

    /// <summary>Saves the reference boxes, e.g. before switching sessions.</summary>
    public void SaveContext()
    {
        var reference = _settings.Reference;
        reference.Background = Background ?? "";
        reference.SessionContext = SessionContext ?? "";
        reference.Instructions = Instructions ?? "";
        _settings.SaveReference();
        RefreshKnowledgeSummary();
    }

    /// <summary>Practice mode for the current session's role and knowledge.</summary>
    public PracticeViewModel BuildPracticeViewModel() => new(
        _settings, _openAi, _speech, _telegram, _settings.Reference, _knowledgeText,
        _recorder.RootDir, string.IsNullOrWhiteSpace(SessionTitle) ? "Session" : SessionTitle.Trim());

    public HistoryViewModel BuildHistoryViewModel() => new(_recorder);

    /// <summary>Loads a past session's configuration instead of the live one.</summary>
    public bool LoadConfiguration(ReferenceData r)
    {
        if (SessionActive)
        {
            StatusMessage = "End the current session before loading another configuration.";
            return false;
        }
        Background = r.Background ?? "";
        SessionContext = r.SessionContext ?? "";
        Instructions = r.Instructions ?? "";
        SessionStarted = false;
        RefreshKnowledgeSummary();
        StatusMessage = "Loaded the configuration from a past session.";
        return true;
    }

    private bool CanEndSession() => SessionActive;

    [RelayCommand(CanExecute = nameof(CanEndSession))]
    private void EndSession()
    {
        _captions.SessionActive = false;   // cloud captions stop until the next session
        string? path = null;
        try
        {
            path = _recorder.End();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not close recording: " + ex.Message;
        }
        _openAi.StopKeepAlive();
        _humanizer.StopKeepAlive();
        SessionActive = false;
        SessionStarted = false;
        SessionLabel = "";
        SessionTitle = "";
        ClearScreenshots();
        if (path != null)
            StatusMessage = "Session saved to " + path;
    }

    [RelayCommand]
    private void OpenRecordings()
    {
        try
        {
            var folder = _recorder.Current?.Folder ?? _recorder.RootDir;
            Directory.CreateDirectory(folder);

            // Quoted so a path with spaces is passed whole.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open folder: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenMicSettings()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("control.exe", "mmsys.cpl,,1") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open sound settings: " + ex.Message;
        }
    }

    // --- Captions ---

    [RelayCommand]
    private void ClearTranscript()
    {
        Transcript.Clear();
        _context.Reset();
        StatusMessage = "Transcript cleared";
    }

    [RelayCommand]
    private void LaunchCaptions() => StatusMessage = LiveCaptionsService.Launch();

    // --- Typed lines (the candidate's side of a mock interview) ---

    private bool CanAddTypedLine() => !string.IsNullOrWhiteSpace(TypedText);

    [RelayCommand(CanExecute = nameof(CanAddTypedLine))]
    private void AddTypedLine()
    {
        var text = TypedText.Trim();
        if (text.Length == 0) return;
        AppendLine(new TranscriptLine(DateTime.Now, text, TranscriptKind.Typed));
        TypedText = "";
    }

    private bool CanAddTypedLineAndGenerate() => CanAddTypedLine() && CanGenerate();

    [RelayCommand(CanExecute = nameof(CanAddTypedLineAndGenerate))]
    private async Task AddTypedLineAndGenerateAsync()
    {
        AddTypedLine();
        await GenerateCoreAsync();
    }

    /// <summary>
    /// Adds a screenshot for the next code review. One press = one fresh screen, but a review
    /// can be built from several, e.g. the problem on one screen and the solution on another.
    /// </summary>
    public void AttachScreenshot(byte[] png)
    {
        var dropped = AddScreenshots(new[] { png }, replace: ScreenshotsSent);
        StatusMessage = ScreenshotInfo + (dropped ? $" (only the newest {MaxScreenshots} are kept)" : "") + ". Press Code review to answer the question about it.";
    }

    /// <summary>Keeps at most <see cref="MaxScreenshots"/>, the newest ones. True if any were dropped.</summary>
    private bool AddScreenshots(System.Collections.Generic.IEnumerable<byte[]> pngs, bool replace)
    {
        if (replace) _screenshots.Clear();
        ScreenshotsSent = false;
        _screenshots.AddRange(pngs);

        var dropped = false;
        while (_screenshots.Count > MaxScreenshots)
        {
            _screenshots.RemoveAt(0);
            dropped = true;
        }
        ScreenshotCount = _screenshots.Count;
        return dropped;
    }

    [RelayCommand(CanExecute = nameof(HasScreenshots))]
    private void ClearScreenshots()
    {
        _screenshots.Clear();
        _captured = false;
        ScreenshotCount = 0;
        ScreenshotsSent = false;
    }

    private bool CanCodeReview() => HasScreenshots && CanGenerate() && IsCodeReviewAllowed && CodeReviewsRemaining is not 0;

    /// <summary>Why a code review can't run right now, or null. The capture checks this before
    /// taking a screenshot, so a press that would fail doesn't attach one for a later review.</summary>
    public string? CaptureReviewBlocker(bool send = true)
    {
        if (!IsCodeReviewAllowed)
            return "Code review isn't on your account. It's sold in its own packs: buy one to turn it on.";
        if (CodeReviewsRemaining is 0)
            return "You've used all your code reviews. Buy another code review pack to keep using it.";
        if (send && !SessionStarted) return "Start a session first, then press " + CodeReviewHotkeyText + " to review what's on screen.";
        if (send && OpenAiStatus != ServiceStatus.Ready) return "Not connected to the server yet, so the screen was not captured.";
        if (IsGenerating) return "Still writing the last answer. Press the hotkey again when it's done.";
        return null;
    }

    /// <summary>Kept so the status can say a capture went in, not just that something is attached.</summary>
    private bool _captured;

    /// <summary>
    /// Reviews what's on screen: the capture is added first, then the code review runs if it can.
    /// </summary>
    public async Task ReviewCaptureAsync(System.Collections.Generic.IReadOnlyList<byte[]> pngs)
    {
        // The same keys add another screen when something is already there.
        AddScreenshots(pngs, replace: ScreenshotsSent);
        _captured = true;

        if (CodeReviewCommand.CanExecute(null))
            await CodeReviewCommand.ExecuteAsync(null);
    }

    /// <summary>Adds a screenshot and sends nothing (the "Add screen" hotkey).</summary>
    public void AddCapture(System.Collections.Generic.IReadOnlyList<byte[]> pngs)
    {
        var dropped = AddScreenshots(pngs, replace: ScreenshotsSent);
        _captured = true;
        StatusMessage = ScreenshotInfo + (dropped ? $" (only the newest {MaxScreenshots} are kept)" : "")
            + ". Add more the same way, then press " + CodeReviewHotkeyText + " to add the screen and send them all, or Code review to send them as they are.";
    }

    [RelayCommand(CanExecute = nameof(CanCodeReview))]
    private async Task CodeReviewAsync()
    {
        // Unsent dictation would reach the reviewer as "what the candidate said" too.
        // It lands first so it gets the line number the reviewer cites.
        CommitPendingLine();
        AddTypedLine();

        // The transcript line says whether a fresh screen capture is part of the review.
        var scope = (_captured ? "screen capture, " : "") + ScreenshotCountText;
        _captured = false;

        string line;
        if (ScreenshotsSent)
        {
            // Sent before: repeating the file names only clutters the transcript.
            line = "[Code review: the same " + ScreenshotCountText + " again]";
        }
        else
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var png in _screenshots)
            {
                try
                {
                    var path = _recorder.SaveScreenshot(png);
                    if (path is not null) names.Add(path);
                }
                catch (Exception ex)
                {
                    StatusMessage = "Could not save the screenshot: " + ex.Message;
                }
            }

            line = names.Count > 0
                ? $"[Code review: {scope}: {string.Join(", ", names)}]"
                : "[Code review: " + scope + "]";
            ScreenshotsSent = true;
        }
        AppendLine(new TranscriptLine(DateTime.Now, line, TranscriptKind.Typed));

        await GenerateCoreAsync(codeReview: true);
    }

    // --- Appearance ---

    [RelayCommand]
    private void ToggleAnswerPanel()
    {
        IsAnswerPanelVisible = !IsAnswerPanelVisible;
        _settings.Settings.Display.ShowAnswerPanel = IsAnswerPanelVisible;
        SaveDisplaySettings();
    }

    [RelayCommand]
    private void IncreaseTranscriptFont() => SetTranscriptFont((int)TranscriptFontSize + 1);

    [RelayCommand]
    private void DecreaseTranscriptFont() => SetTranscriptFont((int)TranscriptFontSize - 1);

    private void SetTranscriptFont(int size)
    {
        size = DisplaySettings.ClampFontSize(size);
        if ((int)TranscriptFontSize == size) return;
        TranscriptFontSize = size;
        _settings.Settings.Display.TranscriptFontSize = size;
        SaveDisplaySettings();
    }

    private void SaveDisplaySettings()
    {
        try { _settings.Save(); }
        catch (Exception ex) { StatusMessage = "Could not save settings: " + ex.Message; }
    }

    // --- Generation ---

    private void CommitPendingLine()
    {
        var line = _captions.FlushPendingNow();
        if (line is null) return;
        AppendLine(line);
        PendingText = "";
    }

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    [RelayCommand]
    private void Relaunch() => RelaunchRequested?.Invoke();

    public event Action? SettingsRequested;
    public event Action? RelaunchRequested;

    private bool CanCopyResponse() => !string.IsNullOrWhiteSpace(ResponseText);

    [RelayCommand(CanExecute = nameof(CanCopyResponse))]
    private void CopyResponse()
    {
        try
        {
            System.Windows.Clipboard.SetText(ResponseText);
            StatusMessage = "Response copied";
        }
        catch (Exception ex)
        {
            StatusMessage = "Copy failed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopGenerating))]
    private void StopGenerating()
    {
        _generateCts?.Cancel();
        StatusMessage = "Generation stopped";
    }

    private bool CanStopGenerating() => IsGenerating;

    private bool CanGenerate() => SessionStarted && OpenAiStatus == ServiceStatus.Ready && !IsGenerating;

    /// <summary>The newest thing on the call/mic, which is what the next answer is about.</summary>
    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateAsync() => GenerateCoreAsync();

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateLongAsync() => GenerateCoreAsync(forced: AnswerLength.Long);

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateShortAsync() => GenerateCoreAsync(forced: AnswerLength.Short);

    /// <summary>The question the next answer is about.</summary>
    private string? CurrentQuestion() =>
        string.IsNullOrWhiteSpace(PendingText)
            ? Transcript.LastOrDefault(l => !l.IsUser)?.Text
            : PendingText;

    private async Task GenerateCoreAsync(bool codeReview = false, AnswerLength? forced = null)
    {
        _generateCts?.Cancel();
        var cts = _generateCts = new CancellationTokenSource();
        IsGenerating = true;

        CommitPendingLine();

        // A code review gets no size label.
        var sizing = forced is { } f
            ? new AnswerSizing(f, Forced: true)
            : new AnswerSizing(AnswerSizer.Classify(CurrentQuestion()), Forced: false);
        var sizeLabel = codeReview ? "" : AnswerSizer.Label(sizing.Length);

        StatusMessage = sizeLabel.Length > 0 ? $"Generating a {sizeLabel}..." : "Generating...";
        var stopwatch = Stopwatch.StartNew();
        var generated = false;

        var tg = _settings.Settings.Telegram;
        var telegramReady = TelegramStatus == ServiceStatus.Ready && tg.SelectedPeerId != null;

        /* Group markers: a start and an end message around everything sent for this answer. */
        var groupEnabled = tg.AutoSend && tg.GroupMarkers && telegramReady;

        /* Bridge phrase and first sentence both go out as soon as generation starts. They share one chain
           so the first sentence can't overtake the bridge on its way out. */
        var bridgeSend = _delivery;
        if (groupEnabled && !string.IsNullOrWhiteSpace(tg.GroupStartText))
            bridgeSend = SendMarkerAsync(tg.GroupStartText, bridgeSend);
        var bridge = TryPickBridge(codeReview: codeReview);
        if (bridge != null)
        {
            AppendLine(new TranscriptLine(DateTime.Now, bridge, TranscriptKind.Answer));
            bridgeSend = SendBridgeAsync(bridge, bridgeSend);
        }

        /* Split early: the first sentence is delivered as soon as OpenAI has sent it, so it does
           not wait for the whole answer; the rest waits for the humanizer and follows. Off when
           "send the whole answer in one message" is ticked. */
        var earlyEnabled = tg.AutoSend && tg.SendFirstSentenceEarly && telegramReady;
        string? firstSentence = null;
        Task? firstSend = null;
        double firstTokenAt = -1, firstSentenceAt = -1;
        bool streamFinished = false;

        var answer = "";
        var humanizer = _settings.Settings.Humanizer;
        HumanizePipeline? humanizing = null;
        try
        {
            var openAi = _settings.Settings.OpenAi;
            var selection = SelectContext();
            answer = await _openAi.GenerateAsync(openAi, _settings.Reference,
                selection.Lines, PendingText, cts.Token, selection.Summary,
                partial =>
                {
                    // OpenAI sends the text as it is written, and stops doing so if the user cancels.
                    void Apply()
                    {
                        if (streamFinished || cts.IsCancellationRequested) return;
                        if (firstTokenAt < 0)
                            firstTokenAt = stopwatch.Elapsed.TotalSeconds;
                        ResponseText = partial;
                        LiveAnswer = partial;   // the Answer panel shows this as a live preview

                        if (firstSentenceAt < 0)
                        {
                            var sentence = OpenAiService.FirstSentence(partial, minChars: 12);
                            if (sentence != null)
                            {
                                firstSentenceAt = stopwatch.Elapsed.TotalSeconds;
                                if (earlyEnabled)
                                {
                                    firstSentence = sentence;
                                    firstSend = SendPartAsync(sentence, bridgeSend,
                                        $"First sentence sent at {firstSentenceAt:0.0} s");
                                    // Humanized in parallel into a follow-up; the first stays plain.
                                    if (humanizer.IsReady && _serverAllowsHumanize && !codeReview
                                        && sizing.Length != AnswerLength.Short)
                                        humanizing = new HumanizePipeline(
                                            (text, limit) => _humanizer.HumanizeWithinAsync(humanizer, text, limit),
                                            text => SendPartAsync(text, null, ""),
                                            outcome => _recorder.AppendHumanized(outcome),
                                            humanizer.Limit, firstSend);
                                }
                            }
                        }

                        var rest = humanizing is null ? null : HumanizePipeline.RestOf(partial, firstSentence);
                        if (rest is not null) humanizing!.OnRestSoFar(rest);
                    }

                    if (_dispatcher.CheckAccess()) Apply();
                    else _dispatcher.Invoke(Apply);
                }, _knowledgeText,
                codeReview ? _screenshots.ToList() : null,
                operation: codeReview ? "code-review" : null,
                model: codeReview ? openAi.CodeReviewModelOrNull : null,
                maxTokens: codeReview ? 2000 : 600,
                sizing: codeReview ? null : sizing,      // a review must not be cut off mid-click-path
                meetingMode: !codeReview && IsMeetingMode,
                sessionId: _recorder.Current?.SessionId);
            streamFinished = true;

            // A stop that came as the stream ended is handled as one that ended it, so the
            // markers and an open follow-up are still delivered.
            cts.Token.ThrowIfCancellationRequested();

            ResponseText = answer;
            generated = true;

            var timing = firstTokenAt >= 0 ? $"first token at {firstTokenAt:0.0} s" : "";
            if (firstSentenceAt >= 0)
                timing += (timing.Length > 0 ? ", " : "") + $"first sentence at {firstSentenceAt:0.0} s";
            StatusMessage = $"Generated in {stopwatch.Elapsed.TotalSeconds:0.0} s" + (timing.Length > 0 ? $" ({timing})" : "");
            if (sizeLabel.Length > 0) StatusMessage += $", {sizeLabel}" + (sizing.Forced ? " (forced)" : "");
            if (codeReview && openAi.CodeReviewModelOrNull is { } reviewModel)
                StatusMessage += " with " + reviewModel;
            StatusMessage += OpenAiService.TruncationNote(_openAi.LastFinishReason);

            try { _recorder.AppendResponse(answer); }
            catch (Exception ex) { StatusMessage = "Recording failed: " + ex.Message; }
            LiveAnswer = "";
            AppendLine(new TranscriptLine(DateTime.Now, answer, TranscriptKind.Answer));
            // Refresh remaining-interview count after a successful generation.
            _ = RefreshServerConfigAsync(openAi, true);
        }
        catch (OperationCanceledException)
        {
            // stopped by the user, nothing more to say
        }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested)
                StatusMessage = ex.Message;
        }
        finally
        {
            streamFinished = true;
            if (ReferenceEquals(_generateCts, cts))
            {
                IsGenerating = false;
                LiveAnswer = "";
            }
        }

        // The bridge and the markers go out in either case, the answer only when it was generated.
        var deliverAnswer = answer;
        var deliverFirst = firstSentence;
        var deliverFirstSend = firstSend;
        var deliverHumanizing = humanizing;
        _delivery = DeliverAsync();

        async Task DeliverAsync()
        {
            if (bridgeSend is not null) await bridgeSend;

            if (!generated)
            {
                // Closes a follow-up still in flight.
                if (deliverHumanizing is not null)
                    await deliverHumanizing.CompleteAsync(null);
                if (groupEnabled && !string.IsNullOrWhiteSpace(tg.GroupEndText))
                    await SendMarkerAsync(tg.GroupEndText);
                return;
            }

            if (deliverFirstSend is not null)
            {
                // The first sentence was going out while the answer arrived; the rest follows it.
                await deliverFirstSend;
                var rest = HumanizerService.RestAfter(deliverAnswer, deliverFirst);

                if (deliverHumanizing is not null)
                {
                    // The humanizer was rewriting this rest in parallel. Whatever it had not finished
                    // by the time the answer completed goes out either way, so it can never be lost.
                    var humanized = await deliverHumanizing.CompleteAsync(
                        HumanizePipeline.RestOf(deliverAnswer, deliverFirst) ?? rest);
                    if (humanized.Length > 0)
                        StatusMessage += "   " + humanized;
                }
                else if (rest.Length > 0)
                {
                    await SendPartAsync(rest, null, "Rest sent");
                }
                StatusMessage += $"   Total {stopwatch.Elapsed.TotalSeconds:0.0} s";
            }
            else if (tg.AutoSend && telegramReady)
            {
                await SendPartAsync(deliverAnswer, null, "Sent");
                StatusMessage += $"   Total {stopwatch.Elapsed.TotalSeconds:0.0} s";
            }

            if (groupEnabled && !string.IsNullOrWhiteSpace(tg.GroupEndText))
                await SendMarkerAsync(tg.GroupEndText);
        }
    }

    /// <summary>A group marker, sent to the same chat as the answer.</summary>
    private async Task SendMarkerAsync(string text, Task? after = null)
    {
        var tg = _settings.Settings.Telegram;
        try
        {
            if (after is not null) await after;
            await _telegram.SendAsync(tg.SelectedPeerId!.Value, text);
            _recorder.AppendSent(tg.SelectedPeerTitle + " (marker)");
        }
        catch (Exception ex)
        {
            StatusMessage = "Telegram marker: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends one piece of the answer: the first sentence as soon as OpenAI has it, or the
    /// humanized remainder once it exists. Ordering is the caller's chain.
    /// </summary>
    private async Task SendPartAsync(string text, Task? after, string label)
    {
        var tg = _settings.Settings.Telegram;
        try
        {
            if (after is not null) await after;
            await _telegram.SendAsync(tg.SelectedPeerId!.Value, text);
            var kind = label.StartsWith("First", StringComparison.Ordinal) ? "first sentence"
                : label.StartsWith("Rest", StringComparison.Ordinal) || label.Length == 0 ? "rest" : "answer";
            _recorder.AppendSent(tg.SelectedPeerTitle + " (" + kind + ")");

            // The full line is shown once the answer is complete, appended in place.
            if (label.Length > 0 && StatusMessage.StartsWith("Generated in", StringComparison.Ordinal))
                StatusMessage += "   " + label;
        }
        catch (Exception ex)
        {
            StatusMessage = "Telegram: " + ex.Message;
        }
    }

    /// <summary>
    /// A short "wait a minute" line sent while a complex answer is still being written.
    /// Returns null whenever no bridge should go out.
    /// </summary>
    private string? TryPickBridge(bool codeReview = false)
    {
        var bridge = _settings.Settings.Bridge;
        var tg = _settings.Settings.Telegram;
        if (TelegramStatus != ServiceStatus.Ready || tg.SelectedPeerId is null)
            return null;

        if (codeReview)
        {
            if (!bridge.CodeReviewEnabled) return null;
            var pick = BridgePicker.Pick(bridge.EffectiveCodeReviewLines, _lastBridge, _random);
            if (pick is not null) _lastBridge = pick;
            return pick;
        }

        if (!bridge.Enabled) return null;
        if (!BridgePicker.IsComplexQuestion(CurrentQuestion())) return null;

        var bridged = BridgePicker.Pick(bridge.Lines, _lastBridge, _random);
        if (bridged is not null) _lastBridge = bridged;
        return bridged;
    }

    private async Task SendBridgeAsync(string bridge, Task? after)
    {
        var tg = _settings.Settings.Telegram;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            if (after is not null) await after;
            await _telegram.SendAsync(tg.SelectedPeerId!.Value, bridge);
            _recorder.AppendSent(tg.SelectedPeerTitle + " (bridge)");
            StatusMessage = $"Bridge sent in {stopwatch.Elapsed.TotalSeconds:0.0} s, generating...";
        }
        catch (Exception ex)
        {
            StatusMessage = "Bridge failed: " + ex.Message;
        }
    }

    // --- Telegram ---

    private bool CanSendToTelegram() =>
        TelegramStatus == ServiceStatus.Ready && _settings.Settings.Telegram.SelectedPeerId != null
        && !string.IsNullOrWhiteSpace(ResponseText) && !IsSending;

    [RelayCommand(CanExecute = nameof(CanSendToTelegram))]
    private async Task SendToTelegramAsync()
    {
        IsSending = true;
        var previous = StatusMessage;
        StatusMessage = "Sending to Telegram...";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var tg = _settings.Settings.Telegram;
            await _telegram.SendAsync(tg.SelectedPeerId!.Value, ResponseText);
            var line = $"Sent to {tg.SelectedPeerTitle} in {stopwatch.Elapsed.TotalSeconds:0.0} s";
            StatusMessage = previous.StartsWith("Generated in", StringComparison.Ordinal) ? previous + "   " + line : line;
            try { _recorder.AppendSent(tg.SelectedPeerTitle); } catch { /* never break the UI */ }
        }
        catch (Exception ex)
        {
            StatusMessage = "Telegram: " + ex.Message;
        }
        finally
        {
            IsSending = false;
        }
    }
}

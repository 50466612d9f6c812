using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.ViewModels;

/// <summary>Settings screen: OpenRouter model, Telegram config, chat picker.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly TelegramService _telegram;
    private readonly HumanizerService _humanizer;

    public IReadOnlyList<HumanizerProvider> HumanizerProviders { get; } = [
        HumanizerProvider.WriteHuman, HumanizerProvider.StealthGpt];

    [ObservableProperty] private string _openRouterApiKey = "";
    [ObservableProperty] private string _openRouterModel = "";
    [ObservableProperty] private string _codeReviewModel = "";
    [ObservableProperty] private string _openRouterBaseUrl = "";
    [ObservableProperty] private string _proxyBaseUrl = "";
    [ObservableProperty] private string _proxyToken = "";

    [ObservableProperty] private bool _autoSend;
    [ObservableProperty] private bool _sendFirstSentenceEarly = true;
    [ObservableProperty] private bool _groupMarkers;
    [ObservableProperty] private string _groupStartText = "";
    [ObservableProperty] private string _groupEndText = "";
    [ObservableProperty] private bool _bridgeEnabled;
    [ObservableProperty] private string _bridgeLines = "";

    [ObservableProperty] private bool _humanizerEnabled;
    [ObservableProperty] private string _humanizerApiKey = "";
    [ObservableProperty] private string _humanizerBaseUrl = "";
    [ObservableProperty] private string _humanizerTone = "casual";
    [ObservableProperty] private string _humanizerTimeoutSeconds = "";
    [ObservableProperty] private string _humanizerTestText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWriteHuman), nameof(IsStealthGpt))]
    private HumanizerProvider _humanizerProvider;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestHumanizerCommand))]
    private bool _isTestingHumanizer;

    public bool IsWriteHuman => HumanizerProvider == HumanizerProvider.WriteHuman;
    public bool IsStealthGpt => HumanizerProvider == HumanizerProvider.StealthGpt;

    [ObservableProperty] private string _stealthGptApiKey = "";
    [ObservableProperty] private string _stealthGptBaseUrl = "";
    [ObservableProperty] private string _stealthGptModel = "lite";
    [ObservableProperty] private string _stealthGptQualityMode = "fast";

    public IReadOnlyList<string> StealthGptModels => HumanizerSettings.StealthGptModels;
    public IReadOnlyList<string> StealthGptQualityModes => HumanizerSettings.StealthGptQualityModes;
    private string ActiveHumanizerKey => IsStealthGpt ? StealthGptApiKey : HumanizerApiKey;

    public IReadOnlyList<string> HumanizerTones => HumanizerSettings.Tones;

    [ObservableProperty] private string _apiId = "";
    [ObservableProperty] private string _apiHash = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private TelegramPeerInfo? _selectedChat;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand),
         nameof(LogoutCommand), nameof(RefreshChatsCommand))]
    private bool _isBusy;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand),
         nameof(LogoutCommand), nameof(RefreshChatsCommand))]
    private bool _isLoggedIn;
    [ObservableProperty] private string _telegramStatusText = "";

    public ObservableCollection<TelegramPeerInfo> Chats { get; } = new();

    public IReadOnlyList<CaptionSourceOption> CaptionSources { get; }

    /// <summary>Caption sources in the order people look for them. <c>IsEnabled</c> false gives
    /// the row a reason instead of a setting: a choice the proxy will refuse is not a choice.</summary>
    public sealed record CaptionSourceOption(CaptionSourceKind Kind, string Label,
                                             bool IsEnabled = true, string? Reason = null);
    /// <summary>Whether this account may send audio to the recognition service. The proxy enforces
    /// its own gate; this only keeps the option visible, disabled and explained.</summary>
    public bool CloudCaptionsAllowed { get; }
    public bool UsesCloud => ResolvedSource == CaptionSourceKind.Cloud;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaptionSourceNote),
                  nameof(UsesLocalModel), nameof(LocalMemoryNote), nameof(UsesCloud))]
    private CaptionSourceKind _captionSource;

    partial void OnCaptionSourceChanged(CaptionSourceKind value)
    {
        if (_speechModel != null)
            IsModelInstalled = _speechModel.IsInstalled;
    }

    /// <summary>What will actually be used, which is not always what is chosen.</summary>
    private CaptionSourceKind ResolvedSource =>
        CaptionSettings.Resolve(CaptionSource, CloudCaptionsAllowed, CaptionSettings.LiveCaptionsAvailable, AudioInput);

    public IReadOnlyList<AudioInputOption> AudioInputs { get; } = [
        new(AudioInput.SystemAudio, "This PC's sound (a call on this computer)"),
        new(AudioInput.Microphone, "Microphone (a phone on speaker, or a call on another device)"),
    ];

    public sealed record AudioInputOption(AudioInput Kind, string Label);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaptionSourceNote), nameof(UsesLocalModel),
                  nameof(LocalMemoryNote), nameof(ShowVoiceSetup), nameof(AudioInputNote), nameof(UsesCloud))]
    private AudioInput _audioInput;

    public IReadOnlyList<CaptionLanguageOption> CaptionLanguages { get; } = [
        new(CaptionLanguage.English, "English"),
        new(CaptionLanguage.Russian, "Russian"),
        new(CaptionLanguage.Spanish, "Spanish"),
        new(CaptionLanguage.Mixed, "Mixed (the call switches between English, Russian, Spanish and others)"),
    ];
    public sealed record CaptionLanguageOption(CaptionLanguage Kind, string Label);
    [ObservableProperty] private CaptionLanguage _captionLanguage;

    public string AudioInputNote => AudioInput == AudioInput.Microphone
        ? "The microphone hears both of you. Set up your voice below so your own words are kept apart from the other person's, and answers are only written to their questions."
        : "Hears what your speakers or headset play: the other side of the call, not your own voice.";

    public string CaptionSourceNote
    {
        get
        {
            if (CaptionSource == CaptionSourceKind.LiveCaptions && !CaptionSettings.LiveCaptionsAvailable)
                return "This Windows does not have Live Captions (it needs Windows 11 22H2 or later). Choose Automatic or Local transcription.";
            if (AudioInput == AudioInput.Microphone && CaptionSource == CaptionSourceKind.LiveCaptions)
                return "Live Captions can't listen to the microphone for this app or tell voices apart, so local transcription is used instead.";
            if (AudioInput == AudioInput.Microphone && CaptionSource == CaptionSourceKind.Auto
                && CaptionSettings.LiveCaptionsAvailable)
                return "With the microphone, Automatic uses local transcription: Live Captions can't tell your voice apart from the other person's.";
            if (AudioInput == AudioInput.Microphone && ResolvedSource == CaptionSourceKind.Cloud)
                return "Cloud transcription can't tell your voice apart yet: everything the microphone hears counts as the other person. Choose Local transcription to keep your own words apart.";
            if (CaptionSource == CaptionSourceKind.Cloud && !CloudCaptionsAllowed)
                return ResolvedSource == CaptionSourceKind.LiveCaptions
                    ? "Cloud transcription isn't enabled for your account, so Windows Live Captions is used instead. " +
                      "Ask your administrator to turn it on."
                    : "Cloud transcription isn't enabled for your account, so local transcription is used instead. " +
                      "Ask your administrator to turn it on.";
            return "";
        }
    }

    /// <summary>The enrollment paragraph, read aloud at normal volume.</summary>
    public string EnrollText { get; } =
        "Thanks for having me today. I've been looking forward to this conversation. " +
        "In my last role I worked closely with the product team, and I spent a lot of my " +
        "time planning, testing, and fixing problems before they reached customers. " +
        "When something goes wrong, I like to find the cause first, then talk it through with the team.";

    public const int EnrollSeconds = 20, TestSeconds = 5;
    /// <summary>Speech recognised, not just recording: background noise alone was enough in testing.</summary>
    private const double MinEnrollSpeechSeconds = 6;

    private readonly Voiceprint? _voice;

    public bool ShowVoiceSetup => AudioInput == AudioInput.Microphone;
    public bool IsVoiceSetUp => _voice is not null && _voice.IsSetUp;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VoiceStatus)),
     NotifyCanExecuteChangedFor(nameof(RecordVoiceCommand), nameof(TestVoiceCommand),
         nameof(DeleteVoiceCommand), nameof(CancelVoiceCommand))]
    private bool _isRecordingVoice;
    [ObservableProperty] private bool _isEnrolling;
    [ObservableProperty] private double _voiceProgress;

    [ObservableProperty] private double _micLevel;
    [ObservableProperty] private string _voiceRecordingText = "";
    [ObservableProperty] private string _voiceMessage = "";
    [ObservableProperty] private bool _voiceMessageIsGood;

    public string VoiceStatus
    {
        get
        {
            if (_voice == null || IsRecordingVoice) return "";
            if (!_speechModel.IsInstalled) return "Needs the local speech model: choose Local transcription above and download it.";
            if (!_speechModel.HasVoiceModel) return "The voice model (38 MB) isn't on this PC yet. Download it to set up your voice.";
            return _voice.CreatedAt is { } made
                ? $"Your voice is set up (recorded {made:d MMM yyyy}). It stays on this PC."
                : "Not set up yet: everything the microphone hears counts as the other person, including you.";
        }
    }

    public bool CanDownloadVoiceModel =>
        _voice != null && _speechModel.IsInstalled && !_speechModel.HasVoiceModel && !IsModelDownloading;

    private bool CanRecordVoice() => _voice != null && !IsRecordingVoice
                                     && _speechModel.IsInstalled && _speechModel.HasVoiceModel;

    private bool CanTestVoice() => CanRecordVoice() && IsVoiceSetUp;

    private bool CanDeleteVoice() => !IsRecordingVoice && IsVoiceSetUp;

    /// <summary>20 s: read the paragraph aloud.</summary>
    [RelayCommand(CanExecute = nameof(CanRecordVoice))]
    private Task RecordVoiceAsync() => RecordAsync(enroll: true);

    /// <summary>5 s: speak normally and see whether the match passes.</summary>
    [RelayCommand(CanExecute = nameof(CanTestVoice))]
    private Task TestVoiceAsync() => RecordAsync(enroll: false);

    [RelayCommand(CanExecute = nameof(IsRecordingVoice))]
    private void CancelVoice() => _voiceCts?.Cancel();

    [RelayCommand(CanExecute = nameof(CanDeleteVoice))]
    private void DeleteVoice()
    {
        _voice?.Delete();
        Report("Voice deleted.", good: false);
        RefreshVoice();
    }

    private CancellationTokenSource? _voiceCts;

    [RelayCommand]
    private void DownloadVoiceModel()
    {
        if (!CanDownloadVoiceModel) return;
        ModelDownloadError = "";
        IsModelDownloading = true;
        OnPropertyChanged(nameof(CanDownloadVoiceModel));
        _speechModel.StartDownload();
    }

    private async Task RecordAsync(bool enroll)
    {
        var seconds = enroll ? EnrollSeconds : TestSeconds;
        IsEnrolling = enroll;
        IsRecordingVoice = true;
        VoiceMessage = "";
        _voiceCts = new CancellationTokenSource();

        var recorder = new VoiceRecorder(_speechModel);
        recorder.Level += level => OnUi(() => MicLevel = level);
        var started = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - started).TotalSeconds;
            VoiceProgress = Math.Min(100, 100 * elapsed / seconds);
            VoiceRecordingText = $"Recording... {Math.Max(0, Math.Ceiling(seconds - elapsed)):0} s left";
        };
        timer.Start();

        try
        {
            var speech = await recorder.RecordSpeechAsync(TimeSpan.FromSeconds(seconds), _voiceCts.Token);
            var speechSeconds = speech.Length / 16000.0;
            if (enroll)
            {
                if (speechSeconds < MinEnrollSpeechSeconds)
                    Report($"Only {speechSeconds:0} seconds of speech were heard. Read the whole " +
                        "paragraph aloud at your normal volume, and try again.", false);
                else
                {
                    // Enrolling loads the recogniser: keep that off the dispatcher.
                    await Task.Run(() => _voice!.Enroll(speech));
                    Report("Voice saved. Press Test and say a sentence to check it recognises you.", true);
                }
            }
            else if (speechSeconds < 1)
                Report("Didn't hear you. Press Test, then say a sentence while it records.", false);
            else
            {
                var score = await Task.Run(() => _voice!.Score(speech) ?? 0);
                var threshold = _settings.Settings.Captions.VoiceMatchThreshold;
                Report(score >= threshold
                    ? $"That's you. Match {score:0.00} (needs {threshold:0.00})."
                    : $"That didn't match your voice: {score:0.00}, needs {threshold:0.00}. Record your voice again, sitting where you will be during calls.",
                    score >= threshold);
            }
        }
        catch (OperationCanceledException) { Report("Cancelled.", false); }
        catch (Exception ex) { Report("Recording failed: " + ex.Message, false); }
        finally
        {
            timer.Stop();
            _voiceCts.Dispose();
            _voiceCts = null;
            IsRecordingVoice = false;
            IsEnrolling = false;
            MicLevel = 0;
            VoiceProgress = 0;
            VoiceRecordingText = "";
            RefreshVoice();
        }
    }

    private void Report(string text, bool good)
    {
        VoiceMessage = text;
        VoiceMessageIsGood = good;
    }

    private void RefreshVoice()
    {
        OnPropertyChanged(nameof(IsVoiceSetUp));
        OnPropertyChanged(nameof(VoiceStatus));
        OnPropertyChanged(nameof(CanDownloadVoiceModel));
        RecordVoiceCommand.NotifyCanExecuteChanged();
        TestVoiceCommand.NotifyCanExecuteChanged();
        DeleteVoiceCommand.NotifyCanExecuteChanged();
    }

    // -- Local speech model --
    private readonly LocalSpeechModel _speechModel;

    public bool UsesLocalModel => ResolvedSource == CaptionSourceKind.Local;

    public string DownloadModelText => !IsModelInstalled
        ? (_speechModel.HasOlderModel ? "Update (" + LocalModelSize + ")" : "Download (" + LocalModelSize + ")")
        : _speechModel.IsBundled ? "Included with the app" : "Already downloaded";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalModelStatus), nameof(CanDownloadModel), nameof(DownloadModelText)), NotifyCanExecuteChangedFor(nameof(DownloadModelCommand))]
    private bool _isModelInstalled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalModelStatus), nameof(CanDownloadModel), nameof(ShowDownloadButton)), NotifyCanExecuteChangedFor(nameof(DownloadModelCommand))]
    private bool _isModelDownloading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalModelStatus))]
    private double _modelDownloadPercent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LocalModelStatus))]
    private string _modelDownloadError = "";
    public string LocalModelSize { get; } = $"{LocalSpeechModel.TotalBytes / 1_048_576.0:0} MB";

    public string LocalModelStatus => IsModelInstalled
        ? (_speechModel.IsBundled ? "Speech model included with the app (" + LocalModelSize + ")."
                                  : "Speech model downloaded (" + LocalModelSize + ").")
          + " It understands English, Russian and other European languages by itself. Audio is transcribed on this PC and never leaves it."
        : IsModelDownloading ? $"Downloading the speech model... {ModelDownloadPercent:0}% of {LocalModelSize}"
        : ModelDownloadError.Length > 0 ? ModelDownloadError + " Press Download to resume."
        : !_speechModel.HasOlderModel
            ? "Local transcription needs a one-time download of the speech model (" + LocalModelSize + ")."
            : "The speech model has an update that also understands Russian and other languages. Local transcription needs it: download it once (" + LocalModelSize + ").";

    /// <summary>Warns when this PC has little memory for local transcription.</summary>
    public string LocalMemoryNote
    {
        get
        {
            var gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824.0;
            return UsesLocalModel && gb > 0 && gb < 7.5
                ? $"This PC has {gb:0.#} GB of memory. Local transcription uses about 700 MB while a session runs, " +
                  "which may slow the call app; cloud transcription uses almost none."
                : "";
        }
    }

    public bool ShowDownloadButton => !IsModelDownloading;
    public bool CanDownloadModel => !IsModelInstalled && !IsModelDownloading;

    [RelayCommand(CanExecute = nameof(CanDownloadModel))]
    private void DownloadModel()
    {
        ModelDownloadError = "";
        IsModelDownloading = true;
        _speechModel.StartDownload();
    }

    [RelayCommand]
    private void CancelModelDownload() => _speechModel.CancelDownload();

    [RelayCommand]
    private void OpenModelFolder()
    {
        try
        {
            var dir = Path.GetDirectoryName(_speechModel.PathOf(LocalSpeechModel.Files[0].Name))!;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
                { UseShellExecute = true });
        }
        catch (Exception ex) { ModelDownloadError = "Could not open the folder: " + ex.Message; }
    }

    private void OnModelProgress(long done, long total) => OnUi(() =>
    {
        IsModelDownloading = true;
        ModelDownloadPercent = total > 0 ? 100.0 * done / total : 0;
    });

    private void OnModelFinished(string? error) => OnUi(() =>
    {
        IsModelDownloading = false;
        IsModelInstalled = _speechModel.IsInstalled;
        ModelDownloadError = error ?? "";
        RefreshVoice();
    });

    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>
    /// The recogniser is the app's, not the window's: closing Settings releases nothing it holds,
    /// and pressing Download again must reconnect to the download already running.
    /// </summary>
    public void Detach()
    {
        _voiceCts?.Cancel();
        _speechModel.Progress -= OnModelProgress;
        _speechModel.Finished -= OnModelFinished;
    }

    /// <summary>True once the fields differ from what Apply last saved.</summary>
    public bool HasUnsavedChanges => Snapshot() != _savedSnapshot;

    private string Snapshot() => string.Join("\u001F",
        ProxyBaseUrl.Trim(), ProxyToken.Trim(),
        ApiId.Trim(), ApiHash.Trim(), Phone.Trim(), SelectedChat?.Id,
        AutoSend, SendFirstSentenceEarly, GroupMarkers,
        GroupStartText.Trim(), GroupEndText.Trim(),
        HumanizerEnabled, HumanizerTimeoutSeconds.Trim(), BridgeEnabled,
        Lines(BridgeLines), CodeReviewBridgeEnabled, Lines(CodeReviewBridgeLines),
        AnalyzeOnStart,
        StealthHotkey.Trim(), WindowHotkey.Trim(), GenerateHotkey.Trim(),
        CodeReviewHotkey.Trim(), RecordingFolder.Trim(),
        CaptionSource, AudioInput, CaptionLanguage);

    private static string Lines(string text) =>
        string.Join("\n", text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

    [ObservableProperty] private bool _analyzeOnStart = true;

    [ObservableProperty] private string _recordingFolder = "";

    /// <summary>Where sessions are written when no folder has been chosen.</summary>
    public string DefaultRecordingFolder { get; } = SessionRecorder.DefaultRootDir();

    /// <summary>How long a session is followed word for word, given the context budget.</summary>
    public string SessionLengthNote { get; }

    /// <summary>Sized by saying what it is worth rather than how many characters it holds.</summary>
    internal static string SessionLengthText(int budgetTokens)
    {
        var hours = Math.Round(budgetTokens / 12_000.0 * 2) / 2;
        var span = hours >= 1
            ? $"about {hours:0.#} hour{(hours == 1 ? "" : "s")}"
            : $"about {Math.Max(5, Math.Round(budgetTokens / 200.0 / 5) * 5):0} minutes";
        return $"Sessions of up to {span} are followed word for word. Longer sessions keep working: the earliest part " +
               "is condensed into a summary, so answers still know what was discussed.";
    }

    // Shortcuts: stealth, window toggle, answer and code review.
    [ObservableProperty] private string _stealthHotkey = DisplaySettings.DefaultStealthHotkey;
    [ObservableProperty] private string _windowHotkey = DisplaySettings.DefaultWindowHotkey;
    [ObservableProperty] private string _generateHotkey = DisplaySettings.DefaultGenerateHotkey;
    [ObservableProperty] private string _codeReviewHotkey = DisplaySettings.DefaultCodeReviewHotkey;

    [ObservableProperty] private string _error = "";

    public SettingsViewModel(SettingsService settings, TelegramService telegram,
        HumanizerService humanizer, LocalSpeechModel speechModel,
        bool cloudCaptionsAllowed = true, bool codeReviewAllowed = true,
        int contextBudget = OpenAiSettings.DefaultContextTokenBudget, Voiceprint? voiceprint = null)
    {
        _voice = voiceprint;
        _settings = settings;
        _telegram = telegram;
        _humanizer = humanizer;
        _speechModel = speechModel;
        CloudCaptionsAllowed = cloudCaptionsAllowed;
        IsCodeReviewAllowed = codeReviewAllowed;
        SessionLengthNote = SessionLengthText(contextBudget);
        CaptionSources =
        [
            new(CaptionSourceKind.Auto, "Automatic (" +
                (CaptionSettings.LiveCaptionsAvailable ? "Live Captions on this PC" : "local transcription on this PC") + ")"),
            new(CaptionSourceKind.LiveCaptions, "Windows Live Captions (free, Windows 11 22H2+)"),
            new(CaptionSourceKind.Local, "Local transcription (free, private, any Windows)"),
            cloudCaptionsAllowed
                ? new(CaptionSourceKind.Cloud, "Cloud transcription (word by word, any Windows)")
                : new(CaptionSourceKind.Cloud, "Cloud transcription (not enabled for your account)", false,
                    "Cloud captions aren't enabled for your account. Ask your administrator to turn them on."),
        ];
        IsModelInstalled = speechModel.IsInstalled;
        IsModelDownloading = speechModel.IsDownloading;
        speechModel.Progress += OnModelProgress;
        speechModel.Finished += OnModelFinished;

        var s = settings.Settings;
        OpenRouterApiKey = s.OpenAi.OpenRouterApiKey;
        OpenRouterModel = s.OpenAi.OpenRouterModel;
        CodeReviewModel = s.OpenAi.CodeReviewModel;
        OpenRouterBaseUrl = s.OpenAi.OpenRouterBaseUrl;
        ProxyBaseUrl = OpenAiSettings.IsPlaceholderUrl(s.OpenAi.ProxyBaseUrl) ? "" : s.OpenAi.ProxyBaseUrl;
        ProxyToken = s.OpenAi.ProxyToken;
        AutoSend = s.Telegram.AutoSend;
        SendFirstSentenceEarly = s.Telegram.SendFirstSentenceEarly;
        GroupMarkers = s.Telegram.GroupMarkers;
        GroupStartText = s.Telegram.GroupStartText;
        GroupEndText = s.Telegram.GroupEndText;
        BridgeEnabled = s.Bridge.Enabled;
        BridgeLines = string.Join(Environment.NewLine, s.Bridge.Lines);
        CodeReviewBridgeLines = string.Join(Environment.NewLine, s.Bridge.CodeReviewLines);
        CodeReviewBridgeEnabled = s.Bridge.CodeReviewEnabled;
        HumanizerEnabled = s.Humanizer.Enabled;
        HumanizerApiKey = s.Humanizer.ApiKey;
        HumanizerBaseUrl = s.Humanizer.BaseUrl;
        HumanizerTone = s.Humanizer.Tone;
        HumanizerProvider = s.Humanizer.Provider;
        StealthGptApiKey = s.Humanizer.StealthGptApiKey;
        StealthGptBaseUrl = s.Humanizer.StealthGptBaseUrl;
        StealthGptModel = s.Humanizer.StealthGptModel;
        StealthGptQualityMode = s.Humanizer.StealthGptQualityMode;
        HumanizerTimeoutSeconds = s.Humanizer.TimeoutSeconds.ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture);
        ApiId = s.Telegram.ApiId > 0 ? s.Telegram.ApiId.ToString() : "";
        ApiHash = s.Telegram.ApiHash;
        Phone = s.Telegram.Phone;
        CaptionSource = s.Captions.Source;
        AudioInput = s.Captions.Input;
        CaptionLanguage = s.Captions.Language;
        RecordingFolder = s.Recording.Folder;
        StealthHotkey = Hotkey.Normalize(s.Display.StealthHotkey, DisplaySettings.DefaultStealthHotkey);
        WindowHotkey = Hotkey.Normalize(s.Display.WindowHotkey, DisplaySettings.DefaultWindowHotkey);
        GenerateHotkey = Hotkey.Normalize(s.Display.GenerateHotkey, DisplaySettings.DefaultGenerateHotkey);
        CodeReviewHotkey = Hotkey.Normalize(s.Display.CodeReviewHotkey, DisplaySettings.DefaultCodeReviewHotkey);
        AnalyzeOnStart = s.Knowledge.AnalyzeOnStart;

        IsLoggedIn = telegram.IsLoggedIn;
        TelegramStatusText = telegram.IsLoggedIn ? $"Logged in as {telegram.DisplayName}" : "Not logged in";
        if (s.Telegram.SelectedPeerId is { } remembered)
        {
            var chat = new TelegramPeerInfo(remembered, s.Telegram.SelectedPeerTitle);
            Chats.Add(chat);
            SelectedChat = chat;
        }
        if (telegram.IsLoggedIn)
            _ = RefreshChatsAsync();
        _savedSnapshot = Snapshot();
    }

    /// <summary>The fields as they were when the settings were opened, or last applied.</summary>
    private string _savedSnapshot = "";

    [ObservableProperty] private string _codeReviewBridgeLines = "";

    /// <summary>False on tiers where code review is off.</summary>
    public bool IsCodeReviewAllowed { get; }

    [ObservableProperty] private bool _codeReviewBridgeEnabled;

    public bool Apply()
    {
        if (ApiId.Trim().Length > 0 && !int.TryParse(ApiId.Trim(), out _))
        {
            Error = "Telegram api_id must be a number.";
            return false;
        }
        if (!TryParseHumanizerTimeout(out var timeoutSeconds))
        {
            Error = "Humanizer time limit must be a number of seconds from 1 to 30.";
            return false;
        }
        var lines = BridgeLines.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (BridgeEnabled && lines.Count == 0)
        {
            Error = "Add at least one bridge line, or turn bridge lines off.";
            return false;
        }
        // All checked before any is saved: a bad one must not leave the others half applied.
        if (!Hotkey.TryParse(StealthHotkey, out var stealth, out var reason))
        {
            Error = "Stealth hotkey: " + reason;
            return false;
        }
        if (!Hotkey.TryParse(WindowHotkey, out var window, out reason))
        {
            Error = "Hide/show hotkey: " + reason;
            return false;
        }
        if (!Hotkey.TryParse(GenerateHotkey, out var generate, out reason))
        {
            Error = "Answer hotkey: " + reason;
            return false;
        }
        if (!Hotkey.TryParse(CodeReviewHotkey, out var codeReview, out reason))
        {
            Error = "Code review hotkey: " + reason;
            return false;
        }
        var chosen = new[] { stealth, window, generate, codeReview };
        if (chosen.Select(h => (h.Modifiers, h.VirtualKey)).Distinct().Count() < chosen.Length)
        {
            Error = "The hotkeys must all differ.";
            return false;
        }
        // The review shortcut with Shift adds a prompt with a screen capture but leaves it for
        // you to send, so no other hotkey may be that key combination on its own.
        if (codeReview.WithShift() is { } takeHome
            && chosen.Take(3).Any(h => h.Modifiers == takeHome.Modifiers
                                       && h.VirtualKey == takeHome.VirtualKey))
        {
            Error = "The code review hotkey with Shift, " + takeHome.Text +
                    ", adds a screen capture without sending, so another hotkey can't use it.";
            return false;
        }

        var s = _settings.Settings;
        s.OpenAi.OpenRouterApiKey = OpenRouterApiKey.Trim();
        s.OpenAi.OpenRouterModel = string.IsNullOrWhiteSpace(OpenRouterModel) ? "openai/gpt-4o-mini" : OpenRouterModel.Trim();
        s.OpenAi.CodeReviewModel = CodeReviewModel.Trim();
        s.OpenAi.OpenRouterBaseUrl = string.IsNullOrWhiteSpace(OpenRouterBaseUrl)
            ? OpenAiSettings.OpenRouterDefaultBaseUrl : OpenRouterBaseUrl.Trim();
        s.OpenAi.ProxyBaseUrl = string.IsNullOrWhiteSpace(ProxyBaseUrl)
            ? OpenAiSettings.DefaultProxyBaseUrl : ProxyBaseUrl.Trim();
        s.OpenAi.ProxyToken = ProxyToken.Trim();
        s.Telegram.AutoSend = AutoSend;
        s.Telegram.SendFirstSentenceEarly = SendFirstSentenceEarly;
        s.Telegram.GroupMarkers = GroupMarkers;
        s.Telegram.GroupStartText = string.IsNullOrWhiteSpace(GroupStartText) ? "———— Start ————" : GroupStartText.Trim();
        s.Telegram.GroupEndText = string.IsNullOrWhiteSpace(GroupEndText) ? "———— End ————" : GroupEndText.Trim();
        s.Bridge.Enabled = BridgeEnabled;
        s.Bridge.CodeReviewLines = CodeReviewBridgeLines
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        s.Bridge.CodeReviewEnabled = CodeReviewBridgeEnabled;
        s.Bridge.Lines = lines;
        s.Humanizer = HumanizerFromFields(timeoutSeconds);
        s.Telegram.ApiId = int.Parse(ApiId.Trim() is { Length: > 0 } v ? v : "0");
        s.Telegram.ApiHash = ApiHash.Trim();
        s.Telegram.Phone = Phone.Trim();
        s.Telegram.SelectedPeerId = SelectedChat?.Id;
        s.Telegram.SelectedPeerTitle = SelectedChat?.Title ?? "";
        s.Captions.Source = CaptionSource;
        s.Captions.Input = AudioInput;
        s.Captions.Language = CaptionLanguage;
        s.Recording.Folder = RecordingFolder.Trim();
        s.Display.StealthHotkey = stealth.Text;
        s.Display.WindowHotkey = window.Text;
        s.Display.GenerateHotkey = generate.Text;
        s.Display.CodeReviewHotkey = codeReview.Text;
        s.Knowledge.AnalyzeOnStart = AnalyzeOnStart;
        _settings.Save();
        _savedSnapshot = Snapshot();
        Error = "";
        return true;
    }

    /// <summary>The time limit is in seconds from 1 to 30.</summary>
    private bool TryParseHumanizerTimeout(out double seconds) =>
        double.TryParse(HumanizerTimeoutSeconds.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out seconds)
        && seconds >= 1 && seconds <= 30;

    /// <summary>Builds the humanizer from the fields as currently typed, for testing them before Save.</summary>
    private HumanizerSettings HumanizerFromFields(double timeoutSeconds) => new()
    {
        Enabled = HumanizerEnabled,
        ApiKey = HumanizerApiKey.Trim(),
        BaseUrl = string.IsNullOrWhiteSpace(HumanizerBaseUrl)
            ? HumanizerSettings.DefaultBaseUrl : HumanizerBaseUrl.Trim(),
        Tone = string.IsNullOrWhiteSpace(HumanizerTone) ? "casual" : HumanizerTone.Trim(),
        Provider = HumanizerProvider,
        StealthGptApiKey = StealthGptApiKey.Trim(),
        StealthGptBaseUrl = string.IsNullOrWhiteSpace(StealthGptBaseUrl)
            ? HumanizerSettings.StealthGptDefaultBaseUrl : StealthGptBaseUrl.Trim(),
        StealthGptModel = string.IsNullOrWhiteSpace(StealthGptModel) ? "lite" : StealthGptModel.Trim(),
        StealthGptQualityMode = string.IsNullOrWhiteSpace(StealthGptQualityMode) ? "fast" : StealthGptQualityMode.Trim(),
        TimeoutSeconds = timeoutSeconds,
        ProxyBaseUrl = ProxyBaseUrl.Trim(),
        ProxyToken = ProxyToken.Trim()
    };

    private const string HumanizerSample =
        "We kept shipping the wrong pallets because two aisles had the same codes from an old system. " +
        "Nobody really owned the labels, so I redid them myself over a couple of weekends with one of the " +
        "drivers. While we were at it we found a third aisle with the same problem.";

    private bool CanTestHumanizer() => !IsTestingHumanizer;

    [RelayCommand(CanExecute = nameof(CanTestHumanizer))]
    private async Task TestHumanizerAsync()
    {
        // Falls back to 4 s while the field is being typed and does not parse yet, so the test still runs.
        var limit = TryParseHumanizerTimeout(out var configured) ? configured : 4.0;
        var settings = HumanizerFromFields(limit);
        if (!settings.ProxyConfigured) { HumanizerTestText = "Set the Server URL and token first (Language model)."; return; }
        IsTestingHumanizer = true;
        HumanizerTestText = "Testing...";
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await _humanizer.HumanizeAsync(settings, HumanizerSample, CancellationToken.None);
            var seconds = timer.Elapsed.TotalSeconds;
            var verdict = seconds <= limit
                ? $"Within the {limit:0.#} s limit."
                : $"Over the {limit:0.#} s limit: in a session the rest would go out as written.";
            HumanizerTestText = $"Rewrite returned in {seconds:0.0} s. {verdict}\n{result.Text}";
        }
        catch (Exception ex) { HumanizerTestText = $"Failed after {timer.Elapsed.TotalSeconds:0.0} s: {ex.Message}"; }
        finally { IsTestingHumanizer = false; }
    }

    [RelayCommand]
    private void ResetBridgeLines() =>
        BridgeLines = string.Join(Environment.NewLine, BridgeSettings.DefaultLines);

    [RelayCommand]
    private void ResetCodeReviewBridgeLines() =>
        CodeReviewBridgeLines = string.Join(Environment.NewLine,
            InterviewCopilot.Models.Prompts.CodeReviewBridges);

    private bool CanLogin() => !IsBusy && !IsLoggedIn;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        if (!Apply()) return;
        IsBusy = true;
        Error = "";
        try
        {
            var ok = await _telegram.LoginAsync();
            IsLoggedIn = _telegram.IsLoggedIn;
            TelegramStatusText = ok ? $"Logged in as {_telegram.DisplayName}" : "Login cancelled";
            if (ok) await LoadChatsAsync();
        }
        catch (Exception ex)
        {
            IsLoggedIn = false;
            TelegramStatusText = "Login failed";
            Error = ex.Message;
        }
        finally { IsBusy = false; }
    }

    private bool CanLogout() => !IsBusy && IsLoggedIn;

    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        IsBusy = true;
        try { await _telegram.LogoutAsync(); }
        catch (Exception ex) { Error = ex.Message; }
        finally
        {
            IsLoggedIn = false;
            TelegramStatusText = "Not logged in";
            Chats.Clear();
            SelectedChat = null;
            IsBusy = false;
        }
    }

    private bool CanRefreshChats() => !IsBusy && IsLoggedIn;

    [RelayCommand(CanExecute = nameof(CanRefreshChats))]
    private async Task RefreshChatsAsync()
    {
        IsBusy = true;
        try { await LoadChatsAsync(); }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadChatsAsync()
    {
        var previousId = SelectedChat?.Id;
        var chats = await _telegram.GetChatsAsync();
        Chats.Clear();
        foreach (var chat in chats)
            Chats.Add(chat);
        SelectedChat = Chats.FirstOrDefault(c => c.Id == previousId) ?? Chats.FirstOrDefault();
    }
}

using Sys = System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace InterviewCopilot.Models;

/// <summary>
/// The app's own name and version in one place, so the update check, the server header and anything else
/// that names the app agree.
/// </summary>
public static class AppIdentity
{
    /// <summary>Release builds get the product name stamped in by the version step; a source build runs
    /// under its project name, which is what this fallback covers.</summary>
    public const string DefaultName = "Minetor";

    /// <summary>
    /// The running exe's file name, or the default name when the path can't be read (tests, a restricted
    /// process).
    /// </summary>
    internal static string FromFile(string? exePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(exePath ?? "");
        return string.IsNullOrWhiteSpace(fileName) ? DefaultName : fileName.Trim();
    }

    public static string Name { get; } = FromFile(Environment.ProcessPath);

    /// <summary>
    /// The product version as major.minor.build. Carried separately from <see cref="Name"/> so the version
    /// step can rename the app without renaming what releases it.
    /// </summary>
    public static string Version { get; } = Format(typeof(AppIdentity).Assembly.GetName().Version);

    internal static string Format(Version? v) => v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>Whether <paramref name="latest"/> names a later release than this one. Missing parts
    /// count as zero on both sides, so "1.0.0" and "1.0.0.0" are the same release.</summary>
    public static bool IsOlderThan(string latest)
        => Sys.Version.TryParse(latest, out var candidate) && Sys.Version.TryParse(Version, out var running)
           && Normalize(running) < Normalize(candidate);

    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>An HttpClient already carrying the app identity every server call is expected to send.</summary>
    public static HttpClient NewServerClient(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.Add("X-App-Version", Version);
        return client;
    }
}
/// <summary>
/// The whole persisted settings file is one JSON document so that old copies still load cleanly across
/// versions (unknown keys are ignored, missing keys fall back to defaults). Read through AppSettingsStore.
/// </summary>
public sealed class AppSettings
{
    public bool MeetingMode { get; set; }
    public OpenAiSettings OpenAi { get; set; } = new();
    public TelegramSettings Telegram { get; set; } = new();
    public CaptionSettings Captions { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public DisplaySettings Display { get; set; } = new();
    public BridgeSettings Bridge { get; set; } = new();
    public KnowledgeSettings Knowledge { get; set; } = new();
    public PracticeSettings Practice { get; set; } = new();
    public HumanizerSettings Humanizer { get; set; } = new();
}

/// <summary>
/// Mock-interview practice: how many questions, and how they are read aloud.
/// </summary>
public sealed class PracticeSettings
{
    public int QuestionCount { get; set; } = 10;
    /// <summary>Voice practice only. A practice voice is never an interview-output voice choice, so these
    /// two must not share a list.</summary>
    public string TtsModel { get; set; } = "gpt-4o-mini-tts";
    public string Voice    { get; set; } = "alloy";
    public double Speed    { get; set; } = 1.0;
    /// <summary>The OpenAI TTS voices worth reading interview questions in; shown as the picker's whole list.</summary>
    public static readonly string[] Voices = ["alloy", "ash", "coral", "echo", "fable", "nova", "onyx", "sage", "shimmer"];
}

/// <summary>
/// Knowledge-base settings: a candidate's notes, resumes and project write-ups, whose top abstracts are
/// injected into the assistant's context.
/// </summary>
public sealed class KnowledgeSettings
{
    /// <summary>
    /// Tokens reserved in the system context for the candidate folder's top abstracts. 0 = off.
    /// </summary>
    public int TokenBudget { get; set; } = 30000;

    /// <summary>
    /// Whether curation starts when the page opens. Curation sends new or changed notes to the AI provider,
    /// so each run costs.
    /// </summary>
    public bool AnalyzeOnStart { get; set; } = true;
}

public sealed class HumanizerSettings
{
    public const string DefaultBaseUrl = "https://api.writehuman.ai";
    public const string StealthGptDefaultBaseUrl = "https://www.stealthgpt.ai";

    public bool Enabled { get; set; }
    /// <summary>Default WriteHuman keeps existing settings unchanged; StealthGPT is another user-owned provider.</summary>
    public HumanizerProvider Provider { get; set; }

    /// <summary>The proxy the humanizer is reached through.</summary>
    public string ProxyBaseUrl { get; set; } = "";
    /// <summary>The token for that proxy.</summary>
    public string ProxyToken { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string Tone { get; set; } = "casual";

    public string StealthGptApiKey { get; set; } = "";
    public string StealthGptBaseUrl { get; set; } = HumanizerSettings.StealthGptDefaultBaseUrl;
    public string StealthGptModel { get; set; } = "lite";
    public string StealthGptQualityMode { get; set; } = "fast";
    public double TimeoutSeconds { get; set; } = 4;

    [Sys.Text.Json.Serialization.JsonIgnore]
    public bool ProxyConfigured => !string.IsNullOrWhiteSpace(ProxyBaseUrl)
        && !OpenAiSettings.IsPlaceholderUrl(ProxyBaseUrl)
        && !string.IsNullOrWhiteSpace(ProxyToken);
    [Sys.Text.Json.Serialization.JsonIgnore]
    public string ActiveApiKey => Provider == HumanizerProvider.StealthGpt ? StealthGptApiKey : ApiKey;
    [Sys.Text.Json.Serialization.JsonIgnore]
    public string ProviderName => Provider == HumanizerProvider.StealthGpt ? "StealthGPT" : "WriteHuman";
    [Sys.Text.Json.Serialization.JsonIgnore]
    public bool IsReady => Enabled && ProxyConfigured;
    [Sys.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Limit => !double.IsFinite(TimeoutSeconds)
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds(Math.Clamp(TimeoutSeconds, 0, 30));

    public static readonly string[] Tones = ["casual", "professional", "technical", "blog", "creative", "academic", "scientific"];
    public static readonly string[] StealthGptModels = ["lite", "standard", "super"];
    public static readonly string[] StealthGptQualityModes = ["fast", "quality"];
}
/// <summary>
/// Filler lines said while an answer is being prepared, and the separate bridge lines for coding questions.
/// </summary>
public sealed class BridgeSettings
{
    public static readonly string[] DefaultLines =
    [
        "That's a good question.",
        "Okay, let me think about that for a second.",
        "Sure, so...",
        "Right, good one.",
        "Hmm, let me put it this way.",
        "Yeah, so...",
        "Okay, so, um, let me think.",
        "Good question, actually.",
        "Alright, let me walk you through that.",
        "Sure, I can speak to that.",
    ];

    public List<string> Lines { get; set; } = new(DefaultLines);

    /// <summary>Empty restores the shipped bridges, so a cleared textarea can't silence it.</summary>
    [Sys.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> EffectiveCodeReviewLines
        => CodeReviewLines.Count > 0 ? CodeReviewLines : Prompts.CodeReviewBridges;

    public bool Enabled { get; set; }
    /// <summary>
    /// Separate from Enabled so someone who likes plain thinking filler can keep it while still getting
    /// the coded-question bridge — or keep neither.
    /// </summary>
    public bool CodeReviewEnabled { get; set; }
    public List<string> CodeReviewLines { get; set; } = new(Prompts.CodeReviewBridges);
}

/// <summary>
/// Look-and-feel settings the user can change while the window is open — everything here takes effect the
/// moment it's picked, no restart.
/// </summary>
public sealed class DisplaySettings
{
    /// <summary>
    /// Whether the window is kept out of screen captures. Saved so the checkbox and the hotkey agree, and so
    /// a relaunch starts where it ended.
    /// </summary>
    public bool StealthEnabled { get; set; }

    /// <summary>
    /// Keeps the window above whatever is in front.
    /// </summary>
    public bool AlwaysOnTop { get; set; }

    /// <summary>Whether the first hide has already warned about the hotkey. Once is the promise in the text.</summary>
    public bool HideHintShown { get; set; }

    /// <summary>
    /// Why the window has no taskbar button, with the key that brings it back.
    /// </summary>
    public static string HideHintText(string windowHotkey)
        => $"The window is about to hide. It has no taskbar button, so to bring it back press {windowHotkey}.\n\n" +
           $"The same keys hide it again. You'll only see this message once.";

    /// <summary>Boxes, not one column: earlier AI turns stack above the live transcript.</summary>
    public bool ShowAnswerPanel { get; set; } = true;

    public const int DefaultTranscriptFontSize = 13;
    public const int MinTranscriptFontSize = 10;
    public const int MaxTranscriptFontSize = 24;
    public const int DefaultWindowOpacity = 100;
    public const int MinWindowOpacity = 30;
    public const int MaxWindowOpacity = 100;

    public const string DefaultStealthHotkey = "Ctrl+Alt+X";
    public const string DefaultWindowHotkey = "Ctrl+Alt+H";
    public const string DefaultGenerateHotkey = "Ctrl+Alt+Space";
    public const string DefaultCodeReviewHotkey = "Ctrl+Alt+R";

    public static int ClampFontSize(int size) => Math.Clamp(size, MinTranscriptFontSize, MaxTranscriptFontSize);
    public static int ClampOpacity(int percent) => Math.Clamp(percent, MinWindowOpacity, MaxWindowOpacity);
    public int TranscriptFontSize { get; set; } = DefaultTranscriptFontSize;
    public int WindowOpacity { get; set; } = DefaultWindowOpacity;
    public string StealthHotkey { get; set; } = DefaultStealthHotkey;
    public string WindowHotkey { get; set; } = DefaultWindowHotkey;
    public string GenerateHotkey { get; set; } = DefaultGenerateHotkey;
    public string CodeReviewHotkey { get; set; } = DefaultCodeReviewHotkey;
}

/// <summary>
/// Where finished utterances are recorded.
/// </summary>
public sealed class RecordingSettings
{
    /// <summary>Folder the caption recorder writes one JSON file per finished utterance into; empty = captions_output.</summary>
    public string Folder { get; set; } = "";
}
/// <summary>
/// The AI endpoint: the app's proxy, or the user's own OpenRouter key and model.
/// </summary>
public sealed class OpenAiSettings
{
    public const string OpenRouterDefaultBaseUrl = "https://openrouter.ai/api/v1";
    /// <summary>The app's own proxy. The upstream key stays on the proxy; the client token unlocks it.</summary>
    public const string DefaultProxyBaseUrl = "https://minetor.example.workers.dev";
    const string LegacyDefaultProxyBaseUrl = "https://smartpad-proxy.example.workers.dev";
    /// <summary>Tokens of recent conversation sent with each request.</summary>
    public const int DefaultContextTokenBudget = 24000;

    public static bool IsPlaceholderUrl(string url) => string.IsNullOrWhiteSpace(url)
        || url == DefaultProxyBaseUrl
        || url == LegacyDefaultProxyBaseUrl;

    /// <summary>Whether a real proxy and its token are filled in.</summary>
    [Sys.Text.Json.Serialization.JsonIgnore] public bool ProxyConfigured => !string.IsNullOrWhiteSpace(ProxyBaseUrl) && !IsPlaceholderUrl(ProxyBaseUrl) && !string.IsNullOrWhiteSpace(ProxyToken);
    /// <summary>Optional model for the Code Review bridge.</summary>
    [Sys.Text.Json.Serialization.JsonIgnore]
    public string? CodeReviewModelOrNull => string.IsNullOrWhiteSpace(CodeReviewModel) ? null : CodeReviewModel.Trim();

    public string ProxyBaseUrl { get; set; } = DefaultProxyBaseUrl;
    public string ProxyToken { get; set; } = "";

    /// <summary>The user's own OpenRouter key, model and endpoint.</summary>
    public string OpenRouterApiKey { get; set; } = "";
    public string OpenRouterModel { get; set; } = "openai/gpt-4o-mini";
    public string OpenRouterBaseUrl { get; set; } = OpenRouterDefaultBaseUrl;

    /// <summary>An empty value means no separate model for Code Review.</summary>
    public string CodeReviewModel { get; set; } = "anthropic/claude-sonnet-5";
    [Sys.Text.Json.Serialization.JsonIgnore] public string ProviderName => "OpenRouter";

    [Sys.Text.Json.Serialization.JsonIgnore]
    public string ActiveApiKey => OpenRouterApiKey;
    [Sys.Text.Json.Serialization.JsonIgnore]
    public string ActiveModel => string.IsNullOrWhiteSpace(OpenRouterModel) ? "openai/gpt-4o-mini" : OpenRouterModel.Trim();
    [Sys.Text.Json.Serialization.JsonIgnore]
    public string ActiveBaseUrl => (string.IsNullOrWhiteSpace(OpenRouterBaseUrl) ? OpenRouterDefaultBaseUrl : OpenRouterBaseUrl).Trim().TrimEnd('/');

    /// <summary>How many tokens of recent transcript go with a request. Not saved: every launch starts at
    /// the default.</summary>
    [Sys.Text.Json.Serialization.JsonIgnore]
    public int ContextTokenBudget { get; set; } = DefaultContextTokenBudget;
}
/// <summary>
/// Forwarding transcripts to the user's own private Telegram group. The group is identified by id, never by
/// name, so renaming it in Telegram doesn't break the link.
/// </summary>
public sealed class TelegramSettings
{
    public int ApiId { get; set; }
    public string ApiHash { get; set; } = "";
    public string Phone { get; set; } = "";

    public long? SelectedPeerId { get; set; }
    /// <summary>The name alongside the id, for when the chat list can't be asked again — see TelegramForwarder.DisplayName.</summary>
    public string SelectedPeerTitle { get; set; } = "";
    public bool AutoSend { get; set; }
    /// <summary>Off by default: on, each connect posts the Start/End markers — most users want one message per question.</summary>
    public bool GroupMarkers { get; set; }
    public string GroupStartText { get; set; } = "———— Start ————";
    public string GroupEndText { get; set; } = "———— End ————";

    /// <summary>
    /// The first sentence of a transcription is forwarded the moment it shows up, instead of waiting behind
    /// the rest of what gets said: the first sentence is usually the whole question.
    /// </summary>
    public bool SendFirstSentenceEarly { get; set; } = true;
}

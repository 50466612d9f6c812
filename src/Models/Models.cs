namespace InterviewCopilot.Models;

/// <summary>How spoken words become text for the transcript.</summary>
public sealed class CaptionSettings
{
    public CaptionSourceKind Source { get; set; } = CaptionSourceKind.Auto;

    /// <summary>Which audio the local and cloud speech-to-text listen to. Ignored by Live Captions.</summary>
    public AudioInput Input { get; set; } = AudioInput.SystemAudio;

    public CaptionLanguage Language { get; set; } = CaptionLanguage.English;

    /// <summary>Speaker-match sensitivity. Higher is stricter.</summary>
    public float VoiceMatchThreshold { get; set; } = 0.45f;

    /// <summary>Milliseconds between LiveCaptions reads.</summary>
    public int PollMs { get; set; } = 300;

    /// <summary>Milliseconds of silence after which pending captions are closed into a full sentence.</summary>
    public int SilenceFlushMs { get; set; } = 3000;

    public string WindowClassName { get; set; } = "LiveCaptionsDesktopWindow";

    /// <summary>The UI Automation id of the caption text block.</summary>
    public string TextBlockAutomationId { get; set; } = "CaptionsTextBlock";

    public static string LanguageCode(CaptionLanguage language) => language switch
    {
        CaptionLanguage.Russian => "ru",
        CaptionLanguage.Spanish => "es",
        CaptionLanguage.Mixed => "multi",
        _ => "en",
    };

    /// <summary>
    /// Live Captions is used for loopback when the Windows version supports it. Microphone input
    /// always uses local speech-to-text because Live Captions is designed for playback audio.
    /// </summary>
    public static bool LiveCaptionsAvailable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621, 0);

    /// <summary>The source actually in use, once Auto and the microphone rule are applied.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CaptionSourceKind EffectiveSource => Resolve(Source, cloudAllowed: true, LiveCaptionsAvailable, Input);

    // Auto picks Live Captions for system audio where available, and local speech-to-text otherwise;
    // a cloud source that is not allowed falls back the same way.
    public static CaptionSourceKind Resolve(CaptionSourceKind chosen, bool cloudAllowed, bool liveCaptionsAvailable, AudioInput input)
    {
        var auto = liveCaptionsAvailable && input == AudioInput.SystemAudio
            ? CaptionSourceKind.LiveCaptions
            : CaptionSourceKind.Local;

        var source = chosen switch
        {
            CaptionSourceKind.Auto => auto,
            CaptionSourceKind.Cloud when !cloudAllowed => auto,
            _ => chosen,
        };

        return source == CaptionSourceKind.LiveCaptions && input == AudioInput.Microphone
            ? CaptionSourceKind.Local
            : source;
    }
}

public enum CaptionLanguage { English, Russian, Mixed, Spanish }

public enum CaptionSourceKind
{
    /// <summary>Live Captions for system audio when the Windows version supports it
    /// (22H2 and later); local speech-to-text otherwise.</summary>
    Auto,
    LiveCaptions,
    Cloud,
    Local,
}

/// <summary>The audio a local speech engine listens to.</summary>
public enum AudioInput { SystemAudio, Microphone }

public enum ServiceStatus { Off, Connecting, Ready, Error, NeedsSetup }

public enum TranscriptKind { Caption, Typed, Answer, Spoken }

/// <summary>
/// One timestamped entry in the live conversation view.
/// </summary>
public sealed record TranscriptLine(
    DateTime Timestamp,
    string Text,
    TranscriptKind Kind = TranscriptKind.Caption)
{
    public bool IsAnswer => Kind == TranscriptKind.Answer;
    public bool IsSpoken => Kind == TranscriptKind.Spoken;
    public bool IsUser => Kind is TranscriptKind.Answer or TranscriptKind.Spoken;

    /// <summary>The marker as written into a transcript file — who said this line.</summary>
    public string Prefix => Kind switch
    {
        TranscriptKind.Typed => "(typed) ",
        TranscriptKind.Answer => "(you) ",
        TranscriptKind.Spoken => "(you said) ",
        _ => "",
    };

    public string Display => Format(withTimestamp: true);

    public string Format(bool withTimestamp) =>
        withTimestamp
            ? $"[{Timestamp:HH:mm:ss}] {Prefix}{Text}"
            : Prefix + Text;
}

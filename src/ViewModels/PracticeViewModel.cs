/*
 * Backs a practice screen that asks the model for likely interview questions and then, for each
 * question, writes an answer, optionally records it as audio and picks hard words. Results go to a
 * log, to a text file and audio files in a timestamped folder, and to Telegram only when the
 * toggle is on and a chat is selected. RunAsync owns the run: it creates _cts, which
 * SendSpeechAsync reads for its token and Cancel triggers. IsBusy and IsReady decide which
 * commands can run.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.ViewModels;

public sealed partial class PracticeViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly OpenAiService _openAi;
    private readonly SpeechService _speech;
    private readonly TelegramService _telegram;
    private readonly ReferenceData _reference;
    private readonly string _knowledge;
    private readonly string _recordingsRoot;
    private readonly string _sessionTitle;
    /// <summary>
    /// Exists only during RunAsync and is null otherwise, so Cancel and SendSpeechAsync must
    /// tolerate null.
    /// </summary>
    private CancellationTokenSource? _cts;

    public IReadOnlyList<string> Voices { get; } = PracticeSettings.Voices;

    [ObservableProperty] private string _questionsText = "";
    [ObservableProperty] private string _questionCount = "10";
    [ObservableProperty] private string _voice = "alloy";
    [ObservableProperty] private string _speed = "1.0";
    /// <summary>
    /// RunButtonText depends on this flag, so the button label is refreshed whenever the flag
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RunButtonText))] private bool _sendToTelegram = true;
    [ObservableProperty] private bool _includeVoice = true;
    [ObservableProperty] private bool _includeHardWords = true;
    [ObservableProperty] private string _log = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _voiceInfo = "";
    [ObservableProperty] private string _targetInfo = "";
    /// <summary>
    /// Refreshing all three commands keeps Generate and Run disabled and Cancel enabled while work
    /// is in progress, and the reverse afterwards.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateQuestionsCommand), nameof(RunCommand), nameof(CancelCommand))]
    private bool _isBusy;

    public string RunButtonText => SendToTelegram ? "Send practice pack" : "Create practice pack";

    public string Notice { get; }
    public bool IsReady { get; }

    /// <summary>
    /// A missing LLM key blocks everything (Ready false). Missing context only warns: with a key
    /// but empty Background and SessionContext, this returns the hint with Ready true.
    /// </summary>
    public static (string Text, bool Ready) BuildNotice(bool hasLlmKey, bool hasContext)
    {
        if (!hasLlmKey)
            return ("Enter your server URL and access token in Settings before generating a practice pack.", false);
        if (!hasContext)
            return ("Fill in About you and About this session on the Session page first, so the questions match the interview.", true);
        return ("", true);
    }

    public PracticeViewModel(SettingsService settings, OpenAiService openAi, SpeechService speech, TelegramService telegram,
        ReferenceData reference, string knowledge, string recordingsRoot, string sessionTitle)
    {
        _settings = settings;
        _openAi = openAi;
        _speech = speech;
        _telegram = telegram;
        _reference = reference;
        _knowledge = knowledge;
        _recordingsRoot = recordingsRoot;
        _sessionTitle = sessionTitle;

        var practice = settings.Settings.Practice;
        QuestionCount = practice.QuestionCount.ToString();
        // A stored voice that is not in Voices falls back to "alloy", so the picker always shows a
        // listed entry.
        Voice = Voices.Contains(practice.Voice) ? practice.Voice : "alloy";
        // Formatting uses invariant culture so the value reads "1.0" rather than "1,0";
        // SavePracticeSettings parses it back with the same culture.
        Speed = practice.Speed.ToString("0.0", CultureInfo.InvariantCulture);

        var s = settings.Settings;
        (Notice, IsReady) = BuildNotice(s.OpenAi.ProxyConfigured,
            !string.IsNullOrWhiteSpace(reference.Background) || !string.IsNullOrWhiteSpace(reference.SessionContext));
        VoiceInfo = "Voice: Windows built-in (audio is sent as files)";
        TargetInfo = telegram.IsLoggedIn && s.Telegram.SelectedPeerId != null
            ? "Telegram target: " + s.Telegram.SelectedPeerTitle
            : "Telegram: not logged in or no chat selected. The pack will only be shown here and saved to a file.";
        // With no login or no chat, the toggle is switched off, so the button reads "Create
        // practice pack" from the start.
        if (!telegram.IsLoggedIn || s.Telegram.SelectedPeerId == null) SendToTelegram = false;
    }

    /// <summary>
    /// Generate and Run stay disabled while a run is going and, permanently, when BuildNotice
    /// reported no LLM key.
    /// </summary>
    private bool NotBusy() => !IsBusy && IsReady;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task GenerateQuestionsAsync()
    {
        // Text that does not parse, and values below 1, both become 10 (for example "abc" or "0").
        // This value is not saved.
        if (!int.TryParse(QuestionCount, out int count) || count < 1) count = 10;
        IsBusy = true;
        Status = "Asking the model for likely questions...";
        try
        {
            var questions = await _openAi.PracticeQuestionsAsync(_settings.Settings.OpenAi, _reference,
                _knowledge, count, CancellationToken.None);
            QuestionsText = string.Join(Environment.NewLine, questions);
            Status = $"{questions.Count} questions. Edit them freely, then press {RunButtonText}.";
        }
        catch (Exception ex) { Status = "Could not generate questions: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task RunAsync()
    {
        // The editable text is the source of truth, so questions edited by hand are what get run.
        var questions = OpenAiService.ParseQuestionLines(QuestionsText);
        if (questions.Count == 0)
        {
            Status = "Add at least one question (one per line) or press Generate questions.";
            return;
        }
        // Settings are stored before the run, so they persist even if the run is cancelled or
        // fails.
        SavePracticeSettings();

        var settings = _settings.Settings;
        var tg = settings.Telegram;
        // Rechecked at run time: the toggle alone does not send if login or chat selection has
        // since gone away.
        bool send = SendToTelegram && _telegram.IsLoggedIn && tg.SelectedPeerId != null;

        // _cts is assigned before IsBusy turns on, so by the time Cancel becomes enabled there is
        // a source to cancel.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsBusy = true;
        Log = "";
        // The timestamp has minute precision, so runs started in the same minute share a folder,
        // and later writes replace files with the same name.
        string folder = Path.Combine(_recordingsRoot, $"{DateTime.Now:yyyy-MM-dd HH-mm} - Practice - {SessionRecorder.Sanitize(_sessionTitle)}");
        Directory.CreateDirectory(folder);
        var file = new StringBuilder();
        file.AppendLine($"==== Practice pack: {_sessionTitle} ====");
        file.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        file.AppendLine();

        // A single id is passed to every answer and hard-words call of this run.
        string sessionId = Guid.NewGuid().ToString("N");
        try
        {
            for (int i = 0; i < questions.Count; i++)
            {
                // Cancellation is checked once per question here; the token also flows into the
                // model and speech calls.
                ct.ThrowIfCancellationRequested();
                int n = i + 1;
                string question = questions[i];
                Status = $"Question {n} of {questions.Count}: writing the answer...";

                string header = $"———— Practice {n}/{questions.Count} ————";
                if (send) await _telegram.SendAsync(tg.SelectedPeerId!.Value, header);
                if (send) await _telegram.SendAsync(tg.SelectedPeerId!.Value, "Q: " + question);
                AppendLog(header);
                AppendLog("Q: " + question);
                file.AppendLine(header).AppendLine("Q: " + question);

                // The question is passed to GenerateAsync as a one-line transcript of kind
                // Caption.
                var lines = new[] { new TranscriptLine(DateTime.Now, question, TranscriptKind.Caption) };
                string answer = await _openAi.GenerateAsync(settings.OpenAi, _reference, lines,
                    "", ct, null, null, _knowledge, null, null, null, 600, null, false, sessionId);
                if (send) await _telegram.SendAsync(tg.SelectedPeerId!.Value, answer);
                AppendLog("A: " + answer);
                file.AppendLine("A: " + answer);

                if (IncludeVoice)
                {
                    Status = $"Question {n} of {questions.Count}: recording the answer...";
                    await SendSpeechAsync(answer, slow: false, send, tg, "answer", folder, n);
                }

                if (IncludeHardWords)
                {
                    Status = $"Question {n} of {questions.Count}: picking hard words...";
                    var words = await _openAi.HardWordsAsync(settings.OpenAi, answer, ct, sessionId);
                    if (words.Count > 0)
                    {
                        // Each word becomes a line such as "• word  →  say".
                        string summary = "Hard words:\n" + string.Join("\n", words.Select(w => "• " + w.Word + "  →  " + w.Say));
                        if (send) await _telegram.SendAsync(tg.SelectedPeerId!.Value, summary);
                        AppendLog(summary); file.AppendLine(summary);

                        if (IncludeVoice)
                        {
                            Status = $"Question {n} of {questions.Count}: recording the hard words...";
                            // The words are joined into sentences for slow reading, for example
                            // "alpha", "beta" become "alpha. beta.".
                            string listening = string.Join(". ", words.Select(w => w.Word)) + ".";
                            await SendSpeechAsync(listening, slow: true, send, tg, "hard-words", folder, n);
                        }
                    }
                }

                // GroupEndText, when set, closes each question's group of messages in the chat.
                if (send && !string.IsNullOrWhiteSpace(tg.GroupEndText))
                    await _telegram.SendAsync(tg.SelectedPeerId!.Value, tg.GroupEndText!);
                AppendLog("");
                file.AppendLine();
            }

            // UTF-8 is written without a byte order mark.
            File.WriteAllText(Path.Combine(folder, "practice.txt"), file.ToString(), new UTF8Encoding(false));
            Status = send
                ? $"Done. {questions.Count} questions sent to {tg.SelectedPeerTitle} and saved to {folder}"
                : $"Done. Saved to " + folder;
        }
        catch (OperationCanceledException)
        {
            // The questions finished so far are saved. Only cancellation writes this partial file;
            // any other exception leaves just the audio already written.
            File.WriteAllText(Path.Combine(folder, "practice.txt"), file.ToString(), new UTF8Encoding(false));
            Status = "Cancelled. What was finished is saved to " + folder;
        }
        catch (Exception ex) { Status = "Stopped: " + ex.Message; }
        finally
        {
            IsBusy = false;
            _cts = null;
        }
    }

    /// <summary>
    /// A speech or upload failure is logged and the run moves on to the next step. Cancellation is
    /// rethrown so RunAsync's handler saves the partial text. Files are named by question number
    /// and kind, so question 3's answer becomes "03-answer.wav", or ".ogg" for a voice note.
    /// </summary>
    private async Task SendSpeechAsync(string text, bool slow, bool send, TelegramSettings tg, string kind, string folder, int n)
    {
        try
        {
            var audio = await _speech.SynthesizeAsync(text, slow, _cts?.Token ?? CancellationToken.None);
            string ext = audio.IsVoiceNote ? ".ogg" : ".wav";
            File.WriteAllBytes(Path.Combine(folder, $"{n:00}-{kind}{ext}"), audio.Data);
            if (send)
                await _telegram.SendAudioAsync(tg.SelectedPeerId!.Value, audio.Data, $"{n:00}-{kind}{ext}", audio.Mime,
                    audio.IsVoiceNote, audio.DurationSeconds, null);
            AppendLog($"[{kind} audio, {audio.DurationSeconds}s, {audio.Engine}]");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { AppendLog($"[{kind} audio failed: {ex.Message}]"); }
    }

    /// <summary>
    /// Enabled only while busy. It only sets the token; work stops at the next check or at the next
    /// awaited call that observes it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Log is reassigned rather than mutated, so each line raises a property change.
    /// </summary>
    private void AppendLog(string line) => Log = Log + line + Environment.NewLine;

    private void SavePracticeSettings()
    {
        var practice = _settings.Settings.Practice;
        // Invalid entries leave the stored values unchanged. Speed is clamped, so "3" is stored as
        // 2.0 and "0.2" as 0.5.
        if (int.TryParse(QuestionCount, out int count) && count > 0) practice.QuestionCount = count;
        if (Voices.Contains(Voice)) practice.Voice = Voice;
        if (double.TryParse(Speed, NumberStyles.Float, CultureInfo.InvariantCulture, out double speed))
            practice.Speed = Math.Clamp(speed, 0.5, 2.0);
        _settings.Save();
    }
}

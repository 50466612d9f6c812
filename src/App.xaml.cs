using CommunityToolkit.Mvvm.Messaging;
using InterviewCopilot.Models;
using InterviewCopilot.Services;
using InterviewCopilot.ViewModels;
using InterviewCopilot.Views;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBox = System.Windows.MessageBox;

namespace InterviewCopilot;

public partial class App : System.Windows.Application
{
    private MainViewModel? _mainViewModel;
    private const string SingleInstanceName = @"Local\InterviewCopilot.SingleInstance";
    private Mutex? _singleInstance;
    public const string RelaunchArg = "--relaunch";
    private static readonly TimeSpan RelaunchWait = TimeSpan.FromSeconds(15);

    // The placeholder in the multiline box template does not wrap, which clips
    // long hint text; switch it to wrapping once the template has been applied.
    private void MultilineBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Control control && control.Template?.FindName("PlaceholderTextBox", control) is System.Windows.Controls.TextBlock placeholder)
        {
            placeholder.TextWrapping = System.Windows.TextWrapping.Wrap;
        }
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // This mode exits with the code Run returns before the mutex is taken, so it works while
        // another copy is running.
        if (e.Args.Length > 0 && e.Args[0] == "--stamp-name")
        {
            Shutdown(ProgramNameStamp.Run(e.Args));
            return;
        }
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        ApplicationThemeManager.ApplySystemTheme();

        // Settings load before the instance check because the duplicate warning shows the
        // configured hotkey.
        var settingsService = new SettingsService();
        settingsService.Load();

        // This copy owns the mutex only if this call creates it; the Local\ prefix limits it to
        // the current session.
        _singleInstance = new Mutex(true, SingleInstanceName, out var firstInstance);
        if (!firstInstance && e.Args.Contains(RelaunchArg))
        {
            // A --relaunch copy runs while the old instance is still winding down.
            // Give it RelaunchWait to finish instead of flashing the anti-duplicate
            // warning at the user.
            firstInstance = WaitForClosingCopy(_singleInstance);
        }
        if (!firstInstance)
        {
            // The window is most likely hidden (the global hotkey hides it), so spell out the recovery instead of assuming it is still visible.
            var hotkey = Hotkey.Normalize(settingsService.Settings.Display.WindowHotkey, DisplaySettings.DefaultWindowHotkey);
            WpfMessageBox.Show($"{AppIdentity.Name} is already running.\n\nIf you can't see its window, it is hidden: press {hotkey} to show it.",
                AppIdentity.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            // A mutex this copy never owned must not reach ReleaseMutex in OnExit, which would
            // throw.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        var prompt = new WpfUserPrompt();
        var openAi = new OpenAiService();
        var telegram = new TelegramService(() => settingsService.Settings.Telegram, prompt, SettingsService.Dir);
        // A blank or whitespace folder falls back to the default root; otherwise the trimmed path
        // is used.
        var recorder = new SessionRecorder(() => string.IsNullOrWhiteSpace(settingsService.Settings.Recording.Folder)
            ? SessionRecorder.DefaultRootDir()
            : settingsService.Settings.Recording.Folder!.Trim());
        var localModel = new LocalSpeechModel();
        var voiceprint = new Voiceprint(SettingsService.Dir, localModel);
        var captions = new CaptionRouter(
            () => settingsService.Settings.Captions,
            new LiveCaptionsService(() => settingsService.Settings.Captions),
            new DeepgramCaptionSource(
                () => settingsService.Settings.Captions,
                () => settingsService.Settings.OpenAi,
                () => recorder.Current?.SessionId,
                openAi),
            new LocalCaptionSource(
                () => settingsService.Settings.Captions,
                localModel,
                voiceprint));
        // Once the selected local model finishes downloading, re-resolve the
        // captioning source: the route is a fixed per-session choice, so a user
        // who picked "Local" before the download completed would otherwise be
        // stuck on the fallback until they restarted captioning by hand.
        localModel.Finished += error =>
        {
            // A failed download leaves the current route alone. BeginInvoke runs Refresh on the UI
            // thread whatever thread raises Finished.
            if (error is null)
            {
                Dispatcher.BeginInvoke(captions.Refresh);
            }
        };
        var knowledge = new KnowledgeService(SettingsService.Dir);
        knowledge.Load();
        var speech = new SpeechService();
        var humanizer = new HumanizerService();

        _mainViewModel = new MainViewModel(settingsService, captions, openAi, telegram, recorder, knowledge, speech, humanizer, Dispatcher, voiceprint);
        var window = new MainWindow(_mainViewModel, settingsService, telegram, humanizer, localModel, voiceprint);
        MainWindow = window;
        window.Show();
        _mainViewModel.Start();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The view model shuts down before the mutex is released, so a waiting --relaunch copy
        // only proceeds once this one is done.
        _mainViewModel?.Shutdown();
        if (_singleInstance is not null)
        {
            // ReleaseMutex must run on the thread that acquired the mutex in OnStartup.
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(SettingsService.Dir);
            File.AppendAllText(System.IO.Path.Combine(SettingsService.Dir, "errors.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Logging must not mask the original exception.
        }

        var box = new MessageBox
        {
            Title = AppIdentity.Name,
            Content = e.Exception.Message,
            CloseButtonText = "Close",
        };
        // The dialog is not awaited. Setting Handled keeps the application running instead of
        // terminating on the exception.
        _ = box.ShowDialogAsync();
        e.Handled = true;
    }

    // An instance that exited without releasing the mutex leaves it abandoned;
    // that still means the old instance is gone.
    private static bool WaitForClosingCopy(Mutex mutex)
    {
        try
        {
            // This returns false after RelaunchWait if the old copy still holds the mutex. True
            // means this thread now owns it, which OnExit relies on.
            return mutex.WaitOne(RelaunchWait);
        }
        catch (AbandonedMutexException)
        {
            return true;
        }
    }
}

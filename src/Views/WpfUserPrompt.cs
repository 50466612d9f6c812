using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using InterviewCopilot.Services;

namespace InterviewCopilot.Views;

/// <summary>
/// Shows <see cref="TelegramLoginDialog"/>, over whichever window is up front.
/// </summary>
/// <remarks>
/// The login can be asked for off the UI thread (see <see cref="IUserPrompt"/>),
/// so the dialog has to be raised on the UI thread - and from the window that is actually
/// being looked at, so it does not slip in behind the session page.
/// </remarks>
public sealed class WpfUserPrompt : IUserPrompt
{
    public Task<string?> AskAsync(string title, string label, bool masked)
    {
        var app = Application.Current;

        // Not on the UI thread: hand the dialog over to it.
        return app.Dispatcher.CheckAccess() ? Task.FromResult(Show(title, label, masked))
                                            : app.Dispatcher.InvokeAsync(() => Show(title, label, masked)).Task;
    }

    private static string? Show(string title, string label, bool masked)
    {
        // The window the user is working in, else the main window.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;

        var dialog = new TelegramLoginDialog(title, label, masked);

        // WPF refuses an owner that has not been shown, so a hidden window is left out.
        if (owner is not null && owner.IsVisible)
            dialog.Owner = owner;

        // Cancel or closing the window gives null, never an empty string.
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }
}

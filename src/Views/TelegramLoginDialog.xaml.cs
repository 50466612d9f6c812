using Wpf.Ui.Controls;

namespace InterviewCopilot.Views;

/// <summary>
/// The single prompt the Telegram line ever asks the user: the login code that
/// comes on its messenger, and - once - the account's password.
/// </summary>
public partial class TelegramLoginDialog : FluentWindow
{
    private readonly bool _masked;

    public string Value { get; private set; } = "";

    public TelegramLoginDialog(string title, string label, bool masked)
    {
        InitializeComponent();

        _masked = masked;
        Title = title;

        LabelText.Text = label;

        if (masked)
        {
            CodeInput.Visibility = System.Windows.Visibility.Collapsed;
            PasswordInput.Visibility = System.Windows.Visibility.Visible;
        }

        // Focus is set once the window has loaded, so the visible input is the one that receives
        // it.
        Loaded += (_, _) =>
        {
            if (masked)
                PasswordInput.Focus();
            else
                CodeInput.Focus();
        };
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The password is taken exactly as typed, spaces included. Only the code is trimmed.
        Value = _masked ? PasswordInput.Password : CodeInput.Text.Trim();

        // An empty entry leaves DialogResult unset, so the dialog stays open and Value never comes
        // back empty on OK.
        if (Value.Length == 0)
            return;

        DialogResult = true;
    }
}

// Stands in for WPF-UI's controls: the text box with a placeholder, the window, its title bar and the message box.
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Controls;

/// <summary>A text box whose template shows <see cref="PlaceholderText"/> while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}

/// <summary>A window that takes its colours from the theme dictionary.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, ThemesDictionary.BackgroundKey);
        SetResourceReference(ForegroundProperty, ThemesDictionary.ForegroundKey);
    }
}

/// <summary>The bar a window draws in place of the native caption. The stand-in window keeps its native
/// caption, so this bar only holds what the XAML sets and draws nothing.</summary>
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowMinimize { get; set; } = true;
    public bool ShowMaximize { get; set; } = true;
}

public enum MessageBoxResult { None }

/// <summary>A message window with one close button, shown without blocking the caller.</summary>
public class MessageBox : FluentWindow
{
    public string CloseButtonText { get; set; } = "Close";

    public MessageBox()
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxWidth = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
    }

    /// <summary>Shows the message as a dialog (text wrapped, close button under it) and completes when the
    /// window closes: None for the close button or the window's own close.</summary>
    public Task<MessageBoxResult> ShowDialogAsync()
    {
        var done = new TaskCompletionSource<MessageBoxResult>();
        var close = new Button { Content = CloseButtonText, IsCancel = true, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        var body = Content is string text ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } : Content;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(body as UIElement ?? new ContentControl { Content = body });
        panel.Children.Add(close);
        Content = panel;
        Closed += (_, _) => done.TrySetResult(MessageBoxResult.None);
        Dispatcher.BeginInvoke(() => ShowDialog());
        return done.Task;
    }
}

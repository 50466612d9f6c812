// Stands in for WPF-UI's markup: the XAML namespace and the theme and control dictionaries App.xaml merges.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Appearance;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Markup;

/// <summary>The theme's two brushes, by the keys windows and controls look them up under.</summary>
public sealed class ThemesDictionary : ResourceDictionary
{
    public const string BackgroundKey = "ApplicationBackgroundBrush";
    public const string ForegroundKey = "TextFillColorPrimaryBrush";

    private ApplicationTheme _theme = ApplicationTheme.Light;

    public ThemesDictionary() => Apply();

    public ApplicationTheme Theme
    {
        get => _theme;
        set { _theme = value; Apply(); }
    }

    // Dark gives light text on a dark ground, every other theme the reverse; frozen so any
    // thread may read them.
    private void Apply()
    {
        var dark = _theme == ApplicationTheme.Dark;
        this[BackgroundKey] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        this[ForegroundKey] = Frozen(dark ? Colors.White : Colors.Black);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>The control styles, among them the one keyed by <see cref="Controls.TextBox"/>.</summary>
public sealed class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() =>
        Source = new Uri("/Wpf.Ui;component/Controls.xaml", UriKind.Relative);
}

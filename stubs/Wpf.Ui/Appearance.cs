// Stands in for WPF-UI's appearance: the theme names and the call that follows the system theme. This
// stand-in builds only off Windows, where there is no system app theme to follow.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Dark, Light }

public static class ApplicationThemeManager
{
    /// <summary>With no system theme to read, the theme stays as the XAML set it.</summary>
    public static void ApplySystemTheme()
    {
    }
}

// Stands in for WPF-UI's appearance: the theme names and the call that follows the system theme.
using System.Windows;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationThemeManager
{
    /// <summary>Sets every merged theme dictionary of the application to the system's app theme.</summary>
    public static void ApplySystemTheme()
    {
        var theme = SystemTheme();
        if (theme == ApplicationTheme.Unknown || Application.Current is null)
            return;
        foreach (var dictionary in Application.Current.Resources.MergedDictionaries.OfType<ThemesDictionary>())
            dictionary.Theme = theme;
    }

    // Windows keeps the app theme as AppsUseLightTheme (1 light, 0 dark); anywhere it cannot be read
    // the theme stays as the XAML set it.
    private static ApplicationTheme SystemTheme()
    {
        if (!OperatingSystem.IsWindows())
            return ApplicationTheme.Unknown;
        var value = Microsoft.Win32.Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", null);
        return value switch
        {
            0 => ApplicationTheme.Dark,
            1 => ApplicationTheme.Light,
            _ => ApplicationTheme.Unknown,
        };
    }
}

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace InterviewCopilot.Views.Converters;

/// <summary>Shows an element only when its bound text is not blank or its bound count is above zero (or, with the converter's "Invert", only when not).</summary>
public sealed class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int counts and strings are read. Null, other numeric types and whitespace-only text
        // all count as empty.
        var visible = value switch
        {
            int count => count > 0,
            string text => !string.IsNullOrWhiteSpace(text),
            _ => false,
        };

        // The parameter is matched ignoring case, as in BoolToVisibilityConverter.
        if (string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
            visible = !visible;

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

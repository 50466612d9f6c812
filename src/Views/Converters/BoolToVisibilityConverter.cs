using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace InterviewCopilot.Views.Converters;

/// <summary>True shows the element, false (or the converter's "Invert") hides it. The hidden thing takes no room at all.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any non-bool value counts as false, so with "Invert" it shows the element.
        var visible = value is true;

        // The parameter is compared ignoring case, so "invert" works too.
        if (string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
            visible = !visible;

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Flips a bound bool in both directions; a value that is not a bool becomes true going to the view
 * and false coming back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace InterviewCopilot.Views.Converters;

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}

using System;
using System.Globalization;
using System.Windows.Data;
using InterviewCopilot.Models;

namespace InterviewCopilot.Views.Converters;

/// <summary>
/// Turns a <see cref="TranscriptLine"/> into its display string. The timestamp part
/// is toggled at runtime, so this converter combines the line with a bool flag
/// supplied as a second binding rather than a static parameter.
/// </summary>
public sealed class TranscriptLineConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length == 0 || values[0] is not TranscriptLine line)
            return "";

        // Without a second binding, or with a non-true value, the line is formatted without its
        // timestamp.
        var showTimestamp = values.Length > 1 && values[1] is true;

        return line.Format(showTimestamp);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

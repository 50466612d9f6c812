using System;
using System.Globalization;
using System.Windows.Data;
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Views.Converters;

/// <summary>
/// One line per piece of an answer, for the answer panel: the bullets and
/// steps of its text each get a line of their own. Other transcript lines
/// are one piece always, and so is an answer which is all one paragraph.
/// </summary>
public sealed class AnswerPartsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length == 0 || values[0] is not TranscriptLine line)
            return Array.Empty<string>();

        // A timestamp is shown only for a boxed true. A missing or null second binding means none.
        var stamp = values.Length > 1 && values[1] is true;

        // Every other use of a line, and the one-paragraph answer, is handed
        // over as one string, like any other binding.
        if (!line.IsAnswer)
            return new[] { line.Format(stamp) };

        var parts = HumanizePipeline.SplitIntoParts(line.Text);

        // With one part the output is exactly what TranscriptLineConverter would show for the
        // line.
        if (parts.Count <= 1)
            return new[] { line.Format(stamp) };

        // The time and prefix go on the first part only. For example, parts ["Intro", "- a", "-
        // b"] become [head + "Intro", "- a", "- b"].
        var head = (stamp ? $"[{line.Timestamp:HH:mm:ss}] " : "") + line.Prefix;

        var lines = new string[parts.Count];

        lines[0] = head + parts[0];

        for (var i = 1; i < parts.Count; i++)
            lines[i] = parts[i];

        return lines;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Picks one of four brushes for a service status, and grey whenever the value is not a recognised
 * status.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using InterviewCopilot.Models;

namespace InterviewCopilot.Views.Converters;

/// <summary>Maps a <see cref="ServiceStatus"/> to the colour of its status light.</summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Each brush is created once and shared by every binding, so each conversion hands back the
    /// same instance instead of a new one.
    /// </summary>
    private static readonly Brush Off = new SolidColorBrush(Color.FromRgb(158, 158, 158));
    private static readonly Brush Connecting = new SolidColorBrush(Color.FromRgb(245, 166, 35));
    private static readonly Brush Ready = new SolidColorBrush(Color.FromRgb(46, 184, 92));
    private static readonly Brush Error = new SolidColorBrush(Color.FromRgb(224, 62, 62));

    /// <summary>
    /// Ready, Connecting and Error get their own colours; any other status, and any value that is
    /// not a ServiceStatus at all (null included), falls back to Off.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => value is ServiceStatus status ? status switch
        {
            ServiceStatus.Ready => Ready,
            ServiceStatus.Connecting => Connecting,
            ServiceStatus.Error => Error,
            _ => Off,
        } : Off;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

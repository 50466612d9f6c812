/*
 * Pages through a list of screenshot files one at a time, with the current position kept in
 * _index. Show loads a file, writes the caption and sets up the arrows, and the keys, the buttons
 * and Step all go through it. A file that fails to load shows an error text in place of the
 * picture instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using InterviewCopilot.Services;

namespace InterviewCopilot.Views;

/// <summary>
/// A pop-up glance at the screenshots of a session.
/// </summary>
public partial class ScreenshotViewer : Window
{
    private readonly IReadOnlyList<string> _paths;
    private int _index;

    public ScreenshotViewer(IReadOnlyList<string> paths, int index)
    {
        InitializeComponent();

        _paths = paths;
        // Clamps the start into range: index 7 with 3 paths gives 2. With no paths it gives 0, and
        // Show then does nothing.
        _index = Math.Clamp(index, 0, Math.Max(0, paths.Count - 1));

        Show(_index);
    }

    /// <summary>Show one of them, fit to the window.</summary>
    private void Show(int index)
    {
        // An empty list leaves the window blank, and this also covers the End key, which would ask
        // for index -1.
        if (_paths.Count == 0)
            return;

        _index = index;

        var path = _paths[index];

        try
        {
            Picture.Source = ScreenshotCodec.Read(path);
            Picture.Visibility = Visibility.Visible;
            Problem.Visibility = Visibility.Collapsed;
        }
        catch (Exception e)
        {
            Picture.Source = null;
            Picture.Visibility = Visibility.Collapsed;
            Problem.Text = "Could not open this screenshot: " + e.Message;
            Problem.Visibility = Visibility.Visible;
        }

        var stamp = SessionRecorder.ScreenshotTime(path);
        // With three paths and index 1 the caption reads "2 of 3" followed by the time; a single
        // screenshot shows only its time.
        Caption.Text = _paths.Count > 1 ? $"{index + 1} of {_paths.Count}  ·  {stamp}" : stamp;

        PreviousButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < _paths.Count - 1;
        // With a single screenshot the arrows are hidden, not just disabled.
        PreviousButton.Visibility = NextButton.Visibility =
            _paths.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Step(int by)
    {
        var next = _index + by;

        // A step past either end is ignored rather than wrapping around.
        if (next >= 0 && next < _paths.Count)
            Show(next);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;

            case Key.Left:
            case Key.Up:
            case Key.PageUp:
                Step(-1);
                break;

            case Key.Right:
            case Key.Down:
            case Key.PageDown:
            case Key.Space:
                Step(+1);
                break;

            case Key.Home:
                Show(0);
                break;

            case Key.End:
                Show(_paths.Count - 1);
                break;

            default:
                return;
        }

        e.Handled = true;
    }

    private void OnPrevious(object sender, System.Windows.RoutedEventArgs e) => Step(-1);

    private void OnNext(object sender, System.Windows.RoutedEventArgs e) => Step(+1);

    private void OnClose(object sender, System.Windows.RoutedEventArgs e) => Close();

    /// <summary>Clicking the picture or the bar under it keeps the window open; clicking the backdrop outside them closes the window.</summary>
    private void OnPictureClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

    private void OnBackdropClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!e.Handled)
            Close();
    }
}

/*
 * Binds the settings view model and leaves the page through a callback handed in by whoever
 * created it.
 */
using System;
using System.Windows.Controls;
using InterviewCopilot.ViewModels;

namespace InterviewCopilot.Views.Pages;

public partial class SettingsPage : Page
{
    private readonly SettingsViewModel _vm;
    private readonly Action _closed;

    public SettingsViewModel ViewModel => _vm;

    public SettingsPage(SettingsViewModel vm, Action closed)
    {
        InitializeComponent();

        _vm = vm;
        _closed = closed;

        DataContext = vm;

        // However the page is left, the view model is let go of.
        Unloaded += (_, _) => vm.Detach();
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The page is closed only when Apply returns true; on false it stays open.
        if (_vm.Apply())
            _closed();
    }

    /// <summary>
    /// Discard closes straight away, without calling Apply.
    /// </summary>
    private void Discard_Click(object sender, System.Windows.RoutedEventArgs e)
        => _closed();
}

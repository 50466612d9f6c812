using System.ComponentModel;
using System.Windows.Controls;
using InterviewCopilot.ViewModels;

namespace InterviewCopilot.Views.Pages;

public partial class PracticePage : Page
{
    public PracticePage(PracticeViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;

        vm.PropertyChanged += OnPropertyChanged;
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keep the tail of the log in view as the run logs on.
        if (e.PropertyName == nameof(PracticeViewModel.Log))
            Dispatcher.BeginInvoke(LogBox.ScrollToEnd);
    }
}

/*
 * Binds the history view model to the page and opens a modal screenshot viewer, owned by this
 * page's window, whenever the view model asks.
 */
using System.Windows.Controls;
using InterviewCopilot.ViewModels;

namespace InterviewCopilot.Views.Pages;

public partial class HistoryPage : Page
{
    public HistoryPage(HistoryViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;

        vm.ScreenshotRequested += (paths, index) =>
            new ScreenshotViewer(paths, index) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    }
}

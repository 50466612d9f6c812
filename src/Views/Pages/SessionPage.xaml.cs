using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using InterviewCopilot.Services;
using InterviewCopilot.ViewModels;
using Microsoft.Win32;

namespace InterviewCopilot.Views.Pages;

public partial class SessionPage : System.Windows.Controls.Page
{
    private readonly MainViewModel _vm;

    public SessionPage(MainViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;

        // The instructions start open only when there are some.
        InstructionsExpander.IsExpanded =
            !string.IsNullOrWhiteSpace(vm.Instructions);

        // Text pastes go through OnTypedInputPasting to be flattened. Image-only pastes are caught
        // earlier, in OnTypedInputPreviewKeyDown.
        DataObject.AddPastingHandler(TypedInput, OnTypedInputPasting);
        TypedInput.PreviewKeyDown += OnTypedInputPreviewKeyDown;

        vm.KnowledgeFilesRequested += PickKnowledgeFiles;

        vm.Transcript.CollectionChanged += OnTranscriptChanged;

        vm.PropertyChanged += (_, e) =>
        {
            // These grow the last lines in place without adding items, so CollectionChanged alone
            // would not follow them.
            if (e.PropertyName is nameof(MainViewModel.PendingText) or nameof(MainViewModel.LiveAnswer))
                ScrollTranscriptToEnd();

            if (e.PropertyName == nameof(MainViewModel.IsAnswerPanelVisible))
                ApplyAnswerPanel(vm.IsAnswerPanelVisible);
        };

        // The handler above reacts only to changes, so the starting state is applied here.
        ApplyAnswerPanel(vm.IsAnswerPanelVisible);
    }

    /// <summary>
    /// Shows or hides the answers column together with the divider beside it.
    /// Hidden, both have zero width and the answers column drops its 300 px minimum.
    /// </summary>
    private void ApplyAnswerPanel(bool visible)
    {
        SplitterColumn.Width = visible ? new GridLength(8) : new GridLength(0);
        // The 3* width shares the grid with the star columns beside it.
        AnswerColumn.Width = visible ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        // Without dropping MinWidth, a zero-width column would still take 300 px.
        AnswerColumn.MinWidth = visible ? 300 : 0;
    }

    private void OnTranscriptChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            ScrollTranscriptToEnd();
    }

    /// <summary>
    /// Keeps the conversation on its newest line while the call runs - but only when
    /// the reader is already looking at the bottom: anyone who has scrolled up to
    /// read an earlier answer is left where they are.
    /// </summary>
    private void ScrollTranscriptToEnd()
    {
        // Within 40 px of the bottom still counts as at the bottom. For example, offset 965 with a
        // scrollable height of 1000 follows; offset 900 stays put. The scroll is queued so it runs
        // after layout has grown the content.
        if (TranscriptScroll.VerticalOffset >= TranscriptScroll.ScrollableHeight - 40)
            Dispatcher.BeginInvoke(TranscriptScroll.ScrollToEnd);
    }

    /// <summary>
    /// Lets the user pick documents to add as knowledge files; the files are handed
    /// to <see cref="MainViewModel.AddKnowledgeFilesAsync"/>.
    /// </summary>
    private void PickKnowledgeFiles()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Add knowledge files",
            Filter = "Documents (txt, md, html, pdf, docx)|*.txt;*.md;*.html;*.htm;*.pdf;*.docx|All files|*.*",
        };

        var owner = Window.GetWindow(this);

        // With a host window the file dialog stays over it. Without one, it opens on its own.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true)
            _vm.AddKnowledgeFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Pasting in the chat box: a screenshot comes along as exactly that, as a
    /// thumbnail to send with the message, and anything that copies as text
    /// goes in on one line.
    /// </summary>
    private void OnTypedInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must match exactly, so Ctrl+Shift+V is not taken as a paste here.
        bool paste =
            (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control) ||
            (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Shift);

        if (!paste)
            return;

        // Plain text keeps the way it always pasted. Only a clipboard with an
        // image and no text is sent as a screenshot.
        if (!System.Windows.Clipboard.ContainsImage() || System.Windows.Clipboard.ContainsText())
            return;

        // This is marked handled before the clipboard is read, so the text box never runs its own
        // paste, even if reading fails.
        e.Handled = true;

        // If an app was in the middle of writing the picture when it was pasted,
        // the clipboard cannot be read. Better a small notice than an exception
        // thrown from here.
        try
        {
            // GetImage can yield null, in which case nothing is attached.
            if (System.Windows.Clipboard.GetImage() is { } image)
                _vm.AttachScreenshot(ScreenshotCodec.ToPng(image));
        }
        catch (Exception ex)
        {
            _vm.StatusMessage = "Could not read the screenshot: " + ex.Message;
        }
    }

    /// <summary>
    /// A line break in pasted text, with the white space around it: the chat box
    /// takes a paste as a single line.
    /// </summary>
    private static readonly Regex LineBreak = new(@"\s*\r?\n\s*");

    private void OnTypedInputPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText))
            return;

        if (e.DataObject.GetData(System.Windows.DataFormats.UnicodeText) is not string text)
            return;

        // No break: the paste is taken exactly as the source app had it.
        if (string.IsNullOrEmpty(text) || !text.Contains('\n') && !text.Contains('\r'))
            return;

        // For example, "a \r\n  b\nc\n" becomes "a b c". The trailing break turns into a space and
        // Trim removes it.
        var flat = LineBreak.Replace(text, " ").Trim();

        var data = new System.Windows.DataObject();
        data.SetData(System.Windows.DataFormats.UnicodeText, flat);

        // The replacement carries only the flattened text. Any other formats in the original paste
        // are dropped.
        e.DataObject = data;
    }
}

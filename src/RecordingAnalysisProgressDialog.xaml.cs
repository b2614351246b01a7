/*
 * Modeless window that shows the stage, detail and percent of a running recording analysis and
 * turns its Cancel button into a CancellationRequested event for its owner.
 */
using System.Windows;
using Goaheadinator.Models;

namespace Goaheadinator;

public partial class RecordingAnalysisProgressDialog : Window
{
    public RecordingAnalysisProgressDialog()
    {
        InitializeComponent();
    }

    public event EventHandler? CancellationRequested;

    public void UpdateProgress(RecordingAnalysisProgress progress)
    {
        StageText.Text = progress.Stage;
        DetailText.Text = progress.Detail ?? string.Empty;
        // Values outside 0 to 100 are clamped before they reach the bar.
        AnalysisProgressBar.Value = Math.Clamp(progress.Percent, 0.0, 100.0);
    }

    public void MarkCompleting()
    {
        CancelButton.IsEnabled = false;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so the event is raised only once, with the text showing that
        // cancellation is under way.
        CancelButton.IsEnabled = false;
        StageText.Text = "Cancelling";
        DetailText.Text = "Stopping recording analysis";
        CancellationRequested?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Shows a text summary of the current presenting session and hosts the buttons that toggle
 * listening, reset the session, open settings or feedback, and analyse a recorded file. The
 * summary is rebuilt from the shared PresenterSessionState whenever that state raises
 * StateChanged, and also once a second by a timer that runs only while monitoring. Recording
 * analysis streams progress from IRecordingAnalysisService into a progress dialog that can cancel
 * it through a token. When the stream ends, the finished result is loaded into the session state,
 * which raises the change that redraws the summary.
 */
using System.Windows;
using System.Windows.Threading;
using Goaheadinator.Models;
using Goaheadinator.Services;
using Microsoft.Win32;

namespace Goaheadinator;

public partial class MainWindow : Window
{
    private readonly PresenterSessionState _sessionState;
    private readonly Action _toggleListening;
    private readonly IRecordingAnalysisService _recordingAnalysisService;
    private readonly IDisplayService _displayService;
    private readonly FeedbackService _feedbackService;
    /// <summary>
    /// Created stopped; RefreshSummary switches it on and off to match IsMonitoring.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// InitializeComponent builds the window from its markup: the session summary and the buttons
    /// that start the program's jobs.
    /// </summary>
    public MainWindow(
        PresenterSessionState sessionState,
        Action toggleListening,
        IRecordingAnalysisService recordingAnalysisService,
        IDisplayService displayService,
        FeedbackService feedbackService)
    {
        _sessionState = sessionState;
        _toggleListening = toggleListening;
        _recordingAnalysisService = recordingAnalysisService;
        _displayService = displayService;
        _feedbackService = feedbackService;

        InitializeComponent();

        // A build without a feedback key cannot send, so its button stays off.
        FeedbackButton.IsEnabled = _feedbackService.CanSendFeedback;

        // Each tick re-renders the whole summary, so live durations and rates advance between
        // detections.
        _refreshTimer.Tick += (_, _) => RefreshSummary();
        // Queued on the UI thread, whichever thread changes the session.
        _sessionState.StateChanged += (_, _) => Dispatcher.BeginInvoke(RefreshSummary);
        // The first render also sets the button label and the timer state before any event
        // arrives.
        RefreshSummary();
    }

    /// <summary>
    /// Rebuilds every summary line from the state on each call rather than updating single fields.
    /// </summary>
    private void RefreshSummary()
    {
        var state = _sessionState;
        ListeningButton.Content = state.IsMonitoring ? "Stop listening" : "Start listening";
        // Live figures move with the clock, so they are refreshed every second while listening.
        _refreshTimer.IsEnabled = state.IsMonitoring;

        var mostCommonFiller = state.GetMostCommonFiller();
        // Takes up to three phrase groups and formats each as key and count; a group "so" holding
        // 4 detections becomes "so (4)".
        var topPhrases = state.GetTopPhraseGroups(3).Select(group => $"{group.Key} ({group.Count()})").ToArray();
        // The "0.0" format gives one decimal, so 2.35 per minute shows as "2.4"; the "0%" format
        // scales by 100, so an intensity of 0.42 shows as "42%".
        SummaryText.Text = string.Join(
            Environment.NewLine,
            $"Source: {(state.Source == SessionSource.Live ? "live" : state.SourceFileName)}",
            $"Duration: {FormatSpan(state.SessionDuration)}",
            $"Go-aheads: {state.GoAheadCount} ({state.GoAheadsPerMinute:0.0} per minute)",
            $"Fillers: {state.FillerCount} ({state.FillersPerMinute:0.0} per minute)",
            $"Last detection intensity: {state.LastIntensity:0%}",
            $"Score: {state.GetSessionScore()} (fillers {state.GetOverallFillerRating()}, go-aheads {state.GetGoAheadRating()})",
            $"Clean streak: {FormatSpan(state.CurrentCleanStreak)} now, {FormatSpan(state.BestCleanStreak)} best, {FormatSpan(state.AverageCleanStreak)} average",
            $"Most common filler: {(mostCommonFiller is null ? "none" : $"{mostCommonFiller.Key} ({mostCommonFiller.Count()})")}",
            $"Top phrases: {(topPhrases.Length == 0 ? "none" : string.Join(", ", topPhrases))}");
        if (state.IsMonitoring)
        {
            // The one-minute window is measured back from the current UTC time, so detections are
            // counted against UtcNow.
            var lastMinute = state.GetDetectionsSince(DateTimeOffset.UtcNow - TimeSpan.FromMinutes(1));
            SummaryText.Text += $"{Environment.NewLine}Detections in the last minute: {lastMinute.Count}";
        }
    }

    /// <summary>
    /// For example, 1 hour, 2 minutes and 3 seconds gives "1:02:03"; "h" is the hours component
    /// only, so whole days are not shown.
    /// </summary>
    private static string FormatSpan(TimeSpan span) => span.ToString(@"h\:mm\:ss");

    private void ListeningButton_Click(object sender, RoutedEventArgs e)
    {
        _toggleListening();
    }

    private void ResetSessionButton_Click(object sender, RoutedEventArgs e)
    {
        _sessionState.ResetSession();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        new SettingsDialog(_sessionState, _displayService) { Owner = this, Title = "Settings" }.ShowDialog();
    }

    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        new FeedbackDialog(_feedbackService) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Live listening and file analysis are not run together, so the toggle is invoked first if
    /// monitoring is on.
    /// </summary>
    private async void AnalyzeRecordingButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sessionState.IsMonitoring)
        {
            _toggleListening();
        }

        var fileDialog = new OpenFileDialog
        {
            Title = "Analyze recording",
            Filter = "Audio and video files|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.webm|All files|*.*"
        };
        // ShowDialog returns null or false when the picker is dismissed; nothing is analysed then.
        if (fileDialog.ShowDialog(this) != true)
        {
            return;
        }

        // Only the text of enabled tracked phrases is passed, with the current base confidence
        // threshold.
        var request = new RecordingAnalysisRequest(
            fileDialog.FileName,
            _sessionState.TrackedPhrases.Where(phrase => phrase.Enabled).Select(phrase => phrase.Text).ToArray(),
            _sessionState.Settings.BaseConfidenceThreshold);
        using var cancellation = new CancellationTokenSource();
        var progressDialog = new RecordingAnalysisProgressDialog { Owner = this, Title = "Analyzing recording" };
        // The dialog's Cancel only signals the token; the await below then ends with
        // OperationCanceledException.
        progressDialog.CancellationRequested += (_, _) => cancellation.Cancel();
        // Show is modeless, so this method keeps running while disabling the main window blocks
        // other input during the analysis.
        progressDialog.Show();
        IsEnabled = false;

        try
        {
            await foreach (var progress in _recordingAnalysisService.AnalyzeAsync(request, cancellation.Token))
            {
                progressDialog.UpdateProgress(progress);
                // At 100% the dialog's Cancel button is disabled, since the remaining step is only
                // finishing up.
                if (progress.Percent >= 100)
                {
                    progressDialog.MarkCompleting();
                }
            }

            // Read after the stream ends; if the service has no result, the session is left
            // unchanged.
            if (_recordingAnalysisService.LastAnalysis is { } analysis)
            {
                _sessionState.LoadRecordingAnalysis(analysis);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel just closes the dialog.
        }
        catch (RecordingAnalysisException ex)
        {
            ThemedMessageDialog.ShowMessage(this, "Recording analysis", ex.Message);
        }
        finally
        {
            // Runs on success, cancel or analysis error, so the main window is never left disabled
            // with the dialog open.
            IsEnabled = true;
            progressDialog.Close();
        }
    }
}

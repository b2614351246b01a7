using System.Windows;
using System.Windows.Threading;
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator;

public partial class MainWindow : Window
{
    private readonly PresenterSessionState _sessionState;
    private readonly Action _toggleListening;
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// InitializeComponent builds the window from its markup: the session summary and the buttons
    /// that start the program's jobs.
    /// </summary>
    public MainWindow(PresenterSessionState sessionState, Action toggleListening)
    {
        _sessionState = sessionState;
        _toggleListening = toggleListening;

        InitializeComponent();

        _refreshTimer.Tick += (_, _) => RefreshSummary();
        // Queued on the UI thread, whichever thread changes the session.
        _sessionState.StateChanged += (_, _) => Dispatcher.BeginInvoke(RefreshSummary);
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var state = _sessionState;
        ListeningButton.Content = state.IsMonitoring ? "Stop listening" : "Start listening";
        // Live figures move with the clock, so they are refreshed every second while listening.
        _refreshTimer.IsEnabled = state.IsMonitoring;

        var mostCommonFiller = state.GetMostCommonFiller();
        var topPhrases = state.GetTopPhraseGroups(3).Select(group => $"{group.Key} ({group.Count()})").ToArray();
        SummaryText.Text = string.Join(
            Environment.NewLine,
            $"Source: {(state.Source == SessionSource.Live ? "live" : state.SourceFileName)}",
            $"Duration: {FormatSpan(state.SessionDuration)}",
            $"Go-aheads: {state.GoAheadCount} ({state.GoAheadsPerMinute:0.0} per minute)",
            $"Fillers: {state.FillerCount} ({state.FillersPerMinute:0.0} per minute)",
            $"Score: {state.GetSessionScore()} (fillers {state.GetOverallFillerRating()}, go-aheads {state.GetGoAheadRating()})",
            $"Clean streak: {FormatSpan(state.CurrentCleanStreak)} now, {FormatSpan(state.BestCleanStreak)} best, {FormatSpan(state.AverageCleanStreak)} average",
            $"Most common filler: {(mostCommonFiller is null ? "none" : $"{mostCommonFiller.Key} ({mostCommonFiller.Count()})")}",
            $"Top phrases: {(topPhrases.Length == 0 ? "none" : string.Join(", ", topPhrases))}");
    }

    private static string FormatSpan(TimeSpan span) => span.ToString(@"h\:mm\:ss");

    private void ListeningButton_Click(object sender, RoutedEventArgs e)
    {
        _toggleListening();
    }

    private void ResetSessionButton_Click(object sender, RoutedEventArgs e)
    {
        _sessionState.ResetSession();
    }
}

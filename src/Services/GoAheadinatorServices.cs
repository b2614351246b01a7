/*
 * Declares rating and icon scales and the contracts of the analysis services. Recording analysis
 * streams progress items and keeps its last result; phrase recognition takes a wave file path,
 * tracked phrases and a confidence threshold and reports progress; audio extraction completes with
 * a string; the display service lists displays, picks one from touch settings and moves windows.
 */
using System.Windows;
using Goaheadinator.Models;

namespace Goaheadinator.Services;

public enum Rating
{
    Excellent,
    Good,
    Moderate,
    Distracting,
    Poor,
    HabitProblem
}

public enum RateBandIcon
{
    Check,
    Info,
    Warning,
    Alert,
    Stop
}

public interface IRecordingAnalysisService
{
    IAsyncEnumerable<RecordingAnalysisProgress> AnalyzeAsync(
        RecordingAnalysisRequest request,
        CancellationToken cancellationToken);

    SessionAnalysis? LastAnalysis { get; }
}

public interface ILocalPhraseRecognitionService
{
    Task<IReadOnlyList<DetectedPhraseEvent>> DetectPhrasesAsync(
        string waveFilePath,
        IReadOnlyList<string> trackedPhrases,
        double confidenceThreshold,
        IProgress<RecordingAnalysisProgress> progress,
        CancellationToken cancellationToken);
}

public interface IAudioExtractionService
{
    Task<string> ExtractToWaveAsync(string sourceFilePath, CancellationToken cancellationToken);
}

public interface IDisplayService
{
    IReadOnlyList<DisplayInfo> GetDisplays();

    DisplayInfo? FindPreferredDisplay(TouchDisplaySettings settings);

    void MoveWindowToDisplay(Window window, DisplayInfo display, bool fullscreen);
}

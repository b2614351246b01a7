namespace Goaheadinator.Models;

/// <summary>
/// Timestamp is the offset into the recording, not a wall-clock time.
/// </summary>
public sealed class DetectedPhraseEvent(
    string phrase,
    DisfluencyCategory category,
    TimeSpan timestamp,
    double confidence)
{
    public string Phrase { get; } = phrase;

    public DisfluencyCategory Category { get; } = category;

    public TimeSpan Timestamp { get; } = timestamp;

    public double Confidence { get; } = confidence;
}

public sealed class SessionAnalysis(
    string sourceFilePath,
    TimeSpan duration,
    IReadOnlyList<DetectedPhraseEvent> events)
{
    public string SourceFilePath { get; } = sourceFilePath;

    public TimeSpan Duration { get; } = duration;

    public IReadOnlyList<DetectedPhraseEvent> Events { get; } = events;
}

public sealed class RecordingAnalysisProgress(string stage, double percent, string? detail)
{
    public string Stage { get; } = stage;

    public double Percent { get; } = percent;

    public string? Detail { get; } = detail;
}

public sealed class RecordingAnalysisRequest(
    string sourceFilePath,
    IReadOnlyList<string> trackedPhrases,
    double confidenceThreshold)
{
    public string SourceFilePath { get; } = sourceFilePath;

    public IReadOnlyList<string> TrackedPhrases { get; } = trackedPhrases;

    public double ConfidenceThreshold { get; } = confidenceThreshold;
}

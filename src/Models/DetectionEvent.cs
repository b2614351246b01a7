namespace Goaheadinator.Models;

public sealed class DetectionEvent(
    TrackedPhrase phrase,
    DateTimeOffset timestamp,
    double intensity,
    double thresholdDb,
    double confidence)
{
    public DateTimeOffset Timestamp { get; } = timestamp;

    public PhraseCategory Category { get; } = phrase.Category;

    public string PhraseText { get; } = phrase.Text;

    public double Intensity { get; } = intensity;

    public double ThresholdDb { get; } = thresholdDb;

    public double Confidence { get; } = confidence;
}

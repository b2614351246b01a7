using System.Text.RegularExpressions;

namespace Goaheadinator.Models;

public sealed class TrackedPhrase(
    string text,
    PhraseCategory category,
    bool enabled,
    double minimumConfidence,
    double debounceMilliseconds)
{
    public string Id { get; } = Normalize(text);

    public string Text { get; } = text;

    public PhraseCategory Category { get; } = category;

    public bool Enabled { get; } = enabled;

    public double MinimumConfidence { get; } = minimumConfidence;

    public TimeSpan Debounce { get; } = TimeSpan.FromMilliseconds(debounceMilliseconds);

    /// <summary>
    /// Trims, lower-cases with the invariant culture and makes each run of white space one space,
    /// so "  Go   Ahead " and "go ahead" share an id.
    /// </summary>
    public static string Normalize(string text)
    {
        return Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ");
    }
}

/*
 * Turns per-minute rates from a PresenterSessionState into display bands, each with a label,
 * resource brush keys and an icon. The two rate getters just forward the session's properties.
 * Both band methods use inclusive upper bounds. The go-ahead scale has a Distracting band up to
 * 2.5 that GetGoAheadRating lacks, so the label here and that rating can differ at the same rate.
 */
using System.Windows.Media;

namespace Goaheadinator.Services;

public static class RateBandService
{
    public static double GetGoAheadPerMinute(PresenterSessionState sessionState)
    {
        return sessionState.GoAheadsPerMinute;
    }

    public static double GetDisfluenciesPerMinute(PresenterSessionState sessionState)
    {
        return sessionState.FillersPerMinute;
    }

    /// <summary>
    /// Example: 1.0 per minute passes Good at 0.75 and lands in Moderate; every band uses the same
    /// background key.
    /// </summary>
    public static RateBand GetGpmBand(double gpm)
    {
        return gpm switch
        {
            <= 0.25 => new RateBand("Excellent", "RateExcellentBrush", "CardBackgroundBrush", RateBandIcon.Check),
            <= 0.75 => new RateBand("Good", "RateGoodBrush", "CardBackgroundBrush", RateBandIcon.Info),
            <= 1.5 => new RateBand("Moderate", "RateModerateBrush", "CardBackgroundBrush", RateBandIcon.Warning),
            <= 2.5 => new RateBand("Distracting", "RateDistractingBrush", "CardBackgroundBrush", RateBandIcon.Alert),
            _ => new RateBand("Habit problem", "RateProblemBrush", "CardBackgroundBrush", RateBandIcon.Stop)
        };
    }

    /// <summary>
    /// Uses the same cutoffs as GetOverallFillerRating, so 8.0 is Distracting and 8.1 is Poor in
    /// both.
    /// </summary>
    public static RateBand GetDpmBand(double dpm)
    {
        return dpm switch
        {
            <= 1 => new RateBand("Excellent", "RateExcellentBrush", "CardBackgroundBrush", RateBandIcon.Check),
            <= 3 => new RateBand("Good", "RateGoodBrush", "CardBackgroundBrush", RateBandIcon.Info),
            <= 5 => new RateBand("Moderate", "RateModerateBrush", "CardBackgroundBrush", RateBandIcon.Warning),
            <= 8 => new RateBand("Distracting", "RateDistractingBrush", "CardBackgroundBrush", RateBandIcon.Alert),
            _ => new RateBand("Poor", "RateProblemBrush", "CardBackgroundBrush", RateBandIcon.Stop)
        };
    }
}

/// <summary>
/// Stores brush resource keys as strings; the brush properties can only be set in an initializer
/// and stay null unless the creator sets them.
/// </summary>
public sealed class RateBand
{
    public RateBand(string label, string foregroundBrushKey, string backgroundBrushKey, RateBandIcon icon)
    {
        Label = label;
        ForegroundBrushKey = foregroundBrushKey;
        BackgroundBrushKey = backgroundBrushKey;
        Icon = icon;
    }

    public string Label { get; }

    public string ForegroundBrushKey { get; }

    public string BackgroundBrushKey { get; }

    public RateBandIcon Icon { get; }

    public Brush? ForegroundBrush { get; init; }

    public Brush? BackgroundBrush { get; init; }
}

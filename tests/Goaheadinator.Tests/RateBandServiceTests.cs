/*
 * Checks the label and brush resource key that RateBandService gives for go-aheads per minute and
 * for disfluencies per minute. Each case sits on a band's upper edge or just above the top edge,
 * which shows that an edge value belongs to the lower band.
 */
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

public sealed class RateBandServiceTests
{
    /// <summary>
    /// For example, 2.5 is still Distracting, while 2.51 crosses into Habit problem.
    /// </summary>
    [Theory]
    [InlineData(0.25, "Excellent", "RateExcellentBrush")]
    [InlineData(0.75, "Good", "RateGoodBrush")]
    [InlineData(1.5, "Moderate", "RateModerateBrush")]
    [InlineData(2.5, "Distracting", "RateDistractingBrush")]
    [InlineData(2.51, "Habit problem", "RateProblemBrush")]
    public void GpmBand_UpperEdgesAreInclusive(double gpm, string label, string brushKey)
    {
        var band = RateBandService.GetGpmBand(gpm);

        Assert.Equal(label, band.Label);
        Assert.Equal(brushKey, band.ForegroundBrushKey);
    }

    /// <summary>
    /// 8 is still Distracting and 8.01 is Poor, and the top bands of both scales share
    /// RateProblemBrush.
    /// </summary>
    [Theory]
    [InlineData(1, "Excellent", "RateExcellentBrush")]
    [InlineData(3, "Good", "RateGoodBrush")]
    [InlineData(5, "Moderate", "RateModerateBrush")]
    [InlineData(8, "Distracting", "RateDistractingBrush")]
    [InlineData(8.01, "Poor", "RateProblemBrush")]
    public void DpmBand_UpperEdgesAreInclusive(double dpm, string label, string brushKey)
    {
        var band = RateBandService.GetDpmBand(dpm);

        Assert.Equal(label, band.Label);
        Assert.Equal(brushKey, band.ForegroundBrushKey);
    }
}

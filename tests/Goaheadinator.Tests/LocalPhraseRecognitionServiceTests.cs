/*
 * Runs LocalPhraseRecognitionService on WAV files produced by TestSpeech.Speak. The tests check
 * which phrases it reports and at what offsets, and they check its failures on a missing file and
 * on cancellation. Offsets are compared against ranges rather than exact times.
 */
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

public sealed class LocalPhraseRecognitionServiceTests
{
    /// <summary>
    /// "So" and "um" open the first sentence and "go ahead" begins the second, which the offset
    /// ranges below reflect.
    /// </summary>
    private const string Talk = "So, um, today we look at the numbers. Go ahead and open the file.";

    [Fact]
    public async Task DetectPhrasesAsync_FindsGoAheadAndFillersAtTheirOffsetsInOrder()
    {
        var events = await new LocalPhraseRecognitionService().DetectPhrasesAsync(
            TestSpeech.Speak(Talk), ["go ahead"], 0.5, null, CancellationToken.None);

        var goAhead = Assert.Single(events, item => item.Phrase == "go ahead");
        Assert.Equal(DisfluencyCategory.GoAhead, goAhead.Category);
        Assert.InRange(goAhead.Timestamp.TotalSeconds, 2.2, 3.4);
        var um = Assert.Single(events, item => item.Phrase == "um");
        Assert.Equal(DisfluencyCategory.Filler, um.Category);
        Assert.InRange(um.Timestamp.TotalSeconds, 0.3, 1.3);
        // Fillers such as "so" are reported even though only "go ahead" was passed as a tracked
        // phrase.
        Assert.Contains(events, item => item.Phrase == "so" && item.Category == DisfluencyCategory.Filler);
        // The events must come back sorted by timestamp.
        Assert.Equal(events.OrderBy(item => item.Timestamp), events);
    }

    [Fact]
    public async Task DetectPhrasesAsync_WithAMissingFile_ThrowsRecordingAnalysisException()
    {
        await Assert.ThrowsAsync<RecordingAnalysisException>(() => new LocalPhraseRecognitionService().DetectPhrasesAsync(
            Path.Combine(Path.GetTempPath(), "no-such-talk.wav"), ["go ahead"], 0.5, null, CancellationToken.None));
    }

    [Fact]
    public async Task DetectPhrasesAsync_WhenCancelled_ThrowsOperationCanceledException()
    {
        // Eight copies of the talk give a recording that is expected to be still under analysis
        // when the 300 ms token cancels.
        var talk = TestSpeech.Speak(string.Concat(Enumerable.Repeat(Talk + " ", 8)));
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new LocalPhraseRecognitionService().DetectPhrasesAsync(
            talk, ["go ahead"], 0.5, null, cancellation.Token));
    }
}

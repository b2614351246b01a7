/*
 * Tests how PresenterSessionState loads recording analyses and derives counts, per-minute rates,
 * ratings, the session score and clean streaks, and how it edits the tracked phrase list.
 * LoadRecording turns (phrase, category, seconds) tuples into a SessionAnalysis of "talk.mp4" with
 * confidence 0.9. Each test therefore states a session length and event offsets, then checks the
 * numbers derived from them. Repeat builds runs of the same event spaced one second apart.
 */
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

public sealed class PresenterSessionStateTests
{
    private static PresenterSessionState LoadRecording(
        TimeSpan duration,
        params (string Phrase, DisfluencyCategory Category, double Seconds)[] events)
    {
        var state = new PresenterSessionState();
        state.LoadRecordingAnalysis(new SessionAnalysis(
            "talk.mp4",
            duration,
            events.Select(item => new DetectedPhraseEvent(
                item.Phrase,
                item.Category,
                TimeSpan.FromSeconds(item.Seconds),
                0.9)).ToArray()));
        return state;
    }

    private static (string, DisfluencyCategory, double)[] Repeat(
        int count,
        string phrase,
        DisfluencyCategory category,
        double startSeconds = 0)
    {
        // For example, Repeat(2, "go ahead", GoAhead, 100) gives offsets of 100 and 101 seconds.
        return Enumerable.Range(0, count).Select(index => (phrase, category, startSeconds + index)).ToArray();
    }

    [Fact]
    public void LoadRecordingAnalysis_MapsCategoriesAndPlacesOffsetsOnTheSessionStart()
    {
        var state = LoadRecording(
            TimeSpan.FromMinutes(2),
            ("go ahead", DisfluencyCategory.GoAhead, 30),
            ("um", DisfluencyCategory.Filler, 10),
            ("let's go ahead", DisfluencyCategory.HabitPhrase, 50),
            ("Um", DisfluencyCategory.Filler, 40),
            ("well", DisfluencyCategory.Filler, 20));

        Assert.Equal(SessionSource.Recording, state.Source);
        Assert.Equal("talk.mp4", state.SourceFileName);
        // Both "go ahead" (GoAhead) and "let's go ahead" (HabitPhrase) count as go-aheads, which
        // gives 2, while "um", "Um" and "well" make 3 fillers.
        Assert.Equal(2, state.GoAheadCount);
        Assert.Equal(3, state.FillerCount);
        // Detections are ordered by offset rather than by input order, and "Um" at 40 s appears as
        // "um".
        Assert.Equal(
            ["um", "well", "go ahead", "um", "let's go ahead"],
            state.Detections.Select(detection => detection.PhraseText));
        Assert.Equal(
            [10d, 20d, 30d, 40d, 50d],
            state.Detections.Select(detection => (detection.Timestamp - state.SessionStartedAt).TotalSeconds));
        // The unmatched phrases are used for their detections only.
        Assert.DoesNotContain(state.TrackedPhrases, phrase => phrase.Id is "let's go ahead" or "well");
        // Detections[1] is "well", a filler that maps to Disfluency, and the last detection is
        // "let's go ahead", which maps to HabitPhrase.
        Assert.Equal(PhraseCategory.Disfluency, state.Detections[1].Category);
        Assert.Equal(PhraseCategory.HabitPhrase, state.Detections[^1].Category);
    }

    [Fact]
    public void RatesPerMinute_DivideCountsByTheSessionLength()
    {
        var state = LoadRecording(
            TimeSpan.FromMinutes(4),
            [.. Repeat(6, "um", DisfluencyCategory.Filler), .. Repeat(2, "go ahead", DisfluencyCategory.GoAhead, 100)]);

        // 6 fillers over 4 minutes is 1.5 per minute, and 2 go-aheads over 4 minutes is 0.5 per
        // minute.
        Assert.Equal(1.5, state.FillersPerMinute, 6);
        Assert.Equal(0.5, state.GoAheadsPerMinute, 6);
    }

    [Fact]
    public void RatesPerMinute_FloorAnEmptySessionAtOneSecond()
    {
        var state = new PresenterSessionState();
        var phrase = state.TrackedPhrases.Single(item => item.Id == "um");
        state.AddDetection(new DetectionEvent(phrase, DateTimeOffset.UtcNow, intensity: 0, thresholdDb: 0, confidence: 1));
        state.AddDetection(new DetectionEvent(phrase, DateTimeOffset.UtcNow, intensity: 0, thresholdDb: 0, confidence: 1));

        // A session with no elapsed time is counted as one second long, so 2 fillers in 1/60 of a
        // minute gives 120 per minute.
        Assert.Equal(120, state.FillersPerMinute, 6);
    }

    /// <summary>
    /// Each count is the top of its band in a one-minute session: 1 per minute is Excellent, 3 is
    /// Good, 5 is Moderate, 8 is Distracting and 9 is Poor.
    /// </summary>
    [Theory]
    [InlineData(1, Rating.Excellent)]
    [InlineData(3, Rating.Good)]
    [InlineData(5, Rating.Moderate)]
    [InlineData(8, Rating.Distracting)]
    [InlineData(9, Rating.Poor)]
    public void FillerRating_UpperBandEdgesAreInclusive(int fillersInOneMinute, Rating expected)
    {
        var state = LoadRecording(TimeSpan.FromMinutes(1), Repeat(fillersInOneMinute, "um", DisfluencyCategory.Filler));

        Assert.Equal(expected, state.GetOverallFillerRating());
    }

    /// <summary>
    /// Over four minutes these counts are 0.25, 0.75, 1.5 and 1.75 per minute, so the first three
    /// sit on band edges and 1.75 falls past the Distracting edge.
    /// </summary>
    [Theory]
    [InlineData(1, Rating.Good)]
    [InlineData(3, Rating.Moderate)]
    [InlineData(6, Rating.Distracting)]
    [InlineData(7, Rating.HabitProblem)]
    public void GoAheadRating_UpperBandEdgesAreInclusive(int goAheadsInFourMinutes, Rating expected)
    {
        var state = LoadRecording(TimeSpan.FromMinutes(4), Repeat(goAheadsInFourMinutes, "go ahead", DisfluencyCategory.GoAhead));

        Assert.Equal(expected, state.GetGoAheadRating());
    }

    [Fact]
    public void SessionScore_TakesOffBothPenaltiesAndAddsTheLongStreakBonus()
    {
        var worst = LoadRecording(
            TimeSpan.FromMinutes(1),
            [.. Repeat(9, "um", DisfluencyCategory.Filler), .. Repeat(2, "go ahead", DisfluencyCategory.GoAhead, 20)]);
        // 9 fillers per minute is Poor (-45) and 2 go-aheads in one minute cost 28, which leaves a
        // score of 27.
        Assert.Equal(100 - 45 - 28, worst.GetSessionScore());

        // Good fillers (-6) and moderate go-aheads (-8), all in the first half minute, leave a
        // clean run of more than four minutes (+6).
        var mixed = LoadRecording(
            TimeSpan.FromMinutes(10),
            [.. Repeat(20, "um", DisfluencyCategory.Filler), .. Repeat(5, "go ahead", DisfluencyCategory.GoAhead, 20)]);
        Assert.Equal(100 - 6 - 8 + 6, mixed.GetSessionScore());

        var clean = LoadRecording(TimeSpan.FromMinutes(5));
        Assert.Equal(100, clean.GetSessionScore());
    }

    [Fact]
    public void CleanStreaks_MeasureTheGapsUpToTheRecordingEnd()
    {
        var state = LoadRecording(
            TimeSpan.FromSeconds(240),
            ("um", DisfluencyCategory.Filler, 60),
            ("so", DisfluencyCategory.Filler, 90),
            ("go ahead", DisfluencyCategory.GoAhead, 180));

        // The current streak runs from the last detection at 180 s to the recording end at 240 s.
        Assert.Equal(TimeSpan.FromSeconds(60), state.CurrentCleanStreak);
        // The longest gap runs from 90 s to 180 s.
        Assert.Equal(TimeSpan.FromSeconds(90), state.BestCleanStreak);
        // Gaps of 60, 30, 90 and the trailing 60 seconds.
        Assert.Equal(TimeSpan.FromSeconds(60), state.AverageCleanStreak);
    }

    [Fact]
    public void AddPhrase_RejectsBlankAndNormalizedDuplicatesAndCountsGoAheadAsHabit()
    {
        var state = new PresenterSessionState();
        var phrasesChanged = 0;
        state.PhrasesChanged += (_, _) => phrasesChanged++;

        // Whitespace alone is rejected, and "  You   KNOW " normalizes to the Id "you know", which
        // is already tracked.
        Assert.False(state.AddPhrase("   "));
        Assert.False(state.AddPhrase("  You   KNOW "));
        Assert.True(state.AddPhrase("  Let's  Go Ahead "));
        Assert.True(state.AddPhrase("actually"));

        var added = state.TrackedPhrases.Single(phrase => phrase.Id == "let's go ahead");
        // Text keeps the case and inner spacing, trimmed only at the ends, while the Id is
        // normalized.
        Assert.Equal("Let's  Go Ahead", added.Text);
        // A phrase containing "go ahead" becomes a HabitPhrase, and "actually" becomes a
        // Disfluency.
        Assert.Equal(PhraseCategory.HabitPhrase, added.Category);
        Assert.Equal(PhraseCategory.Disfluency, state.TrackedPhrases[^1].Category);
        // Only the two successful adds raise PhrasesChanged.
        Assert.Equal(2, phrasesChanged);
    }

    [Fact]
    public void RemovePhrase_RemovesByIdAndIgnoresUnknownIds()
    {
        var state = new PresenterSessionState();
        var phrasesChanged = 0;
        state.PhrasesChanged += (_, _) => phrasesChanged++;

        state.RemovePhrase("go ahead");
        state.RemovePhrase("not tracked");

        Assert.DoesNotContain(state.TrackedPhrases, phrase => phrase.Id == "go ahead");
        // Six phrases remain after one is removed, so the defaults hold seven.
        Assert.Equal(6, state.TrackedPhrases.Count);
        // An unknown Id changes nothing and raises no event.
        Assert.Equal(1, phrasesChanged);
    }

    [Fact]
    public void ReplaceTrackedPhrases_DropsBlanksKeepsFirstOfEachIdAndNeverEmptiesTheList()
    {
        var state = new PresenterSessionState();

        // The blank entry is dropped, "Go Ahead" and "go  ahead" share the Id "go ahead" so only
        // the first (enabled) one is kept, and "um" stays.
        state.ReplaceTrackedPhrases(
        [
            new TrackedPhrase(" ", PhraseCategory.Disfluency, true, 0.8, 800),
            new TrackedPhrase("Go Ahead", PhraseCategory.HabitPhrase, true, 0.7, 800),
            new TrackedPhrase("go  ahead", PhraseCategory.Disfluency, false, 0.9, 500),
            new TrackedPhrase("um", PhraseCategory.Disfluency, true, 0.8, 800)
        ]);
        // This list holds only a blank entry, which would leave nothing, so it is ignored and the
        // two phrases from the previous call remain.
        state.ReplaceTrackedPhrases([new TrackedPhrase("", PhraseCategory.Disfluency, true, 0.8, 800)]);

        Assert.Equal(["go ahead", "um"], state.TrackedPhrases.Select(phrase => phrase.Id));
        Assert.Equal("Go Ahead", state.TrackedPhrases[0].Text);
        Assert.True(state.TrackedPhrases[0].Enabled);
    }
}

/*
 * Holds one presenter session's state: the tracked phrase list, the detection log and monitoring
 * time. From these it derives counts, per-minute rates, clean streaks, ratings and a 0–100 score.
 * Start/StopMonitoring add each run's active time to a running total, so pauses are not counted.
 * LoadRecordingAnalysis instead replaces the log with a recording's events, placed on a timeline
 * that starts at load time. Every mutating method except NotifySettingsChanged raises
 * StateChanged, and phrase-list changes raise PhrasesChanged just before it; the time-based
 * getters read the clock, so their values move while monitoring.
 */
using System.IO;
using Goaheadinator.Models;

namespace Goaheadinator.Services;

public sealed class PresenterSessionState
{
    private readonly List<TrackedPhrase> _trackedPhrases;
    private readonly List<DetectionEvent> _detections;
    /// <summary>
    /// Active time from completed monitoring runs; SessionDuration adds the current run on top of
    /// it.
    /// </summary>
    private TimeSpan _priorMonitoringDuration;
    /// <summary>
    /// Set only while a run is in progress; StopMonitoring clears it after folding the run into the
    /// total.
    /// </summary>
    private DateTimeOffset? _monitoringStartedAt;
    /// <summary>
    /// End point for streaks when not monitoring; null means the current clock is used instead.
    /// </summary>
    private DateTimeOffset? _monitoringEndedAt;
    /// <summary>
    /// Anchor for the first clean streak and, for recordings, the zero point that event offsets are
    /// added to.
    /// </summary>
    private DateTimeOffset _sessionCreatedAt;
    private string? _sourceFilePath;

    public event EventHandler? StateChanged;

    public event EventHandler? PhrasesChanged;

    public event EventHandler? SettingsChanged;

    public PresenterSessionState()
    {
        // Seeded defaults; "go ahead" is the only HabitPhrase entry among them.
        _trackedPhrases =
        [
            new TrackedPhrase("um", PhraseCategory.Disfluency, true, 0.86, 1000),
            new TrackedPhrase("uh", PhraseCategory.Disfluency, true, 0.86, 1000),
            new TrackedPhrase("so", PhraseCategory.Disfluency, true, 0.88, 1200),
            new TrackedPhrase("like", PhraseCategory.Disfluency, true, 0.84, 1000),
            new TrackedPhrase("basically", PhraseCategory.Disfluency, true, 0.80, 900),
            new TrackedPhrase("you know", PhraseCategory.Disfluency, true, 0.78, 900),
            new TrackedPhrase("go ahead", PhraseCategory.HabitPhrase, true, 0.70, 800)
        ];

        _detections = [];
        _sessionCreatedAt = DateTimeOffset.UtcNow;
        Settings = new MonitorSettings();
    }

    public MonitorSettings Settings { get; }

    public SessionSource Source { get; private set; } = SessionSource.Live;

    public string? SourceFilePath => _sourceFilePath;

    public string? SourceFileName => _sourceFilePath is null
        ? null
        : Path.GetFileName(_sourceFilePath);

    public bool IsMonitoring { get; private set; }

    public IReadOnlyList<TrackedPhrase> TrackedPhrases => _trackedPhrases;

    public IReadOnlyList<DetectionEvent> Detections => _detections;

    public int TotalDetections => _detections.Count;

    /// <summary>
    /// Counts by category rather than phrase text, so every HabitPhrase detection counts here,
    /// including recording events mapped from GoAhead.
    /// </summary>
    public int GoAheadCount => _detections.Count(detection => detection.Category == PhraseCategory.HabitPhrase);

    public int FillerCount => _detections.Count(detection => detection.Category == PhraseCategory.Disfluency);

    public double LastIntensity => _detections.Count == 0 ? 0 : _detections[^1].Intensity;

    public TimeSpan SessionDuration
    {
        get
        {
            // Example: 3 minutes from earlier runs plus 45 seconds into the current run gives
            // 3:45; when stopped, only the accumulated total is returned.
            var currentRunDuration = IsMonitoring
                ? DateTimeOffset.UtcNow - (_monitoringStartedAt ?? DateTimeOffset.UtcNow)
                : TimeSpan.Zero;

            return _priorMonitoringDuration + currentRunDuration;
        }
    }

    public DateTimeOffset SessionStartedAt => _sessionCreatedAt;

    public double GoAheadsPerMinute => GetRatePerMinute(GoAheadCount);

    public double FillersPerMinute => GetRatePerMinute(FillerCount);

    public TimeSpan CurrentCleanStreak => GetCurrentCleanStreak(GetSessionReferenceTime());

    public TimeSpan BestCleanStreak => GetBestCleanStreak(GetSessionReferenceTime());

    public TimeSpan AverageCleanStreak => GetAverageCleanStreak(GetSessionReferenceTime());

    public void StartMonitoring()
    {
        if (IsMonitoring)
        {
            return;
        }

        IsMonitoring = true;
        // Only a brand-new, empty session re-anchors its creation time, so resuming after a pause
        // keeps the original start and earlier streaks.
        if (_priorMonitoringDuration == TimeSpan.Zero && _detections.Count == 0)
        {
            _sessionCreatedAt = DateTimeOffset.UtcNow;
        }

        _monitoringStartedAt = DateTimeOffset.UtcNow;
        _monitoringEndedAt = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void StopMonitoring()
    {
        if (!IsMonitoring)
        {
            return;
        }

        // The finished run is added before the start mark is cleared, so SessionDuration does not
        // drop when monitoring stops.
        if (_monitoringStartedAt is DateTimeOffset startedAt)
        {
            _priorMonitoringDuration += DateTimeOffset.UtcNow - startedAt;
        }

        _monitoringStartedAt = null;
        _monitoringEndedAt = DateTimeOffset.UtcNow;
        IsMonitoring = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Appends without sorting; LastIntensity and the current clean streak read the last entry as
    /// the most recent.
    /// </summary>
    public void AddDetection(DetectionEvent detection)
    {
        _detections.Add(detection);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ResetSession()
    {
        _detections.Clear();
        _priorMonitoringDuration = TimeSpan.Zero;
        // Monitoring is left as it was: a running session keeps running but restarts its current
        // run now, with the total zeroed.
        _monitoringStartedAt = IsMonitoring ? DateTimeOffset.UtcNow : null;
        _monitoringEndedAt = null;
        _sessionCreatedAt = DateTimeOffset.UtcNow;
        _sourceFilePath = null;
        Source = SessionSource.Live;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the live session with a finished one whose duration is the recording's length and
    /// whose end marker is set, so streaks run to the recording's end rather than the wall clock.
    /// </summary>
    public void LoadRecordingAnalysis(SessionAnalysis analysis)
    {
        _detections.Clear();
        IsMonitoring = false;
        _priorMonitoringDuration = analysis.Duration;
        _monitoringStartedAt = null;
        _sessionCreatedAt = DateTimeOffset.UtcNow;
        _monitoringEndedAt = _sessionCreatedAt + analysis.Duration;
        _sourceFilePath = analysis.SourceFilePath;
        Source = SessionSource.Recording;

        // Events are sorted so the log is chronological, which the last-entry readers rely on.
        foreach (var detectedPhrase in analysis.Events.OrderBy(item => item.Timestamp))
        {
            // GoAhead and HabitPhrase both become HabitPhrase; every other category counts as a
            // filler.
            var category = detectedPhrase.Category is DisfluencyCategory.GoAhead or DisfluencyCategory.HabitPhrase
                ? PhraseCategory.HabitPhrase
                : PhraseCategory.Disfluency;
            // Reuses a tracked phrase whose text matches ignoring case; otherwise the new phrase
            // is used only for this detection and is not added to the tracked list.
            var trackedPhrase = _trackedPhrases.FirstOrDefault(item =>
                string.Equals(item.Text, detectedPhrase.Phrase, StringComparison.OrdinalIgnoreCase))
                ?? new TrackedPhrase(detectedPhrase.Phrase, category, true, 0.78, 800);

            // Offsets are relative to the recording, so adding them to the load time lines them up
            // with this session's window.
            var timestamp = _sessionCreatedAt + detectedPhrase.Timestamp;
            _detections.Add(new DetectionEvent(
                trackedPhrase,
                timestamp,
                intensity: detectedPhrase.Confidence,
                thresholdDb: 0,
                confidence: category == PhraseCategory.HabitPhrase ? 1.0 : 0.72));
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifySettingsChanged()
    {
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReplaceTrackedPhrases(IEnumerable<TrackedPhrase> phrases)
    {
        // Drops phrases with blank text and keeps the first phrase for each Id, in input order.
        var normalizedPhrases = phrases
            .Where(phrase => !string.IsNullOrWhiteSpace(phrase.Text))
            .GroupBy(phrase => phrase.Id)
            .Select(group => group.First())
            .ToArray();

        // If nothing survives filtering, the call is ignored and the current list stays as it is.
        if (normalizedPhrases.Length == 0)
        {
            return;
        }

        _trackedPhrases.Clear();
        _trackedPhrases.AddRange(normalizedPhrases);
        PhrasesChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool AddPhrase(string text)
    {
        var normalizedText = text.Trim();
        if (normalizedText.Length == 0)
        {
            return false;
        }

        // Duplicates are checked by normalized Id, so texts that normalize alike are rejected.
        var normalizedId = TrackedPhrase.Normalize(normalizedText);
        if (_trackedPhrases.Any(phrase => phrase.Id == normalizedId))
        {
            return false;
        }

        var category = normalizedId.Contains("go ahead", StringComparison.Ordinal)
            ? PhraseCategory.HabitPhrase
            : PhraseCategory.Disfluency;

        _trackedPhrases.Add(new TrackedPhrase(normalizedText, category, true, 0.78, 800));
        PhrasesChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Removes only the tracked entry; past detections of that phrase stay in the log and in all
    /// statistics.
    /// </summary>
    public void RemovePhrase(string id)
    {
        var phrase = _trackedPhrases.FirstOrDefault(item => item.Id == id);
        if (phrase is null)
        {
            return;
        }

        _trackedPhrases.Remove(phrase);
        PhrasesChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<DetectionEvent> GetDetectionsSince(DateTimeOffset cutoff)
    {
        // The cutoff is inclusive; ToArray returns a snapshot rather than a live view of the log.
        return _detections.Where(detection => detection.Timestamp >= cutoff).ToArray();
    }

    public IReadOnlyList<IGrouping<string, DetectionEvent>> GetTopPhraseGroups(int count)
    {
        // Ties in count are broken by phrase text. Example: "um"×4, "like"×4, "so"×2 with count 2
        // gives "like", then "um".
        return _detections
            .GroupBy(detection => detection.PhraseText)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Take(count)
            .ToArray();
    }

    public IGrouping<string, DetectionEvent>? GetMostCommonFiller()
    {
        // Returns null when the log holds no filler detections.
        return _detections
            .Where(detection => detection.Category == PhraseCategory.Disfluency)
            .GroupBy(detection => detection.PhraseText)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Bounds are inclusive: 12 fillers over 4 minutes is exactly 3.0 per minute, which is Good.
    /// </summary>
    public Rating GetOverallFillerRating()
    {
        var fillersPerMinute = FillersPerMinute;
        return fillersPerMinute switch
        {
            <= 1.0 => Rating.Excellent,
            <= 3.0 => Rating.Good,
            <= 5.0 => Rating.Moderate,
            <= 8.0 => Rating.Distracting,
            _ => Rating.Poor
        };
    }

    public Rating GetGoAheadRating()
    {
        var goAheadsPerMinute = GoAheadsPerMinute;
        return goAheadsPerMinute switch
        {
            <= 0.25 => Rating.Good,
            <= 0.75 => Rating.Moderate,
            <= 1.5 => Rating.Distracting,
            _ => Rating.HabitProblem
        };
    }

    /// <summary>
    /// Subtracts a penalty for each rating, adds 6 for a best clean streak of at least four
    /// minutes, then clamps. Example: Moderate fillers and Distracting go-aheads with a 5-minute
    /// streak give 100 − 18 − 18 + 6 = 70.
    /// </summary>
    public int GetSessionScore()
    {
        var score = 100;
        score -= GetOverallFillerRating() switch
        {
            Rating.Excellent => 0,
            Rating.Good => 6,
            Rating.Moderate => 18,
            Rating.Distracting => 32,
            Rating.Poor => 45,
            _ => 0
        };

        score -= GetGoAheadRating() switch
        {
            Rating.Good => 0,
            Rating.Moderate => 8,
            Rating.Distracting => 18,
            Rating.HabitProblem => 28,
            _ => 0
        };

        if (BestCleanStreak >= TimeSpan.FromMinutes(4))
        {
            score += 6;
        }

        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Duration is floored at one second so an empty or just-started session does not divide by
    /// zero; 2 detections in the first second read as 120 per minute.
    /// </summary>
    private double GetRatePerMinute(int count)
    {
        var duration = Math.Max(SessionDuration.TotalMinutes, 1d / 60d);
        return count / duration;
    }

    /// <summary>
    /// A stopped session measures streaks up to its stop time or recording end, not the moving
    /// clock.
    /// </summary>
    private DateTimeOffset GetSessionReferenceTime()
    {
        return IsMonitoring ? DateTimeOffset.UtcNow : (_monitoringEndedAt ?? DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// With no detections, the whole time since session creation counts as clean.
    /// </summary>
    private TimeSpan GetCurrentCleanStreak(DateTimeOffset now)
    {
        if (_detections.Count == 0)
        {
            return now - _sessionCreatedAt;
        }

        return now - _detections[^1].Timestamp;
    }

    /// <summary>
    /// Measures the gaps from creation to the first detection, between consecutive detections, and
    /// from the last one to the reference time. Example: created at 0, detections at 2 and 7
    /// minutes, reference at 8 gives gaps of 2, 5 and 1, so the best is 5 minutes.
    /// </summary>
    private TimeSpan GetBestCleanStreak(DateTimeOffset now)
    {
        var previousMarker = _sessionCreatedAt;
        var bestStreak = TimeSpan.Zero;

        foreach (var detection in _detections.OrderBy(item => item.Timestamp))
        {
            bestStreak = Max(bestStreak, detection.Timestamp - previousMarker);
            previousMarker = detection.Timestamp;
        }

        return Max(bestStreak, now - previousMarker);
    }

    /// <summary>
    /// Averages the same gaps as the best streak; with that example, (2 + 5 + 1) / 3 gives 2
    /// minutes 40 seconds.
    /// </summary>
    private TimeSpan GetAverageCleanStreak(DateTimeOffset now)
    {
        var previousMarker = _sessionCreatedAt;
        var streaks = new List<TimeSpan>();

        foreach (var detection in _detections.OrderBy(item => item.Timestamp))
        {
            streaks.Add(detection.Timestamp - previousMarker);
            previousMarker = detection.Timestamp;
        }

        streaks.Add(now - previousMarker);

        if (streaks.Count == 0)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromTicks((long)streaks.Average(streak => streak.Ticks));
    }

    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left >= right ? left : right;
}

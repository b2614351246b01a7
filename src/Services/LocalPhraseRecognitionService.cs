/*
 * Scans a recorded WAV file offline for tracked phrases plus a built-in list of fillers, and
 * returns timestamped detections sorted by time and then by phrase. DetectPhrasesAsync checks that
 * the file exists and moves the work onto the thread pool. The core routine builds an engine and
 * loads a combined grammar. It then waits on a TaskCompletionSource that the engine's completion
 * event resolves on end of input, error or cancellation. Repeats of the same normalized phrase
 * within 800 ms are dropped, and each kept phrase is tagged as go-ahead, habit phrase or filler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using Goaheadinator.Models;

namespace Goaheadinator.Services;

public sealed class LocalPhraseRecognitionService : ILocalPhraseRecognitionService
{
    /// <summary>
    /// These are always merged into the grammar with the caller's phrases, so fillers are detected
    /// even when nothing is tracked.
    /// </summary>
    private static readonly string[] BuiltInPhrases =
    [
        "go ahead",
        "um",
        "uh",
        "ah",
        "er",
        "hmm",
        "so",
        "like",
        "you know",
        "basically",
        "actually",
        "literally",
        "kind of",
        "sort of",
        "I mean",
        "okay",
        "right"
    ];

    /// <summary>
    /// This is the minimum gap between two kept detections of the same normalized phrase, and also
    /// the minimum step the fallback timestamp advances.
    /// </summary>
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// A missing file fails immediately on the caller's thread; the recognition itself runs inside
    /// Task.Run.
    /// </summary>
    public async Task<IReadOnlyList<DetectedPhraseEvent>> DetectPhrasesAsync(
        string waveFilePath,
        IReadOnlyList<string> trackedPhrases,
        double confidenceThreshold,
        IProgress<RecordingAnalysisProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(waveFilePath))
        {
            throw new RecordingAnalysisException("The normalized audio file could not be found.");
        }

        return await Task.Run(
            () => DetectPhrasesCoreAsync(
                waveFilePath,
                trackedPhrases,
                confidenceThreshold,
                progress,
                cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<DetectedPhraseEvent>> DetectPhrasesCoreAsync(
        string waveFilePath,
        IReadOnlyList<string> trackedPhrases,
        double confidenceThreshold,
        IProgress<RecordingAnalysisProgress>? progress,
        CancellationToken cancellationToken)
    {
        var detections = new List<DetectedPhraseEvent>();
        var lastDetectionByPhrase = new Dictionary<string, TimeSpan>();
        var fallbackTimestamp = TimeSpan.Zero;
        // RunContinuationsAsynchronously stops the awaiting code from running inline on the
        // recognizer's event thread when completion is signalled.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        using var engine = CreateEngine();
        // Cancellation asks the engine to stop, and the engine then reports Cancelled. WaitAsync
        // also ends the wait directly if that report never arrives.
        using var cancellationRegistration = cancellationToken.Register(() =>
        {
            try
            {
                engine.RecognizeAsyncCancel();
            }
            catch (InvalidOperationException)
            {
                // The recognizer can already be stopping when cancellation is requested.
            }
        });

        LoadGrammar(engine, trackedPhrases);
        engine.SetInputToWaveFile(waveFilePath);

        // This is the only progress report; nothing further is reported while recognition runs.
        progress?.Report(new RecordingAnalysisProgress(
            "Analyzing speech",
            55,
            "Scanning for tracked phrases locally"));

        // The handlers are attached after input is set and detached in finally, so the engine
        // disposed at scope exit keeps no references to them.
        engine.SpeechRecognized += OnSpeechRecognized;
        engine.RecognizeCompleted += OnRecognizeCompleted;

        try
        {
            engine.RecognizeAsync(RecognizeMode.Multiple);
            // The wait ends at end of file, on a recognizer error, or on cancellation. An error is
            // rethrown here and wrapped below only if it is an InvalidOperationException or
            // IOException.
            await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so callers see cancellation rather than a wrapped analysis
            // failure.
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            throw new RecordingAnalysisException(
                "Local phrase recognition failed while scanning the recording.",
                ex);
        }
        finally
        {
            engine.SpeechRecognized -= OnSpeechRecognized;
            engine.RecognizeCompleted -= OnRecognizeCompleted;
        }

        // Ties at the same timestamp are ordered by phrase text, ignoring case.
        return detections
            .OrderBy(detection => detection.Timestamp)
            .ThenBy(detection => detection.Phrase, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
        {
            var result = e.Result;
            if (result.Confidence < confidenceThreshold)
            {
                return;
            }

            var phrase = result.Text.Trim();
            // The fallback is used when a result has no audio, or reports position zero after
            // earlier detections. It equals the previous position plus the longer of that result's
            // duration and 800 ms. A detection at 4.0 s lasting 0.3 s sets the fallback to 4.8 s.
            var timestamp = result.Audio?.AudioPosition ?? fallbackTimestamp;
            if (timestamp == TimeSpan.Zero && detections.Count > 0)
            {
                timestamp = fallbackTimestamp;
            }

            // A missing duration is assumed to be one second.
            var duration = result.Audio?.Duration ?? TimeSpan.FromSeconds(1);
            fallbackTimestamp = timestamp + Max(duration, DuplicateWindow);
            var normalizedPhrase = TrackedPhrase.Normalize(phrase);

            // If "um" was kept at 12.0 s, another "um" at 12.5 s is dropped but one at 12.9 s is
            // kept. Dropped results have still advanced the fallback timestamp above.
            if (lastDetectionByPhrase.TryGetValue(normalizedPhrase, out var lastTimestamp) &&
                timestamp - lastTimestamp < DuplicateWindow)
            {
                return;
            }

            lastDetectionByPhrase[normalizedPhrase] = timestamp;
            var category = CategorizePhrase(normalizedPhrase);
            detections.Add(new DetectedPhraseEvent(phrase, category, timestamp, result.Confidence));
        }

        // Cancellation is checked before errors. The TrySet methods ignore any completion after
        // the first.
        void OnRecognizeCompleted(object? sender, RecognizeCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }

            if (e.Error is not null)
            {
                completion.TrySetException(e.Error);
                return;
            }

            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Returns the left value when the two are equal.
    /// </summary>
    private static TimeSpan Max(TimeSpan left, TimeSpan right)
    {
        return left >= right ? left : right;
    }

    /// <summary>
    /// Construction failures of these two types are rethrown as RecordingAnalysisException carrying
    /// an install hint.
    /// </summary>
    private static SpeechRecognitionEngine CreateEngine()
    {
        try
        {
            return new SpeechRecognitionEngine();
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            throw new RecordingAnalysisException(
                "Windows Speech Recognition is not available on this machine. Install a local Windows speech recognizer to analyze recordings.",
                ex);
        }
    }

    /// <summary>
    /// Caller phrases come first, then the built-ins. Each is trimmed, blanks are dropped, and
    /// duplicates are removed ignoring case, so a tracked "Um" and the built-in "um" become one
    /// choice and the first, "Um", is kept.
    /// </summary>
    private static void LoadGrammar(
        SpeechRecognitionEngine engine,
        IReadOnlyList<string> trackedPhrases)
    {
        var phrases = trackedPhrases
            .Concat(BuiltInPhrases)
            .Select(phrase => phrase.Trim())
            .Where(phrase => phrase.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (phrases.Length == 0)
        {
            throw new RecordingAnalysisException(
                "At least one phrase must be configured before recording analysis can run.");
        }

        var builder = new GrammarBuilder
        {
            Culture = engine.RecognizerInfo.Culture
        };
        builder.Append(new Choices(phrases));

        engine.LoadGrammar(new Grammar(builder)
        {
            Name = "RecordingAnalysisPhrases"
        });
    }

    /// <summary>
    /// Only these exact strings get a special category; every other phrase, including custom
    /// tracked ones, is a Filler. The keys are lower-case, so they match only when
    /// TrackedPhrase.Normalize yields that form.
    /// </summary>
    private static DisfluencyCategory CategorizePhrase(string normalizedPhrase)
    {
        return normalizedPhrase switch
        {
            "go ahead" => DisfluencyCategory.GoAhead,
            "let's go ahead" or "we'll go ahead" or "i'm going to go ahead" => DisfluencyCategory.HabitPhrase,
            _ => DisfluencyCategory.Filler
        };
    }
}

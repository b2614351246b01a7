/*
 * Listens to a live microphone through System.Speech and raises PhraseDetected when an enabled
 * tracked phrase is heard with enough confidence and outside that phrase's debounce interval.
 * Start lazily builds the engine, a grammar of the enabled phrases and a shared microphone input.
 * StopAndDisposeEngine tears all three down together; Stop, Dispose, failed starts, recognizer
 * errors and session-state changes all go through it. Engine audio levels from the last 1.5
 * seconds are kept so each detection can report the peak level heard around it. When the phrases
 * or the microphone device change, the engine is rebuilt and listening resumes if it was on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using Goaheadinator.Models;

namespace Goaheadinator.Services;

public sealed class GoAheadRecognitionService : IDisposable
{
    /// <summary>
    /// Samples older than this are pruned on every level update, and GetPeakAudioLevel looks back
    /// over the same span.
    /// </summary>
    private static readonly TimeSpan AudioLevelWindow = TimeSpan.FromMilliseconds(1_500);
    private readonly List<AudioLevelSample> _audioLevelSamples = [];
    /// <summary>
    /// Keyed by TrackedPhrase.Id, this holds the UTC time of the last raised detection for each
    /// phrase. It is cleared on every teardown, so debouncing starts fresh after each Stop.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastDetectionByPhrase = [];
    private readonly PresenterSessionState _sessionState;
    private SpeechRecognitionEngine? _recognitionEngine;
    private SharedMicrophoneInput? _microphoneInput;
    /// <summary>
    /// This is the device name the current microphone input was opened with.
    /// SessionState_SettingsChanged compares it with the settings, and teardown resets it to null.
    /// </summary>
    private string? _activeMicrophoneDeviceName;
    private bool _disposed;

    /// <summary>
    /// Both subscriptions last for the service's lifetime; Dispose removes them.
    /// </summary>
    public GoAheadRecognitionService(PresenterSessionState sessionState)
    {
        _sessionState = sessionState;
        _sessionState.PhrasesChanged += SessionState_PhrasesChanged;
        _sessionState.SettingsChanged += SessionState_SettingsChanged;
    }

    public event EventHandler<PhraseDetectedEventArgs>? PhraseDetected;

    public event EventHandler? ListeningStateChanged;

    public event EventHandler<MicrophoneLevelChangedEventArgs>? AudioInputLevelChanged;

    public event EventHandler<RecognitionErrorEventArgs>? RecognitionError;

    public bool IsListening { get; private set; }

    /// <summary>
    /// Throws once disposed, and does nothing if already listening. Only the exception types
    /// accepted by IsRecoverableRecognitionException are caught. In that case the partly built
    /// engine and microphone are released and RecognitionError is raised instead of throwing, which
    /// leaves IsListening false. Any other exception propagates.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsListening)
        {
            return;
        }

        try
        {
            // Throws InvalidOperationException when no phrase is enabled, and the catch below
            // turns that into a RecognitionError.
            var engine = EnsureRecognitionEngine();
            _microphoneInput?.Start();
            // Multiple mode keeps recognizing until cancelled, so one Start produces many
            // SpeechRecognized events.
            engine.RecognizeAsync(RecognizeMode.Multiple);
            // Set only after RecognizeAsync returns, so a failed start never reports listening.
            IsListening = true;
            ListeningStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (IsRecoverableRecognitionException(ex))
        {
            StopAndDisposeEngine();
            NotifyRecognitionError(ex);
        }
    }

    public void Stop()
    {
        if (!IsListening)
        {
            return;
        }

        StopAndDisposeEngine();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _sessionState.PhrasesChanged -= SessionState_PhrasesChanged;
        _sessionState.SettingsChanged -= SessionState_SettingsChanged;
        StopAndDisposeEngine();
        _disposed = true;
    }

    /// <summary>
    /// Returns the cached engine if one exists. Otherwise it wires the handlers and loads the
    /// grammar first, and only then opens the microphone named in the current settings. That order
    /// means an empty phrase list fails before any device is opened.
    /// </summary>
    private SpeechRecognitionEngine EnsureRecognitionEngine()
    {
        if (_recognitionEngine is not null)
        {
            return _recognitionEngine;
        }

        var engine = new SpeechRecognitionEngine();
        engine.AudioLevelUpdated += OnAudioLevelUpdated;
        engine.SpeechRecognized += OnSpeechRecognized;
        engine.RecognizeCompleted += OnRecognizeCompleted;
        // Stored before anything below can throw, so Start's teardown disposes a partly built engine.
        _recognitionEngine = engine;

        LoadGrammar(engine);

        _activeMicrophoneDeviceName = _sessionState.Settings.MicrophoneDeviceName;
        _microphoneInput = new SharedMicrophoneInput(_activeMicrophoneDeviceName);
        _microphoneInput.AudioLevelChanged += OnMicrophoneInputLevelChanged;
        engine.SetInputToAudioStream(_microphoneInput.Stream, _microphoneInput.SpeechFormat);
        return engine;
    }

    /// <summary>
    /// Builds one grammar whose single element is a choice among the enabled phrase texts. Entries
    /// that differ only in case collapse into one choice. The culture is taken from the recognizer
    /// so the phrases are parsed in its language.
    /// </summary>
    private void LoadGrammar(SpeechRecognitionEngine engine)
    {
        var phrases = _sessionState.TrackedPhrases
            .Where(phrase => phrase.Enabled)
            .Select(phrase => phrase.Text)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (phrases.Length == 0)
        {
            throw new InvalidOperationException("At least one tracked phrase must be enabled.");
        }

        var builder = new GrammarBuilder
        {
            Culture = engine.RecognizerInfo.Culture
        };
        builder.Append(new Choices(phrases));

        var grammar = new Grammar(builder)
        {
            Name = "PresenterMonitorPhrases"
        };

        engine.LoadGrammar(grammar);
    }

    /// <summary>
    /// The IsListening guard drops results that arrive after teardown has begun. The recognized
    /// text is mapped back to an enabled phrase case-insensitively, and text that matches none of
    /// them is ignored.
    /// </summary>
    private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        if (!IsListening)
        {
            return;
        }

        var phrase = _sessionState.TrackedPhrases
            .FirstOrDefault(item =>
                item.Enabled &&
                string.Equals(item.Text, e.Result.Text, StringComparison.OrdinalIgnoreCase));

        if (phrase is null)
        {
            return;
        }

        // The stricter threshold wins. With a base of 0.6 and a phrase minimum of 0.75, the result
        // needs 0.75, so a result at 0.7 is dropped.
        var requiredConfidence = Math.Max(
            _sessionState.Settings.BaseConfidenceThreshold,
            phrase.MinimumConfidence);

        if (e.Result.Confidence < requiredConfidence)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;

        // With a Debounce of 2 s, a previous detection at 10.0 s and now at 11.5 s, the 1.5 s gap
        // is too short and the result is skipped. Skipped results do not update the stored time,
        // so the window always counts from the last raised detection.
        if (_lastDetectionByPhrase.TryGetValue(phrase.Id, out var lastDetection) &&
            now - lastDetection < phrase.Debounce)
        {
            return;
        }

        _lastDetectionByPhrase[phrase.Id] = now;

        // Intensity is the peak level divided by 100, so a peak of 45 gives 0.45;
        // PhraseDetectedEventArgs clamps it into 0..1.
        var audioLevel = GetPeakAudioLevel(now);
        PhraseDetected?.Invoke(
            this,
            new PhraseDetectedEventArgs(
                phrase,
                now,
                e.Result.Confidence,
                audioLevel,
                audioLevel / 100d));
    }

    /// <summary>
    /// Each sample is appended, then pruned against the same now value, so the newest sample is
    /// never removed.
    /// </summary>
    private void OnAudioLevelUpdated(object? sender, AudioLevelUpdatedEventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        _audioLevelSamples.Add(new AudioLevelSample(now, e.AudioLevel));
        _audioLevelSamples.RemoveAll(sample => now - sample.Timestamp > AudioLevelWindow);
    }

    /// <summary>
    /// Completions without an error, and any completion after Dispose, are ignored.
    /// </summary>
    private void OnRecognizeCompleted(object? sender, RecognizeCompletedEventArgs e)
    {
        if (e.Error is null || _disposed)
        {
            return;
        }

        // The engine and microphone are released as on Stop, so the next Start builds them again.
        StopAndDisposeEngine();
        NotifyRecognitionError(e.Error);
    }

    /// <summary>
    /// The unconditional teardown removes any engine holding the old grammar whether or not
    /// listening was on. Start then rebuilds from the new phrase list only if listening was on
    /// before.
    /// </summary>
    private void SessionState_PhrasesChanged(object? sender, EventArgs e)
    {
        var wasListening = IsListening;
        if (wasListening)
        {
            Stop();
        }

        StopAndDisposeEngine();

        if (wasListening)
        {
            Start();
        }
    }

    /// <summary>
    /// Only a change of microphone device triggers a rebuild; other settings, such as the
    /// confidence threshold, are read live in OnSpeechRecognized. The name comparison is ordinal
    /// and case-sensitive.
    /// </summary>
    private void SessionState_SettingsChanged(object? sender, EventArgs e)
    {
        if (string.Equals(
                _activeMicrophoneDeviceName,
                _sessionState.Settings.MicrophoneDeviceName,
                StringComparison.Ordinal))
        {
            return;
        }

        var wasListening = IsListening;
        StopAndDisposeEngine();

        if (wasListening)
        {
            Start();
        }
    }

    private void OnMicrophoneInputLevelChanged(object? sender, MicrophoneLevelChangedEventArgs e)
    {
        AudioInputLevelChanged?.Invoke(this, e);
    }

    /// <summary>
    /// With no engine built, only the microphone and state are reset and no ListeningStateChanged
    /// event is raised. Otherwise it cancels recognition if running and unhooks every handler
    /// before disposing anything. It then stops the microphone, disposes the engine and microphone,
    /// clears the samples and debounce history, and reports the change only if the service was
    /// listening.
    /// </summary>
    private void StopAndDisposeEngine()
    {
        if (_recognitionEngine is null)
        {
            _microphoneInput?.Dispose();
            _microphoneInput = null;
            _activeMicrophoneDeviceName = null;
            IsListening = false;
            return;
        }

        try
        {
            if (IsListening)
            {
                _recognitionEngine.RecognizeAsyncCancel();
            }
        }
        catch (InvalidOperationException)
        {
            // The engine can already be stopped when the app hides or shuts down.
        }

        _recognitionEngine.AudioLevelUpdated -= OnAudioLevelUpdated;
        _recognitionEngine.SpeechRecognized -= OnSpeechRecognized;
        _recognitionEngine.RecognizeCompleted -= OnRecognizeCompleted;
        if (_microphoneInput is not null)
        {
            _microphoneInput.AudioLevelChanged -= OnMicrophoneInputLevelChanged;
        }
        _microphoneInput?.Stop();
        _recognitionEngine.UnloadAllGrammars();
        _recognitionEngine.Dispose();
        _recognitionEngine = null;
        _microphoneInput?.Dispose();
        _microphoneInput = null;
        _activeMicrophoneDeviceName = null;

        _audioLevelSamples.Clear();
        _lastDetectionByPhrase.Clear();
        // Captured before the reset so ListeningStateChanged fires once per real transition from
        // listening to stopped.
        var wasListening = IsListening;
        IsListening = false;

        if (wasListening)
        {
            ListeningStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns the highest level inside the window. DefaultIfEmpty(0) makes an empty window yield
    /// 0, since Max would otherwise throw on an empty sequence.
    /// </summary>
    private int GetPeakAudioLevel(DateTimeOffset now)
    {
        var cutoff = now - AudioLevelWindow;

        return _audioLevelSamples
            .Where(sample => sample.Timestamp >= cutoff)
            .Select(sample => sample.Level)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// These exception types are reported as start failures through RecognitionError rather than
    /// thrown to Start's caller.
    /// </summary>
    private static bool IsRecoverableRecognitionException(Exception ex)
    {
        return ex is InvalidOperationException or COMException or UnauthorizedAccessException;
    }

    private void NotifyRecognitionError(Exception ex)
    {
        RecognitionError?.Invoke(
            this,
            new RecognitionErrorEventArgs(
                "Goaheadinator could not start microphone recognition." +
                Environment.NewLine +
                Environment.NewLine +
                ex.Message));
    }

    /// <summary>
    /// One engine audio-level reading together with the time it arrived.
    /// </summary>
    private readonly record struct AudioLevelSample(DateTimeOffset Timestamp, int Level);
}

public sealed class RecognitionErrorEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

public sealed class PhraseDetectedEventArgs(
    TrackedPhrase phrase,
    DateTimeOffset timestamp,
    double confidence,
    int audioLevel,
    double intensity) : EventArgs
{
    public TrackedPhrase Phrase { get; } = phrase;

    public DateTimeOffset Timestamp { get; } = timestamp;

    public double Confidence { get; } = confidence;

    public int AudioLevel { get; } = audioLevel;

    /// <summary>
    /// Clamped, so callers always get a value from 0 to 1 even if the level exceeds 100.
    /// </summary>
    public double Intensity { get; } = Math.Clamp(intensity, 0d, 1d);
}

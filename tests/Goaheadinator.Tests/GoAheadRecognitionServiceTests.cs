/*
 * Tests live listening in GoAheadRecognitionService. In the first test, the microphone plays a WAV
 * from TestSpeech.Speak in real-time 100 ms buffers, and the test waits up to 30 seconds for the
 * "go ahead" detection before stopping. In the second test, every tracked phrase is disabled, and
 * Start must report an error without ever starting to listen.
 */
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

[Collection(TestSpeech.EnvironmentVariables)]
public sealed class GoAheadRecognitionServiceTests
{
    [Fact]
    public async Task Start_DetectsTheTrackedGoAheadHeardByTheMicrophone()
    {
        Environment.SetEnvironmentVariable("GOAHEADINATOR_STUB_MICROPHONE_WAV", TestSpeech.Speak("Go ahead and open the file."));
        try
        {
            using var service = new GoAheadRecognitionService(new PresenterSessionState());
            // TrySetResult ignores later detections of the phrase, so only the first one completes
            // the task.
            var goAhead = new TaskCompletionSource<PhraseDetectedEventArgs>();
            var listeningStates = new List<bool>();
            service.PhraseDetected += (_, e) =>
            {
                if (e.Phrase.Id == "go ahead")
                {
                    goAhead.TrySetResult(e);
                }
            };
            // Records IsListening at every change, so Start followed by Stop must yield exactly
            // true and then false.
            service.ListeningStateChanged += (_, _) => listeningStates.Add(service.IsListening);

            service.Start();
            var detection = await goAhead.Task.WaitAsync(TimeSpan.FromSeconds(30));
            service.Stop();

            Assert.Equal(PhraseCategory.HabitPhrase, detection.Phrase.Category);
            Assert.InRange(detection.Confidence, 0.7, 1);
            Assert.Equal([true, false], listeningStates);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOAHEADINATOR_STUB_MICROPHONE_WAV", null);
        }
    }

    [Fact]
    public void Start_WithEveryPhraseDisabled_RaisesRecognitionErrorInsteadOfListening()
    {
        var state = new PresenterSessionState();
        // Copies each default phrase with Enabled set to false and keeps its text, category and
        // minimum confidence.
        state.ReplaceTrackedPhrases(state.TrackedPhrases
            .Select(phrase => new TrackedPhrase(phrase.Text, phrase.Category, false, phrase.MinimumConfidence, 800))
            .ToArray());
        using var service = new GoAheadRecognitionService(state);
        var errors = new List<string>();
        var stateChanges = 0;
        service.RecognitionError += (_, e) => errors.Add(e.Message);
        service.ListeningStateChanged += (_, _) => stateChanges++;

        service.Start();

        Assert.False(service.IsListening);
        Assert.Contains("At least one tracked phrase must be enabled.", Assert.Single(errors));
        // No state-change event fires because listening never began.
        Assert.Equal(0, stateChanges);
    }
}

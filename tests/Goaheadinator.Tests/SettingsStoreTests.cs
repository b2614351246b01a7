/*
 * Checks that SettingsStore carries a PresenterSessionState through its JSON file and that a
 * missing or unparseable file leaves the defaults. Saving and loading use separate store and state
 * instances, so the values can only pass through the file.
 */
using Goaheadinator.Models;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

public sealed class SettingsStoreTests
{
    /// <summary>
    /// The folder nested in the new temporary directory does not exist yet, so Save must create it
    /// and the first Load finds no file.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("goaheadinator-tests-").FullName, "GoAheadinator", "settings.json");

    [Fact]
    public void Load_GivesANewSessionWhatAnotherSaved()
    {
        var saved = new PresenterSessionState();
        saved.Settings.MicrophoneDeviceName = "Desk microphone";
        saved.Settings.BeepOnDetection = false;
        saved.Settings.AlwaysOnTop = true;
        saved.Settings.BaseConfidenceThreshold = 0.75;
        saved.Settings.TouchDisplay.TouchModeEnabled = true;
        saved.Settings.TouchDisplay.PreferredDisplayDeviceName = @"\\.\DISPLAY2";
        saved.Settings.TouchDisplay.PreferredDisplayWidth = 1920;
        // Changing the phrase list makes the check on phrase ids test the saved list rather than
        // the defaults.
        saved.AddPhrase("actually");
        saved.RemovePhrase("um");
        new SettingsStore(_path).Save(saved);

        var loaded = new PresenterSessionState();
        new SettingsStore(_path).Load(loaded);

        Assert.Equal("Desk microphone", loaded.Settings.MicrophoneDeviceName);
        Assert.False(loaded.Settings.BeepOnDetection);
        Assert.True(loaded.Settings.AlwaysOnTop);
        Assert.Equal(0.75, loaded.Settings.BaseConfidenceThreshold);
        Assert.True(loaded.Settings.TouchDisplay.TouchModeEnabled);
        Assert.Equal(@"\\.\DISPLAY2", loaded.Settings.TouchDisplay.PreferredDisplayDeviceName);
        Assert.Equal(1920, loaded.Settings.TouchDisplay.PreferredDisplayWidth);
        // Sequence equality also compares order, so the phrases must load in the order they were
        // saved.
        Assert.Equal(saved.TrackedPhrases.Select(phrase => phrase.Id), loaded.TrackedPhrases.Select(phrase => phrase.Id));
        // An untouched phrase must keep its category, confidence and debounce after the round
        // trip.
        var goAhead = loaded.TrackedPhrases.Single(phrase => phrase.Id == "go ahead");
        Assert.Equal(PhraseCategory.HabitPhrase, goAhead.Category);
        Assert.Equal(0.70, goAhead.MinimumConfidence);
        Assert.Equal(TimeSpan.FromMilliseconds(800), goAhead.Debounce);
    }

    [Fact]
    public void Load_FromACorruptOrMissingFile_LeavesTheDefaults()
    {
        var defaults = new PresenterSessionState();
        var missing = new PresenterSessionState();
        new SettingsStore(_path).Load(missing);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The JSON is cut off mid-value, so parsing fails.
        File.WriteAllText(_path, "{ \"Settings\": { \"AlwaysOnTop\": tr");
        var corrupt = new PresenterSessionState();
        new SettingsStore(_path).Load(corrupt);

        foreach (var state in new[] { missing, corrupt })
        {
            Assert.Equal(defaults.Settings.BeepOnDetection, state.Settings.BeepOnDetection);
            // The cut-off file says true here, so false shows that no part of it was applied.
            Assert.False(state.Settings.AlwaysOnTop);
            Assert.Equal(defaults.TrackedPhrases.Select(phrase => phrase.Id), state.TrackedPhrases.Select(phrase => phrase.Id));
        }
    }
}

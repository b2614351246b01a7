/*
 * Keeps the session's monitor settings and tracked phrases in one JSON file at the given path and
 * restores them at the next start. Save copies the session into private records, with each
 * phrase's debounce held in milliseconds. Load reverses that, copying five settings onto the
 * session's existing Settings object and replacing the phrase list. Both ignore file-system
 * failures, and Load also ignores JSON errors, so neither stops the program.
 */
using System.IO;
using System.Text.Json;
using Goaheadinator.Models;

namespace Goaheadinator.Services;

/// <summary>
/// Keeps the monitor settings and the tracked phrases in a small JSON file between starts.
/// </summary>
public sealed class SettingsStore(string path)
{
    /// <summary>
    /// Beside the installation id that FeedbackService keeps.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GoAheadinator",
        "settings.json");

    /// <summary>
    /// A missing or unreadable file leaves the session's defaults.
    /// </summary>
    public void Load(PresenterSessionState sessionState)
    {
        StoredSettings? stored;
        try
        {
            // A missing file or folder throws FileNotFoundException or DirectoryNotFoundException;
            // both are IOExceptions, so they fall into the catch below.
            stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }

        // A file that holds JSON null, or lacks either section, applies nothing, so settings are
        // never restored without phrases, nor phrases without settings.
        if (stored?.Settings is null || stored.Phrases is null)
        {
            return;
        }

        // The existing Settings object is updated field by field, so only these five values are
        // read back from the file.
        var settings = sessionState.Settings;
        settings.MicrophoneDeviceName = stored.Settings.MicrophoneDeviceName;
        settings.BeepOnDetection = stored.Settings.BeepOnDetection;
        settings.AlwaysOnTop = stored.Settings.AlwaysOnTop;
        settings.BaseConfidenceThreshold = stored.Settings.BaseConfidenceThreshold;
        settings.TouchDisplay = stored.Settings.TouchDisplay;
        // Each phrase is rebuilt through its constructor, so its Id is computed again from Text
        // rather than read from disk, and a stored debounce of 250 comes back as 250 ms.
        sessionState.ReplaceTrackedPhrases(stored.Phrases.Select(phrase => new TrackedPhrase(
            phrase.Text,
            phrase.Category,
            phrase.Enabled,
            phrase.MinimumConfidence,
            phrase.DebounceMilliseconds)));
    }

    public void Save(PresenterSessionState sessionState)
    {
        var stored = new StoredSettings(
            sessionState.Settings,
            sessionState.TrackedPhrases
                .Select(phrase => new StoredPhrase(
                    phrase.Text,
                    phrase.Category,
                    phrase.Enabled,
                    phrase.MinimumConfidence,
                    phrase.Debounce.TotalMilliseconds))
                .ToArray());
        try
        {
            // The folder may not exist before the first save; CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A settings file that cannot be written leaves the program running on what it has.
        }
    }

    private sealed record StoredSettings(MonitorSettings? Settings, StoredPhrase[]? Phrases);

    private sealed record StoredPhrase(
        string Text,
        PhraseCategory Category,
        bool Enabled,
        double MinimumConfidence,
        double DebounceMilliseconds);
}

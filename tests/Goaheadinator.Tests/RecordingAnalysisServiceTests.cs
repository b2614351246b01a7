/*
 * Runs RecordingAnalysisService end to end with FfmpegAudioExtractionService and
 * LocalPhraseRecognitionService. The inputs are a spoken MP3 from TestSpeech.Speak, a text file
 * named .mp3, and a missing path. AnalyzeAsync drains the progress stream into a list, and the
 * service's LastAnalysis is then loaded into a PresenterSessionState to check that counts and
 * rates use the analysed duration. The temporary WAV folder is listed before and after the
 * analysis to check that the run leaves it unchanged.
 */
using Goaheadinator.Models;
using Goaheadinator.Services;
using NAudio.Wave;

namespace Goaheadinator.Tests;

public sealed class RecordingAnalysisServiceTests
{
    /// <summary>
    /// The folder whose contents must be the same before and after an analysis.
    /// </summary>
    private static readonly string TemporaryWaveFolder = Path.Combine(Path.GetTempPath(), "Goaheadinator", "recordings");

    private static RecordingAnalysisService CreateService() =>
        new(new FfmpegAudioExtractionService(), new LocalPhraseRecognitionService());

    private static async Task<List<RecordingAnalysisProgress>> AnalyzeAsync(RecordingAnalysisService service, string path)
    {
        var reports = new List<RecordingAnalysisProgress>();
        // Each request tracks only "go ahead" and passes 0.6 as the third argument.
        await foreach (var report in service.AnalyzeAsync(new RecordingAnalysisRequest(path, ["go ahead"], 0.6), CancellationToken.None))
        {
            reports.Add(report);
        }

        return reports;
    }

    /// <summary>
    /// Gives an empty list when the folder does not exist, so the before and after lists still
    /// compare equal.
    /// </summary>
    private static string[] TemporaryWaves() =>
        Directory.Exists(TemporaryWaveFolder) ? Directory.GetFiles(TemporaryWaveFolder) : [];

    [Fact]
    public async Task AnalyzeAsync_OnACompressedTalk_GivesTheSessionItsLengthAndPhrases()
    {
        var talk = TestSpeech.Speak("So, um, today we look at the numbers. Go ahead and open the file.", ".mp3");
        // The spoken.wav beside the MP3 gives the reference length, and the decoded duration must
        // fall within 0.2 s of it.
        using var spoken = new WaveFileReader(Path.Combine(Path.GetDirectoryName(talk)!, "spoken.wav"));
        var wavesBefore = TemporaryWaves();
        var service = CreateService();

        var reports = await AnalyzeAsync(service, talk);

        Assert.True(reports[0].Percent < 100);
        Assert.Equal(100, reports[^1].Percent);
        Assert.Equal(wavesBefore, TemporaryWaves());
        var analysis = service.LastAnalysis!;
        Assert.Equal(talk, analysis.SourceFilePath);
        Assert.InRange((analysis.Duration - spoken.TotalTime).Duration().TotalSeconds, 0, 0.2);

        var state = new PresenterSessionState();
        state.LoadRecordingAnalysis(analysis);
        Assert.Equal(1, state.GoAheadCount);
        Assert.Contains(analysis.Events, item => item.Phrase == "um");
        Assert.Equal(analysis.Events.Count(item => item.Category == DisfluencyCategory.Filler), state.FillerCount);
        // One go-ahead divided by the duration in minutes, so a 6-second talk would give 10 per
        // minute.
        Assert.Equal(1 / analysis.Duration.TotalMinutes, state.GoAheadsPerMinute, 6);
        Assert.Equal(state.FillerCount / analysis.Duration.TotalMinutes, state.FillersPerMinute, 6);
    }

    [Fact]
    public async Task AnalyzeAsync_OnAFileThatIsNoRecording_ReportsFfmpegsMessage()
    {
        var notes = Path.Combine(Directory.CreateTempSubdirectory("goaheadinator-tests-").FullName, "notes.mp3");
        await File.WriteAllTextAsync(notes, "just some notes");

        var error = await Assert.ThrowsAsync<RecordingAnalysisException>(() => AnalyzeAsync(CreateService(), notes));

        // The message opens with a fixed sentence and also names the file.
        Assert.StartsWith("FFmpeg could not extract audio from this recording.", error.Message);
        Assert.Contains("notes.mp3", error.Message);
    }

    [Fact]
    public async Task AnalyzeAsync_OnAMissingFile_ThrowsRecordingAnalysisException()
    {
        var error = await Assert.ThrowsAsync<RecordingAnalysisException>(
            () => AnalyzeAsync(CreateService(), Path.Combine(Path.GetTempPath(), "no-such-talk.mp4")));

        Assert.Equal("The selected recording could not be found.", error.Message);
    }
}

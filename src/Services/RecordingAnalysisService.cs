using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Goaheadinator.Models;
using NAudio.Wave;

namespace Goaheadinator.Services;

/// <summary>
/// Extracts a recording's audio to a temporary wave file, scans it for the tracked phrases and
/// keeps the result in LastAnalysis, yielding each stage's progress on the way.
/// </summary>
public sealed class RecordingAnalysisService(
    IAudioExtractionService audioExtractionService,
    ILocalPhraseRecognitionService phraseRecognitionService) : IRecordingAnalysisService
{
    public SessionAnalysis? LastAnalysis { get; private set; }

    public async IAsyncEnumerable<RecordingAnalysisProgress> AnalyzeAsync(
        RecordingAnalysisRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        yield return new RecordingAnalysisProgress("Extracting audio", 5, "Converting the recording with FFmpeg");
        var waveFilePath = await audioExtractionService
            .ExtractToWaveAsync(request.SourceFilePath, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            TimeSpan duration;
            using (var reader = new WaveFileReader(waveFilePath))
            {
                duration = reader.TotalTime;
            }

            // The recognizer's reports are passed on while it runs; its end ends them.
            var reports = Channel.CreateUnbounded<RecordingAnalysisProgress>();
            var detection = phraseRecognitionService.DetectPhrasesAsync(
                waveFilePath,
                request.TrackedPhrases,
                request.ConfidenceThreshold,
                new ChannelProgress(reports.Writer),
                cancellationToken);
            _ = detection.ContinueWith(_ => reports.Writer.Complete(), TaskScheduler.Default);

            await foreach (var report in reports.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                yield return report;
            }

            var events = await detection.ConfigureAwait(false);
            LastAnalysis = new SessionAnalysis(request.SourceFilePath, duration, events);
        }
        finally
        {
            File.Delete(waveFilePath);
        }

        yield return new RecordingAnalysisProgress("Done", 100, $"{LastAnalysis.Events.Count} tracked phrases found");
    }

    private sealed class ChannelProgress(ChannelWriter<RecordingAnalysisProgress> writer)
        : IProgress<RecordingAnalysisProgress>
    {
        public void Report(RecordingAnalysisProgress value) => writer.TryWrite(value);
    }
}

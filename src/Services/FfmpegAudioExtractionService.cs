/*
 * Converts a recording into a 16 kHz, mono, 16-bit PCM WAV file by running FFmpeg, and returns the
 * path of the new file in a temp folder. It first locates the FFmpeg executable, then starts it
 * with redirected output so its messages can be captured, and waits for it with cancellation
 * support. A nonzero exit, missing output or unexpected error is reported as a
 * RecordingAnalysisException; cancellation kills the process tree and is rethrown. In each of
 * these cases any partial output file is deleted, while on success the caller receives the file
 * and is left to remove it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Goaheadinator.Services;

public sealed class FfmpegAudioExtractionService : IAudioExtractionService
{
    public async Task<string> ExtractToWaveAsync(string sourceFilePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new RecordingAnalysisException("The selected recording could not be found.");
        }

        // Runs before the try, so a missing FFmpeg surfaces as its own RecordingAnalysisException
        // before any output path exists.
        var ffmpegPath = ResolveFfmpegPath();
        var tempDirectory = Path.Combine(Path.GetTempPath(), "Goaheadinator", "recordings");
        Directory.CreateDirectory(tempDirectory);
        // A fresh GUID name on each call keeps concurrent extractions from writing to the same
        // file.
        var outputPath = Path.Combine(tempDirectory, $"{Guid.NewGuid():N}.wav");
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // ArgumentList passes each item as a separate argument, so paths with spaces need no
        // quoting. -y overwrites without prompting and -vn drops video; pcm_s16le with -ac 1 and
        // -ar 16000 gives 16-bit mono samples at 16,000 Hz.
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(sourceFilePath);
        startInfo.ArgumentList.Add("-vn");
        startInfo.ArgumentList.Add("-acodec");
        startInfo.ArgumentList.Add("pcm_s16le");
        startInfo.ArgumentList.Add("-ac");
        startInfo.ArgumentList.Add("1");
        startInfo.ArgumentList.Add("-ar");
        startInfo.ArgumentList.Add("16000");
        startInfo.ArgumentList.Add(outputPath);

        using var process = new Process { StartInfo = startInfo };
        try
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    stdout.AppendLine(e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    stderr.AppendLine(e.Data);
                }
            };

            if (!process.Start())
            {
                throw new RecordingAnalysisException("Goaheadinator could not start FFmpeg.");
            }

            // Both pipes are drained asynchronously while waiting, so FFmpeg cannot stall on a
            // full output buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            // On a nonzero exit the partial file is removed, and the last lines of FFmpeg's output
            // are appended below the message.
            if (process.ExitCode != 0)
            {
                TryDelete(outputPath);
                var details = GetRelevantError(stderr.ToString(), stdout.ToString());
                throw new RecordingAnalysisException($"FFmpeg could not extract audio from this recording.{Environment.NewLine}{Environment.NewLine}{details}");
            }

            if (!File.Exists(outputPath))
            {
                throw new RecordingAnalysisException("FFmpeg finished without creating the normalized audio file.");
            }

            return outputPath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills FFmpeg and any child processes, removes the partial file, and
            // rethrows unchanged so callers see a cancellation rather than a failure.
            TryKill(process);
            TryDelete(outputPath);
            throw;
        }
        catch (Exception exception) when (exception is not RecordingAnalysisException)
        {
            // The filter lets this method's own RecordingAnalysisException pass through unwrapped.
            // Anything else, such as a failure to launch the executable, is wrapped with the
            // original as the inner exception.
            TryDelete(outputPath);
            throw new RecordingAnalysisException("Goaheadinator could not convert this recording to audio.", exception);
        }
    }

    /// <summary>
    /// The search order is ffmpeg.exe beside the application, then tools\ffmpeg\ffmpeg.exe under
    /// it, then each PATH directory in order, trimmed, with empty entries skipped; the first file
    /// that exists is used.
    /// </summary>
    private static string ResolveFfmpegPath()
    {
        var baseDirectory = AppContext.BaseDirectory;
        foreach (var relativePath in new[] { "ffmpeg.exe", @"tools\ffmpeg\ffmpeg.exe" })
        {
            var candidate = Path.Combine(baseDirectory, relativePath);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(pathVariable))
        {
            foreach (var directory in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(directory.Trim(), "ffmpeg.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        throw new RecordingAnalysisException("FFmpeg is required to analyze recordings. Install FFmpeg and add it to PATH, or place ffmpeg.exe beside GoAheadinator.exe or under tools\\ffmpeg\\ffmpeg.exe.");
    }

    private static string GetRelevantError(string stderr, string stdout)
    {
        var lines = (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr)
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .TakeLast(8)
            .ToArray();

        return lines.Length == 0 ? "No FFmpeg error details were returned." : string.Join(Environment.NewLine, lines);
    }

    private static void TryKill(Process process)
    {
        try
        {
            // InvalidOperationException, raised for example when no process was ever started, is
            // ignored so that cleanup continues.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // IO and permission errors are swallowed so that a failed cleanup never replaces the
            // error being reported.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

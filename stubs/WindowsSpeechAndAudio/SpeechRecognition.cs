// Stand-in for System.Speech's recognizer (Windows speech recognition), compiled only into
// non-Windows builds. It holds just the members the project calls, and does the recognition by
// handing the audio to Debian's pocketsphinx (pocketsphinx_continuous) in keyword-spotting mode
// over the loaded grammars' phrases.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;

namespace System.Speech.Recognition;

public enum RecognizeMode
{
    Single,
    Multiple
}

public sealed class Choices(params string[] phrases)
{
    internal IReadOnlyList<string> Phrases { get; } = phrases;
}

public sealed class GrammarBuilder
{
    private readonly List<string> _phrases = [];

    /// <summary>
    /// Culture is only stored here and is never compared with the recognizer's, unlike
    /// System.Speech, which refuses to load a grammar whose culture differs from the recognizer's.
    /// </summary>
    public CultureInfo? Culture { get; set; }

    internal IReadOnlyList<string> Phrases => _phrases;

    public void Append(Choices alternateChoices) => _phrases.AddRange(alternateChoices.Phrases);
}

public sealed class Grammar(GrammarBuilder builder)
{
    public string? Name { get; set; }

    internal IReadOnlyList<string> Phrases { get; } = [.. builder.Phrases];
}

/// <summary>
/// This is fixed to en-US whatever model is installed, whereas System.Speech reports the culture of
/// the recognizer in use.
/// </summary>
public sealed class RecognizerInfo
{
    /// <summary>
    /// The culture of pocketsphinx's default model, en-us.
    /// </summary>
    public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("en-US");
}

public sealed class RecognizedAudio(TimeSpan audioPosition, TimeSpan duration)
{
    public TimeSpan AudioPosition { get; } = audioPosition;

    public TimeSpan Duration { get; } = duration;
}

public sealed class RecognitionResult(string text, double confidence, RecognizedAudio audio)
{
    public string Text { get; } = text;

    public double Confidence { get; } = confidence;

    public RecognizedAudio Audio { get; } = audio;
}

public sealed class SpeechRecognizedEventArgs(RecognitionResult result) : EventArgs
{
    public RecognitionResult Result { get; } = result;
}

public sealed class AudioLevelUpdatedEventArgs(int audioLevel) : EventArgs
{
    public int AudioLevel { get; } = audioLevel;
}

public sealed class RecognizeCompletedEventArgs(Exception? error, bool cancelled)
    : AsyncCompletedEventArgs(error, cancelled, null);

public sealed class SpeechRecognitionEngine : IDisposable
{
    private const string KeywordThreshold = "/1e+5/";
    private const int StreamChunkBytes = 3200;
    private readonly List<Grammar> _grammars = [];
    // Events are raised one at a time, as from a single recognizer thread.
    private readonly object _eventLock = new();
    private string? _waveFilePath;
    private Stream? _audioStream;
    private Process? _process;
    private volatile bool _cancelled;

    public event EventHandler<SpeechRecognizedEventArgs>? SpeechRecognized;

    public event EventHandler<RecognizeCompletedEventArgs>? RecognizeCompleted;

    public event EventHandler<AudioLevelUpdatedEventArgs>? AudioLevelUpdated;

    public RecognizerInfo RecognizerInfo { get; } = new();

    /// <summary>
    /// A grammar loaded or unloaded while recognition runs takes effect only at the next
    /// RecognizeAsync, because the keyword file is written when recognition starts; System.Speech
    /// applies such changes to the running recognition.
    /// </summary>
    public void LoadGrammar(Grammar grammar) => _grammars.Add(grammar);

    public void UnloadAllGrammars() => _grammars.Clear();

    public void SetInputToWaveFile(string path)
    {
        _waveFilePath = path;
        _audioStream = null;
    }

    /// <summary>
    /// The format is ignored and the stream is always passed on as raw PCM, whereas System.Speech
    /// decodes the stream by the format it is given.
    /// </summary>
    public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
    {
        _audioStream = audioSource;
        _waveFilePath = null;
    }

    /// <summary>
    /// The mode is ignored: recognition always runs as with Multiple until the input ends or is
    /// cancelled, whereas System.Speech stops after the first result in Single mode.
    /// </summary>
    public void RecognizeAsync(RecognizeMode mode)
    {
        if (_process is not null)
        {
            throw new InvalidOperationException("Recognition is already running.");
        }

        // pocketsphinx takes lower-case phrases only; each hit is given back in the grammar's
        // own spelling.
        var spellings = _grammars
            .SelectMany(grammar => grammar.Phrases)
            .GroupBy(phrase => string.Join(' ', phrase.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .ToDictionary(group => group.Key, group => group.First());
        var audioStream = _audioStream;
        if (spellings.Count == 0 || (_waveFilePath is null && audioStream is null))
        {
            throw new InvalidOperationException("A grammar and an input must be set before recognition starts.");
        }

        var keywordFile = Path.GetTempFileName();
        File.WriteAllLines(keywordFile, spellings.Keys.Select(phrase => $"{phrase} {KeywordThreshold}"));
        var startInfo = new ProcessStartInfo("pocketsphinx_continuous")
        {
            RedirectStandardInput = audioStream is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // A name that does not end in .wav is read as raw PCM, as the stream is piped in.
        foreach (var argument in new[] { "-infile", _waveFilePath ?? "/dev/stdin", "-kws", keywordFile, "-time", "yes" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo)!;
        }
        catch (Win32Exception ex)
        {
            File.Delete(keywordFile);
            throw new InvalidOperationException("pocketsphinx_continuous could not be started. Install Debian's pocketsphinx and pocketsphinx-en-us.", ex);
        }

        _process = process;
        // The log is drained so pocketsphinx never blocks on it; its last line explains a failure.
        var lastLogLine = string.Empty;
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                lastLogLine = e.Data;
            }
        };
        process.BeginErrorReadLine();

        if (audioStream is not null)
        {
            var input = process.StandardInput.BaseStream;
            new Thread(() => PumpAudio(audioStream, input)) { IsBackground = true }.Start();
        }

        Task.Run(() => ReadResults(process, spellings, keywordFile, () => lastLogLine));
    }

    public void RecognizeAsyncCancel()
    {
        _cancelled = true;
        try
        {
            _process?.Kill();
        }
        catch (InvalidOperationException)
        {
            // The process has already ended.
        }
    }

    /// <summary>
    /// Never waits on the input stream: the pump thread ends by itself once its stream ends, and
    /// the reader of the results releases the process.
    /// </summary>
    public void Dispose() => RecognizeAsyncCancel();

    private void PumpAudio(Stream source, Stream input)
    {
        var buffer = new byte[StreamChunkBytes];
        try
        {
            int read;
            while (!_cancelled && (read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                input.Write(buffer, 0, read);
                input.Flush();
                var peak = 0;
                for (var offset = 0; offset + 1 < read; offset += 2)
                {
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, offset)));
                }

                Raise(AudioLevelUpdated, new AudioLevelUpdatedEventArgs(peak * 100 / 32768));
            }

            // The end of the stream is the end of the input.
            input.Close();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // pocketsphinx has ended, so nothing more is read.
        }
    }

    private void ReadResults(
        Process process,
        Dictionary<string, string> spellings,
        string keywordFile,
        Func<string> lastLogLine)
    {
        Exception? error = null;
        try
        {
            // Each stretch of speech gives a line of its hits, then one "phrase start end
            // score" line a hit, latest first.
            var batch = new List<RecognitionResult>();
            var expectedHits = 0;
            while (process.StandardOutput.ReadLine() is { } line)
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 4 && TryParseNumber(fields[^3], out var start) &&
                    TryParseNumber(fields[^2], out var end) && TryParseNumber(fields[^1], out var score))
                {
                    var phrase = string.Join(' ', fields[..^3]);
                    batch.Add(new RecognitionResult(
                        spellings.GetValueOrDefault(phrase, phrase),
                        score,
                        new RecognizedAudio(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end - start))));
                }
                else if (fields.Length > 0)
                {
                    RaiseInAudioOrder(batch);
                    expectedHits = line.Split("  ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
                }

                if (batch.Count >= expectedHits)
                {
                    RaiseInAudioOrder(batch);
                }
            }

            RaiseInAudioOrder(batch);
            process.WaitForExit();
            if (!_cancelled && process.ExitCode != 0)
            {
                error = new InvalidOperationException($"pocketsphinx_continuous failed with exit code {process.ExitCode}: {lastLogLine()}");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            error = _cancelled ? null : ex;
        }
        finally
        {
            File.Delete(keywordFile);
            process.Dispose();
        }

        Raise(RecognizeCompleted, new RecognizeCompletedEventArgs(error, _cancelled));
    }

    private void RaiseInAudioOrder(List<RecognitionResult> batch)
    {
        foreach (var result in batch.OrderBy(item => item.Audio.AudioPosition))
        {
            if (!_cancelled)
            {
                Raise(SpeechRecognized, new SpeechRecognizedEventArgs(result));
            }
        }

        batch.Clear();
    }

    private void Raise<T>(EventHandler<T>? handler, T args)
    {
        lock (_eventLock)
        {
            handler?.Invoke(this, args);
        }
    }

    private static bool TryParseNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

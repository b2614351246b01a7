using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Speech.AudioFormat;
using NAudio.Wave;

namespace Goaheadinator.Services;

/// <summary>
/// Captures one microphone as 16 kHz, 16-bit mono PCM and hands it on through Stream, which the
/// speech engine reads continuously: a read waits for audio and returns 0 only after Dispose.
/// </summary>
public sealed class SharedMicrophoneInput : IDisposable
{
    private const int SampleRate = 16000;
    private readonly WaveInEvent _waveIn;
    // No writer pause: capture must never block on a slow reader.
    private readonly Pipe _pipe = new(new PipeOptions(pauseWriterThreshold: 0, resumeWriterThreshold: 0));
    private readonly object _syncRoot = new();
    private bool _disposed;

    public SharedMicrophoneInput(string? deviceName)
    {
        // An unknown or null name falls back to device -1, the system default.
        var devices = AudioInputDeviceCatalog.GetInputDevices().ToList();
        _waveIn = new WaveInEvent
        {
            DeviceNumber = deviceName is null ? -1 : devices.IndexOf(deviceName),
            WaveFormat = new WaveFormat(SampleRate, 16, 1)
        };
        _waveIn.DataAvailable += WaveIn_DataAvailable;
        Stream = _pipe.Reader.AsStream();
    }

    public event EventHandler<MicrophoneLevelChangedEventArgs>? AudioLevelChanged;

    public Stream Stream { get; }

    public SpeechAudioFormatInfo SpeechFormat { get; } =
        new(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono);

    public void Start() => _waveIn.StartRecording();

    public void Stop() => _waveIn.StopRecording();

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            // Completing the writer ends the stream, so a pending read returns 0.
            _disposed = true;
            _pipe.Writer.Complete();
        }

        _waveIn.DataAvailable -= WaveIn_DataAvailable;
        _waveIn.Dispose();
    }

    private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_syncRoot)
        {
            // A buffer can still arrive from the capture thread after Dispose.
            if (_disposed)
            {
                return;
            }

            _pipe.Writer.Write(e.Buffer.AsSpan(0, e.BytesRecorded));
            _pipe.Writer.FlushAsync().AsTask().Wait();
        }

        // The level is the buffer's peak sample as a share of full scale, 0 to 1.
        var peak = 0;
        for (var offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
        {
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(e.Buffer, offset)));
        }

        AudioLevelChanged?.Invoke(this, new MicrophoneLevelChangedEventArgs(peak / 32768d));
    }
}

public sealed class MicrophoneLevelChangedEventArgs(double level) : EventArgs
{
    public double Level { get; } = level;
}

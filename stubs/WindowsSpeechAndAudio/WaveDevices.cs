// Stand-in for NAudio.WinMM's winmm.dll audio devices, compiled only into non-Windows builds,
// with the members the project calls. The microphone plays the 16 kHz mono WAV file named by
// GOAHEADINATOR_STUB_MICROPHONE_WAV in real time, then silence; the speaker writes what it plays
// to the WAV file named by GOAHEADINATOR_STUB_SPEAKER_WAV.
using System.Diagnostics;

namespace NAudio.Wave;

public sealed class WaveInCapabilities(string productName)
{
    public string ProductName { get; } = productName;
}

public sealed class WaveInEvent : IDisposable
{
    private const string MicrophoneWaveVariable = "GOAHEADINATOR_STUB_MICROPHONE_WAV";
    private const int BufferMilliseconds = 100;
    private volatile bool _recording;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    /// <summary>
    /// One device: the stand-in microphone.
    /// </summary>
    public static int DeviceCount => 1;

    public int DeviceNumber { get; set; } = -1;

    public WaveFormat WaveFormat { get; set; } = new(16000, 16, 1);

    public static WaveInCapabilities GetCapabilities(int devNumber) => new("Stand-in microphone");

    public void StartRecording()
    {
        if (_recording)
        {
            throw new InvalidOperationException("Already recording.");
        }

        _recording = true;
        new Thread(Capture) { IsBackground = true }.Start();
    }

    public void StopRecording() => _recording = false;

    public void Dispose() => StopRecording();

    private void Capture()
    {
        var path = Environment.GetEnvironmentVariable(MicrophoneWaveVariable);
        using var reader = string.IsNullOrEmpty(path) ? null : new WaveFileReader(path);
        var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
        var clock = Stopwatch.StartNew();
        for (var sent = 1; _recording; sent++)
        {
            var read = reader?.Read(buffer, 0, buffer.Length) ?? 0;
            Array.Clear(buffer, read, buffer.Length - read);
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            // Paced in real time: buffer n is due n buffer lengths after the start.
            var wait = TimeSpan.FromMilliseconds(sent * BufferMilliseconds) - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
        }
    }
}

public sealed class WaveOutEvent : IDisposable
{
    private const string SpeakerWaveVariable = "GOAHEADINATOR_STUB_SPEAKER_WAV";
    private IWaveProvider? _waveProvider;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public int DesiredLatency { get; set; }

    public void Init(IWaveProvider waveProvider) => _waveProvider = waveProvider;

    /// <summary>
    /// Reads the whole provider at once, then raises PlaybackStopped.
    /// </summary>
    public void Play()
    {
        var provider = _waveProvider ?? throw new InvalidOperationException("Init must be called before Play.");
        var path = Environment.GetEnvironmentVariable(SpeakerWaveVariable);
        using (var writer = string.IsNullOrEmpty(path) ? null : new WaveFileWriter(path, provider.WaveFormat))
        {
            var buffer = new byte[provider.WaveFormat.AverageBytesPerSecond];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                writer?.Write(buffer, 0, read);
            }
        }

        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
    }
}

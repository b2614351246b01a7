// Stand-in for System.Speech.AudioFormat (Windows speech recognition), compiled only into
// non-Windows builds, with the members the project calls.
namespace System.Speech.AudioFormat;

public enum AudioBitsPerSample
{
    Eight = 8,
    Sixteen = 16
}

public enum AudioChannel
{
    Mono = 1,
    Stereo = 2
}

/// <summary>
/// The recognizer stand-in reads a stream as raw 16 kHz, 16-bit mono PCM, the format its callers
/// give here.
/// </summary>
public sealed class SpeechAudioFormatInfo
{
    public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
    {
    }
}

/*
 * Checks that EcgBeepPlayer sends its tone to the speaker. GOAHEADINATOR_STUB_SPEAKER_WAV points
 * the speaker at a temporary WAV file, Play writes everything the player provides into that file,
 * and the test then measures the file's format, length and peak level.
 */
using Goaheadinator.Services;
using NAudio.Wave;

namespace Goaheadinator.Tests;

[Collection(TestSpeech.EnvironmentVariables)]
public sealed class EcgBeepPlayerTests
{
    [Fact]
    public void Play_SendsTheToneToTheSpeaker()
    {
        var speaker = Path.Combine(Directory.CreateTempSubdirectory("goaheadinator-tests-").FullName, "speaker.wav");
        Environment.SetEnvironmentVariable("GOAHEADINATOR_STUB_SPEAKER_WAV", speaker);
        try
        {
            using (var player = new EcgBeepPlayer())
            {
                player.Play();
            }

            using var reader = new WaveFileReader(speaker);
            var samples = new byte[reader.Length];
            reader.ReadExactly(samples);
            // Reads each pair of bytes as one 16-bit sample and keeps the largest absolute value.
            var peak = Enumerable.Range(0, samples.Length / 2).Max(index => Math.Abs((int)BitConverter.ToInt16(samples, index * 2)));

            Assert.Equal(44100, reader.WaveFormat.SampleRate);
            // 3528 samples at 44100 Hz is 80 ms of tone.
            Assert.Equal(3528, reader.SampleCount);
            // The peak divided by full scale (32767) must lie between 0.65 and 0.71.
            Assert.InRange(peak / 32767d, 0.65, 0.71);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOAHEADINATOR_STUB_SPEAKER_WAV", null);
        }
    }
}

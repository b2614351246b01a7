using System.Diagnostics;

namespace Goaheadinator.Tests;

/// <summary>
/// Makes test talks with flite and ffmpeg, and names the collection of the tests that set
/// environment variables, so they never overlap.
/// </summary>
[CollectionDefinition(EnvironmentVariables)]
public sealed class TestSpeech
{
    public const string EnvironmentVariables = "Environment variables";

    /// <summary>
    /// Speaks the text with flite's clear voice and converts it with ffmpeg to a 16 kHz mono file
    /// whose format follows the extension.
    /// </summary>
    public static string Speak(string text, string extension = ".wav")
    {
        var directory = Directory.CreateTempSubdirectory("goaheadinator-tests-").FullName;
        var spoken = Path.Combine(directory, "spoken.wav");
        Run("flite", "-voice", "slt", "-t", text, "-o", spoken);
        var talk = Path.Combine(directory, "talk" + extension);
        Run("ffmpeg", "-loglevel", "error", "-y", "-i", spoken, "-ac", "1", "-ar", "16000", talk);
        return talk;
    }

    private static void Run(string fileName, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardError = true })!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{fileName} failed: {errors}");
    }
}

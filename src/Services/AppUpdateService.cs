using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace Goaheadinator.Services;

public static class AppUpdateService
{
    public const string UpdateServiceUrlEnvironmentVariable = "GOAHEADINATOR_UPDATE_SERVICE_URL";

    private const string DefaultProductionServiceBaseUrl = "https://updates.example";

    /// <summary>
    /// The build's Version as major.minor.patch, e.g. "1.0.0".
    /// </summary>
    public static string DisplayVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Asks the update service for its newest version; null when it has none or none newer than
    /// DisplayVersion. A service that cannot be reached or answers an error throws.
    /// </summary>
    public static async Task<AvailableUpdate?> CheckForUpdateAsync()
    {
        var serviceBaseUrl = FeedbackService.ResolveServiceBaseUrl(UpdateServiceUrlEnvironmentVariable, DefaultProductionServiceBaseUrl);
        using var client = new HttpClient();
        using var response = await client.GetAsync($"{serviceBaseUrl}/api/updates/latest");
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var latest = await response.Content.ReadFromJsonAsync<AvailableUpdate>();
        return latest is not null &&
            Version.TryParse(latest.Version, out var latestVersion) &&
            latestVersion > Version.Parse(DisplayVersion)
            ? latest
            : null;
    }

    /// <summary>
    /// Downloads the update's installer into a new temporary folder under its own file name,
    /// reporting percent done, and returns its path.
    /// </summary>
    public static async Task<string> DownloadAsync(AvailableUpdate update, IProgress<int> progress)
    {
        using var client = new HttpClient();
        using var response = await client.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var path = Path.Combine(
            Directory.CreateTempSubdirectory("goaheadinator-update-").FullName,
            Path.GetFileName(update.DownloadUrl.LocalPath));
        var length = response.Content.Headers.ContentLength;
        await using var download = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await download.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            if (length > 0)
            {
                progress.Report((int)(received * 100 / length.Value));
            }
        }

        // Reported once more at the end, for a download whose length was not given.
        progress.Report(100);
        return path;
    }

    public static void StartInstaller(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }
}

/// <summary>
/// The update service's answer: its newest version and where that version's installer downloads.
/// </summary>
public sealed record AvailableUpdate(string Version, Uri DownloadUrl);

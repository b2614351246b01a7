/*
 * Tests update checking and installer download against an HttpListener on a free loopback port.
 * The listener answers "/api/updates/latest" with a JSON version and download URL, and it answers
 * every other path with the installer bytes. AppUpdateService finds that server through an
 * environment variable that is set only while each test runs and is cleared in a finally block.
 * The class belongs to the TestSpeech.EnvironmentVariables collection, so xUnit runs it one at a
 * time with the other classes there that set process-wide variables.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

[Collection(TestSpeech.EnvironmentVariables)]
public sealed class AppUpdateServiceTests
{
    /// <summary>
    /// Keeps every reported percentage in arrival order, so the test can check that the reports
    /// only rise and that they end at 100.
    /// </summary>
    private sealed class ProgressReports : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    /// <summary>
    /// Runs the test with AppUpdateService pointed at an update service on 127.0.0.1 whose newest
    /// version is the given one, with the given installer.
    /// </summary>
    private static async Task WithUpdateServiceAsync(string version, byte[] installer, Func<Task> test)
    {
        var baseUrl = $"http://127.0.0.1:{FeedbackServiceTests.FreePort()}";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Any path other than the latest-version endpoint gets the installer bytes, and
                // this includes the downloadUrl that the endpoint advertises.
                var body = context.Request.Url!.AbsolutePath == "/api/updates/latest"
                    ? JsonSerializer.SerializeToUtf8Bytes(new { version, downloadUrl = $"{baseUrl}/downloads/Goaheadinator-{version}-setup.exe" })
                    : installer;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        Environment.SetEnvironmentVariable(AppUpdateService.UpdateServiceUrlEnvironmentVariable, baseUrl + "/");
        try
        {
            await test();
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppUpdateService.UpdateServiceUrlEnvironmentVariable, null);
        }
    }

    [Fact]
    public async Task ANewerVersionIsFoundAndItsInstallerDownloadsWithProgress()
    {
        var current = Version.Parse(AppUpdateService.DisplayVersion);
        // Adds one to the minor part of DisplayVersion and zeroes the build, for example 1.4.2
        // becomes 1.5.0, which the service must treat as newer.
        var newer = new Version(current.Major, current.Minor + 1, 0).ToString();
        var installer = RandomNumberGenerator.GetBytes(300_000);

        await WithUpdateServiceAsync(newer, installer, async () =>
        {
            var update = await AppUpdateService.CheckForUpdateAsync();
            var reports = new ProgressReports();
            var path = await AppUpdateService.DownloadAsync(update!, reports);

            Assert.Equal(newer, update!.Version);
            Assert.Equal($"Goaheadinator-{newer}-setup.exe", Path.GetFileName(path));
            Assert.Equal(installer, File.ReadAllBytes(path));
            // Sorting the reports must leave the sequence unchanged, so progress never goes
            // backwards.
            Assert.Equal(reports.Order(), reports);
            Assert.Equal(100, reports[^1]);
        });
    }

    [Fact]
    public async Task CheckForUpdateAsync_OffersNothingThatIsNotNewer()
    {
        // Offering the running version itself must give null, because an equal version is not
        // newer.
        await WithUpdateServiceAsync(AppUpdateService.DisplayVersion, [1], async () =>
            Assert.Null(await AppUpdateService.CheckForUpdateAsync()));
    }
}

/*
 * Sends user feedback to a remote service as a multipart POST to /api/feedback, authenticated with
 * a bearer key. The constructor fixes the service address and the key once, taking each from an
 * environment variable when one is set; the key can also come from assembly metadata, and without
 * a key no request is made. SendAsync checks the screenshot, adds app, version, installation and
 * platform fields, and turns expected failures into a FeedbackSendResult with a user-facing
 * message instead of an exception. The installation identifier is kept in a file under local
 * application data, so repeated reports from one profile share it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Goaheadinator.Services;

public sealed class FeedbackService
{
    public const string FeedbackApiKeyEnvironmentVariable = "GOAHEADINATOR_FEEDBACK_API_KEY";
    public const string FeedbackServiceUrlEnvironmentVariable = "GOAHEADINATOR_FEEDBACK_SERVICE_URL";

    private const string FeedbackApiKeyMetadataKey = "GoAheadinatorFeedbackApiKey";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, the limit named in the size error message.
    /// </summary>
    private const long MaxScreenshotBytes = 5 * 1024 * 1024;
    private const string DefaultDevelopmentServiceBaseUrl = "http://localhost:5173";
    private const string DefaultProductionServiceBaseUrl = "https://feedback.example";
    private readonly string _serviceBaseUrl;
    private readonly string _apiKey;

    public FeedbackService()
    {
        _serviceBaseUrl = ResolveServiceBaseUrl(FeedbackServiceUrlEnvironmentVariable, DefaultProductionServiceBaseUrl);
        _apiKey = ResolveApiKey();
    }

    /// <summary>
    /// False when neither the environment variable nor the assembly metadata supplied a key;
    /// SendAsync then returns a failure without contacting the service.
    /// </summary>
    public bool CanSendFeedback => !string.IsNullOrWhiteSpace(_apiKey);

    public async Task<FeedbackSendResult> SendAsync(FeedbackRequest request)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            return new FeedbackSendResult(false, "Feedback is not configured in this build.");
        }

        // The screenshot is checked before any request is built, so a missing or oversized file
        // fails without network traffic.
        if (!string.IsNullOrEmpty(request.ScreenshotPath))
        {
            var screenshotFile = new FileInfo(request.ScreenshotPath);
            if (!screenshotFile.Exists)
            {
                return new FeedbackSendResult(false, "The screenshot file could not be found.");
            }

            if (screenshotFile.Length > MaxScreenshotBytes)
            {
                return new FeedbackSendResult(false, "Screenshot must be 5 MB or smaller.");
            }
        }

        using var client = new HttpClient();
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent("Goaheadinator"), "appName");
        content.Add(new StringContent(AppUpdateService.DisplayVersion), "appVersion");
        content.Add(new StringContent(request.FeedbackType), "feedbackType");
        content.Add(new StringContent(request.Message), "message");
        // A null email is sent as an empty field, so the form always carries the same set of
        // parts.
        content.Add(new StringContent(request.Email ?? string.Empty), "email");
        // This is empty when the identifier file could not be read or written, and the request is
        // still sent.
        content.Add(new StringContent(GetInstallationId()), "installationId");
        content.Add(new StringContent(GetPlatformDescription()), "platform");

        if (!string.IsNullOrEmpty(request.ScreenshotPath))
        {
            // Read outside the try below, so file errors here reach the caller instead of becoming
            // a result.
            var screenshotBytes = await File.ReadAllBytesAsync(request.ScreenshotPath);
            var screenshotContent = new ByteArrayContent(screenshotBytes);
            screenshotContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(request.ScreenshotPath));
            content.Add(screenshotContent, "screenshot", Path.GetFileName(request.ScreenshotPath));
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_serviceBaseUrl}/api/feedback")
        {
            Content = content
        };
        // The key resolved in the constructor is sent as a bearer token on every request.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        try
        {
            using var response = await client.SendAsync(httpRequest);
            // The body is read before the status is checked, so both success and failure can show
            // the server's own text.
            var message = await ReadResponseMessageAsync(response);
            if (response.IsSuccessStatusCode)
            {
                return new FeedbackSendResult(true, string.IsNullOrWhiteSpace(message) ? "Feedback sent." : message);
            }

            // Status 429 always gets a fixed message, and any text the server returned is ignored.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new FeedbackSendResult(false, "Feedback is being sent too often. Try again later.");
            }

            return new FeedbackSendResult(false, string.IsNullOrWhiteSpace(message)
                ? "Feedback could not be sent."
                : message);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException becomes a result here; other exceptions from sending, such
            // as the cancellation raised by a timeout, reach the caller.
            return new FeedbackSendResult(false, "Feedback could not be sent. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Pulls a display message from a JSON body, preferring a string "message" property over a
    /// string "detail" one, so {"detail":"Too long"} yields "Too long". Non-string values, a root
    /// that is not an object, or a body that is not JSON all give an empty string, which callers
    /// replace with their own text.
    /// </summary>
    private static async Task<string> ReadResponseMessageAsync(HttpResponseMessage response)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            if (document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? string.Empty;
            }

            if (document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // Ignore malformed response bodies and use the caller's fallback message.
        }

        return string.Empty;
    }

    /// <summary>
    /// The service address set in the environment variable, else the production address; the
    /// update service's address is found the same way.
    /// </summary>
    internal static string ResolveServiceBaseUrl(string environmentVariable, string productionUrl)
    {
        var configuredUrl = Environment.GetEnvironmentVariable(environmentVariable);
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            // Whitespace-only values count as unset. Trailing slashes are trimmed from a
            // configured value so that appending "/api/feedback" does not produce a double slash.
            return configuredUrl.TrimEnd('/');
        }

        return productionUrl;
    }

    /// <summary>
    /// Checks the environment variable first, then the first AssemblyMetadataAttribute whose key
    /// matches; returns an empty string when neither has a non-blank value.
    /// </summary>
    private static string ResolveApiKey()
    {
        var environmentApiKey = Environment.GetEnvironmentVariable(FeedbackApiKeyEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentApiKey))
        {
            return environmentApiKey;
        }

        var assemblyApiKey = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == FeedbackApiKeyMetadataKey)
            ?.Value;

        return string.IsNullOrWhiteSpace(assemblyApiKey) ? string.Empty : assemblyApiKey;
    }

    /// <summary>
    /// Keeps one identifier per user profile in installation.id under the GoAheadinator folder of
    /// local application data. Existing content is reused if it parses as a GUID; anything else is
    /// overwritten with a new GUID in "N" form (32 hex digits, no hyphens). Any failure yields an
    /// empty string rather than an exception.
    /// </summary>
    private static string GetInstallationId()
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoAheadinator");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "installation.id");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            var value = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, value);
            return value;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string GetPlatformDescription()
    {
        // The OS description followed by the process architecture, for example "<os description>;
        // X64".
        return $"{RuntimeInformation.OSDescription}; {RuntimeInformation.ProcessArchitecture}";
    }

    /// <summary>
    /// Chooses the screenshot's media type from its extension, ignoring case. .jpg or .jpeg give
    /// image/jpeg and .webp gives image/webp; any other extension, or none, falls back to
    /// image/png, so "shot.JPG" is sent as image/jpeg.
    /// </summary>
    private static string GetContentType(string path)
    {
        var extension = Path.GetExtension(path);
        if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            return "image/jpeg";
        }

        return string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase)
            ? "image/webp"
            : "image/png";
    }
}

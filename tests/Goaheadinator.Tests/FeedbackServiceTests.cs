/*
 * Exercises FeedbackService against an HttpListener on a free loopback port that handles a single
 * request. The listener records that request's Authorization header and multipart form fields,
 * then answers with a chosen status and body. The URL and API key variables are cleared before the
 * service sends, yet the request still arrives, so the service must read both when it is
 * constructed. Each test checks the returned result and whether any request reached the listener
 * at all.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Goaheadinator.Services;

namespace Goaheadinator.Tests;

[Collection(TestSpeech.EnvironmentVariables)]
public sealed class FeedbackServiceTests
{
    /// <summary>
    /// Holds the Authorization header, which is null when absent, and each form part's content
    /// keyed by the part's name.
    /// </summary>
    private sealed record ReceivedRequest(string? Authorization, Dictionary<string, string> Fields);

    /// <summary>
    /// Sends through a FeedbackService pointed at a one-request endpoint on 127.0.0.1, which
    /// answers with the given status and body; the request is null when none arrived.
    /// </summary>
    private static async Task<(FeedbackSendResult Result, ReceivedRequest? Request)> SendAsync(
        FeedbackRequest request,
        HttpStatusCode status = HttpStatusCode.OK,
        string body = "{}",
        string? apiKey = "test-key")
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Set before the answer goes out, so it is there when SendAsync returns.
        var received = new TaskCompletionSource<ReceivedRequest>();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // Latin-1 maps each byte to exactly one char, so the 64 'x' bytes of a screenshot read
            // back as a 64-character string.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1);
            received.SetResult(new ReceivedRequest(
                context.Request.Headers["Authorization"],
                ReadFields(context.Request.ContentType!, await reader.ReadToEndAsync())));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });

        Environment.SetEnvironmentVariable(FeedbackService.FeedbackServiceUrlEnvironmentVariable, $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable(FeedbackService.FeedbackApiKeyEnvironmentVariable, apiKey);
        FeedbackService service;
        try
        {
            service = new FeedbackService();
        }
        finally
        {
            Environment.SetEnvironmentVariable(FeedbackService.FeedbackServiceUrlEnvironmentVariable, null);
            Environment.SetEnvironmentVariable(FeedbackService.FeedbackApiKeyEnvironmentVariable, null);
        }

        // CanSendFeedback must follow whether a key was supplied, so it is false when apiKey is
        // null.
        Assert.Equal(apiKey is not null, service.CanSendFeedback);
        var result = await service.SendAsync(request);
        // When the service refuses to send, the listener never receives a request and the source
        // stays unset, which yields null here.
        return (result, received.Task.IsCompleted ? received.Task.Result : null);
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port, and disposing the probe
    /// releases that port for the HttpListener.
    /// </summary>
    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Splits the body on "--" plus the boundary and keeps only the parts that have headers and
    /// content separated by a blank line, which drops the preamble and the closing "--". Each part
    /// is keyed by the name in its Content-Disposition, quoted or not, and the CRLF before the next
    /// boundary is stripped. For example, "...name=message\r\n\r\nIt froze.\r\n" gives message →
    /// "It froze.".
    /// </summary>
    private static Dictionary<string, string> ReadFields(string contentType, string body)
    {
        // Takes the text after "boundary=" and trims any surrounding quotes.
        var boundary = contentType.Split("boundary=")[1].Trim('"');
        return body.Split("--" + boundary)
            .Select(part => part.Split("\r\n\r\n", 2))
            .Where(pieces => pieces.Length == 2)
            .ToDictionary(
                pieces => Regex.Match(pieces[0], @"name=""?([^"";\r\n]+)").Groups[1].Value,
                pieces => pieces[1][..^2]);
    }

    /// <summary>
    /// Creates a fresh temp directory and writes the given number of 'x' bytes to the named file.
    /// </summary>
    private static string TempFile(string name, int length)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("goaheadinator-tests-").FullName, name);
        File.WriteAllBytes(path, Enumerable.Repeat((byte)'x', length).ToArray());
        return path;
    }

    [Fact]
    public async Task SendAsync_PostsTheFieldsWithTheBearerKeyAndReturnsTheServersMessage()
    {
        var screenshot = TempFile("shot.png", 64);

        var (result, request) = await SendAsync(
            new FeedbackRequest("Idea", "More colours, please.", "presenter@example.com", screenshot),
            body: """{"message": "Thanks for the idea."}""");

        Assert.True(result.Success);
        Assert.Equal("Thanks for the idea.", result.Message);
        Assert.Equal("Bearer test-key", request!.Authorization);
        Assert.Equal("Goaheadinator", request.Fields["appName"]);
        Assert.Equal("Idea", request.Fields["feedbackType"]);
        Assert.Equal("More colours, please.", request.Fields["message"]);
        Assert.Equal("presenter@example.com", request.Fields["email"]);
        // The 64 bytes of the file arrive as the content of the screenshot part.
        Assert.Equal(new string('x', 64), request.Fields["screenshot"]);
    }

    /// <summary>
    /// A 400 response passes the server's detail through, a 429 response gets a fixed message
    /// whatever its body says, and a 500 response with a non-JSON body gets a generic message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"detail": "Message is too short."}""", "Message is too short.")]
    [InlineData(HttpStatusCode.TooManyRequests, """{"message": "Slow down."}""", "Feedback is being sent too often. Try again later.")]
    [InlineData(HttpStatusCode.InternalServerError, "not json", "Feedback could not be sent.")]
    public async Task SendAsync_OnARefusal_ReturnsTheReason(HttpStatusCode status, string body, string expected)
    {
        var (result, request) = await SendAsync(new FeedbackRequest("Bug", "It froze.", null, null), status, body);

        Assert.False(result.Success);
        Assert.Equal(expected, result.Message);
        // A null email is still sent, as an empty field.
        Assert.Equal("", request!.Fields["email"]);
    }

    [Fact]
    public async Task SendAsync_WithoutAKey_SendsNothing()
    {
        var (result, request) = await SendAsync(new FeedbackRequest("Bug", "It froze.", null, null), apiKey: null);

        Assert.False(result.Success);
        Assert.Equal("Feedback is not configured in this build.", result.Message);
        Assert.Null(request);
    }

    [Fact]
    public async Task SendAsync_RefusesAMissingOrOversizedScreenshotBeforeSending()
    {
        var missing = await SendAsync(new FeedbackRequest("Bug", "It froze.", null, "/no/such/shot.png"));
        // 5 MB is 5,242,880 bytes, so this file is one byte over the limit.
        var oversized = await SendAsync(new FeedbackRequest("Bug", "It froze.", null, TempFile("big.png", 5 * 1024 * 1024 + 1)));

        Assert.Equal("The screenshot file could not be found.", missing.Result.Message);
        Assert.Equal("Screenshot must be 5 MB or smaller.", oversized.Result.Message);
        // Both refusals happen before any request reaches the listener.
        Assert.Null(missing.Request);
        Assert.Null(oversized.Request);
    }
}

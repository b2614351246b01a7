// Stand-in for the feedback service that FeedbackService posts to, which cannot be had here. It
// takes the same multipart form, checks the Bearer key against its own
// GOAHEADINATOR_FEEDBACK_API_KEY, limits the sends of one installation a minute, and stores each
// submission (its fields and screenshot) in a folder of its own under StoreFolder ("feedback" unless
// --StoreFolder says otherwise).
// Start: dotnet run --project stubs/FeedbackServer --urls http://127.0.0.1:5173
using System.Collections.Concurrent;
using System.Text.Json;

const int MaxSendsPerMinute = 5;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = Environment.GetEnvironmentVariable("GOAHEADINATOR_FEEDBACK_API_KEY");
var storeFolder = Path.GetFullPath(app.Configuration["StoreFolder"] ?? "feedback");
var sendsByInstallation = new ConcurrentDictionary<string, Queue<DateTimeOffset>>();

app.MapPost("/api/feedback", async (HttpRequest request) =>
{
    // Without a key of its own the server takes no feedback at all.
    if (string.IsNullOrEmpty(apiKey) || request.Headers.Authorization.ToString() != $"Bearer {apiKey}")
    {
        return Results.Json(new { message = "The feedback key is missing or wrong." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var form = await request.ReadFormAsync();
    if (string.IsNullOrWhiteSpace(form["message"]))
    {
        return Results.BadRequest(new { message = "Feedback needs a message." });
    }

    var now = DateTimeOffset.UtcNow;
    var sends = sendsByInstallation.GetOrAdd(form["installationId"].ToString(), _ => new Queue<DateTimeOffset>());
    lock (sends)
    {
        while (sends.Count > 0 && now - sends.Peek() >= TimeSpan.FromMinutes(1))
        {
            sends.Dequeue();
        }

        if (sends.Count >= MaxSendsPerMinute)
        {
            return Results.Json(new { message = "Too much feedback from this installation; try again in a minute." }, statusCode: StatusCodes.Status429TooManyRequests);
        }

        sends.Enqueue(now);
    }

    var folder = Directory.CreateDirectory(Path.Combine(storeFolder, $"{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}")).FullName;
    var fields = form.Keys.ToDictionary(key => key, key => form[key].ToString());
    await File.WriteAllTextAsync(Path.Combine(folder, "feedback.json"), JsonSerializer.Serialize(fields));
    if (form.Files.GetFile("screenshot") is { } screenshot)
    {
        await using var file = File.Create(Path.Combine(folder, Path.GetFileName(screenshot.FileName)));
        await screenshot.CopyToAsync(file);
    }

    return Results.Ok(new { message = "Thank you! Your feedback was received." });
});

app.Run();

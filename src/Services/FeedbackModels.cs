namespace Goaheadinator.Services;

public sealed class FeedbackRequest(string feedbackType, string message, string? email, string? screenshotPath)
{
    public string FeedbackType { get; } = feedbackType;

    public string Message { get; } = message;

    public string? Email { get; } = email;

    public string? ScreenshotPath { get; } = screenshotPath;
}

public sealed class FeedbackSendResult(bool success, string message)
{
    public bool Success { get; } = success;

    public string Message { get; } = message;
}

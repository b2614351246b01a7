namespace Goaheadinator.Models;

public sealed class MonitorSettings
{
    /// <summary>
    /// Null means the default microphone.
    /// </summary>
    public string? MicrophoneDeviceName { get; set; }

    public bool BeepOnDetection { get; set; } = true;

    public bool AlwaysOnTop { get; set; }

    public double BaseConfidenceThreshold { get; set; } = 0.6;

    public TouchDisplaySettings TouchDisplay { get; set; } = new();
}

public sealed class TouchDisplaySettings
{
    public bool TouchModeEnabled { get; set; }

    public bool StartFullscreenOnTouchDisplay { get; set; }

    public string? PreferredDisplayDeviceName { get; set; }

    public int PreferredDisplayLeft { get; set; }

    public int PreferredDisplayTop { get; set; }

    public int PreferredDisplayWidth { get; set; }

    public int PreferredDisplayHeight { get; set; }
}

public sealed class DisplayInfo(string deviceName, double left, double top, double width, double height)
{
    public string DeviceName { get; } = deviceName;

    public double Left { get; } = left;

    public double Top { get; } = top;

    public double Width { get; } = width;

    public double Height { get; } = height;

    public override string ToString() => $"{DeviceName} ({Width:0} x {Height:0} at {Left:0}, {Top:0})";
}

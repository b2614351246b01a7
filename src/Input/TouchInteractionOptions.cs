namespace Goaheadinator.Input;

public sealed class TouchInteractionOptions
{
    public TimeSpan LongPressDelay { get; init; } = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Device-independent pixels a finger may drift and still tap or long-press.
    /// </summary>
    public double TapMaxMovement { get; init; } = 10;

    public double DragStartThreshold { get; init; } = 12;

    public bool EnablePinchZoom { get; init; } = true;

    public bool EnableTwoFingerPan { get; init; } = true;

    public bool EnableLongPress { get; init; } = true;

    /// <summary>
    /// Off by default; TouchSurfaceBehavior leaves it so.
    /// </summary>
    public bool EnableRotate { get; init; }
}

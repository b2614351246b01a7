using System.Windows;

namespace Goaheadinator.Input;

public sealed class TouchGestureEventArgs(
    RoutedEvent routedEvent,
    TouchGestureKind kind,
    Point position,
    Vector translation,
    double scale,
    double rotation,
    int activeTouchCount,
    bool mouseFallbackSuppressed) : RoutedEventArgs(routedEvent)
{
    public TouchGestureKind Kind { get; } = kind;

    public Point Position { get; } = position;

    public Vector Translation { get; } = translation;

    public double Scale { get; } = scale;

    public double Rotation { get; } = rotation;

    public int ActiveTouchCount { get; } = activeTouchCount;

    public bool MouseFallbackSuppressed { get; } = mouseFallbackSuppressed;
}

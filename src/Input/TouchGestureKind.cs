/*
 * Lists the gesture kinds that touch handling reports to its listeners.
 */
namespace Goaheadinator.Input;

public enum TouchGestureKind
{
    Tap,
    LongPress,
    DragStarted,
    DragDelta,
    DragCompleted,
    TwoFingerPan,
    PinchZoom,
    Rotate,
    Canceled
}

/*
 * Turns WPF touch, left-mouse-button and manipulation events on one surface element into gesture
 * notifications. Touch devices and the mouse (under key -1) share the start-position and
 * last-position dictionaries, so the number of tracked entries decides whether a move is a
 * single-pointer drag or a two-finger pan and pinch. One dragging flag and a one-shot long-press
 * timer are shared by every input path. Each result goes out through RaiseGesture, which records
 * the last gesture and fires GestureDetected with routed-event arguments. Mouse input within 700
 * ms of the last touch event is swallowed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Goaheadinator.Input;

public sealed class TouchInteractionService
{
    /// <summary>
    /// Mouse events arriving within this window after any touch down, move or up are marked handled
    /// and dropped.
    /// </summary>
    private static readonly TimeSpan MouseFallbackSuppression = TimeSpan.FromMilliseconds(700);
    private readonly UIElement _surface;
    private readonly TouchInteractionOptions _options;
    private readonly DispatcherTimer _longPressTimer;
    /// <summary>
    /// Where each pointer went down, keyed by touch device id or -1 for the mouse; tap, long-press
    /// and drag distances are measured from here.
    /// </summary>
    private readonly Dictionary<int, Point> _startPositions = new();
    /// <summary>
    /// Latest point per tracked pointer; its count is the active pointer count and picks
    /// single-pointer or multi-touch handling.
    /// </summary>
    private readonly Dictionary<int, Point> _lastPositions = new();
    /// <summary>
    /// Starts at the default value, so mouse input is not suppressed until a touch event occurs.
    /// </summary>
    private DateTimeOffset _lastTouchAt;
    /// <summary>
    /// Set once a single pointer moves DragStartThreshold from its start; cleared by release, a
    /// second tracked pointer moving, lost capture or manipulation completion.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Previous point for the next single-pointer move; the mouse path passes it in as its previous
    /// position.
    /// </summary>
    private Point _lastPrimaryPosition;

    public TouchInteractionService(UIElement surface, TouchInteractionOptions options)
    {
        _surface = surface;
        _options = options;
        // The timer is created stopped and is only started by a touch down that leaves exactly one
        // tracked pointer.
        _longPressTimer = new DispatcherTimer { Interval = _options.LongPressDelay };
        _longPressTimer.Tick += LongPressTimer_Tick;
    }

    public event EventHandler<TouchGestureEventArgs>? GestureDetected;

    public TouchGestureKind LastGesture { get; private set; } = TouchGestureKind.Canceled;

    /// <summary>
    /// Includes the mouse while its left button is held, since it is tracked under key -1.
    /// </summary>
    public int ActiveTouchCount => _lastPositions.Count;

    /// <summary>
    /// Updated only on touch down and never lowered.
    /// </summary>
    public int MaxSimultaneousTouchesObserved { get; private set; }

    public Point LastPosition { get; private set; }

    public bool MouseFallbackSuppressed => ShouldIgnoreMouseBecauseTouchRecentlyOccurred();

    public void HandleTouchDown(object? sender, TouchEventArgs e)
    {
        _lastTouchAt = DateTimeOffset.UtcNow;
        var point = e.GetTouchPoint(_surface);
        _startPositions[e.TouchDevice.Id] = point.Position;
        _lastPositions[e.TouchDevice.Id] = point.Position;
        LastPosition = point.Position;
        MaxSimultaneousTouchesObserved = Math.Max(MaxSimultaneousTouchesObserved, _lastPositions.Count);
        // Capturing keeps move and up events for this device on the surface even after it leaves
        // the element.
        _surface.CaptureTouch(e.TouchDevice);
        // Starts the long-press timer only when this is the sole tracked pointer.
        StartLongPressTimerIfNeeded();
        e.Handled = true;
    }

    public void HandleTouchMove(object? sender, TouchEventArgs e)
    {
        _lastTouchAt = DateTimeOffset.UtcNow;
        var point = e.GetTouchPoint(_surface);
        // Snapshot taken before this device's point is replaced, so the multi-touch path compares
        // the pair before and after one finger moved.
        var previousById = new Dictionary<int, Point>(_lastPositions);
        // A device not seen on touch down uses its current point, giving zero movement for this
        // step.
        var previousPosition = _lastPositions.TryGetValue(e.TouchDevice.Id, out var previous) ? previous : point.Position;
        _lastPositions[e.TouchDevice.Id] = point.Position;
        LastPosition = point.Position;

        // Moving past the tap tolerance rules out a long press even before the drag threshold is
        // reached.
        if (MovedBeyond(_startPositions.GetValueOrDefault(e.TouchDevice.Id), point.Position, _options.TapMaxMovement))
        {
            _longPressTimer.Stop();
        }

        if (_lastPositions.Count == 1)
        {
            HandleSingleTouchMove(point.Position, previousPosition);
            // Left unhandled until a drag has started.
            e.Handled = _isDragging;
            return;
        }

        // A second pointer moving ends any single-pointer drag without DragCompleted and stops the
        // long-press timer.
        _isDragging = false;
        _longPressTimer.Stop();
        RaiseMultiTouchGestures(previousById);
        e.Handled = true;
    }

    public void HandleTouchUp(object? sender, TouchEventArgs e)
    {
        _lastTouchAt = DateTimeOffset.UtcNow;
        var point = e.GetTouchPoint(_surface);
        // An untracked device falls back to its release point and so counts as unmoved.
        var start = _startPositions.GetValueOrDefault(e.TouchDevice.Id, point.Position);
        LastPosition = point.Position;
        _longPressTimer.Stop();
        _startPositions.Remove(e.TouchDevice.Id);
        _lastPositions.Remove(e.TouchDevice.Id);
        // Released after the touch is forgotten, so the lost-capture event that the release raises
        // does not cancel this gesture.
        _surface.ReleaseTouchCapture(e.TouchDevice);

        // A drag ends with DragCompleted; otherwise a release within TapMaxMovement of the start
        // is a Tap, and a larger move that never started a drag raises nothing.
        if (_isDragging)
        {
            _isDragging = false;
            RaiseGesture(TouchGestureKind.DragCompleted, point.Position);
            e.Handled = true;
        }
        else if (!MovedBeyond(start, point.Position, _options.TapMaxMovement))
        {
            RaiseGesture(TouchGestureKind.Tap, point.Position);
            e.Handled = true;
        }
    }

    public void HandleLostTouchCapture(object? sender, TouchEventArgs e)
    {
        // A touch that HandleTouchUp has already ended is no longer tracked.
        if (!_lastPositions.ContainsKey(e.TouchDevice.Id))
        {
            return;
        }

        _longPressTimer.Stop();
        _startPositions.Remove(e.TouchDevice.Id);
        _lastPositions.Remove(e.TouchDevice.Id);
        _isDragging = false;
        // Any active drag is dropped without DragCompleted.
        RaiseGesture(TouchGestureKind.Canceled, LastPosition);
    }

    public void HandleMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreMouseBecauseTouchRecentlyOccurred())
        {
            e.Handled = true;
            return;
        }

        var point = e.GetPosition(_surface);
        // The mouse becomes pointer -1 in the touch dictionaries; no long-press timer is started
        // for it.
        _startPositions[-1] = point;
        _lastPositions[-1] = point;
        _lastPrimaryPosition = point;
        LastPosition = point;
        _surface.CaptureMouse();
    }

    public void HandleMouseMove(object? sender, MouseEventArgs e)
    {
        if (ShouldIgnoreMouseBecauseTouchRecentlyOccurred())
        {
            e.Handled = true;
            return;
        }

        // Only moves with the left button held after a tracked press can start or continue a drag.
        if (!_lastPositions.ContainsKey(-1) || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var point = e.GetPosition(_surface);
        // Runs before the stored point is replaced, with _lastPrimaryPosition as the previous
        // point, so DragDelta is the step since the last mouse move.
        HandleSingleTouchMove(point, _lastPrimaryPosition);
        _lastPositions[-1] = point;
        LastPosition = point;
        e.Handled = _isDragging;
    }

    public void HandleMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreMouseBecauseTouchRecentlyOccurred())
        {
            e.Handled = true;
            return;
        }

        if (!_lastPositions.ContainsKey(-1))
        {
            return;
        }

        var point = e.GetPosition(_surface);
        var start = _startPositions.GetValueOrDefault(-1, point);
        _surface.ReleaseMouseCapture();
        _startPositions.Remove(-1);
        _lastPositions.Remove(-1);

        if (_isDragging)
        {
            _isDragging = false;
            RaiseGesture(TouchGestureKind.DragCompleted, point);
            e.Handled = true;
        }
        else if (!MovedBeyond(start, point, _options.TapMaxMovement))
        {
            // The suppression flag is passed as false instead of being recomputed.
            RaiseGesture(TouchGestureKind.Tap, point, mouseFallbackSuppressed: false);
            e.Handled = true;
        }
    }

    public void HandleManipulationStarting(object? sender, ManipulationStartingEventArgs e)
    {
        e.ManipulationContainer = _surface;
        // Rotation is requested only when the options enable it.
        e.Mode = ManipulationModes.Translate | ManipulationModes.Scale;
        if (_options.EnableRotate)
        {
            e.Mode |= ManipulationModes.Rotate;
        }
    }

    public void HandleManipulationDelta(object? sender, ManipulationDeltaEventArgs e)
    {
        // Manipulation deltas are ignored unless at least two pointers are tracked.
        if (_lastPositions.Count < 2)
        {
            return;
        }

        var origin = e.ManipulationOrigin;
        // These TwoFingerPan and PinchZoom events come from the manipulation processor, in
        // addition to those RaiseMultiTouchGestures raises from raw points; only the X scale is
        // checked, and changes within 0.001 of none are dropped.
        if (_options.EnableTwoFingerPan && e.DeltaManipulation.Translation.Length > 0)
        {
            RaiseGesture(TouchGestureKind.TwoFingerPan, origin, e.DeltaManipulation.Translation);
        }

        if (_options.EnablePinchZoom && Math.Abs(e.DeltaManipulation.Scale.X - 1) > 0.001)
        {
            RaiseGesture(TouchGestureKind.PinchZoom, origin, scale: e.DeltaManipulation.Scale.X);
        }

        if (_options.EnableRotate && Math.Abs(e.DeltaManipulation.Rotation) > 0.001)
        {
            RaiseGesture(TouchGestureKind.Rotate, origin, rotation: e.DeltaManipulation.Rotation);
        }
    }

    public void HandleManipulationCompleted(object? sender, ManipulationCompletedEventArgs e)
    {
        // Only the drag flag is reset; tracked pointers stay until their release or lost capture.
        _isDragging = false;
    }

    private void HandleSingleTouchMove(Point position, Point previousPosition)
    {
        // Uses the start of the first tracked pointer, which with one pointer is the moving one;
        // with no recorded start it falls back to the previous point.
        var start = _startPositions.GetValueOrDefault(_lastPositions.Keys.First(), previousPosition);
        var delta = position - start;
        // Example: with a threshold of 10, a move from start (0,0) to (6,8) has length 10 and
        // starts the drag, and the same call also raises DragDelta because _isDragging is now set.
        if (!_isDragging && delta.Length >= _options.DragStartThreshold)
        {
            _isDragging = true;
            _longPressTimer.Stop();
            // DragStarted carries the total offset from the start, DragDelta only the step since
            // the previous point.
            RaiseGesture(TouchGestureKind.DragStarted, position, delta);
        }

        if (_isDragging)
        {
            var deltaFromPrevious = position - previousPosition;
            RaiseGesture(TouchGestureKind.DragDelta, position, deltaFromPrevious);
        }

        _lastPrimaryPosition = position;
    }

    private void RaiseMultiTouchGestures(Dictionary<int, Point> previousPositions)
    {
        // Only exactly two pointers both before and after are compared; three or more raise
        // nothing here.
        if (_lastPositions.Count != 2 || previousPositions.Count != 2)
        {
            return;
        }

        var current = _lastPositions.Values.Take(2).ToArray();
        var previous = previousPositions.Values.Take(2).ToArray();
        // Points are paired by their position in each dictionary's values.
        var previousDistance = (previous[1] - previous[0]).Length;
        var currentDistance = (current[1] - current[0]).Length;
        var previousCenter = new Point((previous[0].X + previous[1].X) / 2, (previous[0].Y + previous[1].Y) / 2);
        var currentCenter = new Point((current[0].X + current[1].X) / 2, (current[0].Y + current[1].Y) / 2);
        var pan = currentCenter - previousCenter;

        // Centre movements of 0.5 or less are dropped.
        if (_options.EnableTwoFingerPan && pan.Length > 0.5)
        {
            RaiseGesture(TouchGestureKind.TwoFingerPan, currentCenter, pan);
        }

        // A previous spread of 1 or less is skipped, which keeps the ratio below from dividing by
        // zero.
        if (_options.EnablePinchZoom && previousDistance > 1)
        {
            // Per-event ratio clamped to 0.8–1.25; a spread going from 100 to 150 gives 1.5,
            // reported as 1.25, while 100 to 100.5 gives 1.005 and is dropped by the 0.01 check.
            var scale = Math.Clamp(currentDistance / previousDistance, 0.8, 1.25);
            if (Math.Abs(scale - 1) > 0.01)
            {
                RaiseGesture(TouchGestureKind.PinchZoom, currentCenter, scale: scale);
            }
        }
    }

    private void StartLongPressTimerIfNeeded()
    {
        if (!_options.EnableLongPress || _lastPositions.Count != 1)
        {
            return;
        }

        // Stopping first restarts the full delay from this touch down.
        _longPressTimer.Stop();
        _longPressTimer.Start();
    }

    private void LongPressTimer_Tick(object? sender, EventArgs e)
    {
        _longPressTimer.Stop();
        // The timer fires once; it reports only when exactly one pointer is still down and still
        // within TapMaxMovement of its start.
        if (_lastPositions.Count != 1 || _startPositions.Count != 1)
        {
            return;
        }

        var start = _startPositions.Values.First();
        var current = _lastPositions.Values.First();
        if (MovedBeyond(start, current, _options.TapMaxMovement))
        {
            return;
        }

        RaiseGesture(TouchGestureKind.LongPress, current);
    }

    private bool ShouldIgnoreMouseBecauseTouchRecentlyOccurred()
    {
        // True while less than 700 ms have passed since the last touch down, move or up.
        return DateTimeOffset.UtcNow - _lastTouchAt < MouseFallbackSuppression;
    }

    private static bool MovedBeyond(Point start, Point current, double threshold)
    {
        // Strictly greater, so a move exactly equal to the threshold still counts as unmoved.
        return (current - start).Length > threshold;
    }

    private void RaiseGesture(
        TouchGestureKind kind,
        Point position,
        Vector translation = default,
        double scale = 1,
        double rotation = 0,
        bool? mouseFallbackSuppressed = null)
    {
        // ActiveTouchCount is read at raise time, so on release it already excludes the lifted
        // pointer; a null suppression argument is computed at this moment.
        LastGesture = kind;
        LastPosition = position;
        // The arguments name TouchSurfaceBehavior.GestureEvent, so the behavior can raise them
        // unchanged as the routed Gesture event.
        GestureDetected?.Invoke(
            this,
            new TouchGestureEventArgs(
                TouchSurfaceBehavior.GestureEvent,
                kind,
                position,
                translation,
                scale,
                rotation,
                ActiveTouchCount,
                mouseFallbackSuppressed ?? ShouldIgnoreMouseBecauseTouchRecentlyOccurred()));
    }
}

/*
 * Exposes XAML attached properties that switch gesture handling on for a UIElement and re-raise
 * its gestures as a bubbling routed Gesture event. Setting IsEnabled to true creates one
 * TouchInteractionService per element, stores it in a private attached property and wires the
 * element's touch, mouse and manipulation events to it; setting it false unwires everything and
 * drops the service. Changing any Enable option on an enabled element rebuilds the service, so
 * in-progress pointer tracking, drag state and long-press timing are lost.
 */
using System.Windows;
using System.Windows.Input;

namespace Goaheadinator.Input;

public static class TouchSurfaceBehavior
{
    /// <summary>
    /// Holds the element's live service; private so only Attach and Detach change it, while
    /// GetInteractionService exposes it read-only.
    /// </summary>
    private static readonly DependencyProperty InteractionServiceProperty =
        DependencyProperty.RegisterAttached(
            "InteractionService",
            typeof(TouchInteractionService),
            typeof(TouchSurfaceBehavior));

    /// <summary>
    /// Defaults to false, so nothing is wired until it is set true.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(TouchSurfaceBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// The option properties default to true and are read only when a service is built.
    /// </summary>
    public static readonly DependencyProperty EnablePinchZoomProperty =
        DependencyProperty.RegisterAttached(
            "EnablePinchZoom",
            typeof(bool),
            typeof(TouchSurfaceBehavior),
            new PropertyMetadata(true, OnOptionsChanged));

    public static readonly DependencyProperty EnableTwoFingerPanProperty =
        DependencyProperty.RegisterAttached(
            "EnableTwoFingerPan",
            typeof(bool),
            typeof(TouchSurfaceBehavior),
            new PropertyMetadata(true, OnOptionsChanged));

    public static readonly DependencyProperty EnableLongPressProperty =
        DependencyProperty.RegisterAttached(
            "EnableLongPress",
            typeof(bool),
            typeof(TouchSurfaceBehavior),
            new PropertyMetadata(true, OnOptionsChanged));

    /// <summary>
    /// Bubbles from the element up through its ancestors, so a parent can handle gestures of any
    /// enabled child.
    /// </summary>
    public static readonly RoutedEvent GestureEvent =
        EventManager.RegisterRoutedEvent(
            "Gesture",
            RoutingStrategy.Bubble,
            typeof(EventHandler<TouchGestureEventArgs>),
            typeof(TouchSurfaceBehavior));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static bool GetEnablePinchZoom(DependencyObject element) => (bool)element.GetValue(EnablePinchZoomProperty);

    public static void SetEnablePinchZoom(DependencyObject element, bool value) => element.SetValue(EnablePinchZoomProperty, value);

    public static bool GetEnableTwoFingerPan(DependencyObject element) => (bool)element.GetValue(EnableTwoFingerPanProperty);

    public static void SetEnableTwoFingerPan(DependencyObject element, bool value) => element.SetValue(EnableTwoFingerPanProperty, value);

    public static bool GetEnableLongPress(DependencyObject element) => (bool)element.GetValue(EnableLongPressProperty);

    public static void SetEnableLongPress(DependencyObject element, bool value) => element.SetValue(EnableLongPressProperty, value);

    /// <summary>
    /// The Add and Remove pair lets XAML attach handlers to the Gesture attached event; objects
    /// that are not UIElements are ignored.
    /// </summary>
    public static void AddGestureHandler(DependencyObject element, EventHandler<TouchGestureEventArgs> handler)
    {
        if (element is UIElement uiElement)
        {
            uiElement.AddHandler(GestureEvent, handler);
        }
    }

    public static void RemoveGestureHandler(DependencyObject element, EventHandler<TouchGestureEventArgs> handler)
    {
        if (element is UIElement uiElement)
        {
            uiElement.RemoveHandler(GestureEvent, handler);
        }
    }

    public static TouchInteractionService? GetInteractionService(DependencyObject element) =>
        (TouchInteractionService?)element.GetValue(InteractionServiceProperty);

    private static void SetInteractionService(DependencyObject element, TouchInteractionService? value) =>
        element.SetValue(InteractionServiceProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Attach returns early when a service already exists, and Detach when none does.
        if ((bool)e.NewValue)
        {
            Attach(element);
        }
        else
        {
            Detach(element);
        }
    }

    private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Detach then Attach rebuilds with the current option values; Attach alone would return
        // early because a service still exists.
        if (d is UIElement element && GetIsEnabled(element))
        {
            Detach(element);
            Attach(element);
        }
    }

    private static void Attach(UIElement element)
    {
        if (GetInteractionService(element) is not null)
        {
            return;
        }

        // Only these three options come from attached properties; the rest keep whatever
        // TouchInteractionOptions sets by default.
        var options = new TouchInteractionOptions
        {
            EnablePinchZoom = GetEnablePinchZoom(element),
            EnableTwoFingerPan = GetEnableTwoFingerPan(element),
            EnableLongPress = GetEnableLongPress(element)
        };

        var service = new TouchInteractionService(element, options);
        // The service's arguments already name GestureEvent, so they are raised on the element as
        // the routed event.
        service.GestureDetected += (_, args) => element.RaiseEvent(args);
        SetInteractionService(element, service);
        // Manipulation events, which drive HandleManipulationDelta, only flow when pinch zoom or
        // two-finger pan is enabled.
        element.IsManipulationEnabled = options.EnablePinchZoom || options.EnableTwoFingerPan;

        // The handlers are the service's own methods, so Detach can remove the same delegates.
        element.TouchDown += service.HandleTouchDown;
        element.TouchMove += service.HandleTouchMove;
        element.TouchUp += service.HandleTouchUp;
        element.LostTouchCapture += service.HandleLostTouchCapture;

        element.MouseLeftButtonDown += service.HandleMouseLeftButtonDown;
        element.MouseMove += service.HandleMouseMove;
        element.MouseLeftButtonUp += service.HandleMouseLeftButtonUp;

        element.ManipulationStarting += service.HandleManipulationStarting;
        element.ManipulationDelta += service.HandleManipulationDelta;
        element.ManipulationCompleted += service.HandleManipulationCompleted;
    }

    private static void Detach(UIElement element)
    {
        if (GetInteractionService(element) is not { } service)
        {
            return;
        }

        element.TouchDown -= service.HandleTouchDown;
        element.TouchMove -= service.HandleTouchMove;
        element.TouchUp -= service.HandleTouchUp;
        element.LostTouchCapture -= service.HandleLostTouchCapture;

        element.MouseLeftButtonDown -= service.HandleMouseLeftButtonDown;
        element.MouseMove -= service.HandleMouseMove;
        element.MouseLeftButtonUp -= service.HandleMouseLeftButtonUp;

        element.ManipulationStarting -= service.HandleManipulationStarting;
        element.ManipulationDelta -= service.HandleManipulationDelta;
        element.ManipulationCompleted -= service.HandleManipulationCompleted;
        // Manipulation is switched off and the service cleared, so a later Attach builds a fresh
        // one.
        element.IsManipulationEnabled = false;
        SetInteractionService(element, null);
    }
}

/*
 * Attached properties that give any FrameworkElement a four-state pointer and enabled state
 * machine, with an optional eased transform animation. Setting AutoState to true subscribes to
 * Loaded and Unloaded, which attach and detach the pointer and IsEnabledChanged handlers. Each
 * handler maps its event to one of the state names Normal, PointerOver, Pressed or Disabled and
 * passes it to ApplyState. ApplyState forwards the state to AnimatedIcon. Unless TransformMode is
 * None, it then animates a CompositeTransform on TargetElement, or on the element itself when that
 * is unset. No per-element state is kept beyond the attached properties and the element's
 * RenderTransform.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace GarteDex.Windows.Helpers;

/// <summary>
/// 给任意挂载 AnimatedIcon 的 FrameworkElement 注入
/// Normal / PointerOver / Pressed / Disabled 四态切换逻辑。
/// AnimatedIcon 作为原子能力保留，本类负责它的状态机绑定。
/// </summary>
public static class AnimatedIconBehavior
{
    /// <summary>
    /// Turning this on or off is the only switch for the behaviour. The change callback subscribes
    /// or unsubscribes every handler.
    /// </summary>
    public static readonly DependencyProperty AutoStateProperty =
        DependencyProperty.RegisterAttached(
            "AutoState", typeof(bool), typeof(AnimatedIconBehavior),
            new PropertyMetadata(false, OnAutoStateChanged));

    /// <summary>
    /// Read on every state change, so a new value takes effect on the next pointer or enable event.
    /// None skips the transform animation entirely.
    /// </summary>
    public static readonly DependencyProperty TransformModeProperty =
        DependencyProperty.RegisterAttached(
            "TransformMode", typeof(AnimatedIconTransformMode), typeof(AnimatedIconBehavior),
            new PropertyMetadata(AnimatedIconTransformMode.None));

    /// <summary>
    /// Optional element to animate instead of the one carrying the properties, e.g. an icon inside
    /// a button. Null means the element itself.
    /// </summary>
    public static readonly DependencyProperty TargetElementProperty =
        DependencyProperty.RegisterAttached(
            "TargetElement", typeof(UIElement), typeof(AnimatedIconBehavior),
            new PropertyMetadata(null));

    public static bool GetAutoState(DependencyObject obj) => (bool)obj.GetValue(AutoStateProperty);
    public static void SetAutoState(DependencyObject obj, bool value) => obj.SetValue(AutoStateProperty, value);

    public static AnimatedIconTransformMode GetTransformMode(DependencyObject obj) => (AnimatedIconTransformMode)obj.GetValue(TransformModeProperty);
    public static void SetTransformMode(DependencyObject obj, AnimatedIconTransformMode value) => obj.SetValue(TransformModeProperty, value);

    public static UIElement? GetTargetElement(DependencyObject obj) => (UIElement?)obj.GetValue(TargetElementProperty);
    public static void SetTargetElement(DependencyObject obj, UIElement? value) => obj.SetValue(TargetElementProperty, value);

    private static void OnAutoStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only FrameworkElements are handled, because Loaded and Unloaded come from that type.
        // Other objects ignore the property.
        if (d is not FrameworkElement element) return;

        bool attach = (bool)e.NewValue;
        if (attach)
        {
            element.Loaded += OnElementLoaded;
            element.Unloaded += OnElementUnloaded;
            // If the element is already in the tree, Loaded will not fire for this new
            // subscription, so the handlers are attached at once.
            if (element.IsLoaded)
            {
                AttachHandlers(element);
            }
        }
        else
        {
            element.Loaded -= OnElementLoaded;
            element.Unloaded -= OnElementUnloaded;
            DetachHandlers(element);
        }
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            AttachHandlers(element);
        }
    }

    /// <summary>
    /// Handlers are removed while the element is out of the tree and re-added on its next Loaded.
    /// </summary>
    private static void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            DetachHandlers(element);
        }
    }

    private static void AttachHandlers(FrameworkElement element)
    {
        // Loaded can fire more than once for the same element. Detaching first keeps each handler
        // subscribed exactly once.
        DetachHandlers(element);
        element.PointerEntered += OnPointerEntered;
        element.PointerExited += OnPointerExited;
        // Cancel and capture loss are treated like the pointer leaving, so the element does not
        // stay in PointerOver or Pressed.
        element.PointerCanceled += OnPointerExited;
        element.PointerCaptureLost += OnPointerExited;
        // Registered with handledEventsToo, so press and release are still seen when a control
        // such as a button marks those events handled itself.
        element.AddHandler(UIElement.PointerPressedEvent, (PointerEventHandler)OnPointerPressed, true);
        element.AddHandler(UIElement.PointerReleasedEvent, (PointerEventHandler)OnPointerReleased, true);

        // IsEnabledChanged is hooked only on Controls, so other elements never enter the Disabled
        // state through this path.
        if (element is Control control)
        {
            control.IsEnabledChanged += OnIsEnabledChanged;
        }

        // Each attach starts from Normal, whatever the current enabled state or pointer position.
        ApplyState(element, "Normal");
    }

    private static void DetachHandlers(FrameworkElement element)
    {
        element.PointerEntered -= OnPointerEntered;
        element.PointerExited -= OnPointerExited;
        element.PointerCanceled -= OnPointerExited;
        element.PointerCaptureLost -= OnPointerExited;
        // RemoveHandler matches by delegate target and method, so a new delegate over the same
        // static method removes the one added in AttachHandlers.
        element.RemoveHandler(UIElement.PointerPressedEvent, (PointerEventHandler)OnPointerPressed);
        element.RemoveHandler(UIElement.PointerReleasedEvent, (PointerEventHandler)OnPointerReleased);

        if (element is Control control)
        {
            control.IsEnabledChanged -= OnIsEnabledChanged;
        }
    }

    private static void OnPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement element) ApplyState(element, "PointerOver");
    }

    private static void OnPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement element) ApplyState(element, "Normal");
    }

    private static void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement element) ApplyState(element, "Pressed");
    }

    private static void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // A release on a disabled button goes to Disabled. Any other release returns to
            // PointerOver, and a later PointerExited brings the element back to Normal.
            if (element is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase button && !button.IsEnabled)
            {
                ApplyState(element, "Disabled");
            }
            else
            {
                ApplyState(element, "PointerOver");
            }
        }
    }

    private static void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            bool enabled = (bool)e.NewValue;
            ApplyState(element, enabled ? "Normal" : "Disabled");
        }
    }

    private static void ApplyState(FrameworkElement element, string state)
    {
        // 1. 切换原生的 AnimatedIcon 状态（如果应用到了 AnimatedIcon 上）
        try { AnimatedIcon.SetState(element, state); } catch { }

        // 2. 根据配置的 TransformMode 应用次级的几何形变交互动画（非常丝滑的缓动）
        var mode = GetTransformMode(element);
        // With None the method stops after setting the AnimatedIcon state and leaves the element's
        // RenderTransform untouched.
        if (mode == AnimatedIconTransformMode.None) return;

        var target = GetTargetElement(element) ?? element;
        EnsureCompositeTransform(target, out var transform);

        if (transform == null) return;

        // Each mode starts a new storyboard whose animations set only a To value, so an
        // interrupted animation continues from the transform's current value instead of jumping.
        // Modes not listed do nothing.
        switch (mode)
        {
            case AnimatedIconTransformMode.Rotate90:
                AnimateRotate90(target, transform, state);
                break;
            case AnimatedIconTransformMode.TachometerSweep:
                AnimateTachometer(target, transform, state);
                break;
            case AnimatedIconTransformMode.Pulse:
                AnimatePulse(target, transform, state);
                break;
            case AnimatedIconTransformMode.SubtlePress:
                AnimateSubtlePress(target, transform, state);
                break;
        }
    }

    private static void EnsureCompositeTransform(UIElement element, out CompositeTransform? transform)
    {
        // An existing CompositeTransform is reused with its centre as it is. Any other
        // RenderTransform is replaced.
        if (element.RenderTransform is CompositeTransform ct)
        {
            transform = ct;
            return;
        }

        var newCt = new CompositeTransform
        {
            CenterX = 0.5,
            CenterY = 0.5
        };

        if (element is FrameworkElement fe)
        {
            // The centre is in pixels at half the measured size, e.g. 24 by 24 gives 12, 12. An
            // unmeasured element of size 0 falls back to 8. The centre is set only when the
            // transform is created, not on resize.
            newCt.CenterX = fe.ActualWidth > 0 ? fe.ActualWidth / 2 : 8;
            newCt.CenterY = fe.ActualHeight > 0 ? fe.ActualHeight / 2 : 8;
        }

        element.RenderTransform = newCt;
        transform = newCt;
    }

    private static void AnimateRotate90(UIElement target, CompositeTransform transform, string state)
    {
        // Pressed turns the target 90 degrees and shrinks it to 97% in 100 ms. Every other state,
        // PointerOver included, eases back to 0 degrees and full size in 160 ms.
        double targetRotation = state == "Pressed" ? 90.0 : 0.0;
        double targetScale = state == "Pressed" ? 0.97 : 1.0;
        int durationMs = state == "Pressed" ? 100 : 160;

        var storyboard = new Storyboard();
        storyboard.Children.Add(CreateDoubleAnim(transform, "Rotation", targetRotation, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleX", targetScale, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleY", targetScale, durationMs));
        storyboard.Begin();
    }

    private static void AnimateTachometer(UIElement target, CompositeTransform transform, string state)
    {
        // Same scale and timing as Rotate90, but the press turns the target only 15 degrees.
        double targetRotation = state == "Pressed" ? 15.0 : 0.0;
        double targetScale = state == "Pressed" ? 0.97 : 1.0;
        int durationMs = state == "Pressed" ? 100 : 160;

        var storyboard = new Storyboard();
        storyboard.Children.Add(CreateDoubleAnim(transform, "Rotation", targetRotation, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleX", targetScale, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleY", targetScale, durationMs));
        storyboard.Begin();
    }

    private static void AnimateSubtlePress(UIElement target, CompositeTransform transform, string state)
    {
        // Only scale moves: 0.97 while pressed and 1.0 otherwise, so hovering shows no change.
        double targetScale = state == "Pressed" ? 0.97 : 1.0;
        int durationMs = state == "Pressed" ? 100 : 160;

        var storyboard = new Storyboard();
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleX", targetScale, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleY", targetScale, durationMs));
        storyboard.Begin();
    }

    private static void AnimatePulse(UIElement target, CompositeTransform transform, string state)
    {
        double scale;
        switch (state)
        {
            case "PointerOver":
                scale = 1.12;
                break;
            case "Pressed":
                scale = 0.88;
                break;
            default:
                scale = 1.0;
                break;
        }

        int durationMs = state == "Pressed" ? 100 : 200;

        var storyboard = new Storyboard();
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleX", scale, durationMs));
        storyboard.Children.Add(CreateDoubleAnim(transform, "ScaleY", scale, durationMs));
        storyboard.Begin();
    }

    private static DoubleAnimation CreateDoubleAnim(DependencyObject target, string property, double to, int durationMs)
    {
        // The ease-out cubic curve moves fast at first and settles at the end.
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // The animation targets the transform object with the property given by name, e.g.
        // Rotation or ScaleX, so these strings must match CompositeTransform property names.
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        return anim;
    }
}

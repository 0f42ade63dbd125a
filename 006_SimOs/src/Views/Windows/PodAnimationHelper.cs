using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
///     Shared animation helper for dashboard pod (tile) interactions.
///     Provides fade-in/fade-out, resize, and shadow animations.
/// </summary>
public static class PodAnimationHelper
{
    #region Durations

    /// <summary>
    /// Add and remove share one 150 ms length, so a pod that is removed and added again plays the
    /// same motion in each direction.
    /// </summary>
    private static readonly Duration AddDuration = new Duration(TimeSpan.FromMilliseconds(150));
    private static readonly Duration RemoveDuration = new Duration(TimeSpan.FromMilliseconds(150));
    private static readonly Duration ResizeDuration = new Duration(TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// The fade-out reuses this 100 ms length as well, so the shadow enters and leaves at the same
    /// speed.
    /// </summary>
    private static readonly Duration ShadowFadeInDuration = new Duration(TimeSpan.FromMilliseconds(100));

    #endregion

    #region Easing

    /// <summary>
    /// One easing instance is shared by every animation this class starts, since the easing carries
    /// no per-animation state.
    /// </summary>
    private static readonly CubicEase EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
    private static readonly CubicEase EaseIn = new CubicEase { EasingMode = EasingMode.EaseIn };

    #endregion

    /// <summary>
    ///     Animates a pod visual's appearance: opacity 0 → 1, scale 0.8 → 1.0.
    /// </summary>
    /// <param name="visual">The FrameworkElement to animate.</param>
    public static void AnimateAdd(FrameworkElement visual)
    {
        // Ensure ScaleTransform exists
        EnsureScaleTransform(visual);

        // Set initial state
        visual.Opacity = 0;
        // Centring the origin makes the 0.8 scale shrink toward the middle of the pod, not toward
        // its top-left corner.
        visual.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

        // Animate scale
        var scaleAnimation = new DoubleAnimation(0.8, 1.0, AddDuration) { EasingFunction = EaseOut };
        // X and Y each get their own animation object so both axes are started the same way, one
        // animation per property.
        var scaleAnimationY = new DoubleAnimation(0.8, 1.0, AddDuration) { EasingFunction = EaseOut };

        // EnsureScaleTransform has just put a ScaleTransform in place, so this test only fails if
        // the transform is replaced in between.
        if (visual.RenderTransform is ScaleTransform scaleTransform)
        {
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimationY);
        }

        // Animate opacity
        var opacityAnimation = new DoubleAnimation(0, 1.0, AddDuration) { EasingFunction = EaseOut };
        // Starting from 0 rather than the current opacity restarts the fade, even if an earlier
        // add or remove is still running.
        visual.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        visual.Opacity = 1.0;
    }

    /// <summary>
    ///     Animates a pod visual's disappearance: opacity 1 → 0, scale 1.0 → 0.8.
    /// </summary>
    /// <param name="visual">The FrameworkElement to animate.</param>
    /// <param name="onComplete">Callback invoked when animation completes.</param>
    public static void AnimateRemove(FrameworkElement visual, Action? onComplete = null)
    {
        // Ensure ScaleTransform exists
        EnsureScaleTransform(visual);

        visual.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

        // Animate scale
        var scaleAnimation = new DoubleAnimation(1.0, 0.8, RemoveDuration) { EasingFunction = EaseIn };
        var scaleAnimationY = new DoubleAnimation(1.0, 0.8, RemoveDuration) { EasingFunction = EaseIn };

        // Animate opacity
        var opacityAnimation = new DoubleAnimation(1.0, 0, RemoveDuration) { EasingFunction = EaseIn };

        // Only the opacity animation reports completion, so the callback runs once after the fade
        // ends, not once per animation.
        if (onComplete != null)
        {
            opacityAnimation.Completed += (_, _) => onComplete();
        }

        if (visual.RenderTransform is ScaleTransform scaleTransform)
        {
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimationY);
        }

        visual.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
    }

    /// <summary>
    ///     Animates a pod visual's resize from current bounds to new bounds.
    /// </summary>
    /// <param name="visual">The FrameworkElement to animate.</param>
    /// <param name="newBounds">The target bounds (position and size).</param>
    public static void AnimateResize(FrameworkElement visual, Rect newBounds)
    {
        // Animate position (using Canvas.Left and Canvas.Top)
        var leftAnimation = new DoubleAnimation(Canvas.GetLeft(visual), newBounds.Left, ResizeDuration) { EasingFunction = EaseOut };
        var topAnimation = new DoubleAnimation(Canvas.GetTop(visual), newBounds.Top, ResizeDuration) { EasingFunction = EaseOut };

        visual.BeginAnimation(Canvas.LeftProperty, leftAnimation);
        visual.BeginAnimation(Canvas.TopProperty, topAnimation);

        // Animate size (using Width and Height)
        var widthAnimation = new DoubleAnimation(visual.Width, newBounds.Width, ResizeDuration) { EasingFunction = EaseOut };
        var heightAnimation = new DoubleAnimation(visual.Height, newBounds.Height, ResizeDuration) { EasingFunction = EaseOut };

        visual.BeginAnimation(FrameworkElement.WidthProperty, widthAnimation);
        visual.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);

        Canvas.SetLeft(visual, newBounds.Left);
        Canvas.SetTop(visual, newBounds.Top);
        visual.Width = newBounds.Width;
        visual.Height = newBounds.Height;
    }

    /// <summary>
    ///     Stops all animations on a visual and resets to default state.
    /// </summary>
    /// <param name="visual">The FrameworkElement to stop animations on.</param>
    public static void StopAnimations(FrameworkElement visual)
    {
        // Passing null removes the animation clock, so the property falls back to its local value,
        // not the last animated one. An opacity left at 0 by a remove animation therefore goes
        // back to the value set before.
        visual.BeginAnimation(UIElement.OpacityProperty, null);
        visual.BeginAnimation(Canvas.LeftProperty, null);
        visual.BeginAnimation(Canvas.TopProperty, null);
        visual.BeginAnimation(FrameworkElement.WidthProperty, null);
        visual.BeginAnimation(FrameworkElement.HeightProperty, null);

        if (visual.RenderTransform is ScaleTransform scaleTransform)
        {
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
    }

    /// <summary>
    ///     Animates the selection shadow fade-in: opacity 0 → 1.
    /// </summary>
    /// <param name="shadow">The shadow rectangle FrameworkElement.</param>
    public static void AnimateShadowFadeIn(FrameworkElement shadow)
    {
        shadow.Opacity = 0;
        var opacityAnimation = new DoubleAnimation(0, 1.0, ShadowFadeInDuration) { EasingFunction = EaseOut };
        shadow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
    }

    /// <summary>
    ///     Animates the selection shadow fade-out: opacity 1 → 0.
    /// </summary>
    /// <param name="shadow">The shadow rectangle FrameworkElement.</param>
    /// <param name="onComplete">Callback invoked when animation completes.</param>
    public static void AnimateShadowFadeOut(FrameworkElement shadow, Action? onComplete = null)
    {
        // Starting from the current opacity lets a fade-out that interrupts a fade-in continue
        // smoothly, with no jump back to 1.
        var opacityAnimation = new DoubleAnimation(shadow.Opacity, 0, ShadowFadeInDuration) { EasingFunction = EaseIn };

        if (onComplete != null)
        {
            opacityAnimation.Completed += (_, _) => onComplete();
        }

        shadow.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
    }

    /// <summary>
    ///     Ensures a FrameworkElement has a ScaleTransform as its RenderTransform.
    /// </summary>
    private static void EnsureScaleTransform(FrameworkElement visual)
    {
        // Any other RenderTransform, for example a TransformGroup, is replaced rather than
        // combined, so transforms set elsewhere are lost.
        if (visual.RenderTransform is not ScaleTransform)
        {
            visual.RenderTransform = new ScaleTransform(1, 1);
        }
    }
}

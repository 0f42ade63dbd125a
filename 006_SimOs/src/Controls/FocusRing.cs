/*
 * Shapes a focus outline hosted inside an adorner. On each measure it finds the adorned element by
 * walking visual parents to the nearest Adorner. It binds its own Visibility to that element's
 * window IsActive once. It then sets CornerRadius to the element's chrome radius grown by the
 * ring's outward offset. The chrome radius comes from the element itself if it is a Border;
 * otherwise a breadth-first search of its visual tree looks for a same-sized Border, Ellipse or
 * Rectangle.
 */
namespace SimOs.Controls;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

/// <summary>
/// Keyboard-focus outline that follows the adorned control's corner radius, offset by the ring's
/// negative margin, and is only visible while the owning window is active.
/// </summary>
public sealed class FocusRing : Border
{
    /// <summary>
    /// Descendants at this depth are still checked but their children are not queued.
    /// </summary>
    private const int MaximumChromeDepth = 8;
    /// <summary>
    /// A candidate may differ from the adorned size by up to 2 pixels in each dimension.
    /// </summary>
    private const double ChromeSizeTolerance = 2;
    /// <summary>
    /// This is set once the binding exists. It stays false while the element has no window, so the
    /// next measure tries again.
    /// </summary>
    private bool _visibilityBound;

    protected override Size MeasureOverride(Size constraint)
    {
        var element = this.FindAdornedElement();
        if (element is not null)
        {
            this.BindVisibilityToWindowActivation(element);
            // A margin of -3 gives offset 3; a positive margin gives 0. SetCurrentValue keeps any
            // binding or style source on CornerRadius.
            this.SetCurrentValue(CornerRadiusProperty, RingRadius(element, Math.Max(0d, -this.Margin.Left)));
        }

        return base.MeasureOverride(constraint);
    }

    private static CornerRadius RingRadius(UIElement adorned, double offset)
    {
        var size = adorned.RenderSize;
        var chrome = ChromeRadius(adorned, size);
        // For example, a 100 by 40 element with chrome radius 4 and offset 3 gives limit 23 and
        // corners of 7. An Ellipse chrome (radius 100) is clamped to 23, a full pill.
        var limit = Math.Min(size.Width, size.Height) / 2d + offset;
        return new CornerRadius(
            Fit(chrome.TopLeft + offset, limit),
            Fit(chrome.TopRight + offset, limit),
            Fit(chrome.BottomRight + offset, limit),
            Fit(chrome.BottomLeft + offset, limit));
    }

    private static double Fit(double radius, double limit)
    {
        // A square corner still gets the offset as its radius (0 + 3 = 3); only non-finite or
        // non-positive sums give 0.
        if (!double.IsFinite(radius) || radius <= 0d)
        {
            return 0d;
        }

        return Math.Min(radius, limit);
    }

    /// <summary>
    /// Resolves the adorned control's chrome radius: its own Border value, or within its visual tree a
    /// same-sized Border, Ellipse or Rectangle supplying the radii.
    /// </summary>
    private static CornerRadius ChromeRadius(UIElement adorned, Size control)
    {
        if (control.Width <= 0d || control.Height <= 0d)
        {
            return default;
        }

        if (adorned is Border border)
        {
            return border.CornerRadius;
        }

        var queue = new Queue<(DependencyObject Element, int Depth)>();
        queue.Enqueue((adorned, 0));
        while (queue.Count > 0)
        {
            var (element, depth) = queue.Dequeue();
            // Depth 0 is skipped because the adorned element always covers itself. Breadth-first
            // order means the shallowest matching element wins.
            if (depth > 0 && element is FrameworkElement candidate && Covers(candidate, control))
            {
                switch (candidate)
                {
                    case Border candidateBorder:
                        return candidateBorder.CornerRadius;
                    case Ellipse:
                        return new CornerRadius(Math.Max(control.Width, control.Height));
                    case Rectangle rectangle:
                        return new CornerRadius(rectangle.RadiusX);
                }
            }

            if (depth >= MaximumChromeDepth)
            {
                continue;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(element);
            for (var index = 0; index < childCount; index++)
            {
                queue.Enqueue((VisualTreeHelper.GetChild(element, index), depth + 1));
            }
        }

        return default;
    }

    private static bool Covers(FrameworkElement element, Size control)
    {
        return Math.Abs(element.ActualWidth - control.Width) <= ChromeSizeTolerance &&
               Math.Abs(element.ActualHeight - control.Height) <= ChromeSizeTolerance;
    }

    private UIElement FindAdornedElement()
    {
        for (var ancestor = VisualTreeHelper.GetParent(this); ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
        {
            if (ancestor is Adorner adorner)
            {
                return adorner.AdornedElement;
            }
        }

        return null;
    }

    private void BindVisibilityToWindowActivation(UIElement adorned)
    {
        if (this._visibilityBound || Window.GetWindow(adorned) is not { } window)
        {
            return;
        }

        this._visibilityBound = true;
        this.SetBinding(VisibilityProperty, new Binding(nameof(Window.IsActive))
        {
            Source = window,
            Converter = new BooleanToVisibilityConverter(),
        });
    }
}

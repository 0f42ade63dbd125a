/*
 * Turns forwarded touch events into taps and routes each tap to an action. A Down starts a
 * candidate tap and the stopwatch. A Move that drifts too far cancels it. An Up within 300 ms and
 * 20 px per axis confirms it. A confirmed tap is tested first against the published hit map in
 * display coordinates. If nothing is hit, the tap is mapped into content coordinates through the
 * viewport and goes either to the overlay or to a grid-based pod hit test. Pod taps advance the
 * pod's cycle state through the dashboard manager. Value buttons edit the active simple-value
 * overlay.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Services;
using SimOs.Display.Contracts;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Input;

/// <summary>
/// Provides hit-testing, touch-tap detection, and input routing for the dashboard.
/// <para>
/// Touch events are forwarded from an external subscriber through <see cref="ProcessTouchEvent"/>.
/// </para>
/// </summary>
public sealed class DashboardInputRouter : IDashboardInputRouter, IDisposable
{
    /// <summary>
    /// Used for viewport mapping until a caller sets DisplaySize.
    /// </summary>
    private static readonly Size DefaultDisplaySize = new(800, 480);
    /// <summary>
    /// Value actions change the overlay only when a region's TargetBinding equals this string
    /// exactly (ordinal comparison).
    /// </summary>
    private const string OverlayValueBinding = "Overlay.CurrentValue";

    private readonly ILogger<DashboardInputRouter> _logger;
    private readonly IOverlayManager _overlayManager;
    private readonly IDashboardManager _dashboardManager;
    private readonly IDashboardHitTestMap _hitTestMap;
    private bool _disposed;

    // Touch state tracking for tap detection
    private TouchEvent? _lastDownEvent;
    private readonly Stopwatch _tapTimer = new();

    // Configuration constants
    private const int MaxTapDurationMs = 300;  // Maximum time from down to up for a tap
    /// <summary>
    /// Each axis is checked on its own, not as a diagonal distance: a move of 18 px in X and 18 px
    /// in Y still counts as a tap.
    /// </summary>
    private const int MaxTapDistancePixels = 20;  // Maximum movement to still be considered a tap

    public bool IsEnabled { get; set; } = true;
    public Size DisplaySize { get; set; } = DefaultDisplaySize;

    public DashboardInputRouter(
        ILogger<DashboardInputRouter> logger,
        IOverlayManager overlayManager,
        IDashboardManager dashboardManager,
        IDashboardHitTestMap hitTestMap)
    {
        _logger = logger;
        _overlayManager = overlayManager;
        _dashboardManager = dashboardManager;
        _hitTestMap = hitTestMap;
    }

    [Obsolete("Touch input lifecycle is now managed per-device. Use ProcessTouchEvent to forward events.")]
    public void StartListening()
    {
        // No-op — touch events are forwarded via ProcessTouchEvent
    }

    [Obsolete("Touch input lifecycle is now managed per-device. Use ProcessTouchEvent to forward events.")]
    public void StartListening(string deviceSuffix)
    {
        // No-op — touch events are forwarded via ProcessTouchEvent
    }

    [Obsolete("Touch input lifecycle is now managed per-device.")]
    public void StopListening()
    {
        // No-op — touch events are forwarded via ProcessTouchEvent
    }

    /// <summary>
    /// Processes a touch event forwarded from an external subscriber (e.g., DashboardDisplayObserver).
    /// </summary>
    public void ProcessTouchEvent(TouchEvent evt)
    {
        // While disabled, events are dropped without being counted, so a Down seen now cannot pair
        // with a later Up.
        if (!IsEnabled) return;
        // Counts every accepted event, including types the switch below ignores.
        EventsProcessed++;

        switch (evt.Type)
        {
            case TouchEventType.Down:
                HandleTouchDown(evt);
                break;
            case TouchEventType.Up:
                HandleTouchUp(evt);
                break;
            case TouchEventType.Move:
                HandleTouchMove(evt);
                break;
        }
    }

    public long EventsProcessed { get; private set; }
    public long TapsDetected { get; private set; }

    public event Action<string>? PodTapped;
    public event Action<Point>? OverlayTapped;
    public event Action<ComponentActivation>? ComponentActivated;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // No subscription to tear down — touch events are forwarded externally.
    }

    private void HandleTouchDown(TouchEvent evt)
    {
        _lastDownEvent = evt;
        // A second Down before an Up replaces the first and restarts timing from zero.
        _tapTimer.Restart();
    }

    private void HandleTouchUp(TouchEvent evt)
    {
        // An Up with no pending Down is ignored. This happens when no Down was seen or a Move
        // cancelled the tap.
        if (_lastDownEvent == null) return;
        _tapTimer.Stop();

        // Check if this is a valid tap (not a hold or drag)
        if (IsTap(_lastDownEvent.Value, evt))
        {
            TapsDetected++;
            var tapPoint = new Point(evt.X, evt.Y);
            HandleTap(tapPoint);
        }

        // Cleared whatever the outcome, so every tap needs a fresh Down.
        _lastDownEvent = null;
    }

    private void HandleTouchMove(TouchEvent evt)
    {
        if (_lastDownEvent.HasValue)
        {
            // Measured from the Down position, not from the previous Move, so slow drift adds up
            // until it crosses the threshold.
            var deltaX = Math.Abs(evt.X - _lastDownEvent.Value.X);
            var deltaY = Math.Abs(evt.Y - _lastDownEvent.Value.Y);

            // If movement exceeds tap distance threshold, cancel tap detection
            if (deltaX > MaxTapDistancePixels || deltaY > MaxTapDistancePixels)
            {
                _lastDownEvent = null;
            }
        }
    }

    /// <summary>
    /// The stopwatch was stopped in HandleTouchUp, so ElapsedMilliseconds is the Down-to-Up time.
    /// For example, 250 ms with deltas 12 and 5 is a tap, while 301 ms is not, whatever the
    /// distance.
    /// </summary>
    private bool IsTap(TouchEvent downEvent, TouchEvent upEvent)
    {
        // Check time constraint
        if (_tapTimer.ElapsedMilliseconds > MaxTapDurationMs)
        {
            return false;
        }

        // Check distance constraint
        var deltaX = Math.Abs(upEvent.X - downEvent.X);
        var deltaY = Math.Abs(upEvent.Y - downEvent.Y);

        return deltaX <= MaxTapDistancePixels &&
               deltaY <= MaxTapDistancePixels;
    }

    /// <summary>
    /// Resolution order matters. Rendered hit regions come first, then content mapping, then the
    /// overlay, then the pod grid. A tap is consumed by the first stage that claims it.
    /// </summary>
    private void HandleTap(Point tapPoint)
    {
        _logger.LogDebug("Tap detected at ({X}, {Y})", tapPoint.X, tapPoint.Y);

        var overlay = _overlayManager.IsOverlayVisible;
        // With an overlay visible, only regions at Overlay layer or above can be hit, so pod
        // regions under the overlay are unreachable.
        var minimumLayer = overlay ? ComponentHitLayer.Overlay : ComponentHitLayer.Pod;
        var layout = _dashboardManager.CurrentLayout;
        // The hit map is queried with the raw display point. The grid fallback below works in
        // content coordinates instead.
        if (_hitTestMap.TryHitTest(tapPoint, minimumLayer, out ComponentHitRegion region))
        {
            _logger.LogDebug("Tap hit component: {ComponentId}", region.ComponentId);
            // A Cycle region carrying a pod id behaves like a pod tap. A Cycle region without one
            // falls through to ActivateComponent.
            if (region.Action == ButtonAction.Cycle && region.PodId is { } podId)
            {
                HandlePodTap(podId, layout);
                PodTapped?.Invoke(podId);
                return;
            }

            ActivateComponent(region);
            return;
        }

        // The viewport is recomputed on every tap from the current layout and DisplaySize, so
        // changes to either take effect at once.
        var viewport = DashboardViewport
            .Compute(layout, new SKSize((float)DisplaySize.Width, (float)DisplaySize.Height));
        var mappedTap = viewport.TryMapToContent(tapPoint.X, tapPoint.Y, out var contentX, out var contentY);
        if (!mappedTap)
        {
            _logger.LogDebug("Tap landed outside the dashboard content");
            return;
        }

        var contentTapPoint = new Point(contentX, contentY);
        // While an overlay is shown, a tap that missed all overlay regions goes to overlay
        // listeners as a content-space point and restarts the overlay timer. It never reaches the
        // pods.
        if (overlay)
        {
            _logger.LogDebug("Routing tap to overlay");
            OverlayTapped?.Invoke(contentTapPoint);
            _overlayManager.ResetTimer();
            return;
        }

        var hitPodId = HitTestPods(contentTapPoint, layout, new Size(viewport.ContentSize.Width, viewport.ContentSize.Height));
        if (hitPodId != null)
        {
            _logger.LogDebug("Tap hit pod: {PodId}", hitPodId);
            // A pod with components renders its own hit regions. If the hit map missed, the tap
            // fell in a gap between components and must not cycle the pod. Only pods without
            // components cycle from the grid test.
            var hasRenderedComponents = false;
            foreach (var placement in layout.Pods)
            {
                if (placement.PodId != hitPodId)
                {
                    continue;
                }

                hasRenderedComponents = placement.Components is { Count: > 0 };
                break;
            }

            if (hasRenderedComponents)
            {
                _logger.LogDebug("Component pod {PodId} has no rendered hit region at the tap point", hitPodId);
                return;
            }

            HandlePodTap(hitPodId, layout);
            PodTapped?.Invoke(hitPodId);
        }
    }

    /// <summary>
    /// Value actions edit the overlay, DismissOverlay closes it, and every other action restarts
    /// the overlay timer. ComponentActivated is raised for each activation, with ResolvedValue left
    /// null unless a value was applied.
    /// </summary>
    private void ActivateComponent(in ComponentHitRegion region)
    {
        double? resolvedValue = null;
        switch (region.Action)
        {
            case ButtonAction.Increment:
            case ButtonAction.Decrement:
            case ButtonAction.Set:
            case ButtonAction.Toggle:
                resolvedValue = ApplyValueAction(region);
                _overlayManager.ResetTimer();
                break;
            case ButtonAction.DismissOverlay:
                _overlayManager.DismissOverlay();
                break;
            default:
                _overlayManager.ResetTimer();
                break;
        }

        ComponentActivated?.Invoke(new ComponentActivation
        {
            ComponentId = region.ComponentId,
            Action = region.Action,
            Layer = region.Layer,
            TargetBinding = region.TargetBinding,
            StepValue = region.StepValue,
            ResolvedValue = resolvedValue
        });
    }

    /// <summary>
    /// Returns null, changing nothing, unless the binding matches and the active overlay is a
    /// SimpleValueOverlayState. Missing values default to current 0 and step 1. Example: current 5,
    /// no step, Increment gives 6, and with MaxValue 5 it is clamped back to 5. Toggle turns 0 into
    /// 1 and any other value into 0. Set uses the step itself as the new value.
    /// </summary>
    private double? ApplyValueAction(in ComponentHitRegion region)
    {
        if (!string.Equals(region.TargetBinding, OverlayValueBinding, StringComparison.Ordinal) ||
            _overlayManager.ActiveOverlay is not SimpleValueOverlayState overlay)
        {
            return null;
        }

        var currentValue = overlay.CurrentValue ?? 0;
        var step = region.StepValue ?? 1;
        var nextValue = region.Action switch
        {
            ButtonAction.Increment => currentValue + step,
            ButtonAction.Decrement => currentValue - step,
            ButtonAction.Set => step,
            ButtonAction.Toggle => currentValue == 0 ? 1 : 0,
            _ => currentValue
        };

        // Missing bounds become infinities, so an overlay without limits is never clamped.
        var minValue = overlay.MinValue ?? double.NegativeInfinity;
        var maxValue = overlay.MaxValue ?? double.PositiveInfinity;
        // Math.Clamp throws when min exceeds max, so an inverted range is left unclamped instead.
        if (minValue <= maxValue)
        {
            nextValue = Math.Clamp(nextValue, minValue, maxValue);
        }

        // Sends a modified copy of the overlay. Value holds the display text with up to two
        // decimals in invariant culture, for example 1.234 becomes "1.23" and 3 becomes "3".
        _overlayManager.UpdateOverlay(overlay with
        {
            CurrentValue = nextValue,
            Value = nextValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        });
        return nextValue;
    }

    /// <summary>
    /// Returns the first pod in layout order whose computed bounds contain the point, or null if
    /// none does.
    /// </summary>
    private static string? HitTestPods(Point point, DashboardLayout layout, Size contentSize)
    {
        var grid = layout.Grid;
        foreach (var placement in layout.Pods)
        {
            var podBounds = CalculatePodBounds(placement, grid, contentSize);
            if (podBounds.Contains(point))
            {
                return placement.PodId;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds a pod's rectangle from the grid definition in content coordinates. Example: width
    /// 800, padding 10, 4 columns, gap 8 gives 780 available, 756 after gaps, and 189 per column. A
    /// pod at column 1 spanning 2 columns gets x = 10 + 189 + 8 = 207 and width = 189 + 8 + 189 =
    /// 386. Spans are cut off at the last column or row.
    /// </summary>
    private static Rect CalculatePodBounds(PodPlacement placement, DashboardGridDefinition grid, Size displaySize)
    {
        // Calculate effective padding (supporting per-side overrides)
        var paddingLeft = grid.PaddingLeft ?? grid.Padding;
        var paddingRight = grid.PaddingRight ?? grid.Padding;
        var paddingTop = grid.PaddingTop ?? grid.Padding;
        var paddingBottom = grid.PaddingBottom ?? grid.Padding;

        var availableWidth = displaySize.Width - paddingLeft - paddingRight;
        var availableHeight = displaySize.Height - paddingTop - paddingBottom;

        var totalGapWidth = (grid.Columns - 1) * grid.CellGap;
        var totalGapHeight = (grid.Rows - 1) * grid.CellGap;

        var contentWidth = availableWidth - totalGapWidth;
        var contentHeight = availableHeight - totalGapHeight;

        var columnWidths = CalculateDimensions(grid.ColumnWidths, grid.Columns, contentWidth);
        var rowHeights = CalculateDimensions(grid.RowHeights, grid.Rows, contentHeight);

        double x = paddingLeft;
        for (var i = 0; i < placement.Column; i++)
        {
            x += columnWidths[i] + grid.CellGap;
        }

        double y = paddingTop;
        for (var i = 0; i < placement.Row; i++)
        {
            y += rowHeights[i] + grid.CellGap;
        }

        var width = 0.0;
        for (var i = placement.Column; i < placement.Column + placement.ColumnSpan && i < grid.Columns; i++)
        {
            width += columnWidths[i];
            // A gap is added only between spanned cells, never before the first one.
            if (i > placement.Column)
            {
                width += grid.CellGap;
            }
        }

        var height = 0.0;
        for (var i = placement.Row; i < placement.Row + placement.RowSpan && i < grid.Rows; i++)
        {
            height += rowHeights[i];
            if (i > placement.Row)
            {
                height += grid.CellGap;
            }
        }

        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Splits totalSize by proportions when exactly one is given per slot, otherwise into equal
    /// parts. Example: proportions [1, 2, 1] over 400 give 100, 200, 100. Three slots with a
    /// missing or wrong-length list give 133.33 each.
    /// </summary>
    private static double[] CalculateDimensions(IReadOnlyList<double>? proportions, int count, double totalSize)
    {
        var result = new double[count];

        if (proportions == null || proportions.Count != count)
        {
            var equalSize = totalSize / count;
            for (var i = 0; i < count; i++)
            {
                result[i] = equalSize;
            }
            return result;
        }

        var totalProportion = 0.0;
        foreach (var proportion in proportions)
        {
            totalProportion += proportion;
        }

        for (var i = 0; i < count; i++)
        {
            result[i] = totalSize * (proportions[i] / totalProportion);
        }

        return result;
    }

    /// <summary>
    /// Component-level cycle bindings take precedence over the pod configuration. Component
    /// bindings advance over their own count. Pod-level bindings advance over their count plus one,
    /// so 2 pod bindings cycle through 3 states.
    /// </summary>
    private void HandlePodTap(string podId, DashboardLayout layout)
    {
        // Find the pod in the layout
        PodPlacement? placement = null;
        foreach (var p in layout.Pods)
        {
            if (p.PodId == podId)
            {
                placement = p;
                break;
            }
        }

        // A pod id absent from the current layout is ignored.
        if (placement == null)
        {
            return;
        }

        var componentCycleCount = GetComponentCycleCount(placement.Components, out var hasComponentCycleBindings);
        // Once any component declares cycle bindings, pod-level bindings are ignored, even if the
        // component counts disagree and nothing advances.
        if (hasComponentCycleBindings)
        {
            if (componentCycleCount is { } cycleCount)
            {
                var newState = _dashboardManager.AdvancePodCycle(podId, cycleCount);
                _logger.LogDebug("Pod {PodId} cycled to state {State}", podId, newState);
            }
            else
            {
                _logger.LogDebug("Pod {PodId} has mismatched component cycle bindings", podId);
            }

            return;
        }

        // Get cycle bindings count from the pod configuration
        var config = placement.Configuration;
        if (config.CycleBindings == null || config.CycleBindings.Count == 0)
        {
            _logger.LogDebug("Pod {PodId} has no cycle bindings", podId);
            return;
        }

        var cycleCount2 = config.CycleBindings.Count + 1;

        // Advance to next single-step state
        var newState2 = _dashboardManager.AdvancePodCycle(podId, cycleCount2);
        _logger.LogDebug("Pod {PodId} cycled to state {State}", podId, newState2);
    }

    /// <summary>
    /// Returns the binding count shared by every component with cycle bindings, searching
    /// recursively, but only when all counts agree and there are at least 2. Examples: counts 3 and
    /// 3 give 3, counts 3 and 2 give null, a single count of 1 gives null.
    /// hasComponentCycleBindings is still true in those null cases, so HandlePodTap does nothing.
    /// </summary>
    private static int? GetComponentCycleCount(
        IReadOnlyList<ComponentDefinition>? components,
        out bool hasComponentCycleBindings)
    {
        int? cycleCount = null;
        var hasMismatch = false;
        hasComponentCycleBindings = false;

        CollectComponentCycleCount(components, ref cycleCount, ref hasComponentCycleBindings, ref hasMismatch);

        return !hasMismatch && cycleCount is >= 2 ? cycleCount : null;
    }

    /// <summary>
    /// Walks the components depth-first, including Children. An empty bindings list still counts as
    /// present. After a mismatch, cycleCount keeps the first value seen.
    /// </summary>
    private static void CollectComponentCycleCount(
        IReadOnlyList<ComponentDefinition>? components,
        ref int? cycleCount,
        ref bool hasComponentCycleBindings,
        ref bool hasMismatch)
    {
        if (components == null)
        {
            return;
        }

        foreach (var component in components)
        {
            var bindings = component.CycleBindings;
            if (bindings != null)
            {
                hasComponentCycleBindings = true;
                if (cycleCount.HasValue && cycleCount.Value != bindings.Count)
                {
                    hasMismatch = true;
                }
                else
                {
                    cycleCount = bindings.Count;
                }
            }

            CollectComponentCycleCount(component.Children, ref cycleCount, ref hasComponentCycleBindings, ref hasMismatch);
        }
    }
}

/// <summary>
/// Represents a confirmed component activation emitted by the dashboard input router.
/// </summary>
public sealed record ComponentActivation
{
    public required string ComponentId { get; init; }
    public required ButtonAction Action { get; init; }
    public ComponentHitLayer Layer { get; init; }
    public string? TargetBinding { get; init; }
    public double? StepValue { get; init; }
    /// <summary>
    /// Set only when ApplyValueAction changed the overlay value, otherwise null.
    /// </summary>
    public double? ResolvedValue { get; init; }
}

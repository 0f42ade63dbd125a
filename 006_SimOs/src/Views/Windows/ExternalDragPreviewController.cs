/*
 * Previews where a pod will land while it is dragged over a grid designer, and animates the pods
 * that the drop would push aside. OnDragOver turns the cursor position into a target cell and
 * span, asks PodDisplacementCalculator for a result, and passes it to ApplyDisplacementPreview.
 * ShowExistingPodDragPreview takes a result computed elsewhere and passes it to the same method.
 * That method draws a ghost rectangle, slides or holds each affected pod with a
 * TranslateTransform, tints it, and sends pods no longer affected back to zero offset. Transforms,
 * tint overlays and the cached target live in dictionaries and fields that ClearAll resets, either
 * at once or by animating pods home. Attach must run first, because every public entry point
 * returns early without a designer and preview layer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Views.Windows;

/// <summary>
/// Manages sliding pod animations and ghost rect during external pod palette drags.
/// Computes displacement predictions so existing pods slide out of the way before the drop.
/// </summary>
public sealed class ExternalDragPreviewController
{
    /// <summary>
    /// Name and z-order passed to RegisterLayer in Attach; the ghost rectangle and tint overlays
    /// are all children of that layer's canvas.
    /// </summary>
    private const string DropPreviewLayerName = "DropPreview";
    private const int DropPreviewZOrder = 17;

    /// <summary>
    /// Slides out take 150 ms and returns take 200 ms; both use the same ease.
    /// </summary>
    private static readonly Duration SlideDuration = new(TimeSpan.FromMilliseconds(150));
    private static readonly Duration ReturnDuration = new(TimeSpan.FromMilliseconds(200));

    private static readonly CubicEase SlideEase = new()
    {
        EasingMode = EasingMode.EaseOut
    };

    // Ghost rectangle brushes
    private static readonly SolidColorBrush OrangeGhostBrush = new(Color.FromArgb(50, 255, 140, 0));
    private static readonly SolidColorBrush RedGhostBrush = new(Color.FromArgb(50, 220, 50, 50));
    private static readonly SolidColorBrush FreeGhostBrush = new(Color.FromArgb(40, 100, 200, 100));
    private static readonly SolidColorBrush GhostBorderBrush = new(Color.FromArgb(180, 255, 255, 255));

    // Pod tint brushes
    private static readonly SolidColorBrush OrangeTintBrush = new(Color.FromArgb(40, 255, 140, 0));
    private static readonly SolidColorBrush RedTintBrush = new(Color.FromArgb(40, 220, 50, 50));

    /// <summary>
    /// Freezing makes the shared static brushes immutable, so every instance and every overlay can
    /// use the same brush objects.
    /// </summary>
    static ExternalDragPreviewController()
    {
        OrangeGhostBrush.Freeze();
        RedGhostBrush.Freeze();
        FreeGhostBrush.Freeze();
        GhostBorderBrush.Freeze();
        OrangeTintBrush.Freeze();
        RedTintBrush.Freeze();
    }

    /// <summary>
    /// Used only by OnDragOver; ShowExistingPodDragPreview receives a result that was already
    /// computed.
    /// </summary>
    private readonly PodDisplacementCalculator _displacementCalculator = new();
    /// <summary>
    /// Pods currently displaced, keyed by pod id, with the transform added to each and the visual
    /// it was added to, so the transform can later be removed from that same visual.
    /// </summary>
    private readonly Dictionary<string, (TranslateTransform Transform, FrameworkElement Visual)> _podTransforms = new();
    /// <summary>
    /// Pods animating back to zero offset. They are kept here until OnReturnCompleted detaches
    /// them, or until AnimatePodToOffset takes one back when the pod is displaced again mid-return.
    /// </summary>
    private readonly Dictionary<string, (TranslateTransform Transform, FrameworkElement Visual)> _returningTransforms = new();
    /// <summary>
    /// One tint Border per pod id, placed on the preview layer canvas over the pod's unmoved
    /// bounds.
    /// </summary>
    private readonly Dictionary<string, Border> _podTintOverlays = new();

    private VisualDesignerControl? _designer;
    private DesignerLayer? _previewLayer;
    private Border? _ghostRect;
    /// <summary>
    /// Cache key for OnDragOver. Spans are stored after clamping, so the same cell always gives the
    /// same key for the same pod size.
    /// </summary>
    private (int Col, int Row, int ColSpan, int RowSpan)? _lastComputedTarget;
    private DisplacementResult? _lastResult;

    /// <summary>
    /// Attach to a designer control and register the DropPreview layer.
    /// </summary>
    public void Attach(VisualDesignerControl designer)
    {
        _designer = designer;
        // The layer itself is hit-test visible, but the ghost and the overlays set
        // IsHitTestVisible false.
        _previewLayer = designer.RegisterLayer(DropPreviewLayerName, DropPreviewZOrder, isHitTestVisible: true);
    }

    /// <summary>
    /// Detach from the current designer and clean up all state.
    /// </summary>
    public void Detach()
    {
        // Clearing without animation first removes every transform from the pod visuals. Clearing
        // the canvas then also drops the ghost, which is nulled so the next Attach builds a new
        // one on its own layer.
        ClearAll();
        if (_designer != null && _previewLayer != null)
        {
            _previewLayer.Canvas.Children.Clear();
        }

        _designer = null;
        _previewLayer = null;
        _ghostRect = null;
    }

    /// <summary>
    /// Reset all tracked state. Call when the dragged pod type changes.
    /// </summary>
    public void Reset()
    {
        // Also drops the cached target, so the next OnDragOver recomputes even if the cursor is
        // still over the same cell.
        ClearAll();
    }

    /// <summary>
    /// Compute the target cell from the cursor position, update displacement predictions,
    /// animate existing pods, toggle ghost rect, and tint affected pods.
    /// </summary>
    public void OnDragOver(DesignerDropEventArgs e, int colSpan, int rowSpan,
        IReadOnlyList<EditablePodPlacement> existingPods, EditableGridDefinition grid)
    {
        if (_designer == null || _previewLayer == null)
        {
            return;
        }

        var canvasW = _designer.ImageActualWidth;
        var canvasH = _designer.ImageActualHeight;

        // A zero size, for example before layout, would make the cell bounds meaningless.
        if (canvasW <= 0 || canvasH <= 0)
        {
            return;
        }

        // Compute target cell
        var (col, row) = GridCellCalculator.NormalizedToCell(e.NormalizedPosition, grid, canvasW, canvasH);

        // Clamp pod to grid bounds
        colSpan = Math.Min(colSpan, grid.Columns - col);
        // Example: on a 12-column grid with col 10 and colSpan 4, colSpan becomes Math.Min(4, 2) =
        // 2, so the ghost never extends past the last column.
        rowSpan = Math.Min(rowSpan, grid.Rows - row);

        var newTarget = (col, row, colSpan, rowSpan);

        // Skip recomputation if target cell hasn't changed
        if (_lastComputedTarget.HasValue &&
            _lastComputedTarget.Value.Col == newTarget.col &&
            _lastComputedTarget.Value.Row == newTarget.row &&
            _lastComputedTarget.Value.ColSpan == newTarget.colSpan &&
            _lastComputedTarget.Value.RowSpan == newTarget.rowSpan)
        {
            // Just update drop effects based on cached result
            e.OriginalArgs.Effects = _lastResult?.CanPlace == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // Same cell and spans as last time: only the drag effect is refreshed from the cached
            // result. No animation restarts, which keeps repeated DragOver events cheap.
            return;
        }

        // Stored before computing, so a later event over the same cell takes the cached path.
        _lastComputedTarget = newTarget;

        // Compute displacement
        var targetBounds = GridCellCalculator.GetCellBounds(col, row, 1, 1, grid, canvasW, canvasH);
        // Anchor is the cursor's fractional position within the single cell under it. Example: a
        // cell with Left 100 and Width 50 and a cursor at X 125 gives 0.5. A zero-width or
        // zero-height cell falls back to 0.5.
        var anchor = new Point(
            targetBounds.Width > 0 ? (e.CanvasPosition.X - targetBounds.Left) / targetBounds.Width : 0.5,
            targetBounds.Height > 0 ? (e.CanvasPosition.Y - targetBounds.Top) / targetBounds.Height : 0.5);
        // Clamping keeps both coordinates within 0 to 1 even if the cursor lies outside the 1x1
        // cell bounds.
        anchor = new Point(Math.Clamp(anchor.X, 0, 1), Math.Clamp(anchor.Y, 0, 1));

        var result = _displacementCalculator.Compute(col, row, colSpan, rowSpan,
            existingPods, grid, anchor);

        // Kept for LastResult and for the cached path above.
        _lastResult = result;

        // Compute ghost rect at the new pod's actual bounds
        var newPodBounds = GridCellCalculator.GetCellBounds(col, row, colSpan, rowSpan, grid, canvasW, canvasH);

        // The ghost uses the full clamped span, not the 1x1 cell used for the anchor.
        ApplyDisplacementPreview(newPodBounds, result, grid, canvasW, canvasH);

        // Copy when the result says placement is possible, otherwise None, which refuses the drop.
        e.OriginalArgs.Effects = result.CanPlace ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Show displacement preview for an existing pod being dragged within the grid.
    /// </summary>
    public void ShowExistingPodDragPreview(EditablePodPlacement pod, DisplacementResult result,
        EditableGridDefinition grid)
    {
        if (_designer == null || _previewLayer == null)
            return;

        var canvasW = _designer.ImageActualWidth;
        var canvasH = _designer.ImageActualHeight;
        if (canvasW <= 0 || canvasH <= 0)
            return;

        // Clearing the cache makes a later OnDragOver recompute instead of reusing a stale
        // external-drag result.
        _lastComputedTarget = null;
        _lastResult = null;

        // With no valid or non-empty result, the ghost is hidden and every displaced pod animates
        // home; no ghost is drawn.
        if (!result.CanPlace || result.Entries.Count == 0)
        {
            ClearAll(animate: true);
            return;
        }

        // The ghost is placed at the cells given by the pod's own column, row and spans.
        var targetBounds = GridCellCalculator.GetCellBounds(pod.Column, pod.Row, pod.ColumnSpan, pod.RowSpan, grid, canvasW, canvasH);
        ApplyDisplacementPreview(targetBounds, result, grid, canvasW, canvasH);
    }

    private void ApplyDisplacementPreview(Rect targetBounds, DisplacementResult result,
        EditableGridDefinition grid, double canvasW, double canvasH)
    {
        UpdateGhostRect(targetBounds, result.Feedback);

        // Animate displaced pods
        var displacedIds = new HashSet<string>();
        // Every entry's id is recorded first, so the sweep below can tell which tracked pods are
        // no longer affected.
        foreach (var entry in result.Entries)
        {
            displacedIds.Add(entry.Pod.PodId);

            // A blocked pod is animated to zero offset, sliding it back if an earlier target had
            // moved it, and is tinted red.
            if (entry.Status == DisplacementStatus.Blocked)
            {
                AnimatePodToOffset(entry.Pod, 0, 0, grid, canvasW, canvasH);
                UpdatePodTint(entry.Pod, RedTintBrush, canvasW, canvasH);
            }
            else
            {
                // Offset is the canvas distance from the pod's cell to the cell shifted by
                // SlideColumns and SlideRows. Example: Column 2 with SlideColumns 1 measures the
                // move from column 2 to column 3.
                var offset = GridCellCalculator.GetDisplacementOffset(
                    entry.Pod.Column, entry.Pod.Row,
                    entry.Pod.Column + entry.SlideColumns, entry.Pod.Row + entry.SlideRows,
                    entry.Pod.ColumnSpan, entry.Pod.RowSpan,
                    grid, canvasW, canvasH);

                AnimatePodToOffset(entry.Pod, offset.X, offset.Y, grid, canvasW, canvasH);
                UpdatePodTint(entry.Pod, OrangeTintBrush, canvasW, canvasH);
            }
        }

        // Return pods that are no longer in the displacement list
        var toReturn = new List<string>();
        // Ids are collected first because ReturnPodToOriginal removes entries from _podTransforms,
        // which cannot change while it is being enumerated.
        foreach (var podId in _podTransforms.Keys)
        {
            if (!displacedIds.Contains(podId))
            {
                toReturn.Add(podId);
            }
        }

        foreach (var podId in toReturn)
        {
            ReturnPodToOriginal(podId);
        }
    }

    /// <summary>
    /// Handle drag leaving the designer — remove displacement preview on external drag.
    /// </summary>
    public void OnDragLeave()
    {
        // Animated, so pods glide back when the cursor leaves.
        ClearAll(animate: true);
    }

    /// <summary>
    /// Handle drop — cleanup ghost rect and animate pods back.
    /// </summary>
    public void OnDrop()
    {
        // Non-animated clear: transforms are removed and pods snap back at once.
        ClearAll();
    }

    /// <summary>
    /// Get the current displacement result (if any).
    /// </summary>
    public DisplacementResult? LastResult => _lastResult;

    private void AnimatePodToOffset(EditablePodPlacement pod, double targetX, double targetY,
        EditableGridDefinition grid, double canvasW, double canvasH)
    {
        // With no visual found the pod is not animated, although its caller still tints it.
        var visual = FindPodVisual(pod);
        if (visual == null)
            return;

        // A pod that is still returning is taken back. If its visual is unchanged, the same
        // transform is reused and the new animation starts from its current animated value, so the
        // pod reverses smoothly instead of jumping.
        if (_returningTransforms.Remove(pod.PodId, out var returning))
        {
            // Reuse the returning transform if the visual still matches
            if (ReferenceEquals(returning.Visual, visual))
            {
                _podTransforms[pod.PodId] = returning;
            }
            else
            {
                // The visual was replaced, so the old transform is stopped and removed from the
                // old visual before a new one is made below.
                returning.Transform.BeginAnimation(TranslateTransform.XProperty, null);
                returning.Transform.BeginAnimation(TranslateTransform.YProperty, null);
                DetachTransform(returning.Visual, returning.Transform);
            }
        }

        // A new transform is appended to an existing TransformGroup, or wrapped together with a
        // non-identity transform in a new group, or set directly. Any existing transform is kept,
        // and the translation comes after it.
        if (!_podTransforms.TryGetValue(pod.PodId, out var entry))
        {
            var transform = new TranslateTransform(0, 0);
            entry = (transform, visual);
            _podTransforms[pod.PodId] = entry;

            var existingGroup = visual.RenderTransform as TransformGroup;
            if (existingGroup != null)
            {
                existingGroup.Children.Add(transform);
            }
            else if (visual.RenderTransform is not null && visual.RenderTransform != Transform.Identity)
            {
                var group = new TransformGroup();
                group.Children.Add(visual.RenderTransform);
                group.Children.Add(transform);
                visual.RenderTransform = group;
            }
            else
            {
                visual.RenderTransform = transform;
            }
        }

        // With no From value, each animation runs from the current value to the target, so
        // retargeting mid-slide stays continuous.
        var xAnimation = new DoubleAnimation(targetX, SlideDuration) { EasingFunction = SlideEase };
        var yAnimation = new DoubleAnimation(targetY, SlideDuration) { EasingFunction = SlideEase };

        entry.Transform.BeginAnimation(TranslateTransform.XProperty, xAnimation);
        entry.Transform.BeginAnimation(TranslateTransform.YProperty, yAnimation);
    }

    private void ReturnPodToOriginal(string podId)
    {
        if (!_podTransforms.TryGetValue(podId, out var entry))
            return;

        var transform = entry.Transform;
        var visual = entry.Visual;

        var xAnimation = new DoubleAnimation(0, ReturnDuration) { EasingFunction = SlideEase };
        var yAnimation = new DoubleAnimation(0, ReturnDuration) { EasingFunction = SlideEase };

        // Only the X animation signals completion; both animations share ReturnDuration, so Y
        // finishes at the same moment.
        xAnimation.Completed += (_, _) => OnReturnCompleted(podId, transform, visual);

        transform.BeginAnimation(TranslateTransform.XProperty, xAnimation);
        transform.BeginAnimation(TranslateTransform.YProperty, yAnimation);

        // The entry moves to the returning set as soon as the return starts, and its tint is
        // removed immediately rather than when the animation ends.
        _podTransforms.Remove(podId);
        _returningTransforms[podId] = entry;

        RemovePodTint(podId);
    }

    internal void OnReturnCompleted(string podId, TranslateTransform transform, FrameworkElement visual)
    {
        // Nothing happens if the pod was taken back by AnimatePodToOffset, cleared by ClearAll, or
        // given a newer return transform. Only the matching transform is detached.
        if (!_returningTransforms.TryGetValue(podId, out var entry) || entry.Transform != transform)
        {
            return;
        }

        _returningTransforms.Remove(podId);
        // Clearing the animations leaves the base value, 0 for transforms made here, so removing
        // the transform causes no visible jump.
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        DetachTransform(visual, transform);
    }

    private static void DetachTransform(FrameworkElement visual, TranslateTransform transform)
    {
        // A transform set directly is replaced by Identity. One inside a group is removed from the
        // group, and the group stays with the pod's earlier transforms.
        if (ReferenceEquals(visual.RenderTransform, transform))
        {
            visual.RenderTransform = Transform.Identity;
            return;
        }

        if (visual.RenderTransform is TransformGroup group)
        {
            group.Children.Remove(transform);
        }
    }

    private void UpdateGhostRect(Rect bounds, DropFeedback feedback)
    {
        if (_previewLayer == null)
        {
            return;
        }

        // The ghost is created once per attached layer and reused; each call only moves it,
        // resizes it and recolors it.
        if (_ghostRect == null)
        {
            _ghostRect = new Border
            {
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1.5),
                BorderBrush = GhostBorderBrush,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            _previewLayer.Canvas.Children.Add(_ghostRect);
        }

        _ghostRect.Width = bounds.Width;
        _ghostRect.Height = bounds.Height;
        Canvas.SetLeft(_ghostRect, bounds.Left);
        Canvas.SetTop(_ghostRect, bounds.Top);
        // Any feedback value other than Orange or Red uses the free brush.
        _ghostRect.Background = feedback switch
        {
            DropFeedback.Free => FreeGhostBrush,
            DropFeedback.Orange => OrangeGhostBrush,
            DropFeedback.Red => RedGhostBrush,
            _ => FreeGhostBrush
        };
        _ghostRect.Visibility = Visibility.Visible;
    }

    private void UpdatePodTint(EditablePodPlacement pod, SolidColorBrush tintBrush, double canvasW, double canvasH)
    {
        if (_previewLayer == null)
        {
            return;
        }

        // Bounds come from the pod's own placement, so the tint marks where the pod sits before
        // any slide.
        var bounds = pod.GetBounds(canvasW, canvasH);

        // Overlays are reused per pod, so switching between orange and red only swaps the brush.
        if (!_podTintOverlays.TryGetValue(pod.PodId, out var overlay))
        {
            overlay = new Border
            {
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            _podTintOverlays[pod.PodId] = overlay;
            _previewLayer.Canvas.Children.Add(overlay);
        }

        overlay.Width = bounds.Width;
        overlay.Height = bounds.Height;
        Canvas.SetLeft(overlay, bounds.Left);
        Canvas.SetTop(overlay, bounds.Top);
        overlay.Background = tintBrush;
        overlay.Visibility = Visibility.Visible;
    }

    private void RemovePodTint(string podId)
    {
        if (_podTintOverlays.TryGetValue(podId, out var overlay))
        {
            _previewLayer?.Canvas.Children.Remove(overlay);
            _podTintOverlays.Remove(podId);
        }
    }

    /// <summary>
    /// Clear all preview state. When animate is true, returns pods with animation;
    /// otherwise resets transforms and removes overlays immediately.
    /// </summary>
    private void ClearAll(bool animate = false)
    {
        // Every clear drops the cache and hides, but keeps, the ghost.
        _lastComputedTarget = null;
        _lastResult = null;

        if (_ghostRect is not null)
        {
            _ghostRect.Visibility = Visibility.Collapsed;
        }

        if (animate)
        {
            // Keys are copied because ReturnPodToOriginal removes entries while this loop runs.
            // Returning pods are left for OnReturnCompleted to detach.
            foreach (var podId in new List<string>(_podTransforms.Keys))
            {
                ReturnPodToOriginal(podId);
            }
        }
        else
        {
            // Immediate reset — remove translate transforms first
            foreach (var (_, (transform, visual)) in _podTransforms)
            {
                // Animations are stopped first, because an active animation would override the
                // local zero values set next.
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.BeginAnimation(TranslateTransform.YProperty, null);
                transform.X = 0;
                transform.Y = 0;
                DetachTransform(visual, transform);
            }

            _podTransforms.Clear();

            foreach (var (_, returning) in _returningTransforms)
            {
                returning.Transform.BeginAnimation(TranslateTransform.XProperty, null);
                returning.Transform.BeginAnimation(TranslateTransform.YProperty, null);
                returning.Transform.X = 0;
                returning.Transform.Y = 0;
                DetachTransform(returning.Visual, returning.Transform);
            }

            _returningTransforms.Clear();
        }

        // Overlays are removed in both modes, including those of pods already handed to
        // ReturnPodToOriginal.
        foreach (var (_, overlay) in _podTintOverlays)
        {
            _previewLayer?.Canvas.Children.Remove(overlay);
        }

        _podTintOverlays.Clear();
    }

    private FrameworkElement? FindPodVisual(EditablePodPlacement pod)
    {
        if (_designer == null)
        {
            return null;
        }

        // Returns null before Attach or after Detach, and whenever the designer has no visual for
        // the pod.
        return _designer.GetVisualForItem(pod);
    }
}

/*
 * Finishes drag and resize gestures on the dashboard designer surface and places new pods from the
 * palette. When a gesture ends, each item's position or size is compared with the value captured
 * when the gesture began, and an undoable action is recorded only for what actually changed. Moves
 * of existing pods and palette drops both go through PodDisplacementCalculator. When other pods
 * must slide aside, the whole change is bracketed by PushSnapshotUndo and CommitSnapshotUndo so it
 * undoes as one step. The same code runs a 100 ms telemetry refresh timer while level 2 live
 * preview is on, and it routes property-panel edits to SchedulePreviewCommit.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Core;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Localization;
using SimOs.Core.Logging;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursor = System.Windows.Input.Cursor;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;
using CheckBox = System.Windows.Controls.CheckBox;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using Rectangle = System.Windows.Shapes.Rectangle;
using Window = System.Windows.Window;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
{
    /// <summary>
    /// Walks the dragged items once for each before-state dictionary that is present, then nulls
    /// that dictionary so the next gesture starts from fresh values. Items with no captured entry
    /// are skipped. anyApplied gates the dirty flag and the canvas refresh, so a drag that leaves
    /// every item where it started marks nothing dirty.
    /// </summary>
    private void ApplyCompletedDrag(IReadOnlyList<IDesignerItem> items)
    {
        var anyApplied = false;

        // Pods: detect displacement needs before recording the move
        if (_dragBeforePositions != null)
        {
            // Every dragged pod is left out of the collision checks. In a multi-selection this
            // stops the moving pods from displacing each other: when pods A and B are dragged
            // together, B is not treated as an obstacle while A is checked.
            var excludedPodIds = items.OfType<EditablePodPlacement>().Select(p => p.PodId).ToHashSet();
            foreach (var item in items)
            {
                // Pods are looked up by PodId and components by ComponentId, both in the same
                // before-position dictionary.
                if (item is EditablePodPlacement pod &&
                    _dragBeforePositions.TryGetValue(pod.PodId, out var before))
                {
                    // If pod actually moved, ensure layout is valid (auto-shift if possible)
                    if (before.Column != pod.Column || before.Row != pod.Row)
                    {
                        // On false, TryAutoShiftExistingPodMove has already put the pod back at
                        // its before cell, so nothing is recorded for it.
                        if (!TryAutoShiftExistingPodMove(pod, before, excludedPodIds))
                        {
                            // Cannot place — the move itself caused infeasibility (shouldn't
                            // happen since pod was already placed), but guard anyway
                            continue;
                        }
                        anyApplied = true;
                    }
                    // If move was rejected, positions revert and no action recorded
                }
                else if (item is EditableComponentDefinition cdefDrag &&
                         _dragBeforePositions.TryGetValue(cdefDrag.ComponentId, out var cbefore))
                {
                    // Component drags record a plain MoveComponentAction with no displacement
                    // step.
                    if (cbefore.Column != cdefDrag.Column || cbefore.Row != cdefDrag.Row)
                    {
                        ViewModel.RecordExecutedAction(new MoveComponentAction(
                            cdefDrag, cbefore.Column, cbefore.Row, cdefDrag.Column, cdefDrag.Row));
                        anyApplied = true;
                    }
                }
            }
            _dragBeforePositions = null;
        }

        // Overlays
        if (_overlayDragBeforePositions != null)
        {
            foreach (var item in items)
            {
                if (item is EditableOverlayGhost overlayGhost &&
                    _overlayDragBeforePositions.TryGetValue(overlayGhost.Id, out var before))
                {
                    // Any non-equal offset counts as a move; an unchanged overlay records nothing.
                    if (before.OffsetX != overlayGhost.Overlay.OffsetX ||
                        before.OffsetY != overlayGhost.Overlay.OffsetY)
                    {
                        ViewModel.RecordExecutedAction(new MoveOverlayAction(
                            overlayGhost.Overlay, before.OffsetX, before.OffsetY,
                            overlayGhost.Overlay.OffsetX, overlayGhost.Overlay.OffsetY));
                        anyApplied = true;
                    }
                }
            }
            _overlayDragBeforePositions = null;
        }

        // Popups
        if (_popupDragBeforePositions != null)
        {
            foreach (var item in items)
            {
                if (item is EditablePopupGhost popupGhost &&
                    _popupDragBeforePositions.TryGetValue(popupGhost.Id, out var before))
                {
                    if (before.OffsetX != popupGhost.Popup.OffsetX ||
                        before.OffsetY != popupGhost.Popup.OffsetY)
                    {
                        ViewModel.RecordExecutedAction(new MovePopupAction(
                            popupGhost.Popup, before.OffsetX, before.OffsetY,
                            popupGhost.Popup.OffsetX, popupGhost.Popup.OffsetY));
                        anyApplied = true;
                    }
                }
            }
            _popupDragBeforePositions = null;
        }

        if (_freeformDragBeforePositions != null)
        {
            foreach (var item in items)
            {
                // Only components without a ParentGrid are handled here, using their normalized X
                // and Y instead of column and row.
                if (item is EditableComponentDefinition freeformComponent &&
                    freeformComponent.ParentGrid == null &&
                    _freeformDragBeforePositions.TryGetValue(freeformComponent.ComponentId, out var before))
                {
                    if (before.NormalizedX != freeformComponent.NormalizedX ||
                        before.NormalizedY != freeformComponent.NormalizedY)
                    {
                        ViewModel.RecordExecutedAction(new MoveFreeformComponentAction(
                            freeformComponent, before.NormalizedX, before.NormalizedY,
                            freeformComponent.NormalizedX, freeformComponent.NormalizedY));
                        anyApplied = true;
                    }
                }
            }
            _freeformDragBeforePositions = null;
        }

        // Nothing moved, so the layout is left clean and the canvas is not rebuilt.
        if (!anyApplied)
            return;

        ViewModel.IsDirty = true;
        ViewModel.RefreshCanvas();
    }

    /// <summary>
    /// Attempts to apply a completed existing-pod move with automatic displacement of
    /// other pods that would otherwise be scrunched. Returns true when a compound
    /// history action was recorded, false when the move was rejected and should revert.
    /// </summary>
    private bool TryAutoShiftExistingPodMove(EditablePodPlacement pod,
        (int Column, int Row) before,
        HashSet<string> excludedPodIds)
    {
        // The target cell is captured first because the pod is temporarily reset to its before
        // cell further down.
        int targetCol = pod.Column;
        int targetRow = pod.Row;

        var result = ComputeExistingPodDisplacement(pod, targetCol, targetRow, excludedPodIds);

        // The calculator found no valid arrangement, so the pod goes back to its before cell and
        // the caller records nothing.
        if (!result.CanPlace)
        {
            // Cannot place here — revert
            pod.Column = before.Column;
            pod.Row = before.Row;
            return false;
        }

        // The order of steps matters. Restore the before cell, take the snapshot, re-apply the
        // target, slide the other pods, then commit. If the snapshot were taken after re-applying,
        // undo would leave the dragged pod at its target.
        if (result.Entries.Count > 0)
        {
            // Restore dragged pod to original position so snapshot reflects before-state
            pod.Column = before.Column;
            pod.Row = before.Row;

            ViewModel.PushSnapshotUndo("Move pod (with displacement)");

            // Re-apply dragged pod's intended final position
            pod.Column = targetCol;
            pod.Row = targetRow;

            // Slide the displaced pods
            foreach (var entry in result.Entries)
            {
                entry.Pod.Column += entry.SlideColumns;
                entry.Pod.Row += entry.SlideRows;
            }

            // Commit closes the snapshot begun above, so the move and every slide undo together.
            ViewModel.CommitSnapshotUndo();
            return true;
        }

        // No displacement needed — standard single-pod move
        ViewModel.RecordExecutedAction(new MovePodAction(
            pod, before.Column, before.Row, pod.Column, pod.Row));
        return true;
    }

    /// <summary>
    /// Computes displacement for an existing pod being moved to a target cell.
    /// Excludes the given pod IDs from collision checks (the dragged pod itself).
    /// </summary>
    private DisplacementResult ComputeExistingPodDisplacement(
        EditablePodPlacement pod,
        int targetColumn, int targetRow,
        HashSet<string> excludedPodIds)
    {
        // Build a filtered list that excludes any dragged pod.
        var nonDraggedPods = ViewModel.ActivePods
            .Where(p => !excludedPodIds.Contains(p.PodId))
            .ToList();

        // The sub-cell point is fixed at the centre of the target cell (0.5, 0.5). A palette drop
        // instead passes the pointer's fractional position inside the cell.
        var calculator = new PodDisplacementCalculator();
        return calculator.Compute(
            targetColumn, targetRow,
            pod.ColumnSpan, pod.RowSpan,
            nonDraggedPods,
            ViewModel.ActiveGrid,
            new Point(0.5, 0.5));
    }

    /// <summary>
    /// All four before-state dictionaries are created fresh even though at most one item is stored.
    /// This lets every null check in ApplyCompletedResizeCore pass and clear its dictionary. A
    /// component with no ParentGrid is stored twice, once by span and once by normalized size, so
    /// both a span action and a freeform action can be recorded for it.
    /// </summary>
    private void OnItemResizeStarted(object? sender, DesignerItemResizeEventArgs e)
    {
        _resizeBeforeSpans = new Dictionary<string, (int, int)>();
        _overlayResizeBeforeSizes = new Dictionary<string, (double, double)>();
        _popupResizeBeforeSizes = new Dictionary<string, (double, double)>();
        _freeformResizeBeforeSizes = new Dictionary<string, (double, double)>();
        if (e.Item is EditablePodPlacement pod)
            _resizeBeforeSpans[pod.PodId] = (pod.ColumnSpan, pod.RowSpan);
        else if (e.Item is EditableComponentDefinition cdef)
        {
            _resizeBeforeSpans[cdef.ComponentId] = (cdef.ColumnSpan, cdef.RowSpan);
            if (cdef.ParentGrid == null)
                _freeformResizeBeforeSizes[cdef.ComponentId] = (cdef.NormalizedWidth, cdef.NormalizedHeight);
        }
        else if (e.Item is EditableOverlayGhost overlayGhost)
            _overlayResizeBeforeSizes[overlayGhost.Id] = (overlayGhost.Overlay.Width, overlayGhost.Overlay.Height);
        else if (e.Item is EditablePopupGhost popupGhost)
            _popupResizeBeforeSizes[popupGhost.Id] = (popupGhost.Popup.Width, popupGhost.Popup.Height);
    }

    /// <summary>
    /// Raises _syncingTreeSelection while the core runs and restores the earlier value in finally,
    /// even if the core throws. The structure tree is synced only when the flag was clear on entry,
    /// so a nested call leaves the syncing to its outer caller.
    /// </summary>
    private void ApplyCompletedResize(DesignerItemResizeEventArgs e)
    {
        var previousSyncingTreeSelection = _syncingTreeSelection;
        _syncingTreeSelection = true;
        try
        {
            ApplyCompletedResizeCore(e);
        }
        finally
        {
            _syncingTreeSelection = previousSyncingTreeSelection;
        }

        if (!previousSyncingTreeSelection)
        {
            SyncStructureTreeSelectionFromSurface();
        }
    }

    /// <summary>
    /// Each dictionary is checked on its own and then nulled. An action is recorded only when the
    /// resized item's span or size differs from the captured value. Unlike the drag path, IsDirty
    /// and RefreshCanvas run even when nothing changed.
    /// </summary>
    private void ApplyCompletedResizeCore(DesignerItemResizeEventArgs e)
    {
        if (_resizeBeforeSpans != null)
        {
            if (e.Item is EditablePodPlacement pod &&
                _resizeBeforeSpans.TryGetValue(pod.PodId, out var before) &&
                (before.ColumnSpan != pod.ColumnSpan || before.RowSpan != pod.RowSpan))
            {
                ViewModel.RecordExecutedAction(new ResizePodAction(
                    pod, before.ColumnSpan, before.RowSpan, pod.ColumnSpan, pod.RowSpan));
            }
            else if (e.Item is EditableComponentDefinition cdef &&
                     _resizeBeforeSpans.TryGetValue(cdef.ComponentId, out var cbefore) &&
                     (cbefore.ColumnSpan != cdef.ColumnSpan || cbefore.RowSpan != cdef.RowSpan))
            {
                ViewModel.RecordExecutedAction(new ResizeComponentAction(
                    cdef, cbefore.ColumnSpan, cbefore.RowSpan, cdef.ColumnSpan, cdef.RowSpan));
            }

            _resizeBeforeSpans = null;
        }

        if (_overlayResizeBeforeSizes != null)
        {
            if (e.Item is EditableOverlayGhost overlayGhost &&
                _overlayResizeBeforeSizes.TryGetValue(overlayGhost.Id, out var before) &&
                (before.Width != overlayGhost.Overlay.Width || before.Height != overlayGhost.Overlay.Height))
            {
                ViewModel.RecordExecutedAction(new ResizeOverlayAction(
                    overlayGhost.Overlay, before.Width, before.Height,
                    overlayGhost.Overlay.Width, overlayGhost.Overlay.Height));
            }
            _overlayResizeBeforeSizes = null;
        }

        if (_popupResizeBeforeSizes != null)
        {
            if (e.Item is EditablePopupGhost popupGhost &&
                _popupResizeBeforeSizes.TryGetValue(popupGhost.Id, out var before) &&
                (before.Width != popupGhost.Popup.Width || before.Height != popupGhost.Popup.Height))
            {
                ViewModel.RecordExecutedAction(new ResizePopupAction(
                    popupGhost.Popup, before.Width, before.Height,
                    popupGhost.Popup.Width, popupGhost.Popup.Height));
            }
            _popupResizeBeforeSizes = null;
        }

        if (_freeformResizeBeforeSizes != null)
        {
            if (e.Item is EditableComponentDefinition freeformComponent &&
                freeformComponent.ParentGrid == null &&
                _freeformResizeBeforeSizes.TryGetValue(freeformComponent.ComponentId, out var before) &&
                (before.NormalizedWidth != freeformComponent.NormalizedWidth ||
                 before.NormalizedHeight != freeformComponent.NormalizedHeight))
            {
                ViewModel.RecordExecutedAction(new ResizeFreeformComponentAction(
                    freeformComponent, before.NormalizedWidth, before.NormalizedHeight,
                    freeformComponent.NormalizedWidth, freeformComponent.NormalizedHeight));
            }
            _freeformResizeBeforeSizes = null;
        }

        ViewModel.IsDirty = true;
        ViewModel.RefreshCanvas();
    }

    /// <summary>
    /// The guides are exported into the view model before the action is recorded. If the surface
    /// has no GuideManager, the action is still recorded without exporting.
    /// </summary>
    private void OnGuideActionRecorded(object? sender, GuideActionEventArgs e)
    {
        var guideManager = DesignerSurface.GuideManager;
        if (guideManager is not null)
        {
            ViewModel.SetGuides(guideManager.ExportGuides());
        }

        ViewModel.RecordExecutedAction(e.Action);
    }

    /// <summary>
    /// Image size changes are ignored during a transition. Level 2 rebuilds only the component
    /// visuals; otherwise grid lines, pods and freeform items are rebuilt.
    /// </summary>
    private void OnDesignerImageSizeChanged(object? sender, EventArgs e)
    {
        if (_isTransitioning)
        {
            return;
        }

        if (ViewModel!.IsLevel2)
        {
            RebuildComponentVisuals();
            return;
        }

        RebuildGridLines();
        RebuildPodVisuals();
        RebuildFreeformVisuals();
    }

    /// <summary>
    /// A pod that already reports IsSelected is not selected again on the surface. With no selected
    /// pod, the surface selection is cleared.
    /// </summary>
    private void SyncSelectionFromViewModel()
    {
        if (ViewModel!.SelectedPod is { } selectedPod)
        {
            if (!selectedPod.IsSelected)
            {
                DesignerSurface.Select(selectedPod);
            }

            return;
        }

        DesignerSurface.ClearSelection();
    }

    /// <summary>
    /// The telemetry timer state is updated first on every toggle; the frame coordinator is
    /// invalidated only outside level 2 and outside transitions.
    /// </summary>
    private void OnLivePreviewToggled()
    {
        UpdateTelemetryRefreshState();

        if (ViewModel!.IsLevel2 || _isTransitioning)
            return;

        _frameCoordinator?.Invalidate();
    }

    /// <summary>
    /// Live frames redraw the surface through the frame coordinator only in the same conditions as
    /// the toggle above.
    /// </summary>
    private void OnLivePreviewFrameUpdated()
    {
        if (ViewModel!.IsLevel2 || _isTransitioning)
            return;

        _frameCoordinator?.Invalidate();
    }

    /// <summary>
    /// The timer runs only when live preview and level 2 are both on. Any other combination stops
    /// it.
    /// </summary>
    private void UpdateTelemetryRefreshState()
    {
        if (ViewModel!.IsLivePreviewEnabled && ViewModel.IsLevel2)
        {
            StartTelemetryRefresh();
            return;
        }

        StopTelemetryRefresh();
    }

    /// <summary>
    /// Calling this again while the timer exists does nothing. At Render priority and a 100 ms
    /// interval it ticks at most about ten times per second.
    /// </summary>
    private void StartTelemetryRefresh()
    {
        if (_telemetryRefreshTimer != null)
            return;

        _telemetryRefreshTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _telemetryRefreshTimer.Tick += OnTelemetryRefreshTick;
        _telemetryRefreshTimer.Start();
    }

    /// <summary>
    /// The Tick handler is removed before the reference is dropped, so a stopped timer no longer
    /// calls OnTelemetryRefreshTick.
    /// </summary>
    private void StopTelemetryRefresh()
    {
        if (_telemetryRefreshTimer == null)
            return;

        _telemetryRefreshTimer.Stop();
        _telemetryRefreshTimer.Tick -= OnTelemetryRefreshTick;
        _telemetryRefreshTimer = null;
    }

    /// <summary>
    /// In artboard mode, when GetArtboardPodId returns a value, only the frame coordinator is
    /// invalidated. Otherwise, in level 2, each Border tagged with a component has the first Image
    /// in its child Grid re-rendered at the image's own size. Each dimension is raised to at least
    /// 1, so a Width of 0 renders at 1.
    /// </summary>
    private void OnTelemetryRefreshTick(object? sender, EventArgs e)
    {
        if (GetArtboardPodId() != null)
        {
            // Artboard mode — per-pod coordinator handles refresh
            _frameCoordinator?.Invalidate();
        }
        else if (ViewModel!.IsLevel2 && _componentsLayer != null)
        {
            foreach (var child in _componentsLayer.Canvas.Children)
            {
                if (child is Border border && border.Tag is EditableComponentDefinition cdef)
                {
                    if (border.Child is Grid grid)
                    {
                        foreach (var gridChild in grid.Children)
                        {
                            if (gridChild is Image img)
                            {
                                RenderComponentToImage(
                                    img,
                                    cdef,
                                    (int)Math.Max(1, img.Width),
                                    (int)Math.Max(1, img.Height));
                                // Only the first Image per component is re-rendered.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The press point is stored in window coordinates so OnPaletteItemMouseMove can measure
    /// distance from it. This handler does not start a drag.
    /// </summary>
    private void OnPaletteItemMouseDown(object sender, MouseButtonEventArgs e)
    {
        _paletteMouseDownPoint = e.GetPosition(this);
        _isPaletteItemPressed = true;
        _isDraggingFromPalette = false;
    }

    /// <summary>
    /// Releasing before the drag threshold leaves the press to act as a click.
    /// </summary>
    private void OnPaletteItemMouseUp(object sender, MouseButtonEventArgs e)
    {
        _isPaletteItemPressed = false;
    }

    /// <summary>
    /// A drag starts only after the pointer has moved at least the system minimum drag distance on
    /// one axis. With a 4-pixel threshold, moving 3 pixels across and 2 pixels down still returns
    /// here.
    /// </summary>
    private void OnPaletteItemMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPaletteItemPressed || _isDraggingFromPalette)
        {
            return;
        }

        var currentPoint = e.GetPosition(this);
        var deltaX = currentPoint.X - _paletteMouseDownPoint.X;
        var deltaY = currentPoint.Y - _paletteMouseDownPoint.Y;

        if (Math.Abs(deltaX) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(deltaY) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        if (sender is not FrameworkElement element || element.DataContext is not PodPaletteItem paletteItem)
        {
            return;
        }

        if (ViewModel!.CurrentLayout == null)
        {
            return;
        }

        // The flag is set before the drag begins, so mouse moves that arrive while it is in
        // progress return early. The finally block below clears both flags, so the next press
        // starts fresh even if the drag throws.
        _isDraggingFromPalette = true;

        // Defensive: on some WPF paths the TextBlock child can keep an implicit
        // mouse capture from our mouse-down, which makes WPF silently swallow
        // the input devices OLE drag would otherwise receive. Release here before
        // starting the drag.
        if (sender is UIElement uie && uie.IsMouseCaptured)
            uie.ReleaseMouseCapture();

        _logger?.LogInformation("Dashboard palette drag started for pod type {0}.", paletteItem.Type);

        var dragData = new DataObject();
        // The format key must match the one that OnDesignerDropPreview and OnDesignerDrop test
        // for.
        dragData.SetData("DashboardDesigner.PodType", paletteItem);

        try
        {
            PaletteDragInitiator.Invoke(sender as DependencyObject, dragData, DragDropEffects.Copy);
        }
        finally
        {
            _isDraggingFromPalette = false;
            _isPaletteItemPressed = false;
        }
    }

    /// <summary>
    /// A click without a drag places the item at the grid cell under the canvas centre.
    /// </summary>
    private void OnPaletteItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is PodPaletteItem paletteItem)
        {
            AddPaletteItemAtCanvasCenter(paletteItem);
        }
    }

    /// <summary>
    /// Data that is present under the pod-type key but is not a PodPaletteItem falls back to a 1x1
    /// shadow. The spans shown here are not clamped to the grid edge, but PlacePaletteItem does
    /// clamp them.
    /// </summary>
    private void OnDesignerDropPreview(object? sender, DesignerDropEventArgs e)
    {
        if (ViewModel!.CurrentLayout == null) return;
        if (!e.OriginalArgs.Data.GetDataPresent("DashboardDesigner.PodType")) return;

        // Get pod dimensions from palette item for shadow feedback
        int colSpan = 1, rowSpan = 1;
        if (e.OriginalArgs.Data.GetData("DashboardDesigner.PodType") is PodPaletteItem paletteItem)
        {
            colSpan = paletteItem.DefaultColumnSpan;
            rowSpan = paletteItem.DefaultRowSpan;
        }

        _dragPreviewController.OnDragOver(e, colSpan, rowSpan, ViewModel.ActivePods, ViewModel.ActiveGrid);
        e.Handled = true;
    }

    private void OnDesignerDragLeft(object? sender, EventArgs e)
    {
        _dragPreviewController.OnDragLeave();
    }

    /// <summary>
    /// The drop preview is closed before placing. The normalized drop point is mapped to a cell
    /// using the same canvas size that PlacePaletteItem receives.
    /// </summary>
    private void OnDesignerDrop(object? sender, DesignerDropEventArgs e)
    {
        if (ViewModel!.CurrentLayout == null) return;
        if (!e.OriginalArgs.Data.GetDataPresent("DashboardDesigner.PodType")) return;

        var dropPaletteItem = e.OriginalArgs.Data.GetData("DashboardDesigner.PodType") as PodPaletteItem;
        if (dropPaletteItem == null) return;

        _logger?.LogInformation("Dashboard designer drop handled for pod type {0}.", dropPaletteItem.Type);

        _dragPreviewController.OnDrop();

        var (canvasWidth, canvasHeight) = GetPlacementCanvasSize();
        var (column, row) = GridCellCalculator.NormalizedToCell(
            e.NormalizedPosition, ViewModel.ActiveGrid, canvasWidth, canvasHeight);

        PlacePaletteItem(dropPaletteItem, column, row, e.CanvasPosition, canvasWidth, canvasHeight);

        e.Handled = true;
    }

    /// <summary>
    /// Finds where inside the single cell under the pointer the drop landed, as a fraction from 0
    /// to 1 on each axis. For a cell with Left 100 and Width 50, a pointer at X 130 gives 0.6. A
    /// zero-width or zero-height cell uses 0.5, and values are clamped so a pointer outside the
    /// cell bounds still gives 0 or 1.
    /// </summary>
    private SimOs.Core.Dashboard.Editor.DisplacementResult ComputeDropDisplacement(
        Point canvasPosition, int col, int row, int colSpan, int rowSpan,
        double canvasW, double canvasH)
    {
        var cellBounds = SimOs.Core.Dashboard.Editor.GridCellCalculator.GetCellBounds(
            col, row, 1, 1, ViewModel.ActiveGrid, canvasW, canvasH);

        var subCellPosition = new Point(
            cellBounds.Width > 0 ? (canvasPosition.X - cellBounds.Left) / cellBounds.Width : 0.5,
            cellBounds.Height > 0 ? (canvasPosition.Y - cellBounds.Top) / cellBounds.Height : 0.5);

        subCellPosition = new Point(
            Math.Clamp(subCellPosition.X, 0, 1),
            Math.Clamp(subCellPosition.Y, 0, 1));

        var calculator = new SimOs.Core.Dashboard.Editor.PodDisplacementCalculator();
        return calculator.Compute(col, row, colSpan, rowSpan,
            ViewModel.ActivePods, ViewModel.ActiveGrid, subCellPosition);
    }

    /// <summary>
    /// Uses the centre of the cell under the canvas midpoint as the pointer position, so the
    /// displacement calculator sees a centred drop.
    /// </summary>
    private EditablePodPlacement? AddPaletteItemAtCanvasCenter(PodPaletteItem paletteItem)
    {
        if (ViewModel!.CurrentLayout == null) return null;

        var (canvasWidth, canvasHeight) = GetPlacementCanvasSize();
        var (column, row) = GridCellCalculator.NormalizedToCell(
            new Point(0.5, 0.5), ViewModel.ActiveGrid, canvasWidth, canvasHeight);

        var cellBounds = GridCellCalculator.GetCellBounds(column, row, 1, 1, ViewModel.ActiveGrid, canvasWidth, canvasHeight);
        var canvasPosition = new Point(cellBounds.Left + cellBounds.Width / 2, cellBounds.Top + cellBounds.Height / 2);

        return PlacePaletteItem(paletteItem, column, row, canvasPosition, canvasWidth, canvasHeight);
    }

    private EditablePodPlacement? PlacePaletteItem(PodPaletteItem paletteItem, int col, int row,
        Point canvasPosition, double canvasW, double canvasH)
    {
        if (ViewModel!.CurrentLayout == null) return null;

        // Spans are cut to fit the columns and rows left from the target cell, with a minimum of
        // 1. With 12 columns, a drop at column 10 and a default span of 4 gives min(4, 2) = 2. A
        // column at or past the last one still gives 1.
        var colSpan = Math.Max(1, Math.Min(paletteItem.DefaultColumnSpan, ViewModel.ActiveGrid.Columns - col));
        var rowSpan = Math.Max(1, Math.Min(paletteItem.DefaultRowSpan, ViewModel.ActiveGrid.Rows - row));

        // Compute displacement for pods that would collide
        var displacement = ComputeDropDisplacement(canvasPosition, col, row, colSpan, rowSpan, canvasW, canvasH);
        // No valid arrangement was found, so nothing is added and no history entry is made.
        if (!displacement.CanPlace)
            return null;

        EditablePodPlacement? pod;
        if (displacement.Entries.Count > 0)
        {
            // Compound operation: push snapshot, shift displaced pods, add the new pod
            // without its own history entry, then commit the snapshot
            ViewModel.PushSnapshotUndo("Add pod (with displacement)");

            // Slide existing pods away from the target cells
            foreach (var entry in displacement.Entries)
            {
                // Only entries marked Displaceable are moved. Other statuses leave their pod where it
                // is.
                if (entry.Status == DisplacementStatus.Displaceable)
                {
                    entry.Pod.Column += entry.SlideColumns;
                    entry.Pod.Row += entry.SlideRows;
                }
            }

            // Now add the new pod — the snapshot captured above is the "before" state
            pod = ViewModel.AddPodToActiveLayerWithoutHistory(paletteItem.Type, col, row, colSpan, rowSpan);

            // Commit closes the snapshot begun above. IsDirty is set explicitly here because this
            // path adds the pod without its own history entry.
            ViewModel.CommitSnapshotUndo();
            ViewModel.IsDirty = true;
        }
        else
        {
            // No displacement — standard add operation
            pod = ViewModel.AddPodAt(paletteItem.Type, col, row, colSpan, rowSpan);
        }

        // Visuals, selection and the tree reveal are updated only when a pod was actually created.
        if (pod != null)
        {
            RebuildPodVisuals(pod.PodId);
            DesignerSurface.Select(pod);
            ViewModel.SelectedPod = pod;
            RevealInStructureTree(pod);
        }
        return pod;
    }

    /// <summary>
    /// Each axis uses the rendered image size unless it is NaN, infinite or below the grid's
    /// minimum, in which case that minimum is used.
    /// </summary>
    private (double Width, double Height) GetPlacementCanvasSize()
    {
        var actualWidth = DesignerSurface.ImageActualWidth;
        var actualHeight = DesignerSurface.ImageActualHeight;
        var minimumWidth = GetMinimumPlacementWidth(ViewModel!.ActiveGrid);
        var minimumHeight = GetMinimumPlacementHeight(ViewModel.ActiveGrid);

        return (
            IsUsablePlacementSize(actualWidth, minimumWidth) ? actualWidth : minimumWidth,
            IsUsablePlacementSize(actualHeight, minimumHeight) ? actualHeight : minimumHeight);
    }

    private static bool IsUsablePlacementSize(double value, double minimum)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= minimum;
    }

    /// <summary>
    /// The minimum is both side paddings plus all gaps plus one unit per column, and never below 1.
    /// With 4 columns, 8 padding on each side and a gap of 2, this gives 8 + 8 + 6 + 4 = 26. A
    /// side-specific padding replaces the shared Padding when it is set, and negative values count
    /// as 0.
    /// </summary>
    private static double GetMinimumPlacementWidth(EditableGridDefinition grid)
    {
        var columns = Math.Max(1, grid.Columns);
        var leftPadding = Math.Max(0, grid.PaddingLeft ?? grid.Padding);
        var rightPadding = Math.Max(0, grid.PaddingRight ?? grid.Padding);
        var gaps = Math.Max(0, columns - 1) * Math.Max(0, grid.CellGap);
        return Math.Max(1.0, leftPadding + rightPadding + gaps + columns);
    }

    /// <summary>
    /// Same calculation as the width: top and bottom padding, row gaps and one unit per row.
    /// </summary>
    private static double GetMinimumPlacementHeight(EditableGridDefinition grid)
    {
        var rows = Math.Max(1, grid.Rows);
        var topPadding = Math.Max(0, grid.PaddingTop ?? grid.Padding);
        var bottomPadding = Math.Max(0, grid.PaddingBottom ?? grid.Padding);
        var gaps = Math.Max(0, rows - 1) * Math.Max(0, grid.CellGap);
        return Math.Max(1.0, topPadding + bottomPadding + gaps + rows);
    }

    /// <summary>
    /// Flattens the grouped bindings into one list. The main binding combo and every secondary
    /// combo share that list. The pod type combo lists every PodType value.
    /// </summary>
    private void PopulateDataBindingComboBox()
    {
        _allBindings = new List<DataBindingEntry>();
        foreach (var group in ViewModel!.AvailableBindings)
        {
            foreach (var entry in group.Entries)
            {
                _allBindings.Add(entry);
            }
        }

        if (_dataBindingComboBox != null)
            _dataBindingComboBox.ItemsSource = _allBindings;

        if (_podTypeComboBox != null)
            _podTypeComboBox.ItemsSource = System.Enum.GetValues<PodType>();
    }

    /// <summary>
    /// Edits are not recorded at once; SchedulePreviewCommit receives a label for the pending
    /// commit.
    /// </summary>
    private void OnPodPropertyValueChanged(object sender, RoutedEventArgs e)
    {
        ViewModel!.SchedulePreviewCommit("Edit pod placement");
    }

    private void OnPodConfigChanged(object sender, RoutedEventArgs e)
    {
        ViewModel!.SchedulePreviewCommit("Edit pod config");
    }

    /// <summary>
    /// Visibility edits also refresh the design render options right away.
    /// </summary>
    private void OnPodVisibilityChanged(object sender, RoutedEventArgs e)
    {
        ViewModel!.SchedulePreviewCommit("Edit pod visibility");
        UpdateDesignRenderOptions();
    }

    private void OnPodStyleChanged(object sender, RoutedEventArgs e)
    {
        ViewModel!.SchedulePreviewCommit("Edit pod style");
    }

    /// <summary>
    /// The undo is pushed before the list changes, so undo restores it without the new entry. Each
    /// new secondary binding starts as the fixed channel "Speed".
    /// </summary>
    private void OnAddSecondaryBinding(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedPod?.Configuration is { } config)
        {
            ViewModel.PushUndo("Add secondary binding");
            config.SecondaryBindings.Add("Speed");
            ViewModel.SchedulePreviewCommit("Add secondary binding");
        }
    }

    /// <summary>
    /// The channel to remove is read from the sending element's Tag; if the Tag is not a string,
    /// nothing happens and no undo is pushed.
    /// </summary>
    private void OnRemoveSecondaryBinding(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedPod?.Configuration is { } config &&
            sender is FrameworkElement fe && fe.Tag is string channelId)
        {
            ViewModel.PushUndo("Remove secondary binding");
            config.SecondaryBindings.Remove(channelId);
            ViewModel.SchedulePreviewCommit("Remove secondary binding");
        }
    }

    /// <summary>
    /// Each secondary combo gets the shared list when it loads. If it loads before
    /// PopulateDataBindingComboBox has run, _allBindings is null and ItemsSource is left unchanged.
    /// </summary>
    private void OnSecondaryBindingComboBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox combo && this._allBindings != null)
        {
            combo.ItemsSource = this._allBindings;
        }
    }
}

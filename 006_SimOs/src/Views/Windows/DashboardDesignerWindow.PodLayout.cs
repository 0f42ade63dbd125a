/*
 * Keeps the designer surface in step with the view model. Property-change notifications fan out
 * into re-subscribing collection watchers, rebuilding visual layers and syncing selection in both
 * directions, with guard flags to stop feedback loops. Pods appear as transparent Borders tagged
 * with their placement and registered with the surface. Each Border's PropertyChanged handler is
 * kept in _podPropertyHandlers so every rebuild or clear can detach it. Level0 work is skipped
 * while IsLevel2 or _isTransitioning is set, and most rebuilds are posted to the dispatcher so the
 * image size has been measured first. Drag handlers record start positions by id and drive a
 * displacement preview for single-pod moves, and the artboard helpers return frozen bitmaps.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Validation;
using SimOs.Services;
using SimOs.ViewModels;
using SkiaSharp;
using Wpf.Ui.Input;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Localization;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using Windows.Win32.Foundation;


namespace SimOs.Views.Windows;

/// <summary>
/// Window for editing dashboard layouts with drag-and-drop pod and freeform component placement.
/// </summary>
public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
{


    #region Event Handlers

    /// <summary>
    /// Routes each view model property to the designer update it needs; a branch handles one
    /// property name, or the preview width/height pair, and names not listed are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardDesignerViewModel.CurrentLayout))
        {
            // A layout change re-points both collection subscriptions before ApplyLayoutToDesigner
            // runs, so pod or component edits on the new layout reach the rebuild handlers; the
            // status text is refreshed last.
            SubscribeToLayoutPods();
            SubscribeToFreeformComponents();
            ApplyLayoutToDesigner();
            PopulateDataBindingComboBox();
            UpdateShellStatusText();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.IsDirty))
        {
            UpdateShellStatusText();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.SelectedPod))
        {
            // _syncingCanvasSelection is true while OnDesignerSelectionChanged itself writes
            // SelectedPod, so skipping here stops a canvas → view model → canvas loop.
            if (!_syncingCanvasSelection)
                SyncSelectionFromViewModel();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.IsLivePreviewEnabled))
        {
            OnLivePreviewToggled();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.LivePreviewFrame))
        {
            OnLivePreviewFrameUpdated();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.CompositionEditor))
        {
            OnEditorContextChanged();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.IsStructureView)
              && ViewModel.IsStructureView)
        {
            // The tree is rebuilt only when switching into structure view; switching out of it
            // falls through every branch and does nothing.
            ViewModel.RebuildStructureTree();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.DimensionMode))
        {
            DesignerSurface.DimensionMode = ViewModel.DimensionMode;
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.SelectedComponentForInspector))
        {
            SubscribeToSelectedComponent(ViewModel.SelectedComponentForInspector);
        }
        else if (e.PropertyName is nameof(DashboardDesignerViewModel.Level2PreviewWidth)
                 or nameof(DashboardDesignerViewModel.Level2PreviewHeight))
        {
            // A change to either preview dimension resizes the Level2 canvas.
            ResizeLevel2Canvas();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.ActiveScreenIndex))
        {
            // Re-subscribe because ActivePods may be a different collection for the new screen;
            // SubscribeToLayoutPods returns early if it is the same instance.
            SubscribeToLayoutPods();
            ApplyLayoutToDesigner();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.SelectedLayer))
        {
            // Pod visuals are rebuilt at once rather than deferred, but only at Level0 and outside
            // a transition; otherwise only the subscription moves.
            SubscribeToLayoutPods();
            if (!ViewModel.IsLevel2 && !_isTransitioning)
                RebuildPodVisuals();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.IsOverlayLayerVisible))
        {
            OnOverlayLayerToggled();
        }
        else if (e.PropertyName == nameof(DashboardDesignerViewModel.IsPopupLayerVisible))
        {
            OnPopupLayerToggled();
        }
    }

    /// <summary>
    /// Subscribes to the current layout's pod collection for count changes.
    /// </summary>
    private void SubscribeToLayoutPods()
    {
        // With no layout the target is null, so the old subscription is dropped and nothing new is
        // attached.
        ObservableCollection<EditablePodPlacement>? newPods =
            ViewModel.CurrentLayout != null ? ViewModel.ActivePods : null;

        // The reference check makes repeated calls idempotent; without it the same handler could
        // be attached twice and each collection change would post two rebuilds.
        if (ReferenceEquals(_subscribedPods, newPods))
            return;

        if (_subscribedPods != null)
            _subscribedPods.CollectionChanged -= OnPodsCollectionChanged;

        _subscribedPods = newPods;

        if (_subscribedPods != null)
            _subscribedPods.CollectionChanged += OnPodsCollectionChanged;
    }

    /// <summary>
    /// Same swap-by-reference pattern as SubscribeToLayoutPods, except the collection returned by
    /// FreeformComponents is subscribed with no layout or null test.
    /// </summary>
    private void SubscribeToFreeformComponents()
    {
        var current = ViewModel.FreeformComponents;

        if (ReferenceEquals(_subscribedFreeformComponents, current))
            return;

        if (_subscribedFreeformComponents != null)
            _subscribedFreeformComponents.CollectionChanged -= OnFreeformComponentsCollectionChanged;

        _subscribedFreeformComponents = current;
        _subscribedFreeformComponents.CollectionChanged += OnFreeformComponentsCollectionChanged;
    }

    /// <summary>
    /// Rebuilds are not posted at Level2 or during a transition; otherwise each collection change
    /// posts one full rebuild that runs after the current change has finished.
    /// </summary>
    private void OnPodsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (ViewModel.IsLevel2 || _isTransitioning) return;

        DesignerSurface.Dispatcher.InvokeAsync(() =>
        {
            RebuildPodVisuals();
        }, DispatcherPriority.Normal);
    }

    #endregion

    #region Private — Designer updates


    /// <summary>
    /// Applies the current layout to the designer surface.
    /// </summary>
    private void ApplyLayoutToDesigner()
    {
        // Skip Level0 work during Level2 or transition — the new content
        // element hasn't been swapped into DesignerSurface yet, so updating
        // its properties here would corrupt the target layout data.
        if (ViewModel.IsLevel2 || _isTransitioning) return;

        // Debug trace only; it has no effect on the designer state.
        System.Diagnostics.Debug.WriteLine($"[Designer] ApplyLayout: layout={ViewModel.CurrentLayout?.Id ?? "<null>"}");

        // Clears old visuals and handlers before the surface reset, so no registration from the
        // previous layout survives into the new one.
        ClearDesigner();
        DesignerSurface.ResetSurface();

        var layout = ViewModel.CurrentLayout;
        if (layout == null)
        {
            DesignerSurface.ImageSource = null;
            // Forgetting the id means the next non-null layout is treated as new and gets a
            // zoom-to-fit.
            _lastAppliedLayoutId = null;
            return;
        }

        // Re-applying the same layout keeps the user's zoom. For example, applying layout "A" and
        // then changing ActiveScreenIndex calls this again with "A", isRevisit is true, and
        // ZoomToFit is skipped; switching to layout "B" zooms.
        var isRevisit = _lastAppliedLayoutId == layout.Id;
        _lastAppliedLayoutId = layout.Id;

        // Create or reconfigure renderer
        SyncFrameRenderer();

        // Sync guides from the editable layout to the surface
        if (DesignerSurface.GuideManager != null)
        {
            // Guides come from the domain form of the layout, and a null guide list loads as
            // empty.
            var domainLayout = layout.ToDomain();
            DesignerSurface.GuideManager.LoadGuides(domainLayout.Guides ?? []);
        }

        // Defer the visual rebuild so the layout has measured and
        // DesignerSurface.ImageActualWidth/Height are populated.
        DesignerSurface.Dispatcher.InvokeAsync(() =>
        {
            // Runs at Loaded priority: grid lines, pods and freeform visuals first, then the ghost
            // layers, then the tab highlight.
            RebuildGridLines();
            RebuildPodVisuals();
            RebuildFreeformVisuals();
            ViewModel.RebuildOverlayGhosts();
            ViewModel.RebuildPopupGhosts();
            // Visibility is set after the ghosts are rebuilt, so the fresh ghosts follow the
            // current overlay and popup toggles.
            _overlayGhostsLayer.IsVisible = ViewModel.IsOverlayLayerVisible;
            _popupGhostsLayer.IsVisible = ViewModel.IsPopupLayerVisible;
            UpdateScreenTabHighlight();
        }, DispatcherPriority.Loaded);
        // Posted after the rebuild at the same Loaded priority, so it runs after the rebuild; the
        // null-conditional covers a surface that is gone by then.
        if (!isRevisit)
        {
            // Zoom to fit once the canvas has been measured — Loaded runs after Render.
            DesignerSurface.Dispatcher.BeginInvoke(
                () => DesignerSurface?.ZoomToFit(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Renders an opaque placeholder artboard for a pod, filled with the pod's
    /// background colour (style override or theme default).
    /// </summary>
    private WriteableBitmap CreatePodArtboardPlaceholder(int width, int height, EditablePodPlacement pod)
    {
        // With no layout the default theme is used; a background colour in the pod's style
        // overrides wins over the theme's pod background.
        var theme = ViewModel.CurrentLayout?.Theme.ToDomain() ?? DashboardTheme.Default;
        var bg = pod.Configuration.StyleOverrides.ToDomain()?.BackgroundColor ?? theme.PodBackgroundColor;
        var color = bg.ToMediaColor();

        // CreateCanvasBitmap forces alpha to 255, so the placeholder is opaque even if the chosen
        // colour is translucent.
        return CreateCanvasBitmap(width, height, color);
    }

    /// <summary>
    /// Renders the overlay artboard — a rounded rectangle filled with the theme's
    /// overlay background colour.
    /// </summary>
    private WriteableBitmap RenderOverlayArtboard(int width, int height)
    {
        // The theme falls back to the default when there is no layout, as for pods.
        var theme = ViewModel.CurrentLayout?.Theme.ToDomain() ?? DashboardTheme.Default;

        using (var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)))
        {
            // SKSurface.Create returns null when the surface can't be made; the fallback is a
            // plain opaque rectangle with no rounded corners.
            if (surface == null)
            {
                var bg = theme.OverlayBackgroundColor;
                var fallbackColor = bg.ToMediaColor();
                return CreateCanvasBitmap(width, height, fallbackColor);
            }

            var canvas = surface.Canvas;

            // Fill with theme background
            var bgColor = new SKColor(theme.OverlayBackgroundColor.R, theme.OverlayBackgroundColor.G, theme.OverlayBackgroundColor.B, theme.OverlayBackgroundColor.A);
            // Antialiasing smooths the curved corners; this call paints only the inside of the
            // rounded rectangle.
            using (var bgPaint = new SKPaint { Color = bgColor, IsAntialias = true })
            {
                float cr = (float)theme.OverlayCornerRadius;
                // The corner radius comes from the theme in pixels; a radius of 0 gives square
                // corners.
                canvas.DrawRoundRect(new SKRect(0, 0, width, height), cr, cr, bgPaint);

                // The pixels are copied out while the surface is still alive inside the using
                // block; a null result falls back to the solid bitmap.
                var bitmap = SurfaceToWriteableBitmap(surface, width, height);
                if (bitmap == null)
                {
                    var bg = theme.OverlayBackgroundColor;
                    var fallbackColor = bg.ToMediaColor();
                    return CreateCanvasBitmap(width, height, fallbackColor);
                }

                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that made it.
                bitmap.Freeze();
                return bitmap;
            }
        }
    }

    /// <summary>
    /// Same steps as RenderOverlayArtboard, using the theme's popup colour and popup corner radius.
    /// </summary>
    private WriteableBitmap RenderPopupArtboard(int width, int height)
    {
        var theme = ViewModel.CurrentLayout?.Theme.ToDomain() ?? DashboardTheme.Default;

        using (var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)))
        {
            if (surface == null)
            {
                var bg = theme.PopupBackgroundColor;
                var fallbackColor = bg.ToMediaColor();
                return CreateCanvasBitmap(width, height, fallbackColor);
            }

            var canvas = surface.Canvas;

            // Fill with theme background
            var bgColor = new SKColor(theme.PopupBackgroundColor.R, theme.PopupBackgroundColor.G, theme.PopupBackgroundColor.B, theme.PopupBackgroundColor.A);
            using (var bgPaint = new SKPaint { Color = bgColor, IsAntialias = true })
            {
                float cr = (float)theme.PopupCornerRadius;
                canvas.DrawRoundRect(new SKRect(0, 0, width, height), cr, cr, bgPaint);

                var bitmap = SurfaceToWriteableBitmap(surface, width, height);
                if (bitmap == null)
                {
                    var bg = theme.PopupBackgroundColor;
                    var fallbackColor = bg.ToMediaColor();
                    return CreateCanvasBitmap(width, height, fallbackColor);
                }

                bitmap.Freeze();
                return bitmap;
            }
        }
    }

    /// <summary>
    /// Creates a solid-colour canvas bitmap of the given dimensions, frozen for cross-thread use.
    /// </summary>
    private static WriteableBitmap CreateCanvasBitmap(int width, int height, Color backgroundColor)
    {
        // At 96 DPI one pixel is one device-independent unit. Bgra32 uses 4 bytes per pixel, so a
        // 200×100 bitmap has a stride of 800 and an 80,000-byte buffer.
        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        int stride = width * 4;
        var pixels = new byte[stride * height];

        // Bytes go in Bgra32 order (B, G, R, A), and the colour's own alpha is ignored.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = backgroundColor.B;     // B
            pixels[i + 1] = backgroundColor.G; // G
            pixels[i + 2] = backgroundColor.R; // R
            pixels[i + 3] = 255;               // A
        }

        // Writes the whole buffer over the full rectangle in one call, starting at buffer offset
        // 0.
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Clears all visual elements from the designer surface.
    /// </summary>
    private void ClearDesigner()
    {
        // Unregistering has to come first: it walks the canvas children to find the tagged items
        // and their handlers, so clearing first would leave pod handlers attached and items still
        // registered.
        UnregisterAllPods();
        UnregisterAllFreeformComponents();

        _podsLayer?.Canvas.Children.Clear();
        _freeformLayer?.Canvas.Children.Clear();
        // The components layer is not touched here; UnregisterAllComponents clears that layer
        // itself.
        _gridLinesLayer?.Canvas.Children.Clear();
    }

    /// <summary>
    /// Finds freeform components through the Tag set on each child visual; children without an
    /// EditableComponentDefinition tag are skipped, and the canvas is left for the caller to clear.
    /// </summary>
    private void UnregisterAllFreeformComponents()
    {
        if (_freeformLayer == null)
            return;

        foreach (var child in _freeformLayer.Canvas.Children)
        {
            if (child is FrameworkElement fe && fe.Tag is EditableComponentDefinition component)
            {
                DesignerSurface.UnregisterItem(component);
                RemoveFreeformHandlers(component);
            }
        }
    }

    private void UnregisterAllPods()
    {
        if (_podsLayer == null)
            return;

        foreach (var child in _podsLayer.Canvas.Children)
        {
            if (child is FrameworkElement fe && fe.Tag is EditablePodPlacement pod)
            {
                DesignerSurface.UnregisterItem(pod);
                // Remove with out both drops the stored handler and returns it, so each handler is
                // detached only once even if this runs again.
                if (_podPropertyHandlers.Remove(pod, out var h))
                    pod.PropertyChanged -= h;
            }
        }
    }

    /// <summary>
    /// Unlike the pod and freeform versions, this method also clears its layer after unregistering.
    /// </summary>
    private void UnregisterAllComponents()
    {
        if (_componentsLayer == null)
            return;

        foreach (var child in _componentsLayer.Canvas.Children)
        {
            if (child is FrameworkElement fe && fe.Tag is EditableComponentDefinition component)
            {
                DesignerSurface.UnregisterItem(component);
                RemoveComponentHandlers(component);
            }
        }

        _componentsLayer.Canvas.Children.Clear();
    }

    #endregion

    #region Private — Grid lines

    /// <summary>
    /// Updates the surface grid spacing from the active column grid and clears the grid lines layer.
    /// </summary>
    private void RebuildGridLines()
    {
        // Spacing is the reciprocal of the column count in normalised units: 12 columns gives 1/12
        // ≈ 0.0833, and a column count of 0 is lifted to 1 and gives 1.0 rather than a division by
        // zero.
        if (ViewModel.CurrentLayout != null)
            DesignerSurface.GridSpacing = 1.0 / ResolveActiveColumnPitch();
        // Only clears the layer; no line elements are added here.
        if (_gridLinesLayer == null || ViewModel.CurrentLayout == null) return;

        _gridLinesLayer.Canvas.Children.Clear();
    }

    /// <summary>
    /// The column count that determines the designer's grid spacing — the
    /// composition editor's grid when one is active, the layout's otherwise.
    /// </summary>
    private int ResolveActiveColumnPitch()
    {
        // The composition editor's grid takes precedence whenever one is open.
        var editor = ViewModel.CompositionEditor;
        if (editor != null)
            return Math.Max(1, editor.Grid.Columns);

        return Math.Max(1, ViewModel.ActiveGrid.Columns);
    }


    #endregion

    #region Private — Dimension calculation



    /// <summary>
    /// Calculates track sizes in normalised image space for the given grid axis.
    /// </summary>
    private static double[] CalculateDimensions(
        ObservableCollection<double> proportions,
        ObservableCollection<EditableGridTrackDefinition>? trackDefs,
        int count,
        double totalSize,
        EditableGridDefinition grid,
        bool isHorizontal)
    {
        // Per-side padding falls back to the uniform Padding. With totalSize 1000, padding 10 on
        // each side, count 4 and CellGap 8, available is 1000 − 20 − 24 = 956.
        var paddingStart = isHorizontal ? (grid.PaddingLeft ?? grid.Padding) : (grid.PaddingTop ?? grid.Padding);
        var paddingEnd = isHorizontal ? (grid.PaddingRight ?? grid.Padding) : (grid.PaddingBottom ?? grid.Padding);
        var available = totalSize - paddingStart - paddingEnd - (count - 1) * grid.CellGap;

        // Use custom sizing engine when explicit track sizes are present.
        if (trackDefs != null && trackDefs.Count > 0)
        {
            var domainTracks = trackDefs.Select(d => d.ToDomain()).ToList();
            return GridCellCalculator.CalculateTrackDimensions(domainTracks, count, available);
        }

        return GridCellCalculator.CalculateDimensions(proportions, count, available);
    }

    /// <summary>
    /// Calculates line start positions from track dimensions.
    /// </summary>
    private static double[] CalculatePositions(double[] dimensions, int paddingStart, int cellGap)
    {
        // Each entry is the middle of the gap after a track. With paddingStart 10, dimensions
        // [100, 100] and cellGap 8, the entries are 114 and 222, so the last one lies past the
        // final track.
        var positions = new double[dimensions.Length];
        double pos = paddingStart;
        for (int i = 0; i < dimensions.Length; i++)
        {
            pos += dimensions[i];
            positions[i] = pos + cellGap / 2.0;
            pos += cellGap;
        }

        return positions;
    }

    /// <summary>Draws a filled diamond (already-normalised coords) onto the given canvas.</summary>
    private static void AddDiamond(Canvas canvas, double cx, double cy, double size, Brush fill)
    {
        // The diamond is centred on (cx, cy) with size as its half-diagonal; the figure is filled
        // and closed.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(cx, cy - size), true, true); // top
            ctx.LineTo(new Point(cx + size, cy), true, false);     // right
            ctx.LineTo(new Point(cx, cy + size), true, false);     // bottom
            ctx.LineTo(new Point(cx - size, cy), true, false);     // left
        }

        // Freezing the geometry makes it read-only before it is handed to the Path.
        geo.Freeze();

        // Hit testing is off so the marker never takes clicks meant for the items underneath.
        var path = new System.Windows.Shapes.Path
        {
            Data = geo,
            Fill = fill,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true
        };

        canvas.Children.Add(path);
    }

    #endregion

    #region Private — Pod Visuals

    /// <summary>
    /// Rebuilds all pod placeholder visuals from the current layout data.
    /// </summary>
    private void RebuildPodVisuals(string? addedPodId = null)
    {
        // With no pods layer or no layout, nothing is touched.
        if (_podsLayer == null || ViewModel.CurrentLayout == null) return;

        // The flag makes OnPodPropertyChanged ignore changes raised during the rebuild; the
        // finally block resets it even on the early return below.
        _isRebuildingPods = true;
        _dragPreviewController.Reset();
        try
        {
            // Unregister all existing visuals and detach their property handlers
            // before clearing, so every rebuild starts from fresh registrations.
            foreach (var child in _podsLayer.Canvas.Children)
            {
                if (child is FrameworkElement fe && fe.Tag is EditablePodPlacement pod)
                {
                    DesignerSurface.UnregisterItem(pod);
                    if (_podPropertyHandlers.Remove(pod, out var h))
                        pod.PropertyChanged -= h;
                }
            }
            // Every old pod visual is removed before the new ones are added.
            _podsLayer.Canvas.Children.Clear();

            var cw = DesignerSurface.ImageActualWidth;
            var ch = DesignerSurface.ImageActualHeight;
            // If the image hasn't been measured yet, the layer stays empty until a later rebuild.
            if (cw <= 0 || ch <= 0) return;

            // Visuals are added in ActivePods order, and each one is registered with the surface
            // under its placement.
            foreach (var pod in ViewModel.ActivePods)
            {
                var visual = CreatePodVisual(pod, cw, ch);
                _podsLayer.Canvas.Children.Add(visual);
                DesignerSurface.RegisterItem(pod, visual);

                // Only the pod whose id matches addedPodId gets the add animation; a null id
                // animates none.
                if (addedPodId != null && pod.PodId == addedPodId)
                    PodAnimationHelper.AnimateAdd(visual);
            }
        }
        finally
        {
            _isRebuildingPods = false;
        }
    }

    /// <summary>
    /// Creates a transparent click-target visual for a pod at its column/row with spans.
    /// </summary>
    private FrameworkElement CreatePodVisual(
        EditablePodPlacement pod, double canvasWidth, double canvasHeight)
    {
        // Bounds are worked out from the pod's grid placement in the current image pixel size.
        var bounds = pod.GetBounds(canvasWidth, canvasHeight);

        // Invisible click-target only; the designer draws no pod artwork of its own.
        var border = new Border
        {
            Width = bounds.Width,
            Height = bounds.Height,
            Background = Brushes.Transparent,
            Tag = pod,
            SnapsToDevicePixels = true,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        Canvas.SetLeft(border, bounds.Left);
        Canvas.SetTop(border, bounds.Top);

        // Update visual when pod properties change
        PropertyChangedEventHandler podHandler = (_, e) => OnPodPropertyChanged(pod, border, e);
        // The handler closes over this pod and border; it is stored by pod so rebuild and clear
        // paths can detach it.
        pod.PropertyChanged += podHandler;
        _podPropertyHandlers[pod] = podHandler;

        return border;
    }

    #endregion

    #region Private — Pod Event Handlers


    /// <summary>
    /// Handles double-click on a pod or overlay to enter composition mode.
    /// </summary>
    private void OnItemDoubleClicked(object? sender, DesignerItemDoubleClickedEventArgs e)
    {
        // Double-clicks are ignored while already at Level2. Otherwise the first match among pod,
        // overlay ghost and popup ghost decides which composition opens.
        if (ViewModel.IsLevel2) return;

        // Pod placement → enter pod composition
        if (e.Item is EditablePodPlacement placement)
        {
            ViewModel.EnterPodComposition(placement);
            return;
        }

        // Overlay ghost → enter overlay composition
        if (e.Item is EditableOverlayGhost ghost)
        {
            ViewModel.EnterOverlayComposition(ghost.Overlay);
            return;
        }

        // Popup ghost → enter popup composition
        if (e.Item is EditablePopupGhost popupGhost)
        {
            ViewModel.EnterPopupComposition(popupGhost.Popup);
        }
    }

    /// <summary>
    /// Updates the pod visual when pod properties change.
    /// </summary>
    private void OnPodPropertyChanged(
        EditablePodPlacement pod, Border visual, PropertyChangedEventArgs e)
    {
        // Changes raised during RebuildPodVisuals are ignored, since those visuals are being
        // replaced anyway.
        if (_isRebuildingPods)
            return; // Don't update while rebuilding - layout is being constructed

        var cw = DesignerSurface.ImageActualWidth;
        var ch = DesignerSurface.ImageActualHeight;
        // With no measured image there is no size to map bounds onto, so the update is skipped.
        if (cw <= 0 || ch <= 0) return;

        // Only grid position and span changes move or resize the Border; all other properties
        // leave it as it is.
        if (e.PropertyName is nameof(EditablePodPlacement.Column)
            or nameof(EditablePodPlacement.Row)
            or nameof(EditablePodPlacement.ColumnSpan)
            or nameof(EditablePodPlacement.RowSpan))
        {
            var bounds = pod.GetBounds(cw, ch);
            visual.Width = bounds.Width;
            visual.Height = bounds.Height;
            Canvas.SetLeft(visual, bounds.Left);
            Canvas.SetTop(visual, bounds.Top);
        }

        // Update selection visual
        if (e.PropertyName == nameof(EditablePodPlacement.IsSelected))
            UpdateDesignRenderOptions();
    }

    /// <summary>
    /// Handles selection changes from the designer surface.
    /// </summary>
    private void OnDesignerSelectionChanged(
        object? sender, DesignerSelectionChangedEventArgs e)
    {
        // Runs before the guard, so render options refresh even for selection changes caused by a
        // sync.
        UpdateDesignRenderOptions();

        // Either sync flag means this change came from the tree or the view model, and writing
        // back would loop.
        if (_syncingTreeSelection || _syncingCanvasSelection)
            return;

        _syncingCanvasSelection = true;
        try
        {
            // At Level2 only the first added item is read, and it maps to the composition editor's
            // selected component.
            if (ViewModel.IsLevel2)
            {
                // Level2: map canvas selection to Level2 composition state
                if (e.AddedItems.Count > 0 && e.AddedItems[0] is EditableComponentDefinition inner)
                {
                    ViewModel.CompositionEditor!.SelectedComponent = inner;
                }
                else if (e.RemovedItems.Count > 0 && DesignerSurface.SelectedItems.Count == 0)
                {
                    ViewModel.CompositionEditor!.SelectedComponent = null;
                }
                return;
            }

            // At Level0 the first added item's type picks which selection slot the view model
            // gets; the pod and component branches leave SelectedPopupGhost unchanged.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is EditablePodPlacement pod)
            {
                ViewModel.SelectedPod = pod;
                ViewModel.SelectedFreeformComponent = null;
                ViewModel.SelectedOverlayGhost = null;
            }
            else if (e.AddedItems.Count > 0 && e.AddedItems[0] is EditableComponentDefinition comp)
            {
                ViewModel.SelectedPod = null;
                ViewModel.SelectedFreeformComponent = comp;
                ViewModel.SelectedOverlayGhost = null;
            }
            else if (e.AddedItems.Count > 0 && e.AddedItems[0] is EditableOverlayGhost ghost)
            {
                ViewModel.SelectedPod = null;
                ViewModel.SelectedFreeformComponent = null;
                ViewModel.SelectedOverlayGhost = ghost;
                ViewModel.SelectedPopupGhost = null;
            }
            else if (e.AddedItems.Count > 0 && e.AddedItems[0] is EditablePopupGhost popupGhost)
            {
                ViewModel.SelectedPod = null;
                ViewModel.SelectedFreeformComponent = null;
                ViewModel.SelectedOverlayGhost = null;
                ViewModel.SelectedPopupGhost = popupGhost;
            }
            else if (e.RemovedItems.Count > 0 && DesignerSurface.SelectedItems.Count == 0)
            {
                ViewModel.SelectedPod = null;
                ViewModel.SelectedFreeformComponent = null;
                ViewModel.SelectedOverlayGhost = null;
                ViewModel.SelectedPopupGhost = null;
            }
        }
        finally
        {
            // The tree sync runs while _syncingCanvasSelection is still true, so handlers it
            // triggers see the guard; the flag is cleared last.
            SyncStructureTreeSelectionFromSurface();
            _syncingCanvasSelection = false;
        }
    }


    /// <summary>
    /// Handles drag start on the designer surface.
    /// </summary>
    private void OnItemDragStarted(object? sender, DesignerItemDragEventArgs e)
    {
        // Each drag starts with fresh maps. Pods and grid components share _dragBeforePositions
        // keyed by id, so a pod and a component with the same id would overwrite each other.
        _logger?.LogInformation("Dashboard designer drag started for {0} item(s).", e.Items.Count);
        _dragBeforePositions = [];
        _overlayDragBeforePositions = [];
        _popupDragBeforePositions = [];
        _freeformDragBeforePositions = [];
        foreach (var item in e.Items)
        {
            if (item is EditablePodPlacement pod)
            {
                _dragBeforePositions[pod.PodId] = (pod.Column, pod.Row);
            }
            else if (item is EditableComponentDefinition comp)
            {
                _dragBeforePositions[comp.ComponentId] = (comp.Column, comp.Row);

                // Free-form components (no parent grid) also capture their
                // normalized position.
                if (comp.ParentGrid is null)
                    _freeformDragBeforePositions[comp.ComponentId] = (comp.NormalizedX, comp.NormalizedY);
            }
            else if (item is EditableOverlayGhost overlayGhost)
            {
                // Overlay and popup ghosts record their offsets, keyed by ghost Id.
                _overlayDragBeforePositions[overlayGhost.Id] =
                    (overlayGhost.Overlay.OffsetX, overlayGhost.Overlay.OffsetY);
            }
            else if (item is EditablePopupGhost popupGhost)
            {
                _popupDragBeforePositions[popupGhost.Id] =
                    (popupGhost.Popup.OffsetX, popupGhost.Popup.OffsetY);
            }
        }
    }

    /// <summary>
    /// Handles drag delta — displacement preview for a single pod move.
    /// Only operates on the Level1 layout; all other cases clear the preview.
    /// </summary>
    private void OnItemDragDelta(object? sender, DesignerItemDragEventArgs e)
    {
        // The displacement preview applies only to a Level0 layout; other cases take the
        // controller's leave path.
        if (ViewModel.IsLevel2 || ViewModel.CurrentLayout == null)
        {
            _dragPreviewController.OnDragLeave();
            return;
        }

        var pods = e.Items.OfType<EditablePodPlacement>().ToList();

        // Drags of several pods, drags with no pod, or drags with no recorded start all clear the
        // preview.
        if (pods.Count != 1 || _dragBeforePositions == null)
        {
            _dragPreviewController.OnDragLeave();
            return;
        }

        var pod = pods[0];
        // The pod must have been captured in OnItemDragStarted, otherwise there is no start to
        // measure against.
        if (!_dragBeforePositions.ContainsKey(pod.PodId))
        {
            _dragPreviewController.OnDragLeave();
            return;
        }

        // With exactly one dragged pod this set holds only that pod's id.
        var selectedIds = e.Items.OfType<EditablePodPlacement>().Select(p => p.PodId).ToHashSet();
        // The pod's current Column and Row, already updated by the drag, are the target cell for
        // the displacement.
        var displacement = ComputeExistingPodDisplacement(pod, pod.Column, pod.Row, selectedIds);

        _dragPreviewController.ShowExistingPodDragPreview(pod, displacement, ViewModel.ActiveGrid);
    }

    /// <summary>
    /// Handles drag completion.
    /// </summary>
    private void OnItemDragCompleted(object? sender, DesignerItemDragEventArgs e)
    {
        _logger?.LogInformation("Dashboard designer drag completed for {0} item(s).", e.Items.Count);
        // A finished drag takes the controller's drop path.
        _dragPreviewController.OnDrop();
    }

    private void OnItemDragCancelled(object? sender, DesignerItemDragEventArgs e)
    {
        // A cancelled drag takes the leave path instead of the drop path.
        _dragPreviewController.OnDragLeave();
    }

    #endregion
}

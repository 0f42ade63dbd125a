/*
 * Runs the designer window's second editing level, where one pod, overlay or popup opens as a set
 * of components on its own artboard. OnEditorContextChanged drives it. On entry it subscribes to
 * the editor and its component collection, swaps the surface history to the Level 2 stack, sizes
 * an artboard and projects every component onto a positioning grid, then fades the surface out and
 * back in around a rebuild. On exit it undoes those steps and restores the saved Level 1 image and
 * layer visibility. Component visuals are always rebuilt as a whole by RebuildComponentVisuals,
 * and _isTransitioning blocks canvas resizes while a fade is still running.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : global::Wpf.Ui.Controls.FluentWindow, IExitParticipant
{
    /// <summary>
    /// Maps the combo box index to a preview kind: 1 gives BitePoint, 2 gives ClutchMode, and 0, -1
    /// (no selection) or any other index gives SimpleValue. Nothing runs unless an overlay preview
    /// already exists.
    /// </summary>
    private void OnOverlayKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel.OverlayPreview is null || sender is not ComboBox comboBox)
            return;

        var kind = comboBox.SelectedIndex switch
        {
            1 => OverlayPreviewKind.BitePoint,
            2 => OverlayPreviewKind.ClutchMode,
            _ => OverlayPreviewKind.SimpleValue
        };
        ViewModel.CreateOverlayPreviewCommand.Execute(kind);
    }

    /// <summary>
    /// Forces one rendered frame so the edited overlay property shows at once; without an overlay
    /// preview the event is ignored.
    /// </summary>
    private void OnOverlayPropertyChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel.OverlayPreview is not null)
            ViewModel.ForceRenderFrame();
    }

    private void OnThemePropertyChanged(object sender, RoutedEventArgs e)
        => ViewModel.SchedulePreviewCommit("Edit theme");

    /// <summary>
    /// The entry's DataContext supplies the history index; after jumping, the pod selection is
    /// cleared.
    /// </summary>
    private void OnHistoryEntryClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not HistoryPanelEntry entry)
            return;

        ViewModel.ActiveHistory.JumpTo(entry.Index);
        ViewModel.SelectedPod = null;
    }

    /// <summary>
    /// The palette item's Id must parse as a ComponentType name. Items whose Id does not parse are
    /// ignored, and so is every click when no composition editor is open. After a successful add
    /// the visuals are rebuilt straight away.
    /// </summary>
    private void OnComponentPaletteItemClick(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel.CompositionEditor is null)
            return;

        if (sender is FrameworkElement element &&
            element.DataContext is EditorPaletteItem item &&
            Enum.TryParse<ComponentType>(item.Id, out var type))
        {
            ViewModel.CompositionEditor.AddComponentCommand.Execute(type);
            RebuildComponentVisuals();
        }
    }

    private void OnComponentGridPropertyChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel.CompositionEditor is null || DesignerSurface is null)
            return;

        // Posted at Background priority, so the rebuild runs after the current input and binding
        // work has been processed rather than inside the property change itself.
        DesignerSurface.Dispatcher.InvokeAsync(
            RebuildComponentVisuals,
            global::System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnThemePresetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.SelectedItem is ThemePresetItem item)
            ViewModel.ApplyThemePresetCommand.Execute(item);
    }

    /// <summary>
    /// On entry the editor is subscribed before the transition starts. On exit the editor reference
    /// is read before UnsubscribeFromCompositionEditor sets the field to null, because ExitLevel2
    /// needs it to clear every component's grid configuration.
    /// </summary>
    private void OnEditorContextChanged()
    {
        if (ViewModel.IsLevel2)
        {
            SubscribeToCompositionEditor();
            EnterLevel2();
        }
        else
        {
            var exitedEditor = _subscribedCompositionEditor;
            UnsubscribeFromCompositionEditor();
            ExitLevel2(exitedEditor);
        }
    }

    private void SubscribeToCompositionEditor()
    {
        var editor = ViewModel.CompositionEditor;
        // With no composition editor nothing is subscribed and _subscribedCompositionEditor is
        // left as it was.
        if (editor is null)
            return;

        _subscribedCompositionEditor = editor;
        editor.PropertyChanged += OnCompositionEditorPropertyChanged;
        editor.Components.CollectionChanged += OnCompositionComponentsCollectionChanged;
    }

    private void UnsubscribeFromCompositionEditor()
    {
        // The selected-component handler is detached first, then the editor events. The field is
        // cleared even when it was already null, so calling this twice does nothing extra.
        UnsubscribeFromSelectedComponent();
        if (_subscribedCompositionEditor is { } editor)
        {
            editor.PropertyChanged -= OnCompositionEditorPropertyChanged;
            editor.Components.CollectionChanged -= OnCompositionComponentsCollectionChanged;
        }
        _subscribedCompositionEditor = null;
    }

    private void OnCompositionComponentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rebuild component visuals; only pod compositions also refresh the canvas.
        DesignerSurface.Dispatcher.InvokeAsync(() =>
        {
            RebuildComponentVisuals();
            if (GetArtboardPodId() is not null)
            {
                ViewModel.RefreshCanvas();
            }
        }, global::System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnCompositionEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedComponent changes matter. Each one moves the single watched component to
        // the new selection, or drops the watch when the selection is null.
        if (e.PropertyName == nameof(ICompositionEditor.SelectedComponent))
        {
            SubscribeToSelectedComponent(ViewModel.CompositionEditor?.SelectedComponent);
        }
    }

    /// <summary>
    /// At most one component is watched at a time. The lambda is kept in _selectedComponentHandler
    /// so that the same delegate instance can be removed later.
    /// </summary>
    private void SubscribeToSelectedComponent(EditableComponentDefinition? component)
    {
        UnsubscribeFromSelectedComponent();

        if (component is null)
            return;

        _subscribedComponent = component;
        _selectedComponentHandler = (_, args) =>
        {
            // Only a change of Type posts a full background rebuild of the component visuals;
            // every other property is ignored by this handler.
            if (args.PropertyName == nameof(EditableComponentDefinition.Type))
            {
                DesignerSurface.Dispatcher.InvokeAsync(
                    RebuildComponentVisuals,
                    global::System.Windows.Threading.DispatcherPriority.Background);
            }
        };
        component.PropertyChanged += _selectedComponentHandler;
    }

    private void UnsubscribeFromSelectedComponent()
    {
        if (_subscribedComponent is not null && _selectedComponentHandler is not null)
        {
            _subscribedComponent.PropertyChanged -= _selectedComponentHandler;
        }
        _subscribedComponent = null;
        _selectedComponentHandler = null;
    }

    private static EditableGridDefinition DeriveComponentPositioningGrid(ICompositionEditor editor)
    {
        // With no editor grid, components are positioned in a single 1x1 cell. Otherwise the
        // editor grid is converted to its domain form and back into an EditableGridDefinition.
        if (editor.Grid is null)
        {
            return new EditableGridDefinition { Columns = 1, Rows = 1 };
        }

        var parent = editor.Grid.ToDomain();
        return EditableGridDefinition.FromDomain(parent);
    }

    /// <summary>
    /// Every component gets the same positioning grid and canvas size, so that later GetBounds
    /// calls resolve to pixels on that canvas.
    /// </summary>
    private static void AttachComponentsToGrid(ICompositionEditor editor, double canvasWidth, double canvasHeight)
    {
        var positioningGrid = DeriveComponentPositioningGrid(editor);
        foreach (var component in editor.Components)
        {
            component.ConfigureForGrid(positioningGrid, canvasWidth, canvasHeight);
        }
    }

    private void EnterLevel2()
    {
        // Returns without any state change when there is no editor or no layout. _isTransitioning
        // is set only past this check.
        if (ViewModel.CompositionEditor is null || ViewModel.CurrentLayout is null)
            return;

        _isTransitioning = true;

        if (DesignerSurface.Services is DesignerServices ds)
            ds.SwapHistory(ViewModel.Level2History);

        var editor = ViewModel.CompositionEditor;
        // The Level 1 image and grid-line visibility are saved for ExitLevel2. When the grid-lines
        // layer does not exist yet, visibility defaults to true.
        _level1ImageSource = DesignerSurface.ImageSource;
        _level1GridLinesVisible = _gridLinesLayer?.IsVisible ?? true;

        WriteableBitmap? artboard = null;
        EditablePodPlacement? artboardPod = null;
        // Every branch that continues assigns both sizes; the final else returns early.
        int canvasW, canvasH;

        if (editor is PodCompositionEditorViewModel podEditor)
        {
            var ap = podEditor.Pod;
            var grid = ViewModel.ActiveGrid;
            var layout = ViewModel.CurrentLayout;
            // The pod canvas is the pixel size of the pod's cell span in the active grid at the
            // layout's target resolution, rounded and clamped to at least 1 pixel.
            var cellBounds = GridCellCalculator.GetCellBounds(
                ap.Column, ap.Row, ap.ColumnSpan, ap.RowSpan,
                grid, layout.TargetWidth, layout.TargetHeight);

            canvasW = Math.Max(1, (int)Math.Round(cellBounds.Width));
            canvasH = Math.Max(1, (int)Math.Round(cellBounds.Height));
            artboardPod = ap;
            // Live render is started below, after a Dispatcher post so the
            // editor grid can attach before the first frame is captured.
        }
        else if (editor is OverlayCompositionEditorViewModel overlayEditor)
        {
            var overlay = overlayEditor.Overlay;
            var maxDim = Math.Max(overlay.Width, overlay.Height);
            // Overlays are scaled up so the longer side reaches 600, but never scaled down, then
            // clamped to at least 100x60. Examples: 300x150 gives scale 2 and a 600x300 canvas;
            // 1000x200 gives scale 1 and 1000x200; 50x20 gives scale 12 and 600x240; 0x0 gives
            // scale 1 and 100x60.
            var scale = maxDim > 0 ? Math.Max(1.0, 600.0 / maxDim) : 1.0;
            canvasW = Math.Max(100, (int)Math.Round(overlay.Width * scale));
            canvasH = Math.Max(60, (int)Math.Round(overlay.Height * scale));
            artboard = RenderOverlayArtboard(canvasW, canvasH);
        }
        else if (editor is PopupCompositionEditorViewModel popupEditor)
        {
            var popup = popupEditor.Popup;
            var maxDim = Math.Max(popup.Width, popup.Height);
            // Popups use the same rule as overlays: scale up to a 600 longer side, never down,
            // with at least 100x60.
            var scale = maxDim > 0 ? Math.Max(1.0, 600.0 / maxDim) : 1.0;
            canvasW = Math.Max(100, (int)Math.Round(popup.Width * scale));
            canvasH = Math.Max(60, (int)Math.Round(popup.Height * scale));
            artboard = RenderPopupArtboard(canvasW, canvasH);
        }
        else
        {
            // An editor of any other type clears the flag and leaves without a transition or any
            // history change beyond the swap above.
            _isTransitioning = false;
            return;
        }

        // Components are attached here using the computed canvas size. RebuildComponentVisuals
        // attaches them again later using the surface's actual image size.
        AttachComponentsToGrid(editor, canvasW, canvasH);

        ViewModel.Level2PreviewWidth = canvasW;
        ViewModel.Level2PreviewHeight = canvasH;

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
        // Once the fade-out ends, the Level 1 pods are unregistered, the surface is reset and
        // every Level 1 layer is hidden before the artboard is shown.
        fadeOut.Completed += (_, _) =>
        {
            UnregisterAllPods();
            DesignerSurface.ResetSurface();
            if (_podsLayer is not null) _podsLayer.IsVisible = false;
            if (_freeformLayer is not null) _freeformLayer.IsVisible = false;
            if (_gridLinesLayer is not null) _gridLinesLayer.IsVisible = false;
            if (_overlayGhostsLayer is not null) _overlayGhostsLayer.IsVisible = false;
            if (_popupGhostsLayer is not null) _popupGhostsLayer.IsVisible = false;

            if (artboardPod is not null)
            {
                // The pod artboard shows the renderer's current frame after SyncFrameRenderer. A
                // placeholder drawn for the pod is used when no frame exists yet.
                SyncFrameRenderer();
                DesignerSurface.ImageSource = _frameRenderer?.CurrentFrame
                    ?? CreatePodArtboardPlaceholder(canvasW, canvasH, artboardPod);
            }
            else if (artboard is not null)
            {
                DesignerSurface.ImageSource = artboard;
            }

            // The components layer is created on the first entry and reused on later entries.
            if (_componentsLayer is null)
            {
                _componentsLayer = DesignerSurface.RegisterLayer(ComponentsLayerName, ComponentsZOrder, true, true);
            }
            _componentsLayer.IsVisible = true;

            // Runs at Loaded priority so the new image has been laid out and
            // ImageActualWidth/Height describe it before grid lines and visuals are rebuilt.
            // _isTransitioning is cleared only here, so ResizeLevel2Canvas stays blocked for the
            // whole fade.
            DesignerSurface.Dispatcher.InvokeAsync(() =>
            {
                _isTransitioning = false;
                RebuildGridLines();
                RebuildComponentVisuals();
                DesignerSurface.ZoomToFit();

                // Start the live artboard only after the editor grid is attached and
                // the artboard is zoomed so the first captured frame matches its geometry.
                if (artboardPod is not null)
                {
                    _frameCoordinator?.RenderNow();
                }

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                DesignerSurface.BeginAnimation(OpacityProperty, fadeIn);

                // Telemetry refresh is re-evaluated only after the level change has fully
                // completed.
                UpdateTelemetryRefreshState();
            }, global::System.Windows.Threading.DispatcherPriority.Loaded);
        };

        DesignerSurface.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void ResizeLevel2Canvas()
    {
        // Ignored outside Level 2, without an editor, or while a fade is running; the requested
        // size is clamped to at least 1x1.
        if (!ViewModel.IsLevel2 || ViewModel.CompositionEditor is null || _isTransitioning)
            return;

        var newW = Math.Max(1, ViewModel.Level2PreviewWidth);
        var newH = Math.Max(1, ViewModel.Level2PreviewHeight);

        // The overlay artboard is the fallback whenever neither a pod editor nor a popup editor is
        // active.
        if (ViewModel.PodCompositionEditor is { } podEditor)
        {
            // Pod artboard is a live frame capture — re-sync the renderer at the new size.
            SyncFrameRenderer();
            DesignerSurface.ImageSource = _frameRenderer?.CurrentFrame
                ?? CreatePodArtboardPlaceholder(newW, newH, podEditor.Pod);
        }
        else if (ViewModel.PopupCompositionEditor is not null)
        {
            DesignerSurface.ImageSource = RenderPopupArtboard(newW, newH);
        }
        else
        {
            DesignerSurface.ImageSource = RenderOverlayArtboard(newW, newH);
        }

        // Posted at Loaded priority so the rebuild measures the newly assigned image instead of
        // the old one.
        DesignerSurface.Dispatcher.InvokeAsync(() =>
        {
            RebuildGridLines();

            RebuildComponentVisuals();

            DesignerSurface.ZoomToFit();
        }, global::System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ExitLevel2(ICompositionEditor? exitedEditor)
    {
        _isTransitioning = true;

        // Detach each component's grid projection once we leave Level 2.
        if (exitedEditor is not null)
        {
            foreach (var component in exitedEditor.Components)
            {
                component.ClearGridConfiguration();
            }
        }

        // The history goes back to the Level 1 stack immediately, before the fade, so undo during
        // the animation acts on Level 1.
        if (DesignerSurface.Services is DesignerServices ds)
            ds.SwapHistory(ViewModel.Level1History);

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
        fadeOut.Completed += (_, _) =>
        {
            // Component items are unregistered before the surface reset. The saved Level 1 image
            // is restored once and then forgotten; if none was saved, the current image stays.
            UnregisterAllComponents();

            DesignerSurface.ResetSurface();
            if (_componentsLayer is not null) _componentsLayer.IsVisible = false;

            if (_level1ImageSource is not null)
            {
                DesignerSurface.ImageSource = _level1ImageSource;
                _level1ImageSource = null;
            }

            if (_podsLayer is not null) _podsLayer.IsVisible = true;
            if (_freeformLayer is not null) _freeformLayer.IsVisible = true;
            // Restore the pre-Level-2 visibility, but keep grid lines hidden while
            // live preview is on.
            if (_gridLinesLayer is not null)
                _gridLinesLayer.IsVisible = _level1GridLinesVisible && !ViewModel.IsLivePreviewEnabled;
            // The ghost layers follow the view model's current toggles rather than the state saved
            // on entry.
            if (_overlayGhostsLayer is not null)
                _overlayGhostsLayer.IsVisible = ViewModel.IsOverlayLayerVisible;
            if (_popupGhostsLayer is not null)
                _popupGhostsLayer.IsVisible = ViewModel.IsPopupLayerVisible;

            DesignerSurface.Dispatcher.InvokeAsync(() =>
            {
                _isTransitioning = false;
                RebuildGridLines();
                RebuildPodVisuals(null);
                RebuildFreeformVisuals();
                // Ghost visuals are rebuilt only for layers that are visible, matching the
                // visibility set just above.
                if (ViewModel.IsOverlayLayerVisible)
                    RebuildOverlayGhostVisuals();
                if (ViewModel.IsPopupLayerVisible)
                    RebuildPopupGhostVisuals();
                // Restore the live pod-render frame for Level 1, then size and center it.
                SyncFrameRenderer();
                DesignerSurface.ZoomToFit();
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                DesignerSurface.BeginAnimation(OpacityProperty, fadeIn);

                UpdateTelemetryRefreshState();
            }, global::System.Windows.Threading.DispatcherPriority.Loaded);
        };

        DesignerSurface.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void RebuildComponentVisuals()
    {
        // Removes every visual tagged with a component, unregistering it and detaching its
        // handlers, before clearing the layer. Grid lines and labels carry no component Tag and
        // are simply removed.
        if (_componentsLayer is null || ViewModel.CompositionEditor is null)
            return;

        foreach (var child in _componentsLayer.Canvas.Children)
        {
            if (child is FrameworkElement fe && fe.Tag is EditableComponentDefinition existing)
            {
                DesignerSurface.UnregisterItem(existing);
                RemoveComponentHandlers(existing);
            }
        }
        _componentsLayer.Canvas.Children.Clear();

        var canvasW = DesignerSurface.ImageActualWidth;
        var canvasH = DesignerSurface.ImageActualHeight;
        // When the image has no measured size yet, the layer stays empty until a later rebuild.
        if (canvasW <= 0 || canvasH <= 0) return;

        var editor = ViewModel.CompositionEditor;
        // Grid lines are added before components, so later canvas children draw over them.
        if (editor.Grid is not null)
            DrawComponentGridLines(canvasW, canvasH, editor.Grid);
        AttachComponentsToGrid(editor, canvasW, canvasH);

        foreach (var component in editor.Components)
        {
            var visual = CreateComponentVisual(component, canvasW, canvasH, editor.Grid);
            _componentsLayer.Canvas.Children.Add(visual);
            DesignerSurface.RegisterItem(component, visual);
        }
    }

    private void DrawComponentGridLines(
        double canvasW, double canvasH,
        SimOs.Core.Dashboard.Editor.EditableComponentGrid grid)
    {
        if (_componentsLayer is null)
            return;

        var gridLineBrush = new SolidColorBrush(Color.FromArgb(0x32, 0xFF, 0xFF, 0xFF));
        gridLineBrush.Freeze();
        // Explicit track definitions take precedence. Without them, sizes come from the plain
        // ColumnWidths and RowHeights lists.
        var colWidths = (grid.ColumnDefinitions is { Count: > 0 })
            ? GridCellCalculator.CalculateTrackDimensions(
                grid.ColumnDefinitions.Select(d => d.ToDomain()).ToList(),
                grid.Columns,
                canvasW)
            : GridCellCalculator.CalculateDimensions(
                grid.ColumnWidths, grid.Columns, canvasW);

        var rowHeights = (grid.RowDefinitions is { Count: > 0 })
            ? GridCellCalculator.CalculateTrackDimensions(
                grid.RowDefinitions.Select(d => d.ToDomain()).ToList(),
                grid.Rows,
                canvasH)
            : GridCellCalculator.CalculateDimensions(
                grid.RowHeights, grid.Rows, canvasH);

        // Only inner dividers are drawn, Columns-1 lines at cumulative widths rounded to whole
        // pixels. Example: widths 100, 200, 100 give lines at x=100 and x=300.
        double x = 0;
        for (int c = 0; c < grid.Columns - 1; c++)
        {
            x += colWidths[c];
            var xc = System.Math.Round(x);
            var gridLineV = new Line
            {
                X1 = xc, Y1 = 0,
                X2 = xc, Y2 = canvasH,
                Stroke = gridLineBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            _componentsLayer.Canvas.Children.Add(gridLineV);
        }

        double y = 0;
        for (int r = 0; r < grid.Rows - 1; r++)
        {
            y += rowHeights[r];
            var yc = System.Math.Round(y);
            var gridLineH = new Line
            {
                X1 = 0, Y1 = yc,
                X2 = canvasW, Y2 = yc,
                Stroke = gridLineBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            _componentsLayer.Canvas.Children.Add(gridLineH);
        }

        var trackLabelBrush = new SolidColorBrush(Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF));
        trackLabelBrush.Freeze();
        var trackLabelBg = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0x00, 0x00));
        trackLabelBg.Freeze();

        // One label per definition, capped at the column count. Fixed tracks read like "120px";
        // star tracks show at most one decimal, as in "1.5*" or "2*".
        if (grid.HasColumnDefinitions && grid.ColumnDefinitions is not null)
        {
            double labelX = 0;
            var defCount = Math.Min(grid.ColumnDefinitions.Count, grid.Columns);
            for (int c = 0; c < defCount; c++)
            {
                var def = grid.ColumnDefinitions[c];
                var label = def.Mode == GridSizeMode.Fixed
                    ? $"{def.Value:0}px"
                    : $"{def.Value:0.#}*";
                var centerX = labelX + colWidths[c] / 2.0;
                var labelBorder = CreateTrackLabel(label, trackLabelBrush, trackLabelBg);
                // The label is measured with unlimited space so its DesiredSize is known before it
                // is centred on the track.
                labelBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(labelBorder, centerX - labelBorder.DesiredSize.Width / 2);
                Canvas.SetTop(labelBorder, 1);
                _componentsLayer.Canvas.Children.Add(labelBorder);
                // The label position advances by the track width plus CellGap, while the divider
                // lines above advance by width only.
                labelX += colWidths[c] + grid.CellGap;
            }
        }

        if (grid.HasRowDefinitions && grid.RowDefinitions is not null)
        {
            double labelY = 0;
            var defCount = Math.Min(grid.RowDefinitions.Count, grid.Rows);
            for (int r = 0; r < defCount; r++)
            {
                var def = grid.RowDefinitions[r];
                var label = def.Mode == GridSizeMode.Fixed
                    ? $"{def.Value:0}px"
                    : $"{def.Value:0.#}*";
                var centerY = labelY + rowHeights[r] / 2.0;
                var labelBorder = CreateTrackLabel(label, trackLabelBrush, trackLabelBg);
                labelBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(labelBorder, 1);
                Canvas.SetTop(labelBorder, centerY - labelBorder.DesiredSize.Height / 2);
                _componentsLayer.Canvas.Children.Add(labelBorder);
                labelY += rowHeights[r] + grid.CellGap;
            }
        }
    }

    /// <summary>
    /// A small badge that is not hit-test visible, so it never intercepts clicks meant for
    /// components.
    /// </summary>
    private static Border CreateTrackLabel(string label, Brush foreground, Brush background)
    {
        var border = new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(3, 1, 3, 1),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 9,
                Foreground = foreground,
                IsHitTestVisible = false,
                TextAlignment = TextAlignment.Center
            }
        };
        return border;
    }

    private FrameworkElement CreateComponentVisual(
        EditableComponentDefinition component,
        double canvasWidth,
        double canvasHeight,
        EditableComponentGrid grid)
    {
        // Without an artboard pod, the preview visual is used. Pods get a transparent hit target
        // instead, because their visible content comes from the live artboard image.
        if (GetArtboardPodId() is null)
            return CreatePreviewComponentVisual(component, canvasWidth, canvasHeight, grid);

        return CreateArtboardComponentVisual(component, canvasWidth, canvasHeight);
    }

    private FrameworkElement CreateArtboardComponentVisual(
        EditableComponentDefinition component,
        double canvasWidth,
        double canvasHeight)
    {
        var bounds = component.GetBounds(canvasWidth, canvasHeight);

        // The container is sized to the component's bounds with a minimum of 1 pixel, and is
        // tagged with the component so RebuildComponentVisuals can find and unregister it.
        var container = new Border
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            Background = Brushes.Transparent,
            Tag = component,
            Cursor = Cursors.Hand,
            SnapsToDevicePixels = true
        };

        Canvas.SetLeft(container, bounds.X);
        Canvas.SetTop(container, bounds.Y);

        PropertyChangedEventHandler handler = (_, args) =>
        {
            // Selection changes only update the design render options and never touch geometry or
            // the canvas.
            if (args.PropertyName == nameof(EditableComponentDefinition.IsSelected))
            {
                UpdateDesignRenderOptions();
                return;
            }

            // Geometry edits re-apply the bounds to the container in place;
            // any other change refreshes the canvas.
            switch (args.PropertyName)
            {
                case nameof(EditableComponentDefinition.Column):
                case nameof(EditableComponentDefinition.Row):
                case nameof(EditableComponentDefinition.ColumnSpan):
                case nameof(EditableComponentDefinition.RowSpan):
                case nameof(EditableComponentDefinition.NormalizedX):
                case nameof(EditableComponentDefinition.NormalizedY):
                case nameof(EditableComponentDefinition.NormalizedWidth):
                case nameof(EditableComponentDefinition.NormalizedHeight):
                {
                    var canvasW = DesignerSurface.ImageActualWidth;
                    var canvasH = DesignerSurface.ImageActualHeight;
                    // Geometry updates use the current image size and are skipped while it is
                    // zero.
                    if (canvasW <= 0 || canvasH <= 0)
                        return;
                    var reBounds = component.GetBounds(canvasW, canvasH);
                    Canvas.SetLeft(container, reBounds.X);
                    Canvas.SetTop(container, reBounds.Y);
                    container.Width = Math.Max(1, reBounds.Width);
                    container.Height = Math.Max(1, reBounds.Height);
                    return;
                }
                default:
                    ViewModel.RefreshCanvas();
                    break;
            }
        };
        // Any earlier handlers for this component are removed first, so it never carries two. The
        // handler dictionaries are keyed by component.
        RemoveComponentHandlers(component);
        component.PropertyChanged += handler;
        _componentPropertyHandlers[component] = handler;

        // Any style change refreshes the canvas. The style instance is stored together with its
        // handler so that the handler can later be detached from the same object.
        if (component.Style is not null)
        {
            PropertyChangedEventHandler styleHandler = (_, _) => ViewModel.RefreshCanvas();
            component.Style.PropertyChanged += styleHandler;
            _componentStyleHandlers[component] = (component.Style, styleHandler);
        }

        return container;
    }
}

/*
 * Keeps canvas visuals for overlay and popup ghosts in step with the view model's OverlayGhosts
 * and PopupGhosts collections, and registers the designer's context-menu contributors.
 * Collection-change handlers add or remove one visual per ghost: a Grid tagged with its ghost,
 * placed on its layer's canvas and registered with DesignerSurface so the surface can map the
 * ghost to its visual. Each visual subscribes a PropertyChanged handler on the ghost's definition
 * and stores it in a dictionary keyed by that definition, so removal, clearing, recreation and
 * RemoveAllItemVisualHandlers can detach exactly that delegate. Layer toggles and collection
 * changes end by calling UpdateDesignRenderOptions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Menu;
using SimOs.Core;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Localization;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
{
    /// <summary>
    /// Removes all PropertyChanged handlers that were added to item definitions.
    /// Prevents memory leaks from accumulating handlers across designer sessions.
    /// </summary>
    private void RemoveAllItemVisualHandlers()
    {
        // Remove freeform component handlers
        foreach (var (component, handler) in _freeformPropertyHandlers)
        {
            // Unsubscribing needs the very delegate instance that was added, because each lambda
            // creates a new delegate; that is why every handler is stored and read back from these
            // dictionaries.
            component.PropertyChanged -= handler;
        }
        // The key of the style dictionaries is ignored here; the source in the stored tuple is the
        // object the handler was attached to, so it is the one detached from.
        foreach (var (_, (source, handler)) in _freeformStyleHandlers)
        {
            source.PropertyChanged -= handler;
        }

        // Remove regular component handlers
        foreach (var (component, handler) in _componentPropertyHandlers)
        {
            component.PropertyChanged -= handler;
        }
        foreach (var (_, (style, handler)) in _componentStyleHandlers)
        {
            style.PropertyChanged -= handler;
        }

        // Remove overlay handlers
        foreach (var (overlay, handler) in _overlayGhostHandlers)
        {
            overlay.PropertyChanged -= handler;
        }

        // Remove popup handlers
        foreach (var (popup, handler) in _popupGhostHandlers)
        {
            popup.PropertyChanged -= handler;
        }

        // Clear the dictionaries
        _freeformPropertyHandlers.Clear();
        // The dictionaries are cleared only after every handler has been detached, since clearing
        // first would lose the references needed for the -= calls.
        _freeformStyleHandlers.Clear();
        _componentPropertyHandlers.Clear();
        _componentStyleHandlers.Clear();
        _overlayGhostHandlers.Clear();
        _popupGhostHandlers.Clear();
    }


    /// <summary>
    /// Applies the view model's overlay-layer flag to the ghost layer and refreshes render options.
    /// </summary>
    private void OnOverlayLayerToggled()
    {
        if (_overlayGhostsLayer != null)
        {
            // The layer may be null; the selection clearing and render-option refresh below still
            // run in that case.
            _overlayGhostsLayer.IsVisible = ViewModel.IsOverlayLayerVisible;
        }

        // Clear selection when hiding ghost layer to prevent moving hidden overlays
        if (!ViewModel.IsOverlayLayerVisible)
        {
            DesignerSurface.ClearSelection();
        }

        UpdateDesignRenderOptions();
    }

    /// <summary>
    /// Reset only empties the layer and adds nothing back. Other actions process OldItems before
    /// NewItems, so in a Replace the old ghost's visual and handler are removed before the new
    /// ghost's are created.
    /// </summary>
    private void OnOverlayGhostsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_overlayGhostsLayer != null)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                ClearOverlayGhostVisuals();
            }
            else
            {
                // Handle additions and removals
                if (e.OldItems != null)
                {
                    // The typed foreach casts each item to EditableOverlayGhost, so any other item
                    // type in the list would throw InvalidCastException.
                    foreach (EditableOverlayGhost oldGhost in e.OldItems)
                    {
                        RemoveOverlayGhostVisual(oldGhost);
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (EditableOverlayGhost newGhost in e.NewItems)
                    {
                        AddOverlayGhostVisual(newGhost);
                    }
                }
            }
        }

        // Runs even when the overlay layer is null, so render options follow every collection
        // change.
        UpdateDesignRenderOptions();
    }

    private void AddOverlayGhostVisual(EditableOverlayGhost ghost)
    {
        if (_overlayGhostsLayer == null)
        {
            return;
        }

        // A ghost that already has a registered visual is skipped, so a repeated add or a rebuild
        // does not stack a second visual or a second handler.
        if (DesignerSurface.GetVisualForItem(ghost) != null)
        {
            return;
        }

        // If ImageActualWidth/Height is 0 (not yet measured), fall back to layout target dimensions
        var canvasWidth = DesignerSurface.ImageActualWidth;
        var canvasHeight = DesignerSurface.ImageActualHeight;

        // Example: an image still measured as 0 by 0 with a current layout of 1024 by 600 gives a
        // 1024 by 600 canvas; with no current layout the fallback is 800 by 480.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            canvasWidth = ViewModel.CurrentLayout?.TargetWidth ?? 800;
            canvasHeight = ViewModel.CurrentLayout?.TargetHeight ?? 480;
        }

        // The visual goes onto the canvas first and is then registered, so GetVisualForItem finds
        // it for the duplicate check above on later calls.
        var visual = CreateOverlayGhostVisual(ghost, canvasWidth, canvasHeight);
        _overlayGhostsLayer.Canvas.Children.Add(visual);
        DesignerSurface.RegisterItem(ghost, visual);
    }

    private void RemoveOverlayGhostVisual(EditableOverlayGhost ghost)
    {
        if (_overlayGhostsLayer == null)
        {
            return;
        }

        // The visual is looked up while the ghost is still registered, and then taken off the
        // canvas if one was found.
        var visual = DesignerSurface.GetVisualForItem(ghost);
        DesignerSurface.UnregisterItem(ghost);

        if (visual != null)
        {
            _overlayGhostsLayer.Canvas.Children.Remove(visual);
        }

        // Unregister the PropertyChanged handler
        if (_overlayGhostHandlers.Remove(ghost.Overlay, out var handler))
        {
            ghost.Overlay.PropertyChanged -= handler;
        }
    }

    /// <summary>
    /// Empties the layer, then adds a visual for every ghost currently in ViewModel.OverlayGhosts;
    /// with no layer, both steps return early.
    /// </summary>
    private void RebuildOverlayGhostVisuals()
    {
        ClearOverlayGhostVisuals();

        if (_overlayGhostsLayer == null)
        {
            return;
        }

        foreach (var ghost in ViewModel.OverlayGhosts)
        {
            AddOverlayGhostVisual(ghost);
        }
    }

    private void ClearOverlayGhostVisuals()
    {
        if (_overlayGhostsLayer == null)
        {
            return;
        }

        // Unregister all handlers
        var visualElements = _overlayGhostsLayer.Canvas.Children.OfType<FrameworkElement>().ToList();
        foreach (var visualElement in visualElements)
        {
            if (visualElement is FrameworkElement element && element.Tag is EditableOverlayGhost ghost)
            {
                DesignerSurface.UnregisterItem(ghost);

                if (_overlayGhostHandlers.Remove(ghost.Overlay, out var handler))
                {
                    ghost.Overlay.PropertyChanged -= handler;
                }
            }
        }

        // Handlers belonging to ghosts whose visuals are no longer on the canvas stay in
        // _overlayGhostHandlers; RemoveAllItemVisualHandlers detaches whatever remains there.
        _overlayGhostsLayer.Canvas.Children.Clear();
    }

    private FrameworkElement CreateOverlayGhostVisual(EditableOverlayGhost ghost, double canvasWidth, double canvasHeight)
    {
        // Bounds come from the ghost for the given canvas size, and each side is clamped to at
        // least 1: a bounds width of 0 gives a 1-pixel-wide box.
        var bounds = ghost.GetBounds(canvasWidth, canvasHeight);
        var width = Math.Max(1, bounds.Width);
        var height = Math.Max(1, bounds.Height);

        // Ghost overlay visuals use a distinct cyan/blue color to differentiate from other overlays
        var ghostColor = System.Windows.Media.Color.FromRgb(0, 170, 255);
        var ghostBrush = new System.Windows.Media.SolidColorBrush(ghostColor);
        // Frozen brushes cannot be changed afterwards, so one instance can be shared by both
        // labels and the border.
        ghostBrush.Freeze();

        // An alpha of 30 out of 255, about 12 percent, gives a faint tint of the same color as the
        // stroke.
        var ghostBackground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(30, ghostColor.R, ghostColor.G, ghostColor.B));
        ghostBackground.Freeze();

        // Name tagline at top-left (like component visuals)
        var nameLabel = new System.Windows.Controls.TextBlock
        {
            Text = ghost.Overlay.Name,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = ghostBrush,
            Margin = new System.Windows.Thickness(4, -16, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            IsHitTestVisible = false
        };

        // Ghost instance info at bottom-right (subtle, smaller, translucent)
        var infoLabel = new System.Windows.Controls.TextBlock
        {
            Text = ghost.Overlay.PositionMode.ToString(),
            FontSize = 9,
            Opacity = 0.6,
            Foreground = ghostBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };

        // Ghost visual container with labels
        var ghostContainer = new System.Windows.Controls.Grid();
        // The name label's top margin of -16 draws it above the box's top edge, while the info
        // label sits inside the bottom-right corner; neither label takes hit tests.
        ghostContainer.Children.Add(nameLabel);
        ghostContainer.Children.Add(infoLabel);

        // Ghost visual: dashed border to distinguish from regular overlays
        var dashedBorder = new System.Windows.Shapes.Rectangle
        {
            Width = width,
            Height = height,
            Stroke = ghostBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
            Fill = ghostBackground,
            IsHitTestVisible = false
        };

        // The Tag links the visual back to its ghost, which ClearOverlayGhostVisuals relies on.
        // The cursor is SizeAll for a draggable ghost and Hand otherwise, and the box shows only
        // while the overlay is both ghost-visible and enabled.
        var container = new System.Windows.Controls.Grid
        {
            Width = width,
            Height = height,
            Tag = ghost,
            Cursor = ghost.IsDraggable ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Hand,
            SnapsToDevicePixels = true,
            Visibility = ghost.Overlay.IsGhostVisible && ghost.Overlay.IsEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
        };

        // The dashed rectangle is added first, so the label grid is drawn over it.
        container.Children.Add(dashedBorder);
        container.Children.Add(ghostContainer);

        // Position the visual
        System.Windows.Controls.Canvas.SetLeft(container, bounds.Left);
        System.Windows.Controls.Canvas.SetTop(container, bounds.Top);

        // PropertyChanged handler for visual updates
        PropertyChangedEventHandler propertyChangedHandler = (_, args) =>
        {
            // Visibility changes are handled on their own and return early. On collapse the ghost
            // is deselected and the surface selection cleared, so a hidden ghost is not left
            // selected.
            if (args.PropertyName == nameof(EditableOverlayDefinition.IsEnabled) ||
                args.PropertyName == nameof(EditableOverlayDefinition.IsGhostVisible))
            {
                var newVisibility = ghost.Overlay.IsGhostVisible && ghost.Overlay.IsEnabled
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                container.Visibility = newVisibility;
                if (newVisibility == System.Windows.Visibility.Collapsed)
                {
                    ghost.IsSelected = false;
                    DesignerSurface.ClearSelection();
                }
                UpdateDesignRenderOptions();
                return;
            }

            // Geometry updates use only the measured image size; while it is 0 or less, offset,
            // size, name and mode changes are ignored, without the target-size fallback used on
            // creation.
            var w = DesignerSurface.ImageActualWidth;
            var h = DesignerSurface.ImageActualHeight;
            if (w <= 0 || h <= 0)
                return;

            var newBounds = ghost.GetBounds(w, h);

            // An offset change only moves the box, because its size is unaffected.
            if (args.PropertyName == nameof(EditableOverlayDefinition.OffsetX) ||
                args.PropertyName == nameof(EditableOverlayDefinition.OffsetY))
            {
                System.Windows.Controls.Canvas.SetLeft(container, newBounds.Left);
                System.Windows.Controls.Canvas.SetTop(container, newBounds.Top);
            }
            else if (args.PropertyName == nameof(EditableOverlayDefinition.Width) ||
                     args.PropertyName == nameof(EditableOverlayDefinition.Height))
            {
                // A size change resizes the container and the border together and also re-applies
                // Left and Top from the new bounds.
                var newWidth = Math.Max(1, newBounds.Width);
                var newHeight = Math.Max(1, newBounds.Height);
                container.Width = newWidth;
                container.Height = newHeight;
                dashedBorder.Width = newWidth;
                dashedBorder.Height = newHeight;
                System.Windows.Controls.Canvas.SetLeft(container, newBounds.Left);
                System.Windows.Controls.Canvas.SetTop(container, newBounds.Top);
            }
            else if (args.PropertyName == nameof(EditableOverlayDefinition.Name))
            {
                nameLabel.Text = ghost.Overlay.Name;
            }
            else if (args.PropertyName == nameof(EditableOverlayDefinition.PositionMode))
            {
                // PositionMode also resets the cursor, because IsDraggable is read again here and
                // the box may switch between draggable and not.
                infoLabel.Text = ghost.Overlay.PositionMode.ToString();
                container.Cursor = ghost.IsDraggable ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Hand;
            }
        };

        // Remove old handler if exists (visual recreation)
        if (_overlayGhostHandlers.Remove(ghost.Overlay, out var existingHandler))
        {
            // Recreating a visual for the same overlay first detaches the earlier handler, so each
            // definition has at most one subscribed handler, matching the one dictionary entry.
            ghost.Overlay.PropertyChanged -= existingHandler;
        }
        ghost.Overlay.PropertyChanged += propertyChangedHandler;
        // The stored delegate is what RemoveOverlayGhostVisual, ClearOverlayGhostVisuals and
        // RemoveAllItemVisualHandlers later detach.
        _overlayGhostHandlers[ghost.Overlay] = propertyChangedHandler;

        return container;
    }

    /// <summary>
    /// Popup counterpart of OnOverlayLayerToggled, driven by ViewModel.IsPopupLayerVisible.
    /// </summary>
    private void OnPopupLayerToggled()
    {
        if (_popupGhostsLayer != null)
        {
            _popupGhostsLayer.IsVisible = ViewModel.IsPopupLayerVisible;
        }

        // Clear selection when hiding ghost layer to prevent moving hidden popups
        if (!ViewModel.IsPopupLayerVisible)
        {
            DesignerSurface.ClearSelection();
        }

        UpdateDesignRenderOptions();
    }

    /// <summary>
    /// Same flow as the overlay handler: Reset only empties the popup layer, and otherwise removals
    /// are processed before additions.
    /// </summary>
    private void OnPopupGhostsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_popupGhostsLayer != null)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                ClearPopupGhostVisuals();
            }
            else
            {
                // Handle additions and removals
                if (e.OldItems != null)
                {
                    // Items are cast to EditablePopupGhost, so a different item type would throw
                    // here.
                    foreach (EditablePopupGhost oldGhost in e.OldItems)
                    {
                        RemovePopupGhostVisual(oldGhost);
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (EditablePopupGhost newGhost in e.NewItems)
                    {
                        AddPopupGhostVisual(newGhost);
                    }
                }
            }
        }

        // Refreshes render options even when the popup layer does not exist.
        UpdateDesignRenderOptions();
    }

    private void AddPopupGhostVisual(EditablePopupGhost ghost)
    {
        if (_popupGhostsLayer == null)
        {
            return;
        }

        // Skips ghosts that already have a visual, which keeps one visual and one handler per
        // popup.
        if (DesignerSurface.GetVisualForItem(ghost) != null)
        {
            return;
        }

        // If ImageActualWidth/Height is 0 (not yet measured), fall back to layout target dimensions
        var canvasWidth = DesignerSurface.ImageActualWidth;
        var canvasHeight = DesignerSurface.ImageActualHeight;

        // Without a measured image the layout's target size is used, or 800 by 480 when there is
        // no current layout.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            canvasWidth = ViewModel.CurrentLayout?.TargetWidth ?? 800;
            canvasHeight = ViewModel.CurrentLayout?.TargetHeight ?? 480;
        }

        // The visual is added to the canvas and then registered with the surface.
        var visual = CreatePopupGhostVisual(ghost, canvasWidth, canvasHeight);
        _popupGhostsLayer.Canvas.Children.Add(visual);
        DesignerSurface.RegisterItem(ghost, visual);
    }

    private void RemovePopupGhostVisual(EditablePopupGhost ghost)
    {
        if (_popupGhostsLayer == null)
        {
            return;
        }

        // The visual is fetched before unregistering and then removed from the popup canvas.
        var visual = DesignerSurface.GetVisualForItem(ghost);
        DesignerSurface.UnregisterItem(ghost);

        if (visual != null)
        {
            _popupGhostsLayer.Canvas.Children.Remove(visual);
        }

        // Unregister the PropertyChanged handler
        if (_popupGhostHandlers.Remove(ghost.Popup, out var handler))
        {
            ghost.Popup.PropertyChanged -= handler;
        }
    }

    /// <summary>
    /// Clears the popup layer, then creates a visual for every ghost in ViewModel.PopupGhosts.
    /// </summary>
    private void RebuildPopupGhostVisuals()
    {
        ClearPopupGhostVisuals();

        if (_popupGhostsLayer == null)
        {
            return;
        }

        foreach (var ghost in ViewModel.PopupGhosts)
        {
            AddPopupGhostVisual(ghost);
        }
    }

    private void ClearPopupGhostVisuals()
    {
        if (_popupGhostsLayer == null)
        {
            return;
        }

        // Unregister all handlers
        var visualElements = _popupGhostsLayer.Canvas.Children.OfType<FrameworkElement>().ToList();
        foreach (var visualElement in visualElements)
        {
            if (visualElement is FrameworkElement element && element.Tag is EditablePopupGhost ghost)
            {
                DesignerSurface.UnregisterItem(ghost);

                if (_popupGhostHandlers.Remove(ghost.Popup, out var handler))
                {
                    ghost.Popup.PropertyChanged -= handler;
                }
            }
        }

        _popupGhostsLayer.Canvas.Children.Clear();
    }

    private FrameworkElement CreatePopupGhostVisual(EditablePopupGhost ghost, double canvasWidth, double canvasHeight)
    {
        // Same sizing as for overlays: each side of the bounds is clamped to a minimum of 1.
        var bounds = ghost.GetBounds(canvasWidth, canvasHeight);
        var width = Math.Max(1, bounds.Width);
        var height = Math.Max(1, bounds.Height);

        // Ghost popup visuals use a distinct orange/amber color to differentiate from other overlays
        var ghostColor = System.Windows.Media.Color.FromRgb(255, 159, 0);
        var ghostBrush = new System.Windows.Media.SolidColorBrush(ghostColor);
        ghostBrush.Freeze();

        var ghostBackground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(30, ghostColor.R, ghostColor.G, ghostColor.B));
        ghostBackground.Freeze();

        // Name tagline at top-left (like component visuals)
        var nameLabel = new System.Windows.Controls.TextBlock
        {
            Text = ghost.Popup.Name,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = ghostBrush,
            Margin = new System.Windows.Thickness(4, -16, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            IsHitTestVisible = false
        };

        // Ghost instance info at bottom-right (subtle, smaller, translucent)
        // For alert banners, show "Alert Banner" instead of the position mode
        var infoText = ghost.Popup.IsAlertBanner
            ? "Alert Banner"
            : ghost.Popup.PositionMode.ToString();

        // For an alert banner the info label shows the fixed text "Alert Banner" instead of the
        // position mode.
        var infoLabel = new System.Windows.Controls.TextBlock
        {
            Text = infoText,
            FontSize = 9,
            Opacity = 0.6,
            Foreground = ghostBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };

        // Ghost visual container with labels
        var ghostContainer = new System.Windows.Controls.Grid();
        ghostContainer.Children.Add(nameLabel);
        ghostContainer.Children.Add(infoLabel);

        // Ghost visual: dashed border to distinguish from regular overlays
        var dashedBorder = new System.Windows.Shapes.Rectangle
        {
            Width = width,
            Height = height,
            Stroke = ghostBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
            Fill = ghostBackground,
            IsHitTestVisible = false
        };

        // Visible only while the popup definition is both ghost-visible and enabled; the Tag lets
        // ClearPopupGhostVisuals find the ghost.
        var container = new System.Windows.Controls.Grid
        {
            Width = width,
            Height = height,
            Tag = ghost,
            Cursor = ghost.IsDraggable ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Hand,
            SnapsToDevicePixels = true,
            Visibility = ghost.Popup.IsGhostVisible && ghost.Popup.IsEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
        };

        container.Children.Add(dashedBorder);
        container.Children.Add(ghostContainer);

        // Position the visual
        System.Windows.Controls.Canvas.SetLeft(container, bounds.Left);
        System.Windows.Controls.Canvas.SetTop(container, bounds.Top);

        // PropertyChanged handler for visual updates
        PropertyChangedEventHandler propertyChangedHandler = (_, args) =>
        {
            // Collapsing the box deselects the ghost and clears the surface selection before
            // render options are refreshed.
            if (args.PropertyName == nameof(EditablePopupDefinition.IsEnabled) ||
                args.PropertyName == nameof(EditablePopupDefinition.IsGhostVisible))
            {
                var newVisibility = ghost.Popup.IsGhostVisible && ghost.Popup.IsEnabled
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                container.Visibility = newVisibility;
                if (newVisibility == System.Windows.Visibility.Collapsed)
                {
                    ghost.IsSelected = false;
                    DesignerSurface.ClearSelection();
                }
                UpdateDesignRenderOptions();
                return;
            }

            // With an unmeasured image, geometry, name and mode changes are dropped until a later
            // change arrives after measuring.
            var w = DesignerSurface.ImageActualWidth;
            var h = DesignerSurface.ImageActualHeight;
            if (w <= 0 || h <= 0)
                return;

            var newBounds = ghost.GetBounds(w, h);

            if (args.PropertyName == nameof(EditablePopupDefinition.OffsetX) ||
                args.PropertyName == nameof(EditablePopupDefinition.OffsetY))
            {
                System.Windows.Controls.Canvas.SetLeft(container, newBounds.Left);
                System.Windows.Controls.Canvas.SetTop(container, newBounds.Top);
            }
            else if (args.PropertyName == nameof(EditablePopupDefinition.Width) ||
                     args.PropertyName == nameof(EditablePopupDefinition.Height))
            {
                // Container and border take the same clamped size, and the position is re-applied
                // from the new bounds.
                var newWidth = Math.Max(1, newBounds.Width);
                var newHeight = Math.Max(1, newBounds.Height);
                container.Width = newWidth;
                container.Height = newHeight;
                dashedBorder.Width = newWidth;
                dashedBorder.Height = newHeight;
                System.Windows.Controls.Canvas.SetLeft(container, newBounds.Left);
                System.Windows.Controls.Canvas.SetTop(container, newBounds.Top);
            }
            else if (args.PropertyName == nameof(EditablePopupDefinition.Name))
            {
                nameLabel.Text = ghost.Popup.Name;
            }
            else if (args.PropertyName == nameof(EditablePopupDefinition.PositionMode) ||
                     args.PropertyName == nameof(EditablePopupDefinition.IsAlertBanner))
            {
                // Update ghost info label
                if (ghost.Popup.IsAlertBanner)
                {
                    infoLabel.Text = "Alert Banner";
                }
                else
                {
                    infoLabel.Text = ghost.Popup.PositionMode.ToString();
                }
                container.Cursor = ghost.IsDraggable ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Hand;
            }
        };

        // Remove old handler if exists (visual recreation)
        if (_popupGhostHandlers.Remove(ghost.Popup, out var existingHandler))
        {
            // Detaches any handler left over from an earlier visual for this popup before the new
            // one is attached.
            ghost.Popup.PropertyChanged -= existingHandler;
        }
        ghost.Popup.PropertyChanged += propertyChangedHandler;
        // Records the new handler so every teardown path can detach it later.
        _popupGhostHandlers[ghost.Popup] = propertyChangedHandler;

        return container;
    }

    /// <summary>
    /// Registers four menu contributors: pod component editing, grouping into and ungrouping from
    /// pods, z-order changes and adding items.
    /// </summary>
    private void RegisterContextMenuContributors()
    {
        DesignerSurface.RegisterContextMenuContributor(
            new EditComponentsContributor(pod => ViewModel.EnterPodComposition(pod)));
        // Group and ungroup are offered only when the view model is not at level 2 and the
        // matching command reports it can execute; the actions call the commands with a null
        // parameter.
        DesignerSurface.RegisterContextMenuContributor(
            new GroupPodContributor(
                () => ViewModel.GroupIntoPodCommand.Execute(null),
                () => ViewModel.UngroupPodCommand.Execute(null),
                () => !ViewModel.IsLevel2 && ViewModel.GroupIntoPodCommand.CanExecute(null),
                () => !ViewModel.IsLevel2 && ViewModel.UngroupPodCommand.CanExecute(null)));
        DesignerSurface.RegisterContextMenuContributor(
            new ZOrderMenuContributor(
                () => AdjustZIndex(ZIndexOperation.BringToFront),
                () => AdjustZIndex(ZIndexOperation.BringForward),
                () => AdjustZIndex(ZIndexOperation.SendBackward),
                () => AdjustZIndex(ZIndexOperation.SendToBack)));
        // New items chosen from the menu go through AddPodFromMenu with null as its second
        // argument.
        DesignerSurface.RegisterContextMenuContributor(
            new AddItemMenuContributor(DesignerSurface, ViewModel, item => AddPodFromMenu(item, null)));
    }
}

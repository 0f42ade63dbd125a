/*
 * Builds the designer canvas visuals for dashboard components and keeps them in step with the edit
 * model. CreatePreviewComponentVisual wraps a SkiaSharp-rendered Image in a bordered, badged
 * container and subscribes to the component and its style so that edits reposition or re-render
 * it. RenderComponentToImage draws through a per-image swap chain that is kept in Image.Tag and
 * disposed when the image unloads or changes size. Freeform components take a separate path:
 * OnItemCreated adds one with undo, and RebuildFreeformVisuals swaps every freeform container on
 * the canvas layer. Four dictionaries, keyed by component, hold the subscribed handlers so each
 * rebuild can detach the earlier ones first.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Editor;
using SimOs.Services;
using SimOs.ViewModels;
using SkiaSharp;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using Border = System.Windows.Controls.Border;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
{
    /// <summary>
    /// Builds a canvas visual for a component, rendered by the shared SkiaSharp-based ComponentPreviewRenderer.
    /// </summary>
    private FrameworkElement CreatePreviewComponentVisual(EditableComponentDefinition component, double canvasWidth, double canvasHeight, EditableComponentGrid grid)
    {
        // Bounds come from the component's layout and the canvas size passed in; the handlers
        // further down recompute them from the surface's current image size instead, because the
        // canvas may have been resized since this visual was built.
        var rect = component.GetBounds(canvasWidth, canvasHeight);
        var left = rect.X;
        var top = rect.Y;
        var width = rect.Width;
        var height = rect.Height;

        // Image element for SkiaSharp-rendered component content
        var image = new Image
        {
            Width = Math.Max(1, width),
            Height = Math.Max(1, height),
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true,
        };
        // The handler disposes the image's swap chain when the visual leaves the tree, so
        // discarded canvases do not keep their bitmaps.
        image.Unloaded += OnComponentPreviewImageUnloaded;

        // Accent-driven colored border overlay
        var accentColor = GetComponentTypeColor(component.Type);
        // Alpha 120 gives a translucent border in the type colour; the badge below uses 180 so it
        // reads as more solid than the outline.
        var borderBrush = new SolidColorBrush(Color.FromArgb(120, accentColor.R, accentColor.G, accentColor.B));
        borderBrush.Freeze();
        var container = new Border
        {
            Width = Math.Max(1, width),
            Height = Math.Max(1, height),
            Tag = component,
            Cursor = System.Windows.Input.Cursors.Hand,
            SnapsToDevicePixels = true,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
        };

        var grid2 = new System.Windows.Controls.Grid
        {
            Children = { image }
        };

        // Badge: compact type icon in the top-left corner
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(180, accentColor.R, accentColor.G, accentColor.B)),
            CornerRadius = new CornerRadius(0, 0, 4, 0),
            Padding = new Thickness(3, 1, 3, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = component.TypeIcon,
                FontSize = 9,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold
            }
        };
        grid2.Children.Add(badge);

        container.Child = grid2;

        // The first render uses whole-pixel sizes with a floor of 1, so a component whose bounds
        // round down to zero still gets a 1x1 bitmap.
        RenderComponentToImage(image, component, Math.Max(1, (int)width), Math.Max(1, (int)height));

        System.Windows.Controls.Canvas.SetLeft(container, left);
        System.Windows.Controls.Canvas.SetTop(container, top);

        System.ComponentModel.PropertyChangedEventHandler handler = (_, args) =>
        {
            var currentWidth = DesignerSurface.ImageActualWidth;
            var currentHeight = DesignerSurface.ImageActualHeight;
            // A zero-sized surface means there is no image to lay out against yet, so every change
            // is ignored until it has a size.
            if (currentWidth <= 0 || currentHeight <= 0)
            {
                return;
            }

            // Selection border: white highlight while the component is selected
            if (args.PropertyName == nameof(EditableComponentDefinition.IsSelected))
            {
                // Selection changes only swap the border between the white 2px highlight and the
                // frozen accent brush; the content is not re-rendered.
                if (component.IsSelected)
                {
                    container.BorderBrush = System.Windows.Media.Brushes.White;
                    container.BorderThickness = new Thickness(2);
                }
                else
                {
                    container.BorderBrush = borderBrush;
                    container.BorderThickness = new Thickness(1);
                }
                return;
            }

            // Both grid-cell and normalized properties count as geometry because GetBounds can
            // derive the rectangle from either.
            bool geometryChanged = args.PropertyName is
                nameof(EditableComponentDefinition.Column) or
                nameof(EditableComponentDefinition.Row) or
                nameof(EditableComponentDefinition.ColumnSpan) or
                nameof(EditableComponentDefinition.RowSpan) or
                nameof(EditableComponentDefinition.NormalizedX) or
                nameof(EditableComponentDefinition.NormalizedY) or
                nameof(EditableComponentDefinition.NormalizedWidth) or
                nameof(EditableComponentDefinition.NormalizedHeight);

            if (geometryChanged)
            {
                // Position, container size and image size are all updated from the same bounds, so
                // the border and the bitmap stay aligned.
                var geometry = component.GetBounds(currentWidth, currentHeight);
                System.Windows.Controls.Canvas.SetLeft(container, geometry.X);
                System.Windows.Controls.Canvas.SetTop(container, geometry.Y);
                container.Width = Math.Max(1, geometry.Width);
                container.Height = Math.Max(1, geometry.Height);
                image.Width = Math.Max(1, geometry.Width);
                image.Height = Math.Max(1, geometry.Height);
                // The container and image are resized together; Stretch.Fill scales the newly
                // sized bitmap into the image.
                RenderComponentToImage(image, component, Math.Max(1, (int)geometry.Width), Math.Max(1, (int)geometry.Height));
                return;
            }

            // Any other property change, such as type-specific settings, keeps the current
            // position and re-renders at the current size.
            var updatedBounds = component.GetBounds(currentWidth, currentHeight);
            RenderComponentToImage(image, component, Math.Max(1, (int)updatedBounds.Width), Math.Max(1, (int)updatedBounds.Height));
        };
        // Detaches any handlers left from an earlier visual of this component, so a rebuild leaves
        // one live subscription per component instead of old closures updating detached
        // containers.
        RemoveComponentHandlers(component);
        component.PropertyChanged += handler;
        _componentPropertyHandlers[component] = handler;

        if (component.Style is not null)
        {
            // Dispatch style re-render via DispatcherPriority.Background so WPF binding takes priority
            System.ComponentModel.PropertyChangedEventHandler styleHandler = (_, _) =>
            {
                DesignerSurface.Dispatcher.InvokeAsync(() =>
                {
                    var currentWidth = DesignerSurface.ImageActualWidth;
                    var currentHeight = DesignerSurface.ImageActualHeight;
                    if (currentWidth <= 0 || currentHeight <= 0)
                    {
                        return;
                    }
                    var updatedBounds = component.GetBounds(currentWidth, currentHeight);
                    RenderComponentToImage(image, component, Math.Max(1, (int)updatedBounds.Width), Math.Max(1, (int)updatedBounds.Height));
                }, System.Windows.Threading.DispatcherPriority.Background);
            };
            component.Style.PropertyChanged += styleHandler;
            // The style instance is stored with its handler so that unsubscribing targets the
            // object it was attached to, even if component.Style is later replaced.
            _componentStyleHandlers[component] = (component.Style, styleHandler);
        }

        return container;
    }

    /// <summary>
    /// Safe to call for a component with no registered handlers; each Remove simply finds nothing.
    /// </summary>
    private void RemoveComponentHandlers(EditableComponentDefinition component)
    {
        if (_componentPropertyHandlers.Remove(component, out var propHandler))
        {
            component.PropertyChanged -= propHandler;
        }
        if (_componentStyleHandlers.Remove(component, out var styleHandler))
        {
            styleHandler.Style.PropertyChanged -= styleHandler.Handler;
        }
    }

    /// <summary>
    /// Sizes a component once from its type's pixel defaults: a Bar (180x28) on a 1200x700 canvas
    /// gets 0.15 width and 28/700=0.04 height, clamped up to 0.05. A zero canvas width divides to
    /// infinity and clamps to the full 1.0.
    /// </summary>
    private static void InitializeCompactSize(EditableComponentDefinition component, double canvasWidth, double canvasHeight)
    {
        // Components already sized keep their current dimensions; this only fills in a first size.
        if (component.SizeInitialized)
        {
            return;
        }

        var (rawWidth, rawHeight) = GetDefaultComponentPixelSize(component.Type);
        var normWidth = Math.Clamp(rawWidth / canvasWidth, 0.05, 1.0);
        var normHeight = Math.Clamp(rawHeight / canvasHeight, 0.05, 1.0);
        component.SetDesignerSize(normWidth, normHeight);
    }

    /// <summary>
    /// Returns the default pixel dimensions for each component type.
    /// </summary>
    private static (double width, double height) GetDefaultComponentPixelSize(Core.Dashboard.Components.ComponentType type) =>
        type switch
        {
            Core.Dashboard.Components.ComponentType.Text => (140, 36),
            Core.Dashboard.Components.ComponentType.StackedText => (140, 80),
            Core.Dashboard.Components.ComponentType.Bar => (180, 28),
            Core.Dashboard.Components.ComponentType.Trace => (180, 60),
            Core.Dashboard.Components.ComponentType.Gauge => (80, 80),
            Core.Dashboard.Components.ComponentType.RadialBar => (80, 80),
            Core.Dashboard.Components.ComponentType.ProgressRing => (60, 60),
            Core.Dashboard.Components.ComponentType.Icon => (PodsZOrder, PodsZOrder),
            Core.Dashboard.Components.ComponentType.Image => (120, 80),
            Core.Dashboard.Components.ComponentType.Separator => (180, 6),
            Core.Dashboard.Components.ComponentType.Button => (100, 36),
            Core.Dashboard.Components.ComponentType.Slider => (160, 28),
            Core.Dashboard.Components.ComponentType.Shape => (60, 60),
            Core.Dashboard.Components.ComponentType.Container => (200, 150),
            _ => (100, PodsZOrder),
        };

    /// <summary>
    /// Renders a component into a pre-allocated WPF Image through a per-image
    /// offscreen WriteableBitmap swap chain.
    /// </summary>
    private void RenderComponentToImage(Image image, EditableComponentDefinition component, int width, int height)
    {
        // Guards direct callers; the ones in this file already pass sizes of at least 1.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        try
        {
            // One renderer is created lazily and shared by every component preview in the window.
            _componentPreviewRenderer ??= new Core.Dashboard.Rendering.Skia.Components.ComponentPreviewRenderer();
            // Each input falls back when the editor state is missing: the default theme without a
            // layout, null binding and style without a pod editor, and NullData telemetry without
            // live preview data, so a preview can still be drawn.
            var theme = ViewModel.CurrentLayout?.Theme.ToDomain() ?? Core.Dashboard.Models.DashboardTheme.Default;
            var primaryBinding = ViewModel.PodCompositionEditor?.Pod.PrimaryBinding;
            var podStyle = ViewModel.PodCompositionEditor?.Pod.ComponentStyle;
            var telemetry = ViewModel.PreviewService?.LatestTelemetry ?? SimOs.Models.TelemetryData.NullData();
            var domainComp = component.ToDomain();

            // Returns the image's existing swap chain when the size matches, otherwise a new one,
            // so repeated renders at one size do not allocate new bitmaps.
            var swapChain = GetOrCreateComponentPreviewSwapChain(image, width, height);
            var bounds = new SKRect(0, 0, width, height);
            var rendered = swapChain.Render(canvas =>
            {
                // Clearing to transparent starts each frame from an empty surface rather than
                // whatever the surface held before.
                canvas.Clear(SKColors.Transparent);
                _componentPreviewRenderer.RenderComponent(
                    canvas: canvas,
                    bounds: bounds,
                    component: domainComp,
                    theme: theme,
                    primaryBinding: primaryBinding,
                    telemetry: telemetry,
                    podStyle: podStyle,
                    measurementPreferences: ViewModel.MeasurementPreferences,
                    styles: ViewModel.CurrentLayout?.Styles);
            });
            // When the swap chain yields no bitmap, the image keeps showing its previous frame.
            if (rendered is not null)
            {
                image.Source = rendered;
            }
        }
        catch { /* Silently ignore painting failures */ }
    }

    /// <summary>
    /// Image.Tag holds the swap chain for that image. A component resized from 180x28 to 200x28 no
    /// longer matches, so the old chain is disposed and a 200x28 one is stored in its place.
    /// </summary>
    private static SkiaWriteableBitmapSwapChain GetOrCreateComponentPreviewSwapChain(Image image, int width, int height)
    {
        if (image.Tag is SkiaWriteableBitmapSwapChain existing)
        {
            if (existing.Width == width && existing.Height == height)
            {
                return existing;
            }

            existing.Dispose();
        }

        var swapChain = new SkiaWriteableBitmapSwapChain(width, height);
        image.Tag = swapChain;
        return swapChain;
    }

    private static void OnComponentPreviewImageUnloaded(object sender, RoutedEventArgs e)
    {
        // Clearing Tag means a later render of the same image builds a fresh swap chain instead of
        // using a disposed one; the handler also detaches itself.
        if (sender is Image image && image.Tag is SkiaWriteableBitmapSwapChain swapChain)
        {
            swapChain.Dispose();
            image.Tag = null;
            image.Unloaded -= OnComponentPreviewImageUnloaded;
        }
    }

    /// <summary>
    /// Converts an SKSurface's pixel data to a WPF WriteableBitmap via raw memory copy.
    /// </summary>
    private static unsafe WriteableBitmap? SurfaceToWriteableBitmap(SKSurface surface, int width, int height)
    {
        using var peek = surface.PeekPixels();
        if (peek == null) return null;

        var writeableBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        writeableBitmap.Lock();
        try
        {
            var srcPtr = (byte*)peek.GetPixels();
            var dstPtr = (byte*)writeableBitmap.BackBuffer;
            var total = width * height * 4;
            System.Buffer.MemoryCopy(srcPtr, dstPtr, total, total);
            writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            writeableBitmap.Unlock();
        }
        writeableBitmap.Freeze();
        return writeableBitmap;
    }

    /// <summary>
    /// Returns the accent color for a given component type.
    /// </summary>
    private static System.Windows.Media.Color GetComponentTypeColor(Core.Dashboard.Components.ComponentType type) => type switch
    {
        Core.Dashboard.Components.ComponentType.Text or
        Core.Dashboard.Components.ComponentType.StackedText => System.Windows.Media.Color.FromRgb(0x56, 0x9C, 0xD6),
        Core.Dashboard.Components.ComponentType.Bar => System.Windows.Media.Color.FromRgb(0x4E, 0xC9, 0xB0),
        Core.Dashboard.Components.ComponentType.Trace => System.Windows.Media.Color.FromRgb(0xFF, 0x8C, 0x42),
        Core.Dashboard.Components.ComponentType.Gauge or
        Core.Dashboard.Components.ComponentType.RadialBar => System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B),
        Core.Dashboard.Components.ComponentType.Icon or
        Core.Dashboard.Components.ComponentType.Shape => System.Windows.Media.Color.FromRgb(0xD7, 0xBA, 0x7D),
        Core.Dashboard.Components.ComponentType.Separator => System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x60),
        Core.Dashboard.Components.ComponentType.Button => System.Windows.Media.Color.FromRgb(0xCE, 0x91, 0xD8),
        Core.Dashboard.Components.ComponentType.Slider => System.Windows.Media.Color.FromRgb(0x9C, 0xDC, 0xFE),
        Core.Dashboard.Components.ComponentType.Image => System.Windows.Media.Color.FromRgb(0x6A, 0x99, 0x55),
        Core.Dashboard.Components.ComponentType.ProgressRing => System.Windows.Media.Color.FromRgb(0xFF, 0xD7, 0x00),
        Core.Dashboard.Components.ComponentType.Container => System.Windows.Media.Color.FromRgb(0x80, 0x80, 0x80),
        _ => System.Windows.Media.Color.FromRgb(0x80, 0x80, 0x80),
    };

    private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void OnItemCreated(object? sender, DesignerItemCreatedEventArgs e)
    {
        // In level-2 editing, drawing on the surface does not create freeform components.
        if (ViewModel.IsLevel2)
        {
            return;
        }

        // Maps palette context strings to component types; unknown or non-string contexts become
        // Text.
        var componentType = e.Context is string ct ? ct switch
        {
            "Text" => Core.Dashboard.Components.ComponentType.Text,
            "Bar" => Core.Dashboard.Components.ComponentType.Bar,
            "Trace" => Core.Dashboard.Components.ComponentType.Trace,
            "Shape" => Core.Dashboard.Components.ComponentType.Shape,
            "Gauge" => Core.Dashboard.Components.ComponentType.Gauge,
            "RadialBar" => Core.Dashboard.Components.ComponentType.RadialBar,
            "Icon" => Core.Dashboard.Components.ComponentType.Icon,
            "Image" => Core.Dashboard.Components.ComponentType.Image,
            "Separator" => Core.Dashboard.Components.ComponentType.Separator,
            "Button" => Core.Dashboard.Components.ComponentType.Button,
            "Slider" => Core.Dashboard.Components.ComponentType.Slider,
            "ProgressRing" => Core.Dashboard.Components.ComponentType.ProgressRing,
            "StackedText" => Core.Dashboard.Components.ComponentType.StackedText,
            "Container" => Core.Dashboard.Components.ComponentType.Container,
            _ => Core.Dashboard.Components.ComponentType.Text
        } : Core.Dashboard.Components.ComponentType.Text;

        // With origin 0.5/0.5 the normalized position is the component's centre: drawn bounds
        // X=0.2, W=0.1 give NormalizedX 0.25. The version-7 GUID in "N" format is 32 hex digits
        // without hyphens.
        var component = new EditableComponentDefinition
        {
            ComponentId = Guid.CreateVersion7().ToString("N"),
            Type = componentType,
            OriginX = 0.5,
            OriginY = 0.5,
            NormalizedX = e.NormalizedBounds.X + e.NormalizedBounds.Width / 2,
            NormalizedY = e.NormalizedBounds.Y + e.NormalizedBounds.Height / 2,
        };
        component.SetDesignerSize(e.NormalizedBounds.Width, e.NormalizedBounds.Height);
        // The snapshot is pushed before the collection changes and committed after, so one undo
        // step removes the whole addition.
        ViewModel.PushSnapshotUndo("Add freeform component");
        // The flag makes the collection-changed handler skip its deferred rebuild, since this
        // method rebuilds synchronously below; finally clears it even if Add throws.
        _isAddingFreeformComponent = true;
        try
        {
            ViewModel.FreeformComponents.Add(component);
        }
        finally
        {
            _isAddingFreeformComponent = false;
        }
        ViewModel.CommitSnapshotUndo();
        ViewModel.IsDirty = true;
        // Rebuilding before Select registers the new component's visual with the surface, so it
        // can be selected and shown in the structure tree.
        RebuildFreeformVisuals();
        DesignerSurface.Select(component, false);
        RevealInStructureTree(component);
    }

    private void OnFreeformComponentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Selection is cleared on any removal, even while adding, so the surface does not keep a
        // removed item selected.
        if (e.Action == NotifyCollectionChangedAction.Remove)
        {
            DesignerSurface.ClearSelection();
        }
        if (_isAddingFreeformComponent)
        {
            return;
        }

        // Defer rebuild so ItemsSource has time to finish updating,
        // avoiding stale Children errors on the freeform canvas.
        DesignerSurface.Dispatcher.InvokeAsync(RebuildFreeformVisuals, System.Windows.Threading.DispatcherPriority.Background);
    }
    /// <summary>
    /// Replaces every freeform container on the layer from the current FreeformComponents list;
    /// there is no incremental update.
    /// </summary>
    private void RebuildFreeformVisuals()
    {
        if (_freeformLayer == null)
        {
            return;
        }

        // Each old container is unregistered from the surface and has its handlers detached before
        // the children are cleared, so no stale subscription or registration survives.
        foreach (var child in _freeformLayer.Canvas.Children.OfType<FrameworkElement>().ToList())
        {
            if (child is FrameworkElement element && element.Tag is EditableComponentDefinition comp)
            {
                DesignerSurface.UnregisterItem(comp);
                RemoveFreeformHandlers(comp);
            }
        }
        _freeformLayer.Canvas.Children.Clear();

        var canvasWidth = DesignerSurface.ImageActualWidth;
        var canvasHeight = DesignerSurface.ImageActualHeight;
        // With no measured image the layer is left empty until a later rebuild runs at a real
        // size.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return;
        }

        // Children are added in collection order, so later components sit above earlier ones on
        // the canvas.
        foreach (var component in ViewModel.FreeformComponents)
        {
            var visual = CreateFreeformComponentVisual(component, canvasWidth, canvasHeight);
            _freeformLayer.Canvas.Children.Add(visual);
            DesignerSurface.RegisterItem(component, visual);
        }
    }

    /// <summary>
    /// Freeform visuals are empty hit-targets: the transparent background makes the whole border
    /// hit-testable for selection and dragging, unlike a null background.
    /// </summary>
    private FrameworkElement CreateFreeformComponentVisual(EditableComponentDefinition component, double canvasWidth, double canvasHeight)
    {
        var rect = component.GetBounds(canvasWidth, canvasHeight);
        var width = Math.Max(1, rect.Width);
        var height = Math.Max(1, rect.Height);
        var container = new Border
        {
            Width = width,
            Height = height,
            Background = System.Windows.Media.Brushes.Transparent,
            Tag = component,
            Cursor = System.Windows.Input.Cursors.Hand,
            SnapsToDevicePixels = true,
        };

        System.Windows.Controls.Canvas.SetLeft(container, rect.X);
        System.Windows.Controls.Canvas.SetTop(container, rect.Y);

        System.ComponentModel.PropertyChangedEventHandler handler = (_, args) =>
        {
            var currentWidth = DesignerSurface.ImageActualWidth;
            var currentHeight = DesignerSurface.ImageActualHeight;
            if (currentWidth <= 0 || currentHeight <= 0)
            {
                return;
            }

            // Only normalized geometry is tracked here; grid column and row changes do not move
            // freeform containers.
            if (args.PropertyName is nameof(EditableComponentDefinition.NormalizedX)
                              or nameof(EditableComponentDefinition.NormalizedY)
                              or nameof(EditableComponentDefinition.NormalizedWidth)
                              or nameof(EditableComponentDefinition.NormalizedHeight))
            {
                var geometry = component.GetBounds(currentWidth, currentHeight);
                container.Width = Math.Max(1, geometry.Width);
                container.Height = Math.Max(1, geometry.Height);
                System.Windows.Controls.Canvas.SetLeft(container, geometry.X);
                System.Windows.Controls.Canvas.SetTop(container, geometry.Y);
            }
        };
        RemoveFreeformHandlers(component);
        component.PropertyChanged += handler;
        _freeformPropertyHandlers[component] = handler;

        if (component.Style is not null)
        {
            // Style changes do not re-render this container, which has no content of its own; they
            // ask the view model to refresh the canvas.
            System.ComponentModel.PropertyChangedEventHandler styleHandler = (_, _) => ViewModel.RefreshCanvas();
            component.Style.PropertyChanged += styleHandler;
            _freeformStyleHandlers[component] = (component.Style, styleHandler);
        }

        return container;
    }

    /// <summary>
    /// Mirrors RemoveComponentHandlers for the freeform dictionaries, and is a no-op for components
    /// that have none registered.
    /// </summary>
    private void RemoveFreeformHandlers(EditableComponentDefinition component)
    {
        if (_freeformPropertyHandlers.Remove(component, out var propHandler))
        {
            component.PropertyChanged -= propHandler;
        }
        if (_freeformStyleHandlers.Remove(component, out var styleHandler))
        {
            styleHandler.Style.PropertyChanged -= styleHandler.Handler;
        }
    }
}

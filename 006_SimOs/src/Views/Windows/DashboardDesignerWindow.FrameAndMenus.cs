/*
 * Builds, drives and tears down the design-surface frame pipeline, and builds the designer's menu
 * bar and layout-picker flyout. RebuildFrameCoordinator wires four pieces: a Skia renderer made
 * from the view model's preview service, a frame scheduler, a coordinator that owns both, and a
 * binder that connects DesignerSurface to the coordinator. Model changes arrive through
 * OnFrameInvalidated, which refreshes the render options before asking for a new frame.
 * OnDesignFrameProduced then copies the renderer's current bitmap onto the surface, unless a
 * transition is running or no artboard pod is set at level 2. The flyout is rebuilt each time it
 * opens, and its layout-changing actions confirm unsaved changes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Localization;
using SimOs.Core.Display;
using SimOs.Models;
using SimOs.Services;
using SimOs.ViewModels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfFileDialog = Microsoft.Win32.FileDialog;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfProgressBar = System.Windows.Controls.ProgressBar;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : Wpf.Ui.Controls.FluentWindow, IExitParticipant
{
    private void RebuildFrameCoordinator()
    {
        // Teardown comes first so the old binder, scheduler and renderer are disposed and the old
        // coordinator stops raising OnDesignFrameProduced before the new pipeline replaces them.
        TearDownFrameCoordinator();

        // Recreate the renderer with current layout viewport dimensions
        _frameRenderer = CreateFrameRenderer();

        _frameScheduler = new CompositionTargetFrameScheduler();
        // When no renderer could be built, the coordinator gets EmptyDesignFrameRenderer.Instance
        // so it always has a renderer; the RenderNow call below is then skipped.
        _frameCoordinator = new DesignFrameCoordinator(_frameScheduler, _frameRenderer ?? (IDesignFrameRenderer)EmptyDesignFrameRenderer.Instance);
        _frameCoordinator.FrameProduced += OnDesignFrameProduced;

        // The binder links DesignerSurface with the coordinator, and finished drags and resizes
        // are handed back to ApplyCompletedDrag and ApplyCompletedResize.
        _frameBinder = new DesignSurfaceFrameBinder(DesignerSurface, _frameCoordinator)
        {
            DragCompleted = ApplyCompletedDrag,
            ResizeCompleted = ApplyCompletedResize
        };

        // Options are set before the first RenderNow, so the first frame already carries the
        // selection, active layer and overlay visibility.
        UpdateDesignRenderOptions();

        // Trigger initial frame render
        if (_frameRenderer != null)
            _frameCoordinator.RenderNow();
    }

    /// <summary>
    /// Returns null when there is no current layout, no preview service, or the preview service has
    /// no Skia render service after initialization.
    /// </summary>
    private SkiaDesignFrameRenderer? CreateFrameRenderer()
    {
        var layout = ViewModel.CurrentLayout;
        var previewService = ViewModel.PreviewService;
        if (layout is null || previewService is null)
            return null;

        // The preview service is re-initialized when it is not initialized or its size differs
        // from the layout target; for example, a preview at 800×480 with a 1024×600 layout calls
        // Initialize(1024, 600).
        if (!previewService.IsInitialized || previewService.PreviewWidth != layout.TargetWidth ||
            previewService.PreviewHeight != layout.TargetHeight)
            previewService.Initialize(layout.TargetWidth, layout.TargetHeight);

        var (renderWidth, renderHeight) = GetFrameRenderSize();
        var skiaService = previewService.SkiaRenderService;
        if (skiaService is null)
            return null;

        // The renderer is given GetCanvasTelemetry and GetCanvasLayout as callbacks, not as their
        // current values.
        return new SkiaDesignFrameRenderer(
            skiaService,
            GetCanvasTelemetry,
            GetCanvasLayout,
            renderWidth,
            renderHeight);
    }

    /// <summary>
    /// Release order is binder, then coordinator event, then scheduler, then renderer. Each field
    /// is set to null after release, so a second call finds nothing left to dispose and
    /// RebuildFrameCoordinator can call this without checking.
    /// </summary>
    private void TearDownFrameCoordinator()
    {
        _frameBinder?.Dispose();
        _frameBinder = null;
        if (_frameCoordinator is not null)
        {
            _frameCoordinator.FrameProduced -= OnDesignFrameProduced;
            _frameCoordinator = null;
        }
        _frameScheduler?.Dispose();
        _frameScheduler = null;
        _frameRenderer?.Dispose();
        _frameRenderer = null;
    }

    private TelemetryData GetCanvasTelemetry()
    {
        // Live telemetry is used only when live preview is on and the latest sample exists with
        // IsNull false; otherwise the canvas draws SampleCanvasTelemetry.
        return ViewModel.IsLivePreviewEnabled &&
               ViewModel.PreviewService?.LatestTelemetry is { IsNull: false } telemetry
            ? telemetry
            : SampleCanvasTelemetry;
    }

    private DashboardLayout? GetCanvasLayout()
    {
        return ViewModel.CanvasLayout;
    }

    private void OnFrameInvalidated(object? sender, EventArgs e)
    {
        // Options are refreshed before NotifyModelChanged so the frame it triggers uses the
        // current selection and layer state.
        UpdateDesignRenderOptions();
        _frameCoordinator?.NotifyModelChanged();
    }

    private void OnDesignFrameProduced(object? sender, DesignFrameSnapshot snapshot)
    {
        // Frames produced while publishing is blocked are dropped and do not touch the surface.
        if (!ShouldPublishFrameToCanvas())
            return;

        // The bitmap comes from the renderer's CurrentFrame, not from the snapshot argument.
        var frame = _frameRenderer?.CurrentFrame;
        if (frame is not null)
            DesignerSurface.ImageSource = frame;
    }

    /// <summary>
    /// Example: with no transition running and IsLevel2 false this is true; with IsLevel2 true it
    /// is true only when GetArtboardPodId returns a pod id.
    /// </summary>
    private bool ShouldPublishFrameToCanvas() =>
        !_isTransitioning && (!ViewModel.IsLevel2 || GetArtboardPodId() is not null);

    private void UpdateDesignRenderOptions()
    {
        // Nothing to update before RebuildFrameCoordinator has created a coordinator.
        if (_frameCoordinator is null)
            return;

        var artboardPodId = GetArtboardPodId();
        // The binder's owner pod is kept equal to the artboard pod id sent to the renderer.
        if (_frameBinder is not null)
            _frameBinder.OwnerPodId = artboardPodId;

        // A new options object is assigned on every call. DimUnselectedLayers needs both a
        // resolved layer index and more than one layer: with three layers and the second selected,
        // ActiveLayerIndex is 1 and dimming is on; with one layer it is off. Overlay and popup id
        // sets hold only ghost-visible items and are empty when the layer is hidden or there is no
        // layout.
        _frameCoordinator.Options = new DesignRenderOptions
        {
            ActiveScreenIndex = ViewModel.ActiveScreenIndex,
            SelectedElementIds = CollectSelectedElementIds(artboardPodId),
            ActiveLayerIndex = GetActiveLayerIndex(),
            DimUnselectedLayers = GetActiveLayerIndex() is not null && (ViewModel.ActiveScreen?.Layers.Count ?? 0) > 1,
            DirtyOverlay = ViewModel.DirtyOverlay,
            ArtboardPodId = artboardPodId,
            VisibleOverlayIds = ViewModel.IsOverlayLayerVisible
                ? (ViewModel.CurrentLayout?.Overlays.Where(overlay => overlay.IsGhostVisible).Select(overlay => overlay.Id).ToHashSet() ?? [])
                : [],
            VisiblePopupIds = ViewModel.IsPopupLayerVisible
                ? (ViewModel.CurrentLayout?.Popups.Where(popup => popup.IsGhostVisible).Select(popup => popup.Id).ToHashSet() ?? [])
                : []
        };
    }

    /// <summary>
    /// Returns null, not an empty set, when no selected item maps to an element id. The set is
    /// created on the first id found, and a duplicate id is stored once.
    /// </summary>
    private HashSet<string>? CollectSelectedElementIds(string? artboardPodId)
    {
        HashSet<string>? selectedElementIds = null;
        foreach (var item in DesignerSurface.SelectedItems)
        {
            var elementId = DesignerItemElementIds.FromDesignerItem(item, artboardPodId);
            if (elementId is null)
                continue;

            selectedElementIds ??= [];
            selectedElementIds.Add(elementId);
        }

        return selectedElementIds;
    }

    /// <summary>
    /// Returns null when there is no active screen, no selected layer, or the selected layer is not
    /// in the active screen's list, where IndexOf gives -1.
    /// </summary>
    private int? GetActiveLayerIndex()
    {
        var layers = ViewModel.ActiveScreen?.Layers;
        if (layers is null || ViewModel.SelectedLayer is not { } selectedLayer)
            return null;

        var index = layers.IndexOf(selectedLayer);
        return index >= 0 ? index : null;
    }

    /// <summary>
    /// Menus are appended to MainMenu in the order File, Edit, View, Guides. Edit, View and Guides
    /// start from DesignerMenuBuilder and get extra items added here.
    /// </summary>
    private void BuildMenuBar()
    {
        // File menu.
        var fileMenu = new MenuItem { Header = "_File" };
        var newItem = new MenuItem { Header = "_New Layout", InputGestureText = "Ctrl+N" };
        // New Layout runs TryNewLayoutAsync from a Click handler, while Save and Close are bound
        // as commands.
        newItem.Click += async (_, _) => await TryNewLayoutAsync();
        fileMenu.Items.Add(newItem);
        fileMenu.Items.Add(new MenuItem
        {
            Header = "_Save",
            InputGestureText = "Ctrl+S",
            Command = ViewModel.SaveLayoutCommand
        });
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(new MenuItem
        {
            Header = "_Close",
            InputGestureText = "Alt+F4",
            Command = new RelayCommand(Close)
        });

        var editMenu = DesignerMenuBuilder.BuildEditMenu(ViewModel, DesignerSurface);
        editMenu.Items.Add(new Separator());
        editMenu.Items.Add(new MenuItem
        {
            Header = "_Group into Pod",
            InputGestureText = "Ctrl+G",
            Command = ViewModel.GroupIntoPodCommand
        });
        editMenu.Items.Add(new MenuItem
        {
            Header = "U_ngroup Pod",
            InputGestureText = "Ctrl+Shift+G",
            Command = ViewModel.UngroupPodCommand
        });

        var viewMenu = DesignerMenuBuilder.BuildViewMenu(DesignerSurface);
        var guidesMenu = DesignerMenuBuilder.BuildGuidesMenu(DesignerSurface);

        viewMenu.Items.Add(new Separator());
        var livePreview = new MenuItem { Header = "_Live Preview", IsCheckable = true };
        // The two-way binding lets a click write IsLivePreviewEnabled to the view model, and lets
        // changes made in the view model update the check mark.
        livePreview.SetBinding(MenuItem.IsCheckedProperty, new System.Windows.Data.Binding("IsLivePreviewEnabled")
        { Source = ViewModel, Mode = System.Windows.Data.BindingMode.TwoWay });
        viewMenu.Items.Add(livePreview);
        var structureView = new MenuItem { Header = "_Structure Tree", IsCheckable = true };
        structureView.SetBinding(MenuItem.IsCheckedProperty, new System.Windows.Data.Binding("IsStructureView")
        { Source = ViewModel, Mode = System.Windows.Data.BindingMode.TwoWay });
        viewMenu.Items.Add(structureView);

        viewMenu.Items.Add(new Separator());
        viewMenu.Items.Add(BuildDirtyOverlayMenu());

        MainMenu.Items.Add(fileMenu);
        MainMenu.Items.Add(editMenu);
        MainMenu.Items.Add(viewMenu);
        MainMenu.Items.Add(guidesMenu);
    }

    /// <summary>
    /// Adds one checkable item per DirtyOverlayMode value. A click only sets ViewModel.DirtyOverlay
    /// and does not uncheck the other items.
    /// </summary>
    private MenuItem BuildDirtyOverlayMenu()
    {
        var dirtyRegionsMenu = new MenuItem { Header = "Dirty _Regions" };

        var dirtyModeItems = new List<(MenuItem Item, DirtyOverlayMode Mode)>();
        foreach (var mode in Enum.GetValues<DirtyOverlayMode>())
        {
            var item = new MenuItem
            {
                Header = DirtyOverlayMenuHeader(mode),
                IsCheckable = true,
                IsChecked = ViewModel.DirtyOverlay == mode
            };
            var capturedMode = mode;
            // The handler sets the mode of its own item, taken from the per-item copy made above.
            item.Click += (_, _) => ViewModel.DirtyOverlay = capturedMode;
            dirtyModeItems.Add((item, capturedMode));
            dirtyRegionsMenu.Items.Add(item);
        }

        // Each time the submenu opens, check marks are read again from ViewModel.DirtyOverlay.
        // This clears marks that earlier clicks left on other items and picks up changes made
        // elsewhere.
        dirtyRegionsMenu.SubmenuOpened += (_, _) =>
        {
            foreach (var (item, mode) in dirtyModeItems)
                item.IsChecked = ViewModel.DirtyOverlay == mode;
        };

        return dirtyRegionsMenu;
    }

    /// <summary>
    /// Any mode other than User and Real is labelled "_Off"; the underscore marks the access key.
    /// </summary>
    private static string DirtyOverlayMenuHeader(DirtyOverlayMode mode) =>
        mode switch
        {
            DirtyOverlayMode.User => "_Changed Content",
            DirtyOverlayMode.Real => "_Reported Regions",
            _ => "_Off"
        };

    private void OnLayoutSelectorClick(object sender, RoutedEventArgs e)
    {
        // The flyout is refilled before every Show so it lists the current AvailableLayouts and
        // marks the layout that is active now.
        PopulateLayoutFlyout();
        _layoutFlyout?.Show();
    }

    /// <summary>
    /// The lookup result is cached once found. If the flyout is not found, the field stays null and
    /// the search runs again on the next call.
    /// </summary>
    private void EnsureLayoutFlyoutResolved()
    {
        if (_layoutFlyout is not null)
            return;
        // Use walk-down first — visual tree descent finds the Flyout even for templated
        // descendants. LogicalTreeHelper misses content inside ControlTemplate because
        // the logical tree doesn't reflect the template's resolved structure.
        _layoutFlyout = FindDescendantByTag<Wpf.Ui.Controls.Flyout>(Shell, "LayoutFlyout");
        // The logical-tree search is used only when the visual-tree search finds nothing.
        if (_layoutFlyout is null)
            _layoutFlyout = FindLogicalDescendantByTag<Wpf.Ui.Controls.Flyout>(Shell, "LayoutFlyout");
        if (_layoutFlyout is not null)
        {
            // Each panel is looked up inside the resolved flyout, visual tree first, and stays
            // null if neither search finds it.
            _layoutFlyoutItems = FindDescendantByTag<StackPanel>(_layoutFlyout, "LayoutFlyoutItems")
                ?? FindLogicalDescendantByTag<StackPanel>(_layoutFlyout, "LayoutFlyoutItems");
            _layoutFlyoutActions = FindDescendantByTag<StackPanel>(_layoutFlyout, "LayoutFlyoutActions")
                ?? FindLogicalDescendantByTag<StackPanel>(_layoutFlyout, "LayoutFlyoutActions");
        }
    }

    /// <summary>
    /// Depth-first search over logical children that returns the first match in child order.
    /// Children that are not DependencyObjects, such as plain strings, are not descended into.
    /// Returns null when nothing matches.
    /// </summary>
    private static T? FindLogicalDescendantByTag<T>(System.Windows.DependencyObject parent, string tag) where T : System.Windows.FrameworkElement
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
        {
            if (child is T element && element.Tag is string t && t == tag)
                return element;
            if (child is System.Windows.DependencyObject dep)
            {
                var found = FindLogicalDescendantByTag<T>(dep, tag);
                if (found is not null) return found;
            }
        }
        return null;
    }

    private void PopulateLayoutFlyout()
    {
        EnsureLayoutFlyoutResolved();
        // Both panels are cleared before refilling; if a panel was not resolved, the
        // null-conditional calls skip it without error.
        _layoutFlyoutItems?.Children.Clear();
        _layoutFlyoutActions?.Children.Clear();

        foreach (var layout in ViewModel.AvailableLayouts)
            _layoutFlyoutItems?.Children.Add(CreateLayoutCard(layout));

        // The New Layout card hides the flyout and creates a layout only after
        // ConfirmUnsavedChangesAsync returns true; on false nothing changes.
        _layoutFlyoutActions?.Children.Add(CreateActionCard(
            Wpf.Ui.Controls.SymbolRegular.AddCircle24,
            "New Layout",
            "Create a blank dashboard layout",
            async () =>
            {
                _layoutFlyout?.Hide();
                if (!await ConfirmUnsavedChangesAsync())
                    return;
                ViewModel.NewLayoutCommand.Execute(null);
            }));
    }

    private Wpf.Ui.Controls.CardAction CreateLayoutCard(DashboardLayout layout)
    {
        // The active layout is matched by Name, so any layout whose name equals the current one is
        // highlighted with a border and subtle fill.
        var isActive = ViewModel.CurrentLayout?.Name == layout.Name;
        var capturedLayout = layout;

        var card = new Wpf.Ui.Controls.CardAction
        {
            IsChevronVisible = false,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 2),
            BorderThickness = isActive ? new Thickness(1) : new Thickness(0),
            Background = isActive
                ? (System.Windows.Media.Brush)FindResource("SubtleFillColorSecondaryBrush")
                : System.Windows.Media.Brushes.Transparent
        };
        // The automation name gives the card the layout's name for accessibility clients.
        card.SetValue(AutomationProperties.NameProperty, layout.Name);
        // The layout is loaded only if ConfirmUnsavedChangesAsync returns true; the flyout is
        // hidden either way.
        card.Click += async (_, _) =>
        {
            _layoutFlyout?.Hide();
            if (!await ConfirmUnsavedChangesAsync())
                return;
            ViewModel.LoadLayoutCommand.Execute(capturedLayout);
        };

        var dock = new DockPanel { LastChildFill = true };

        // Thumbnail
        var thumbPath = System.IO.Path.Combine(UserDashboardsFolder, layout.Id + ".preview.png");
        // The thumbnail path is the layout Id plus ".preview.png" inside UserDashboardsFolder, for
        // example "abc.preview.png" for Id "abc".
        var thumb = CreateThumbnail(thumbPath);
        DockPanel.SetDock(thumb, Dock.Left);
        dock.Children.Add(thumb);

        // Action button (duplicate) on the right
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        DockPanel.SetDock(actions, Dock.Right);

        // The duplicate button's click does not load the layout, because CreateCompactButton marks
        // its Click as handled before it reaches the card.
        actions.Children.Add(CreateCompactButton(
            Wpf.Ui.Controls.SymbolRegular.DocumentCopy24, "Duplicate", Wpf.Ui.Controls.ControlAppearance.Transparent,
            async () =>
            {
                if (!await ConfirmUnsavedChangesAsync())
                    return;
                ViewModel.DuplicateLayoutCommand.Execute(capturedLayout);
            }));
        dock.Children.Add(actions);

        // Text block fills the remaining space
        var textPanel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        textPanel.Children.Add(new TextBlock
        {
            Text = layout.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal
        });
        // Example: a 1024 by 600 built-in layout shows "1024 × 600  •  Built-in".
        var resolution = $"{layout.TargetWidth} × {layout.TargetHeight}";
        if (layout.IsBuiltIn)
            resolution += "  •  Built-in";
        textPanel.Children.Add(new TextBlock
        {
            Text = resolution,
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorTertiaryBrush"),
            Margin = new Thickness(0, 1, 0, 0)
        });
        dock.Children.Add(textPanel);

        card.Content = dock;
        return card;
    }

    /// <summary>
    /// Always returns a 64×36 rounded border. It holds the image when the file exists and loads,
    /// and an image icon placeholder otherwise.
    /// </summary>
    private FrameworkElement CreateThumbnail(string thumbPath)
    {
        var fallback = new Border
        {
            Width = 64,
            Height = 36,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, 0),
            Background = (System.Windows.Media.Brush)FindResource("ControlFillColorDefaultBrush"),
            ClipToBounds = true
        };
        if (File.Exists(thumbPath))
        {
            // Any exception while loading falls through to the placeholder icon, so an unreadable
            // or corrupt preview file still gives a card.
            try
            {
                var bm = new System.Windows.Media.Imaging.BitmapImage();
                bm.BeginInit();
                bm.UriSource = new Uri(thumbPath, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, so the file stream is not held
                // open afterwards.
                bm.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bm.DecodePixelWidth = 120; // downsample for fast load
                bm.EndInit();
                // Freezing makes the bitmap unchangeable and usable from other threads.
                bm.Freeze();
                var img = new System.Windows.Controls.Image
                {
                    Source = bm,
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
                fallback.Child = img;
                return fallback;
            }
            catch { }
        }
        // No thumbnail - show icon placeholder
        fallback.Child = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = Wpf.Ui.Controls.SymbolRegular.Image24,
            FontSize = 18,
            Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorTertiaryBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        return fallback;
    }

    /// <summary>
    /// Focusable is false so clicking the button does not take keyboard focus from the card list.
    /// </summary>
    private Wpf.Ui.Controls.Button CreateCompactButton(
        Wpf.Ui.Controls.SymbolRegular icon, string tooltip,
        Wpf.Ui.Controls.ControlAppearance appearance, Action action)
    {
        var btn = new Wpf.Ui.Controls.Button
        {
            Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = icon },
            Appearance = appearance,
            Padding = new Thickness(4),
            MinWidth = 0,
            MinHeight = 0,
            ToolTip = tooltip,
            Margin = new Thickness(0, 0, 2, 0),
            Focusable = false
        };
        btn.Click += (_, ev) =>
        {
            // Marking the routed Click as handled stops it from bubbling to the enclosing
            // CardAction, whose own Click would otherwise load the layout as well.
            ev.Handled = true;
            _layoutFlyout?.Hide();
            action();
        };
        return btn;
    }

    /// <summary>
    /// Builds a borderless card with an icon, a label line and a smaller description line. The
    /// label is also the card's automation name.
    /// </summary>
    private Wpf.Ui.Controls.CardAction CreateActionCard(
        Wpf.Ui.Controls.SymbolRegular icon, string label, string description, Action action)
    {
        var card = new Wpf.Ui.Controls.CardAction
        {
            IsChevronVisible = false,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 2),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = icon }
        };
        card.SetValue(AutomationProperties.NameProperty, label);
        var textPanel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        textPanel.Children.Add(new TextBlock
        {
            Text = label
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorTertiaryBrush")
        });
        card.Content = textPanel;
        // The flyout is hidden before the action runs, so any confirmation dialog the action shows
        // is not covered by the flyout.
        card.Click += (_, _) =>
        {
            _layoutFlyout?.Hide();
            action();
        };
        return card;
    }
}

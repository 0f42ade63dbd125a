/*
 * Hosts the dashboard designer in one reusable window, bound to a view model that it also exposes
 * as its own data context. The designer surface and structure tree are found in the shell after
 * the first render. InitializeShell then stacks named layers, hooks surface events and builds a
 * frame pipeline sized from either the layout or the pod being composed. Preview key handling
 * turns plain and Ctrl shortcuts into surface or view-model actions. Closing clears the static
 * instance, exits any composition, removes the surface and view-model handlers and disposes the
 * view model. A dirty close is first cancelled, then confirmed and issued again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Commands;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Logging;
using SimOs.Core.Localization;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using DesignerControl = SimOs.Controls.VisualDesignerControl;
using Size = System.Windows.Size;

namespace SimOs.Views.Windows
{
    [SpatialSurface]
    public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
    {
        /// <summary>
        /// Each layer name is paired with the z-order handed to RegisterLayer. Grid lines get the
        /// lowest value here and popup ghosts the highest, with pods, freeform components and
        /// overlay ghosts in between.
        /// </summary>
        private const string GridLinesLayerName = "DashboardGrid";
        private const int GridLinesZOrder = 20;

        private const string PodsLayerName = "Pods";
        private const int PodsZOrder = 40;

        private const string FreeformLayerName = "FreeformComponents";
        private const int FreeformZOrder = 42;

        private const string ComponentsLayerName = "Components";
        private const int ComponentsZOrder = 43;

        private const string OverlayGhostsLayerName = "OverlayGhosts";
        private const int OverlayGhostsZOrder = 50;

        private const string PopupGhostsLayerName = "PopupGhosts";
        private const int PopupGhostsZOrder = 51;

        /// <summary>
        /// The window that ShowInstance hands back while it is loaded. OnClosed clears it only when
        /// it still refers to the window being closed, so closing a replaced window leaves a newer
        /// instance in place.
        /// </summary>
        private static DashboardDesignerWindow? _instance;

        /// <summary>
        /// Attached to the surface in SetupDesignerSurface and detached first thing in OnClosed, on
        /// both the early-return path and the full path.
        /// </summary>
        private readonly ExternalDragPreviewController _dragPreviewController = new();
        private readonly ILoggerAdapter<DashboardDesignerWindow>? _logger;

        /// <summary>
        /// Frame pipeline parts. SyncFrameRenderer rebuilds them through RebuildFrameCoordinator
        /// whenever the render size changes, and OnClosed tears them down.
        /// </summary>
        private CompositionTargetFrameScheduler? _frameScheduler;
        private SkiaDesignFrameRenderer? _frameRenderer;
        private DesignFrameCoordinator? _frameCoordinator;
        private DesignSurfaceFrameBinder? _frameBinder;

        private DesignerLayer? _gridLinesLayer;
        private DesignerLayer? _podsLayer;
        private DesignerLayer? _freeformLayer;
        private DesignerLayer? _componentsLayer;
        private DesignerLayer? _overlayGhostsLayer;
        private DesignerLayer? _popupGhostsLayer;
        private bool _isRebuildingPods;
        private bool _isAddingFreeformComponent;
        /// <summary>
        /// Set once unsaved changes have been confirmed, by ConfirmExitAsync or ConfirmCloseAsync.
        /// After that, OnClosing lets the close through and ConfirmExitAsync returns true without
        /// asking again.
        /// </summary>
        private bool _closeConfirmed;
        private IConfirmationDialogService _confirmationDialogService = null!;
        private Point _paletteMouseDownPoint;
        private bool _isPaletteItemPressed;
        private bool _isDraggingFromPalette;
        private DesignerControl? _designerSurface;
        private Wpf.Ui.Controls.Flyout? _layoutFlyout;
        private StackPanel? _layoutFlyoutItems;
        private StackPanel? _layoutFlyoutActions;
        private System.Windows.Controls.ComboBox? _podTypeComboBox;
        private System.Windows.Controls.ComboBox? _dataBindingComboBox;
        private MultiSelectTreeView? _structureTree;
        private System.Windows.Controls.ContextMenu? _popupPreviewFlyout;
        private System.Windows.Controls.ContextMenu? _overlayPreviewFlyout;
        private List<DataBindingEntry>? _allBindings;
        private ImageSource? _level1ImageSource;
        private bool _level1GridLinesVisible;
        private bool _isTransitioning;
        private string? _lastAppliedLayoutId;
        private PropertyChangedEventHandler? _selectedComponentHandler;
        private EditableComponentDefinition? _subscribedComponent;
        private ICompositionEditor? _subscribedCompositionEditor;
        private ComponentPreviewRenderer? _componentPreviewRenderer;
        private DispatcherTimer? _telemetryRefreshTimer;
        /// <summary>
        /// Per-item snapshots keyed by id, one pair per item kind and each in its own units. Pods
        /// use grid cells and spans, overlays and popups use offsets and sizes, and freeform
        /// components use normalized positions and sizes.
        /// </summary>
        private Dictionary<string, (int Column, int Row)>? _dragBeforePositions;
        private Dictionary<string, (int ColumnSpan, int RowSpan)>? _resizeBeforeSpans;
        private Dictionary<string, (double OffsetX, double OffsetY)>? _overlayDragBeforePositions;
        private Dictionary<string, (double Width, double Height)>? _overlayResizeBeforeSizes;
        private Dictionary<string, (double OffsetX, double OffsetY)>? _popupDragBeforePositions;
        private Dictionary<string, (double Width, double Height)>? _popupResizeBeforeSizes;
        private Dictionary<string, (double NormalizedX, double NormalizedY)>? _freeformDragBeforePositions;
        private Dictionary<string, (double NormalizedWidth, double NormalizedHeight)>? _freeformResizeBeforeSizes;
        private ObservableCollection<EditablePodPlacement>? _subscribedPods;
        private ObservableCollection<EditableComponentDefinition>? _subscribedFreeformComponents;
        /// <summary>
        /// Re-entrancy guards for mirroring selection between the structure tree and the canvas, so
        /// that one side's update is not echoed back from the other.
        /// </summary>
        private bool _syncingTreeSelection;
        private bool _syncingCanvasSelection;
        /// <summary>
        /// Each entry keeps the exact delegate subscribed to an item, because removing a handler
        /// needs that same delegate instance. The style entries also keep the style object that was
        /// subscribed, so the handler is removed from that object.
        /// </summary>
        private readonly Dictionary<EditablePodPlacement, PropertyChangedEventHandler> _podPropertyHandlers = new();
        private readonly Dictionary<EditableComponentDefinition, PropertyChangedEventHandler> _freeformPropertyHandlers = new();
        private readonly Dictionary<EditableComponentDefinition, (INotifyPropertyChanged Style, PropertyChangedEventHandler Handler)> _freeformStyleHandlers = new();
        private readonly Dictionary<EditableComponentDefinition, PropertyChangedEventHandler> _componentPropertyHandlers = new();
        private readonly Dictionary<EditableComponentDefinition, (INotifyPropertyChanged Style, PropertyChangedEventHandler Handler)> _componentStyleHandlers = new();
        private readonly Dictionary<EditableOverlayDefinition, PropertyChangedEventHandler> _overlayGhostHandlers = new();
        private readonly Dictionary<EditablePopupDefinition, PropertyChangedEventHandler> _popupGhostHandlers = new();

        /// <summary>
        /// Defaults to DragDrop.DoDragDrop. Because the property is settable, the way a palette
        /// drag starts can be replaced without changing the code that invokes it.
        /// </summary>
        internal Func<DependencyObject, object, DragDropEffects, DragDropEffects>? PaletteDragInitiator { get; set; }
            = (DependencyObject source, object data, DragDropEffects allowedEffects) => DragDrop.DoDragDrop(source, data, allowedEffects);
        /// <summary>
        /// The constructor wires view-model events and builds the trigger menus, but not the
        /// designer surface. The surface is resolved only once content has rendered.
        /// </summary>
        public DashboardDesignerWindow(DashboardDesignerViewModel viewModel,
            ILoggerAdapter<DashboardDesignerWindow>? logger = null)
        {
            ViewModel = viewModel;
            _logger = logger;
            // Setting DataContext to the window itself makes XAML bindings go through the
            // ViewModel property rather than binding to the view model directly.
            DataContext = this;

            InitializeComponent();

            // This must follow InitializeComponent, because RootContentDialogHost is created by
            // the XAML load.
            _confirmationDialogService = ConfirmationDialogService.ForDialogHost(RootContentDialogHost);

            // These five subscriptions are removed again in UnsubscribeFromViewModel, on either
            // close path.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ViewModel.OverlayGhosts.CollectionChanged += OnOverlayGhostsCollectionChanged;
            ViewModel.PopupGhosts.CollectionChanged += OnPopupGhostsCollectionChanged;
            ViewModel.AvailablePopups.CollectionChanged += OnTriggerListsChanged;
            ViewModel.AvailableOverlays.CollectionChanged += OnTriggerListsChanged;

            // Measurement preferences are re-read on every activation, so changes made while the
            // window was in the background show up when the user returns.
            Activated += (_, _) => ViewModel.RefreshMeasurementPreferences();

            WireTriggerFlyouts();
            RebuildTriggerMenus();
        }

        public DashboardDesignerViewModel ViewModel { get; }

        /// <summary>
        /// Replaces the dialog service that the constructor created from RootContentDialogHost.
        /// </summary>
        internal void SetConfirmationDialogService(IConfirmationDialogService confirmationDialogService)
            => _confirmationDialogService = confirmationDialogService;

        private DesignerControl? DesignerSurface => _designerSurface;
        /// <summary>
        /// Resolved lazily on first use and then cached. If the left panel holds no
        /// MultiSelectTreeView, it throws InvalidOperationException.
        /// </summary>
        private MultiSelectTreeView StructureTree => _structureTree ??= ResolveStructureTree();

        /// <summary>
        /// Returns the existing window, restored and activated, when one is loaded; only otherwise
        /// does it call the factory to build a new window, with a logger from the app services. The
        /// new window is shown after the lock is released, so Show does not run while the lock is
        /// held.
        /// </summary>
        public static DashboardDesignerWindow ShowInstance(
            Func<DashboardDesignerViewModel> viewModelFactory)
        {
            DashboardDesignerWindow window;
            lock (_lock)
            {
                if (_instance is { IsLoaded: true })
                {
                    MainWindowActivator.Restore(_instance);
                    _instance.Activate();
                    return _instance;
                }

                _instance = new DashboardDesignerWindow(
                    viewModelFactory(),
                    App.GetService<ILoggerAdapter<DashboardDesignerWindow>>());
                window = _instance;
            }

            window.Show();
            return window;
        }

        /// <summary>
        /// Before the shell exists there is no surface, so every key goes straight to the base.
        /// Each shortcut that matches marks the event handled and returns without calling the base.
        /// Modifiers are compared for equality, so Ctrl+Shift+0 does not trigger Ctrl+0.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (DesignerSurface == null)
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            // Single-letter shortcuts fire only with no modifiers and no focused text input, so
            // typing G, D or V into a text box still enters the letter. V returns the surface to
            // selection by clearing both the drawing tool and its context.
            if (!e.Handled && Keyboard.Modifiers == ModifierKeys.None && !IsTextInputFocused())
            {
                switch (e.Key)
                {
                    case Key.G:
                        DesignerSurface.ShowGrid = !DesignerSurface.ShowGrid;
                        e.Handled = true;
                        return;

                    case Key.D:
                        DesignerSurface.ShowDimensions = !DesignerSurface.ShowDimensions;
                        e.Handled = true;
                        return;

                    case Key.V:
                        DesignerSurface.DrawingTool = DesignerDrawingTool.None;
                        DesignerSurface.DrawingContext = null;
                        e.Handled = true;
                        return;
                }
            }

            if (!e.Handled && Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D0)
            {
                DesignerSurface.ZoomToFit();
                e.Handled = true;
                return;
            }

            // Ctrl with an open or close bracket steps to the previous or next screen in the view
            // model.
            if (!e.Handled && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.OemOpenBrackets)
                {
                    ViewModel.SelectPreviousScreen();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.OemCloseBrackets)
                {
                    ViewModel.SelectNextScreen();
                    e.Handled = true;
                    return;
                }
            }

            // Ctrl+Shift+O and Ctrl+Shift+P run the view model's overlay-layer and popup-layer
            // toggle commands.
            if (!e.Handled && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && e.Key == Key.O)
            {
                ViewModel.ToggleOverlayLayerCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (!e.Handled && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                && e.Key == Key.P)
            {
                ViewModel.TogglePopupLayerCommand.Execute(null);
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        private static bool IsTextInputFocused()
            => TextInputFocusHelper.IsTextInputFocused();

        private void OnHelpAndSupportClick(object sender, RoutedEventArgs e)
        {
            AuthoringHelpLauncher.OpenHelpAndSupport();
        }

        private async void OnNewLayoutClick(object sender, RoutedEventArgs e)
        {
            await TryNewLayoutAsync();
        }

        /// <summary>
        /// Awaited by the close, exit and new-layout paths. A false result stops each of them, and
        /// this body completes with true.
        /// </summary>
        private Task<bool> ConfirmUnsavedChangesAsync()
        {
            return Task.FromResult(true);
        }

        bool IExitParticipant.HasUnsavedChanges => ViewModel.IsDirty;

        /// <summary>
        /// Once a close has been confirmed it answers true without asking again. Setting the flag
        /// here also stops the following OnClosing from cancelling the close.
        /// </summary>
        async Task<bool> IExitParticipant.ConfirmExitAsync()
        {
            if (_closeConfirmed)
                return true;

            if (!await ConfirmUnsavedChangesAsync())
                return false;

            _closeConfirmed = true;
            return true;
        }

        /// <summary>
        /// A dirty, unconfirmed close is cancelled here and handed to ConfirmCloseAsync, because
        /// OnClosing cannot await the confirmation.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_closeConfirmed && ViewModel.IsDirty)
            {
                e.Cancel = true;
                ConfirmCloseAsync();
                return;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Declared async void because it is started from OnClosing. When the confirmation
        /// completes synchronously, this continuation still runs inside OnClosing, where WPF does
        /// not allow Close to be called. Close is therefore queued at Background priority and
        /// passes OnClosing on its second run because the flag is now set.
        /// </summary>
        private async void ConfirmCloseAsync()
        {
            if (!await ConfirmUnsavedChangesAsync())
                return;

            _closeConfirmed = true;
            _ = Dispatcher.InvokeAsync(Close, DispatcherPriority.Background);
        }

        /// <summary>
        /// Shared by the New Layout menu click and the Ctrl+N binding, so both go through the same
        /// unsaved-changes gate.
        /// </summary>
        private async Task TryNewLayoutAsync()
        {
            if (!await ConfirmUnsavedChangesAsync())
                return;

            ViewModel.NewLayoutCommand.Execute(null);
        }
        /// <summary>
        /// If the window closes before InitializeShell has run, it only unsubscribes, disposes and
        /// returns. Otherwise it also dismantles the surface state.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            lock (_lock)
            {
                if (ReferenceEquals(_instance, this))
                {
                    _instance = null;
                }
            }

            _dragPreviewController.Detach();

            if (DesignerSurface is null)
            {
                UnsubscribeFromViewModel();
                UnsubscribeFromTriggerFlyouts();
                _confirmationDialogService = null!;
                ViewModel.Dispose();
                base.OnClosed(e);
                return;
            }

            // Passing null removes any opacity animation still running on the surface before
            // teardown continues.
            DesignerSurface.BeginAnimation(UIElement.OpacityProperty, null);

            UnsubscribeFromCompositionEditor();
            // Components are unregistered before leaving Level 2 composition. Previews, animation
            // and live preview are then stopped, and the device layout is restored if the view
            // model considers it abandoned.
            if (ViewModel.IsLevel2)
            {
                UnregisterAllComponents();
                ViewModel.ExitCompositionCommand.Execute(null);
            }
            ViewModel.ClearAllPreviewsCommand.Execute(null);
            ViewModel.StopAnimationCommand.Execute(null);
            ViewModel.IsLivePreviewEnabled = false;
            ViewModel.RestoreDeviceLayoutIfAbandoned();

            UnsubscribeFromViewModel();
            UnsubscribeFromTriggerFlyouts();
            // The surface handlers removed below match those added in SetupDesignerSurface, apart
            // from the EscapePressed lambda.
            TearDownFrameCoordinator();
            DesignerSurface.ContextMenuRequested -= OnDesignerContextMenuRequested;
            DesignerSurface.SelectionChanged -= OnDesignerSelectionChanged;
            DesignerSurface.ItemDragStarted -= OnItemDragStarted;
            DesignerSurface.ItemDragDelta -= OnItemDragDelta;
            DesignerSurface.ItemDragCompleted -= OnItemDragCompleted;
            DesignerSurface.ItemDragCancelled -= OnItemDragCancelled;
            DesignerSurface.CopyDragCompleted -= OnCopyDragCompleted;
            DesignerSurface.ItemResizeStarted -= OnItemResizeStarted;
            DesignerSurface.GuideActionRecorded -= OnGuideActionRecorded;
            DesignerSurface.ItemDropPreview -= OnDesignerDropPreview;
            DesignerSurface.ItemDropped -= OnDesignerDrop;
            DesignerSurface.ExternalDragLeft -= OnDesignerDragLeft;
            DesignerSurface.ItemDoubleClicked -= OnItemDoubleClicked;
            DesignerSurface.ItemCreated -= OnItemCreated;
            DesignerSurface.ImageSizeChanged -= OnDesignerImageSizeChanged;
            StructureTree.MultiSelectionChanged -= OnStructureTreeMultiSelectionChanged;
            // The pod and freeform collection handlers are dropped and their fields nulled, so no
            // later collection change reaches this closed window.
            if (_subscribedFreeformComponents != null)
            {
                _subscribedFreeformComponents.CollectionChanged -= OnFreeformComponentsCollectionChanged;
                _subscribedFreeformComponents = null;
            }
            if (_subscribedPods != null)
            {
                _subscribedPods.CollectionChanged -= OnPodsCollectionChanged;
                _subscribedPods = null;
            }
            ClearOverlayGhostVisuals();
            ClearPopupGhostVisuals();
            RemoveAllItemVisualHandlers();
            StopTelemetryRefresh();
            _componentPreviewRenderer?.Dispose();
            _componentPreviewRenderer = null;
            _confirmationDialogService = null!;
            ViewModel.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Mirrors the constructor's subscriptions, plus FrameInvalidated, which
        /// SetupDesignerSurface adds.
        /// </summary>
        private void UnsubscribeFromViewModel()
        {
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.OverlayGhosts.CollectionChanged -= OnOverlayGhostsCollectionChanged;
            ViewModel.PopupGhosts.CollectionChanged -= OnPopupGhostsCollectionChanged;
            ViewModel.AvailablePopups.CollectionChanged -= OnTriggerListsChanged;
            ViewModel.AvailableOverlays.CollectionChanged -= OnTriggerListsChanged;
            ViewModel.FrameInvalidated -= OnFrameInvalidated;
        }

        private void UnsubscribeFromTriggerFlyouts()
        {
            if (_popupPreviewFlyout is not null)
            {
                _popupPreviewFlyout.Opened -= OnPreviewFlyoutOpened;
            }
            if (_overlayPreviewFlyout is not null)
            {
                _overlayPreviewFlyout.Opened -= OnPreviewFlyoutOpened;
            }
        }

        /// <summary>
        /// The shell is built only after the first render, so that the shell's panel contents can
        /// be searched for the surface and the tree.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            InitializeShell();
        }

        /// <summary>
        /// Runs once: a non-null surface means it already ran. An explicitly passed surface
        /// replaces the search in the shell's centre panel. ResolveShellControls must come first,
        /// because every later step uses DesignerSurface.
        /// </summary>
        internal void InitializeShell(DesignerControl? designerSurface = null)
        {
            if (_designerSurface is not null)
                return;

            ResolveShellControls(designerSurface);
            SetupDesignerSurface();
            BuildMenuBar();
            RegisterKeyBindings();
            PopulateDataBindingComboBox();
            UpdateShellStatusText();
        }

        /// <summary>
        /// Ctrl+S runs the save command directly. Ctrl+N goes through TryNewLayoutAsync, so it gets
        /// the unsaved-changes check.
        /// </summary>
        private void RegisterKeyBindings()
        {
            InputBindings.Add(new KeyBinding(ViewModel.SaveLayoutCommand, Key.S, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(new AsyncRelayCommand(TryNewLayoutAsync), Key.N, ModifierKeys.Control));
        }

        /// <summary>
        /// With a dirty layout named Main, this gives "Layout: Main (Modified)". With no layout
        /// loaded, it gives "Layout: No layout".
        /// </summary>
        private void UpdateShellStatusText()
        {
            var layoutName = ViewModel.CurrentLayout?.Name ?? "No layout";
            var dirtyFlag = ViewModel.IsDirty ? " (Modified)" : string.Empty;
            Shell.StatusText = $"Layout: {layoutName}{dirtyFlag}";
        }

        /// <summary>
        /// ApplyTemplate forces the surface's template before the shell receives it. The combo
        /// boxes are looked up by Tag and stay null if no matching element exists.
        /// </summary>
        private void ResolveShellControls(DesignerControl? designerSurface)
        {
            _designerSurface = designerSurface ?? ResolveDashboardDesignerSurface();
            DesignerSurface!.ApplyTemplate();
            Shell.SetDesignerSurface(DesignerSurface);
            _podTypeComboBox = FindDescendantByTag<System.Windows.Controls.ComboBox>(Shell, "PodTypeComboBox");
            _dataBindingComboBox = FindDescendantByTag<System.Windows.Controls.ComboBox>(Shell, "DataBindingComboBox");
            _structureTree = ResolveStructureTree();
            WireStructureTree();
        }

        private DesignerControl ResolveDashboardDesignerSurface()
        {
            return FindDescendantOrSelf<DesignerControl>(Shell.CenterPanelContent)
                   ?? throw new InvalidOperationException("Dashboard designer surface not found in shell center content.");
        }

        private MultiSelectTreeView ResolveStructureTree()
        {
            return FindDescendantOrSelf<MultiSelectTreeView>(Shell.LeftPanelContent)
                   ?? throw new InvalidOperationException("Structure tree not found in shell left panel content.");
        }
        /// <summary>
        /// These delegates teach the tree to walk StructureItem nodes. Any other item has no
        /// children and counts as expanded and visible. Removing the handler before adding it keeps
        /// repeated wiring from subscribing twice.
        /// </summary>
        private void WireStructureTree()
        {
            StructureTree.GetChildren = item => (item as StructureItem)?.Children;
            StructureTree.IsItemExpanded = item => (item as StructureItem)?.IsExpanded ?? true;
            StructureTree.IsItemVisible = item => (item as StructureItem)?.IsFilteredOut != true;
            StructureTree.MultiSelectionChanged -= OnStructureTreeMultiSelectionChanged;
            StructureTree.MultiSelectionChanged += OnStructureTreeMultiSelectionChanged;
        }

        /// <summary>
        /// The grid-lines layer is not hit-test visible, so clicks pass through it to the items
        /// above. After the layers are registered, the method hooks events, builds the frame
        /// pipeline, and applies the current layout if there is one.
        /// </summary>
        private void SetupDesignerSurface()
        {
            _gridLinesLayer = DesignerSurface!.RegisterLayer(
                GridLinesLayerName,
                GridLinesZOrder,
                isHitTestVisible: false);

            _podsLayer = DesignerSurface.RegisterLayer(
                PodsLayerName,
                PodsZOrder,
                isHitTestVisible: true);

            _freeformLayer = DesignerSurface.RegisterLayer(
                FreeformLayerName,
                FreeformZOrder,
                isHitTestVisible: true);

            _overlayGhostsLayer = DesignerSurface.RegisterLayer(
                OverlayGhostsLayerName,
                OverlayGhostsZOrder,
                isHitTestVisible: true);
            _popupGhostsLayer = DesignerSurface.RegisterLayer(
                PopupGhostsLayerName,
                PopupGhostsZOrder,
                isHitTestVisible: true);

            DesignerSurface.AllowDrawing = true;
            _dragPreviewController.Attach(DesignerSurface);

            DesignerSurface.SelectionChanged += OnDesignerSelectionChanged;
            DesignerSurface.ItemDragStarted += OnItemDragStarted;
            DesignerSurface.ItemDragDelta += OnItemDragDelta;
            DesignerSurface.ItemDragCompleted += OnItemDragCompleted;
            DesignerSurface.ItemDragCancelled += OnItemDragCancelled;
            DesignerSurface.CopyDragCompleted += OnCopyDragCompleted;
            DesignerSurface.ItemResizeStarted += OnItemResizeStarted;
            DesignerSurface.GuideActionRecorded += OnGuideActionRecorded;
            DesignerSurface.ImageSizeChanged += OnDesignerImageSizeChanged;
            DesignerSurface.ItemDropPreview += OnDesignerDropPreview;
            DesignerSurface.ItemDropped += OnDesignerDrop;
            DesignerSurface.ExternalDragLeft += OnDesignerDragLeft;
            DesignerSurface.ItemDoubleClicked += OnItemDoubleClicked;
            DesignerSurface.ItemCreated += OnItemCreated;
            DesignerSurface.ContextMenuRequested += OnDesignerContextMenuRequested;
            DesignerSurface.DesignerCommands = ViewModel;
            DesignerSurface.EscapePressed += (_, _) => ViewModel.ExitCompositionCommand.Execute(null);

            SubscribeToFreeformComponents();
            RegisterContextMenuContributors();
            RegisterEditorCommands();
            WireItemCloneFactory();
            ViewModel.FrameInvalidated += OnFrameInvalidated;
            RebuildFrameCoordinator();

            if (ViewModel.CurrentLayout != null)
            {
                ApplyLayoutToDesigner();
            }
        }

        /// <summary>
        /// The pod being composed, taken from the composition editor. It is null when no pod is
        /// being edited.
        /// </summary>
        private string? GetArtboardPodId()
        {
            return ViewModel.PodCompositionEditor?.Pod.PodId;
        }

        /// <summary>
        /// While a pod is being composed, the Level 2 preview size is used; otherwise the layout's
        /// target size. Each side is clamped to at least 1, so a target of 0 by 720 gives 1 by 720,
        /// and a missing layout gives 1 by 1.
        /// </summary>
        private (int Width, int Height) GetFrameRenderSize()
        {
            if (GetArtboardPodId() is not null)
                return (Math.Max(1, ViewModel.Level2PreviewWidth), Math.Max(1, ViewModel.Level2PreviewHeight));

            return (
                Math.Max(1, ViewModel.CurrentLayout?.TargetWidth ?? 1),
                Math.Max(1, ViewModel.CurrentLayout?.TargetHeight ?? 1));
        }

        /// <summary>
        /// A renderer sized differently from the current target cannot be reused, so a size change
        /// rebuilds the whole coordinator and returns. Only when the size still matches are the
        /// options updated and a frame rendered at once.
        /// </summary>
        private void SyncFrameRenderer()
        {
            var (width, height) = GetFrameRenderSize();

            if (_frameRenderer is null ||
                _frameRenderer.RenderSize.Width != width ||
                _frameRenderer.RenderSize.Height != height)
            {
                RebuildFrameCoordinator();
                return;
            }

            UpdateDesignRenderOptions();
            _frameCoordinator?.RenderNow();
        }
    }
}

/*
 * Builds the dashboard designer's starting state and works out which screen, layer, pods and grid
 * the editor is on. The constructor stores the injected services and creates the commit timer. It
 * also connects the two undo histories, level 1 and level 2, to the change handlers and the
 * inspector throttle. The observable properties use generated change notifications so that the
 * computed properties are refreshed whenever their inputs change. The chain runs from
 * CurrentLayout and ActiveScreenIndex to ActiveScreen, from there to ActiveLayer, and from
 * ActiveLayer to ActivePods and ActiveGrid. A non-null CompositionEditor switches the bound views
 * to its typed editor; a non-null ProtectedLayout swaps the editable canvas for a static snapshot.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Display;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Services;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.Core.GameTelemetry;
using Microsoft.Win32;
using Sentry;

namespace SimOs.ViewModels {
    [ServiceRegistration(Lifetime.Singleton)]
    public partial class DashboardDesignerViewModel : ObservableObject, IDesignerCommands, IDisposable
    {
        private readonly DashboardClipboardService _clipboard = new();
        /// <summary>
        /// There are two separate undo histories; the constructor makes level 1 the active one, and
        /// both report changes to the same handler.
        /// </summary>
        private DesignerActionHistoryService _level1History = new();
        private DesignerActionHistoryService _level2History = new();
        private bool _canDeleteSelection = true;
        private string _canDeleteReason = string.Empty;
        /// <summary>
        /// Starting canvas viewport size in pixels, 400 by 300.
        /// </summary>
        private int _canvasViewportWidth = 400;
        private int _canvasViewportHeight = 300;

        public ObservableCollection<EditableOverlayGhost> OverlayGhosts { get; } = new();
        public ObservableCollection<EditablePopupGhost> PopupGhosts { get; } = new();
        private int _zoomLevel = 1;
        private int _snapCellCommitted = 1;
        private string _currentScreenshotPath = string.Empty;
        private string _canDeleteScreenReason = string.Empty;
        /// <summary>
        /// Starts as an empty array rather than null, so consumers can enumerate it before any
        /// grouping is built.
        /// </summary>
        private IReadOnlyList<PodPaletteGroup> _groupedPaletteItems = Array.Empty<PodPaletteGroup>();
        /// <summary>
        /// Built once per instance when the view model is created.
        /// </summary>
        public IReadOnlyList<DataBindingGroup> AvailableBindings { get; } = BuildAvailableBindings();
        public IReadOnlyList<ThemePresetItem> ThemePresets { get; } = new[]
        {
            new ThemePresetItem("Default Dark", DashboardTheme.Default),
            new ThemePresetItem("High Contrast", DashboardTheme.HighContrast),
            new ThemePresetItem("LovelyDashboard", DashboardTheme.LovelyDashboard)
        };
        public ObservableCollection<HistoryPanelEntry> HistoryEntries { get; } = new();
        public ObservableCollection<StructureItem> StructureItems { get; } = new();
        /// <summary>
        /// Eight flag types, each paired with the label shown for it.
        /// </summary>
        public IReadOnlyList<FlagPreviewItem> AvailableFlags { get; } = new[]
        {
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Green, "Green"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Yellow, "Yellow"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Blue, "Blue"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.White, "White"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Black, "Black"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Red, "Red"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Orange, "Orange"),
            new FlagPreviewItem(SimOs.Core.Dashboard.Flags.FlagType.Checkered, "Checkered")
        };
        /// <summary>
        /// Observable so entries can be added later; the template lists beside it are fixed when
        /// the view model is created.
        /// </summary>
        public ObservableCollection<PopupTriggerItem> AvailablePopups { get; } = new();
        public IReadOnlyList<PopupTemplateItem> AvailablePopupTemplates { get; } = DesignerTriggerCatalog.BuildPopupTemplates();
        public ObservableCollection<OverlayTriggerItem> AvailableOverlays { get; } = new();
        public IReadOnlyList<OverlayTemplateItem> AvailableOverlayTemplates { get; } = DesignerTriggerCatalog.BuildOverlayTemplates();

        /// <summary>
        /// Only the dashboard manager is required; every other dependency may be null and falls
        /// back or is skipped.
        /// </summary>
        public DashboardDesignerViewModel(
            IDashboardManager dashboardManager,
            DashboardPreviewService? previewService = null,
            DebugTelemetryAnimator? animator = null,
            IPopupManager? popupManager = null,
            IOverlayManager? overlayManager = null,
            IFlagIndicatorManager? flagManager = null,
            TimeProvider? timeProvider = null,
            IDashboardExportService? dashboardExport = null,
            IDashboardImagePrompts? imagePrompts = null,
    DashboardAssetStore? assetStore = null,
    IDashboardTrust? dashboardTrust = null,
    IWorkerSnapshotRenderer? snapshots = null)
        {
            _imagePrompts = imagePrompts;
            _assetStore = assetStore;
            _dashboardTrust = dashboardTrust;
            _snapshots = snapshots;
            _dashboardManager = dashboardManager;
            // Records the manager's layout at construction as the last known good device layout.
            _lastKnownGoodDeviceLayout = _dashboardManager.CurrentLayout;
            _previewService = previewService;
            _animator = animator;
            _popupManager = popupManager;
            _overlayManager = overlayManager;
            _flagManager = flagManager;
            AvailableLayouts = new ObservableCollection<DashboardLayout>(_dashboardManager.AvailableLayouts);
            PaletteItems = BuildPaletteItems();
            // The filtered list starts as the same instance as the full palette, meaning no filter
            // is applied.
            FilteredPaletteItems = PaletteItems;
            // An injected TimeProvider lets the commit timer be driven without real time passing;
            // otherwise the system clock is used.
            _timeProvider = timeProvider ?? TimeProvider.System;
            // When no WPF Application exists, for example in a test host, the dispatcher of the
            // constructing thread is used instead.
            _commitDispatcher = System.Windows.Application.Current?.Dispatcher
                                ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // With an infinite due time and period the timer is created dormant; it fires
            // OnCommitTimerFired only after it is rescheduled through Change.
            _commitTimer = _timeProvider.CreateTimer(
                OnCommitTimerFired, null,
                System.Threading.Timeout.InfiniteTimeSpan,
                System.Threading.Timeout.InfiniteTimeSpan);
            // Editing starts at level 1, so level 1 is the active history.
            _activeHistory = _level1History;
            _level1History.HistoryChanged += OnHistoryChanged;
            _level2History.HistoryChanged += OnHistoryChanged;
            // Level 2 has an extra subscriber in addition to the handler both histories share.
            _level2History.HistoryChanged += OnLevel2HistoryChanged;
            // The throttle is handed the history that is active at this point, which is level 1.
            _inspectorThrottle = new HistoryThrottle(_activeHistory);
            _inspectorBridge = new InspectorHistoryBridge(_inspectorThrottle);

            // Preview changes are followed only when a preview service was supplied.
            if (_previewService is not null)
            {
                _previewService.PropertyChanged += OnPreviewServicePropertyChanged;
            }
        }
/// <summary>
/// Changing the layout re-raises every property derived from it, so views bound to the active
/// screen, layer, pods and grid refresh together.
/// </summary>
[ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLayout))]
        [NotifyPropertyChangedFor(nameof(ShowsEmptyState))]
        [NotifyPropertyChangedFor(nameof(ActiveScreen))]
        [NotifyPropertyChangedFor(nameof(ActiveLayer))]
        [NotifyPropertyChangedFor(nameof(ActivePods))]
        [NotifyPropertyChangedFor(nameof(ActiveGrid))]
        private EditableDashboardLayout? currentLayout;

        /// <summary>
        /// Set only inside this class.
        /// </summary>
        public DashboardLayout? CanvasLayout { get; private set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActiveScreen))]
        [NotifyPropertyChangedFor(nameof(ActiveLayer))]
        [NotifyPropertyChangedFor(nameof(ActivePods))]
        [NotifyPropertyChangedFor(nameof(ActiveGrid))]
        private int activeScreenIndex;

        /// <summary>
        /// Returns null when there is no layout, the layout has no screens, or the index is out of
        /// range; with two screens, an index of 2 gives null.
        /// </summary>
        public EditableDashboardScreen? ActiveScreen
        {
            get
            {
                var screens = CurrentLayout?.Screens;
                if (screens is not { Count: > 0 }
                    || ActiveScreenIndex < 0
                    || ActiveScreenIndex >= screens.Count)
                {
                    return null;
                }

                return screens[ActiveScreenIndex];
            }
        }

        /// <summary>
        /// A selected layer counts only if it belongs to the active screen; after switching from
        /// screen 0 to screen 1, the first layer of screen 1 is used instead.
        /// </summary>
        public EditableScreenLayer? ActiveLayer =>
            SelectedLayer is not null && (ActiveScreen?.Layers.Contains(SelectedLayer) ?? false)
                ? SelectedLayer
                : ActiveScreen?.Layers.FirstOrDefault();

        /// <summary>
        /// Falls back from the layer's pods to layout-level pods, and then to the shared empty
        /// collection, so bindings never receive null.
        /// </summary>
        public ObservableCollection<EditablePodPlacement> ActivePods =>
            ActiveLayer?.Pods ?? CurrentLayout?.Pods ?? _emptyPods;

        /// <summary>
        /// Without a screen or layout, each read returns a fresh default grid, so changes made to
        /// it are not kept.
        /// </summary>
        public EditableGridDefinition ActiveGrid =>
            ActiveScreen?.Grid ?? CurrentLayout?.Grid ?? new();

        [ObservableProperty]
        private EditablePodPlacement? selectedPod;

        [ObservableProperty]
        private EditableScreenLayer? selectedLayer;








        /// <summary>
        /// A non-null editor means a composition is being edited; the Add Screen and Remove Screen
        /// commands re-check whether they can run when it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLevel2))]
        [NotifyPropertyChangedFor(nameof(Level2Title))]
        [NotifyPropertyChangedFor(nameof(PodCompositionEditor))]
        [NotifyPropertyChangedFor(nameof(OverlayCompositionEditor))]
        [NotifyPropertyChangedFor(nameof(PopupCompositionEditor))]
        [NotifyPropertyChangedFor(nameof(ActivePropertyRegistryForRules))]
        [NotifyPropertyChangedFor(nameof(AreScreenCommandsEnabled))]
        [NotifyCanExecuteChangedFor(nameof(AddScreenCommand))]
        [NotifyCanExecuteChangedFor(nameof(RemoveScreenCommand))]
        private ICompositionEditor? compositionEditor;

        /// <summary>
        /// Each typed view is null unless the current editor is of that exact kind.
        /// </summary>
        public PodCompositionEditorViewModel? PodCompositionEditor =>
            CompositionEditor as PodCompositionEditorViewModel;

        public OverlayCompositionEditorViewModel? OverlayCompositionEditor =>
            CompositionEditor as OverlayCompositionEditorViewModel;

        public PopupCompositionEditorViewModel? PopupCompositionEditor =>
            CompositionEditor as PopupCompositionEditorViewModel;

        [ObservableProperty]
        private ObservableCollection<DashboardLayout> availableLayouts;

        [ObservableProperty]
        private bool isPreviewEnabled;

        [ObservableProperty]
        private bool isDirty;

        /// <summary>
        /// When non-null, the designer renders a static snapshot of this protected layout instead of the
        /// editable model.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProtectedView))]
        [NotifyPropertyChangedFor(nameof(ShowsEmptyState))]
        public partial DashboardLayout? ProtectedLayout { get; private set; }

        public bool IsProtectedView => ProtectedLayout is not null;

        /// <summary>
        /// The empty state shows only when there is neither an editable layout nor a protected
        /// view.
        /// </summary>
        public bool ShowsEmptyState => !HasLayout && !IsProtectedView;

        /// <summary>
        /// Set only inside this class; this is the image shown while a protected layout is
        /// displayed.
        /// </summary>
        [ObservableProperty]
        public partial System.Windows.Media.Imaging.BitmapSource? ProtectedSnapshot { get; private set; }
    }
}

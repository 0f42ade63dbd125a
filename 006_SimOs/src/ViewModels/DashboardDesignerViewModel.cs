/*
 * Holds the designer view model's injected services and editing state, and supplies the property
 * registries that its rules and bindings draw on. Each registry is built on first read through a
 * ??= on its nullable backing field and reused on later reads. The plain registry takes only
 * telemetry metadata. The pod, overlay and popup registries share one builder that concatenates
 * telemetry, controller, device, car and UltraLink metadata and then appends entries for their own
 * scope. The registry handed out for rules follows the runtime type of the current composition
 * editor, falling back to the pod one, while measurement preferences come from the dashboard
 * manager only when it is the concrete DashboardManager, with default returned otherwise and a
 * refresh method that re-raises the change notification so listeners read the value again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MessagePack;
using SimOs.Core;
using SimOs.Core.Display.RenderWorker;
using SimOs.Services.Sharing;
using SimOs.Core.Display;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Services;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.GameTelemetry;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Models;
using PropertyMetadata = SimOs.Core.Dashboard.Data.PropertyMetadata;




namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DashboardDesignerViewModel : ObservableObject, IDesignerCommands, IDisposable
{
    private const int CommitDebounceMs = 150;

    public const string PodTypeDragFormat = "DashboardDesigner.PodType";

    private readonly IDashboardManager _dashboardManager;
    private readonly DashboardPreviewService _previewService;
    /// <summary>
    /// These four fields are caches for the registry properties below: each stays null until its
    /// property is first read, then holds the built registry.
    /// </summary>
    private PropertyRegistry? _propertyRegistry;
    private PropertyRegistry? _podPropertyRegistry;
    private PropertyRegistry? _overlayPropertyRegistry;
    private PropertyRegistry? _popupPropertyRegistry;
    private readonly DebugTelemetryAnimator _animator;
    private readonly IPopupManager _popupManager;
    private readonly IOverlayManager _overlayManager;
    private readonly IFlagIndicatorManager _flagManager;
    private readonly IDashboardImagePrompts _imagePrompts;
    private readonly DashboardAssetStore _assetStore;
    private readonly IDashboardTrust _dashboardTrust;
    private readonly IWorkerSnapshotRenderer _snapshots;
    private readonly TimeProvider _timeProvider;
    private readonly Dispatcher _commitDispatcher;
    private readonly ITimer _commitTimer;
    private DashboardLayout? _lastKnownGoodDeviceLayout;
    private bool _hasSentUnsavedLayout;
    private DesignerActionHistoryService? _activeHistory;
    private string? _pendingCommitLabel;
    private bool _isCommitPending;
    private InspectorHistoryBridge? _inspectorBridge;
    private HistoryThrottle? _inspectorThrottle;
    private bool _suppressLevel2HistoryMarkDirty;
    private bool _isLoadingLayout;
    private CancellationTokenSource? _protectedSnapshotCancellation;
    private EditableGridDefinition? _trackedActiveGrid;
    private EditableDashboardLayout? _triggerSourceLayout;
    private DimensionDisplayMode _dimensionDisplayMode;
    private INotifyPropertyChanged? _themeForContrast;
    private INotifyPropertyChanged? _selectedComponentStyleForContrast;
    private bool _suppressStructureSync;
    private object? _lastLevel2Target;
    private DashboardLayoutSnapshotAction? _pendingSnapshotAction;
    private EditableComponentDefinition? _trackedLevel2Component;
    private EditableDashboardLayout? _editableLayout;
    private int _selectedScreenIndex;
    private EditablePodPlacement? _selectedPod;
    private EditableScreenLayer? _selectedLayer;
    private EditableComponentDefinition? _selectedComponent;
    private ICompositionEditor? _activeCompositionEditor;
    private ObservableCollection<DashboardLayout>? _availableLayouts;
    private bool _isStructureViewActive;
    private bool _hasUnsavedChanges;
    private DashboardLayout? _selectedLayout;
    private BitmapSource? _layoutThumbnail;
    private bool _isAnimating;
    private bool _isLeftPanelExpanded;
    private InspectorMode _inspectorMode;
    private bool _showDirtyRegions;
    private DirtyOverlayMode _dirtyOverlayMode;
    private WriteableBitmap? _previewBitmap;
    private ScreenConfiguration? _screenConfiguration;
    private bool _isPopupLayerVisible;
    private EditablePopupPreview? _popupPreview;
    private EditableOverlayPreview? _overlayPreview;
    private bool _isOverlayGhostVisible;
    private EditableOverlayGhost? _overlayGhost;
    private bool _isPopupGhostVisible;
    private EditablePopupGhost? _popupGhost;
    private bool _isBusy;
    private string? _statusMessage;

    public DashboardPreviewService PreviewService => _previewService;

    /// <summary>
    /// Uses only the metadata list, the second element of the tuple from
    /// TelemetryPropertyProvider.Create, so unlike PodPropertyRegistry this registry has no
    /// controller, device, car or UltraLink entries.
    /// </summary>
    public PropertyRegistry PropertyRegistry => _propertyRegistry ??= PropertyRegistry.Build(TelemetryPropertyProvider.Create().Item2);

    /// <summary>
    /// PropertyRegistry for pod-level selection: telemetry, controller, device, car and
    /// UltraLink properties. Lazily built once.
    /// </summary>
    public PropertyRegistry PodPropertyRegistry => _podPropertyRegistry ??= BuildCombinedPropertyRegistry([]);

    /// <summary>
    /// PropertyRegistry for overlay-level selection: the pod properties followed by the
    /// overlay-specific ones.
    /// </summary>
    public PropertyRegistry OverlayPropertyRegistry => _overlayPropertyRegistry ??= BuildCombinedPropertyRegistry(OverlayPropertyProvider.GetPropertyDefinitions());

    /// <summary>
    /// PropertyRegistry for popup-level selection: the pod properties followed by the
    /// popup-specific ones.
    /// </summary>
    public PropertyRegistry PopupPropertyRegistry => _popupPropertyRegistry ??= BuildCombinedPropertyRegistry(PopupPropertyProvider.GetPropertyDefinitions());

    /// <summary>
    /// The registry matching the active composition editor: overlay, popup, or pod otherwise.
    /// </summary>
    public PropertyRegistry ActivePropertyRegistryForRules => CompositionEditor switch
    {
        OverlayCompositionEditorViewModel => OverlayPropertyRegistry,
        PopupCompositionEditorViewModel => PopupPropertyRegistry,
        _ => PodPropertyRegistry,
    };

    /// <summary>
    /// Build a PropertyRegistry from telemetry, controller, device, car and UltraLink
    /// metadata, followed by the scope-specific metadata.
    /// </summary>
    private static PropertyRegistry BuildCombinedPropertyRegistry(IReadOnlyList<PropertyMetadata> contextProps)
    {
        // Runs once on the first read of each scoped registry, so the five shared providers are
        // queried separately for pod, overlay and popup, and each registry is built from its own
        // list.
        var (telemetryProvider, telemetryProps) = TelemetryPropertyProvider.Create();
        var controllerProps = ControllerPropertyProvider.GetPropertyDefinitions();
        var deviceProps = DevicePropertyProvider.GetPropertyDefinitions();
        var carProps = CarPropertyProvider.GetPropertyDefinitions();
        var ultraLinkProps = UltraLinkPropertyProvider.GetPropertyDefinitions();
        // Capacity is the sum of all six counts, so the list is filled without regrowing; for
        // example, 40, 8, 6, 5 and 3 shared entries plus 4 scope entries give a capacity of 66.
        var all = new List<PropertyMetadata>(telemetryProps.Count + controllerProps.Count + deviceProps.Count + carProps.Count + ultraLinkProps.Count + contextProps.Count);
        // The order of the appends sets the entry order passed to Build: telemetry first, then
        // controller, device, car and UltraLink.
        all.AddRange(telemetryProps);
        all.AddRange(controllerProps);
        all.AddRange(deviceProps);
        all.AddRange(carProps);
        all.AddRange(ultraLinkProps);
        // Scope entries always come last; the pod registry passes an empty collection here, so it
        // holds only the five shared sets.
        all.AddRange(contextProps);
        // Build receives the whole combined list at once, so any handling of names that occur in
        // more than one set is left to PropertyRegistry.
        return PropertyRegistry.Build(all);
    }

    /// <summary>Current measurement preferences for measured pod rendering.</summary>
    public MeasurementPreferences MeasurementPreferences => (_dashboardManager as DashboardManager)?.GetMeasurementPreferences() ?? default;

    /// <summary>
    /// Raise <see cref="ObservableObject.PropertyChanged"/> for
    /// <see cref="MeasurementPreferences"/> so bindings refresh after a settings change.
    /// </summary>
    public void RefreshMeasurementPreferences() => OnPropertyChanged(nameof(MeasurementPreferences));
}

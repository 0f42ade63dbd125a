/*
 * Draws a device image with one overlay per visible region on a canvas and optional LED dots on a
 * second canvas. It keeps three things in step: a bindable selection collection, the overlays'
 * selected flags and the active visualizer mode. A region map or settings change rebuilds the
 * overlays, then prunes the selection to regions still visible and reapplies colour, opacity and
 * interactivity from the mode. Every selection write goes through SetSelectedRegions, which marks
 * its own collection edits so the CollectionChanged handler skips them, then updates overlays and
 * notifies the mode and listeners. Mode state changes bump a version counter; a change raised off
 * the UI thread queues a single dispatcher drain, which repeats until the applied version catches
 * up. Loaded and Unloaded attach and detach the mode and collection handlers, so an unloaded
 * control stops reacting.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Visualizer.Modes;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;

namespace SimOs.Controls;

/// <summary>
/// WPF control for visualizing device images with interactive region overlays.
/// Supports mode-based behavior via IVisualizerMode and DeviceRegionMap configuration.
/// </summary>
[TemplatePart(Name = PartImageContainer, Type = typeof(Grid))]
[TemplatePart(Name = PartDeviceImage, Type = typeof(Image))]
[TemplatePart(Name = PartRegionCanvas, Type = typeof(Canvas))]
[TemplatePart(Name = PartLedDotCanvas, Type = typeof(Canvas))]
[Core.Localization.SpatialSurface]
public class DeviceVisualizerControl : Control
{
    // Template part names
    private const string PartImageContainer = "PART_ImageContainer";
    private const string PartDeviceImage = "PART_DeviceImage";
    private const string PartRegionCanvas = "PART_RegionCanvas";
    private const string PartLedDotCanvas = "PART_LedDotCanvas";

    // Dependency properties
    public static readonly DependencyProperty DeviceRegionMapProperty =
        DependencyProperty.Register(
            nameof(DeviceRegionMap),
            typeof(DeviceRegionMap),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(null, OnDeviceRegionMapChanged));

    /// <summary>
    /// Its change callback unhooks the old mode's state event and hooks the new one, but only while
    /// the control is loaded or has never been loaded or unloaded.
    /// </summary>
    public static readonly DependencyProperty VisualizerModeProperty =
        DependencyProperty.Register(
            nameof(VisualizerMode),
            typeof(IVisualizerMode),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(null, OnVisualizerModeChanged));

    /// <summary>
    /// Its change callback rebuilds every overlay, because these settings decide region visibility.
    /// </summary>
    public static readonly DependencyProperty DeviceSettingsProperty =
        DependencyProperty.Register(
            nameof(DeviceSettings),
            typeof(DeviceSettings),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(null, OnDeviceSettingsChanged));

    /// <summary>
    /// Two-way by default; assigning a new collection moves the CollectionChanged subscription from
    /// the old instance to the new one.
    /// </summary>
    public static readonly DependencyProperty SelectedRegionsProperty =
        DependencyProperty.Register(
            nameof(SelectedRegions),
            typeof(ObservableCollection<DeviceRegion>),
            typeof(DeviceVisualizerControl),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedRegionsChanged));

    /// <summary>
    /// Defaults to true; when false, SelectRegion replaces the selection and Ctrl-clicks act like
    /// plain clicks.
    /// </summary>
    public static readonly DependencyProperty AllowMultiSelectProperty =
        DependencyProperty.Register(
            nameof(AllowMultiSelect),
            typeof(bool),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Changes are pushed straight onto existing overlays without a rebuild; encoder ring zone
    /// overlays are not in _overlays and always keep labels off.
    /// </summary>
    public static readonly DependencyProperty ShowLabelsProperty =
        DependencyProperty.Register(
            nameof(ShowLabels),
            typeof(bool),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(default(bool), OnShowLabelsChanged));

    /// <summary>
    /// Toggling it redraws the LED dot canvas and collapses it when false.
    /// </summary>
    public static readonly DependencyProperty ShowLedDotsProperty =
        DependencyProperty.Register(
            nameof(ShowLedDots),
            typeof(bool),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(default(bool), OnShowLedDotsChanged));

    /// <summary>
    /// Replacing the list redraws every dot; edits inside an existing list are not observed.
    /// </summary>
    public static readonly DependencyProperty LedDotPositionsProperty =
        DependencyProperty.Register(
            nameof(LedDotPositions),
            typeof(IReadOnlyList<LedDotDisplayInfo>),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(null, OnLedDotPositionsChanged));

    /// <summary>
    /// Set by LoadDeviceImage through SetCurrentValue, so a binding placed on it by the template
    /// stays in place.
    /// </summary>
    public static readonly DependencyProperty DeviceImageSourceProperty =
        DependencyProperty.Register(
            nameof(DeviceImageSource),
            typeof(Media.ImageSource),
            typeof(DeviceVisualizerControl),
            new PropertyMetadata(null));

    // Routed events
    public static readonly RoutedEvent RegionClickedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(RegionClicked),
            RoutingStrategy.Bubble,
            typeof(EventHandler<RegionClickedEventArgs>),
            typeof(DeviceVisualizerControl));

    /// <summary>
    /// Raised by NotifyModeOfSelectionChange after selection writes made with events, and after
    /// external edits to the collection.
    /// </summary>
    public static readonly RoutedEvent SelectionChangedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(SelectionChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(DeviceVisualizerControl));

    // Private fields
    private readonly Dictionary<string, RegionOverlay> _overlays = new();
    /// <summary>
    /// Maps an encoder ring hub's region id to its layout, so a hub click selects the whole ring
    /// and the hub overlay shows as selected only when all its segments are.
    /// </summary>
    private readonly Dictionary<string, EncoderRingLayout> _ringLayoutsByHubId = new(StringComparer.Ordinal);
    /// <summary>
    /// Faint ring background overlays are kept apart from _overlays so they get resized but are
    /// never selected, recoloured or wired for clicks.
    /// </summary>
    private readonly List<RegionOverlay> _zoneOverlays = new();

    // Encoder ring zones are rendered at fixed opacity.
    private const double EncoderRingZoneOpacity = 0.12;
    /// <summary>
    /// True while SetSelectedRegions rewrites the collection, so the Clear/Add notifications it
    /// causes don't re-enter SynchronizeSelectionFromCollection.
    /// </summary>
    private bool _isSynchronizingSelection;
    /// <summary>
    /// Holds 0 or 1; it ensures at most one DrainModeRefresh is waiting on the dispatcher at a
    /// time.
    /// </summary>
    private int _refreshPending;
    /// <summary>
    /// Incremented for each mode state change, possibly from a non-UI thread, so it is read and
    /// written through Volatile/Interlocked.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// The version read at the start of the last completed RefreshFromMode; the drain skips work
    /// when it equals _refreshVersion.
    /// </summary>
    private int _lastAppliedRefreshVersion;
    /// <summary>
    /// Becomes true on the first Loaded or Unloaded. Before that, handlers behave as if attached,
    /// so a control configured before loading still tracks its mode.
    /// </summary>
    private bool _lifecycleStarted;
    /// <summary>
    /// True between Loaded and Unloaded; the test "_lifecycleStarted &amp;&amp;
    /// !_lifecycleAttached" means currently unloaded.
    /// </summary>
    private bool _lifecycleAttached;

    /// <summary>
    /// The collection instance that currently carries the CollectionChanged handler, kept so the
    /// handler can be removed from exactly that instance.
    /// </summary>
    private ObservableCollection<DeviceRegion>? _observedSelectedRegions;

    /// <summary>
    /// Actual rendered size of the image part, zero until its first SizeChanged; overlays and LED
    /// dots are placed in these units.
    /// </summary>
    private double _currentImageHeight;
    private double _currentImageWidth;
    private Image? _deviceImage;
    private Grid? _imageContainer;

    private Canvas? _regionCanvas;
    private Canvas? _ledDotCanvas;

    static DeviceVisualizerControl()
    {
        // Points the default style key at this type so the control's template is taken from its
        // theme style.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(DeviceVisualizerControl),
            new FrameworkPropertyMetadata(typeof(DeviceVisualizerControl)));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceVisualizerControl"/> class.
    /// </summary>
    public DeviceVisualizerControl()
    {
        // Assigning the property runs OnSelectedRegionsChanged, which already subscribes to the
        // new collection.
        SelectedRegions = new ObservableCollection<DeviceRegion>();
        // ObserveSelectedRegions returns early for the instance it already watches, so only one
        // subscription results.
        ObserveSelectedRegions(SelectedRegions);
        // Loaded/Unloaded toggle whether mode events and collection edits are acted on.
        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
    }

    /// <summary>
    /// The device region map defining the device image and all interactive regions.
    /// </summary>
    public DeviceRegionMap? DeviceRegionMap
    {
        get => (DeviceRegionMap?)GetValue(DeviceRegionMapProperty);
        set => SetValue(DeviceRegionMapProperty, value);
    }

    /// <summary>
    /// The mode strategy controlling visualizer behavior, appearance, and interactions.
    /// </summary>
    public IVisualizerMode? VisualizerMode
    {
        get => (IVisualizerMode?)GetValue(VisualizerModeProperty);
        set => SetValue(VisualizerModeProperty, value);
    }

    /// <summary>
    /// Passed to RegionVisibilityEvaluator to decide which regions get overlays and which count as
    /// visible for selection.
    /// </summary>
    public DeviceSettings? DeviceSettings
    {
        get => (DeviceSettings?)GetValue(DeviceSettingsProperty);
        set => SetValue(DeviceSettingsProperty, value);
    }

    /// <summary>
    /// Observable collection of currently selected regions (TwoWay bindable).
    /// </summary>
    public ObservableCollection<DeviceRegion>? SelectedRegions
    {
        get => (ObservableCollection<DeviceRegion>?)GetValue(SelectedRegionsProperty);
        set => SetValue(SelectedRegionsProperty, value);
    }

    /// <summary>
    /// Whether multiple regions can be selected simultaneously.
    /// </summary>
    public bool AllowMultiSelect
    {
        get => (bool)GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    /// <summary>
    /// Whether to display region labels.
    /// </summary>
    public bool ShowLabels
    {
        get => (bool)GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    /// <summary>
    /// Whether to display individual LED dot overlays at their physical positions.
    /// </summary>
    public bool ShowLedDots
    {
        get => (bool)GetValue(ShowLedDotsProperty);
        set => SetValue(ShowLedDotsProperty, value);
    }

    /// <summary>
    /// Precomputed LED dot positions for rendering in the visualizer.
    /// Each entry contains normalized (0-1) coordinates and a fill color.
    /// </summary>
    public IReadOnlyList<LedDotDisplayInfo>? LedDotPositions
    {
        get => (IReadOnlyList<LedDotDisplayInfo>?)GetValue(LedDotPositionsProperty);
        set => SetValue(LedDotPositionsProperty, value);
    }

    /// <summary>
    /// Device image source.
    /// </summary>
    public Media.ImageSource? DeviceImageSource
    {
        get => (Media.ImageSource?)GetValue(DeviceImageSourceProperty);
        set => SetValue(DeviceImageSourceProperty, value);
    }

    /// <summary>
    /// Raised when a region is clicked.
    /// </summary>
    public event EventHandler<RegionClickedEventArgs>? RegionClicked
    {
        add => AddHandler(RegionClickedEvent, value);
        remove => RemoveHandler(RegionClickedEvent, value);
    }

    /// <summary>
    /// Raised when region selection changes.
    /// </summary>
    public event RoutedEventHandler? SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    /// <summary>
    /// Selects a specific region programmatically.
    /// </summary>
    public void SelectRegion(DeviceRegion region)
    {
        if (SelectedRegions == null)
            return;

        // In single-select mode the new selection starts empty, so a selection of {A, B} becomes
        // {C} when C is selected.
        var updatedSelection = AllowMultiSelect
            ? SelectedRegions.ToList()
            : [];

        // Contains uses the region type's own equality; SetSelectedRegions also drops any later
        // entry whose Id repeats.
        if (!updatedSelection.Contains(region))
            updatedSelection.Add(region);

        // Events are raised even when the region was already selected, so the mode and listeners
        // are notified again.
        SetSelectedRegions(updatedSelection, raiseEvents: true);
    }

    /// <summary>
    /// Deselects a specific region programmatically.
    /// </summary>
    public void DeselectRegion(DeviceRegion region)
    {
        if (SelectedRegions == null)
            return;

        var updatedSelection = SelectedRegions.ToList();
        // Nothing is written or raised when the region was not in the selection.
        if (updatedSelection.Remove(region))
            SetSelectedRegions(updatedSelection, raiseEvents: true);
    }

    /// <summary>
    /// Toggles selection state of a region.
    /// </summary>
    public void ToggleRegionSelection(DeviceRegion region)
    {
        if (SelectedRegions == null)
            return;

        if (SelectedRegions.Contains(region))
            DeselectRegion(region);
        else
            SelectRegion(region);
    }

    /// <summary>
    /// Selects all visible regions.
    /// </summary>
    public void SelectAll()
    {
        if (SelectedRegions == null || DeviceRegionMap == null)
            return;

        // GetVisibleRegions replaces encoder rings with their segments, so a ring counts as
        // selected through its segments and hubs never enter the selection.
        SetSelectedRegions(GetVisibleRegions(), raiseEvents: true);
    }

    /// <summary>
    /// Deselects all regions.
    /// </summary>
    public void DeselectAll()
    {
        if (SelectedRegions == null)
            return;

        SetSelectedRegions([], raiseEvents: true);
    }

    /// <summary>
    /// Selects all regions of a specific type.
    /// </summary>
    public void SelectByType(RegionType type)
    {
        if (SelectedRegions == null || DeviceRegionMap == null)
            return;

        // The filter runs on the expanded list, so it sees ring segments rather than the ring
        // regions themselves.
        SetSelectedRegions(GetVisibleRegions().Where(r => r.Type == type), raiseEvents: true);
    }

    /// <summary>
    /// Selects LED regions by LED group id.
    /// </summary>
    public void SelectByLedGroup(string ledGroupId)
    {
        if (SelectedRegions == null || DeviceRegionMap == null)
            return;

        // Group ids match case-insensitively, and only regions of type Led are taken.
        SetSelectedRegions(
            GetVisibleRegions().Where(r =>
                r.Type == RegionType.Led &&
                string.Equals(r.LedGroupId, ledGroupId, StringComparison.OrdinalIgnoreCase)),
            raiseEvents: true);
    }

    /// <summary>
    /// Lazy and re-evaluated on each enumeration. Hidden regions are skipped, and each encoder ring
    /// yields its segments from a freshly computed layout instead of itself, without its hub.
    /// </summary>
    public IEnumerable<DeviceRegion> GetVisibleRegions()
    {
        if (DeviceRegionMap == null)
            yield break;

        foreach (var region in DeviceRegionMap.Regions)
        {
            if (!RegionVisibilityEvaluator.ShouldShowRegion(region, DeviceSettings))
                continue;

            if (region.Type == RegionType.LedEncoderRing)
            {
                foreach (var segment in EncoderRingLayout.For(region, DeviceRegionMap.NativeImageSize).Segments)
                    yield return segment;

                continue;
            }

            yield return region;
        }
    }

    /// <summary>
    /// Updates visual states from the current mode (e.g., LED colors, opacity).
    /// </summary>
    public void RefreshFromMode()
    {
        // The version is read before any work, so a state change arriving during this refresh
        // leaves the applied version behind and triggers another drain.
        var refreshVersion = Volatile.Read(ref _refreshVersion);
        if (VisualizerMode == null)
        {
            // With no mode, the current version is still marked as applied, so a pending drain has
            // nothing left to do.
            Volatile.Write(ref _lastAppliedRefreshVersion, refreshVersion);
            return;
        }

        // The LED mode owns the selection: it is rebuilt from the mode's IsRegionSelected, written
        // without events so OnSelectionChanged doesn't call back into the mode, then handed to the
        // mode directly.
        var ledMode = VisualizerMode as LedVisualizerMode;
        if (ledMode != null)
        {
            var selectedRegions = GetVisibleRegions()
                .Where(ledMode.IsRegionSelected)
                .ToList();
            SetSelectedRegions(selectedRegions, raiseEvents: false);
            ledMode.SetSelectedRegions(selectedRegions);
        }

        // Update all overlays with current mode state
        foreach (var (_, overlay) in _overlays)
        {
            // Overlays without a region have nothing to ask the mode about.
            if (overlay.Region == null)
                continue;

            // Samples are compared before being set, so an unchanged list doesn't retrigger the
            // overlay's property change.
            ApplyLedSamples(overlay);
            overlay.OverlayColor = VisualizerMode.GetRegionColor(overlay.Region);
            overlay.OverlayOpacity = VisualizerMode.GetRegionOpacity(overlay.Region);
            overlay.IsInteractive = VisualizerMode.IsRegionInteractive(overlay.Region);

            // Forces a redraw even when the new values equal the old ones.
            overlay.InvalidateVisual();
        }

        Volatile.Write(ref _lastAppliedRefreshVersion, refreshVersion);
    }

    /// <summary>
    /// The old image part's SizeChanged handler is removed first, so reapplying a template leaves
    /// no handler on a discarded element. Parts are fetched with "as"; a missing part stays null,
    /// and the feature that needs it becomes a no-op.
    /// </summary>
    public override void OnApplyTemplate()
    {
        if (_deviceImage != null)
            _deviceImage.SizeChanged -= OnImageSizeChanged;

        base.OnApplyTemplate();

        _imageContainer = GetTemplateChild(PartImageContainer) as Grid;
        _deviceImage = GetTemplateChild(PartDeviceImage) as Image;
        _regionCanvas = GetTemplateChild(PartRegionCanvas) as Canvas;
        _ledDotCanvas = GetTemplateChild(PartLedDotCanvas) as Canvas;

        if (_deviceImage != null)
            _deviceImage.SizeChanged += OnImageSizeChanged;

        // Overlays are rebuilt into the new canvas and LED dots redrawn; both use the image size
        // recorded so far.
        RebuildOverlays();
        UpdateLedDots();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Pushes the last recorded image size to the overlays; the size itself only changes in
        // OnImageSizeChanged.
        UpdateOverlayPositions();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A left press handled here clears the whole selection and raises events.
        DeselectAll();
    }

    private static void OnDeviceRegionMapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceVisualizerControl control)
        {
            // The image source is reset before the overlays are rebuilt for the new region list.
            control.LoadDeviceImage();
            control.RebuildOverlays();
        }
    }

    private static void OnVisualizerModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DeviceVisualizerControl control)
            return;

        // Detaching happens unconditionally, so an old mode never keeps calling into this control.
        if (e.OldValue is IVisualizerMode oldMode)
            control.DetachMode(oldMode);

        // An unloaded control does not subscribe; OnControlLoaded attaches the mode later. The
        // refresh below still runs, so colours follow the new mode immediately.
        if (e.NewValue is IVisualizerMode newMode &&
            (!control._lifecycleStarted || control._lifecycleAttached))
        {
            control.AttachMode(newMode);
        }

        control.RefreshFromMode();
    }

    private void OnModeStateChanged(object? sender, EventArgs e)
    {
        // While unloaded, changes are ignored and the version is not bumped; OnControlLoaded
        // refreshes anyway.
        if (_lifecycleStarted && !_lifecycleAttached)
            return;

        Interlocked.Increment(ref _refreshVersion);

        // On the UI thread the refresh runs inline; from another thread it is coalesced through
        // the dispatcher.
        if (!Dispatcher.CheckAccess())
            QueueModeRefresh();
        else
            RefreshFromMode();
    }

    private void QueueModeRefresh()
    {
        // Only the caller that flips the flag from 0 to 1 queues a drain; concurrent callers rely
        // on that drain's version check.
        if (Interlocked.CompareExchange(ref _refreshPending, 1, 0) == 0)
            _ = Dispatcher.InvokeAsync(DrainModeRefresh);
    }

    private void DrainModeRefresh()
    {
        // Example: the version is 3 and the applied version 2, so a refresh runs and records 3. If
        // another thread raises the version to 4 meanwhile, its QueueModeRefresh fails because the
        // pending flag is 1. Once the flag is cleared, 4 != 3 triggers a new queue.
        var refreshVersion = Volatile.Read(ref _refreshVersion);
        try
        {
            if ((!_lifecycleStarted || _lifecycleAttached) && refreshVersion != Volatile.Read(ref _lastAppliedRefreshVersion))
                RefreshFromMode();
        }
        finally
        {
            // The flag is cleared in finally, so a throwing refresh doesn't block all future
            // queued refreshes.
            Volatile.Write(ref _refreshPending, 0);
        }

        // Rechecked after clearing the flag, to catch changes whose own queue attempt was refused
        // while this drain was pending.
        if (Volatile.Read(ref _refreshVersion) != refreshVersion)
            QueueModeRefresh();
    }

    private void OnControlUnloaded(object? sender, RoutedEventArgs e)
    {
        // Marks the control as unloaded so mode events, selection notifications and collection
        // swaps are ignored until the next Loaded.
        _lifecycleStarted = true;
        _lifecycleAttached = false;
        var mode = VisualizerMode;
        if (mode != null)
            DetachMode(mode);

        // Unsubscribes from the collection; OnControlLoaded subscribes to whatever collection is
        // current at that point.
        ObserveSelectedRegions(null);
    }

    private void OnControlLoaded(object? sender, RoutedEventArgs e)
    {
        _lifecycleStarted = true;
        // Loaded can fire again without an intervening Unloaded; this guard prevents a second
        // attach and a duplicate notification.
        if (_lifecycleAttached)
            return;

        _lifecycleAttached = true;
        var mode = VisualizerMode;
        if (mode != null)
            AttachMode(mode);

        ObserveSelectedRegions(SelectedRegions);
        // Pruning returns true only when it already notified the mode with events.
        var selectionChanged = PruneSelectedRegions();
        RefreshFromMode();
        SyncOverlaySelectionStates();
        // Otherwise a non-LED mode is given the current selection directly, to catch up on edits
        // made while unloaded; the LED mode is skipped because RefreshFromMode derives the
        // selection from it. SelectionChanged is not raised on this path.
        if (!selectionChanged &&
            VisualizerMode is { } currentMode &&
            currentMode is not LedVisualizerMode &&
            SelectedRegions != null)
        {
            currentMode.OnSelectionChanged(SelectedRegions.ToList());
        }
    }

    private void AttachMode(IVisualizerMode mode)
    {
        // Removing before adding keeps a single subscription if the same mode is attached twice.
        mode.VisualizerStateChanged -= OnModeStateChanged;
        mode.VisualizerStateChanged += OnModeStateChanged;
    }

    private void DetachMode(IVisualizerMode mode)
    {
        mode.VisualizerStateChanged -= OnModeStateChanged;
    }

    private static void OnDeviceSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceVisualizerControl control)
            control.RebuildOverlays();
    }

    private static void OnSelectedRegionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceVisualizerControl control)
        {
            // While unloaded, the new collection is not watched or pruned; OnControlLoaded picks
            // it up.
            if (control._lifecycleStarted && !control._lifecycleAttached)
            {
                control.ObserveSelectedRegions(null);
                return;
            }

            control.ObserveSelectedRegions(e.NewValue as ObservableCollection<DeviceRegion>);
            // Synchronization runs even when pruning already notified, so the mode and listeners
            // may hear about one assignment twice.
            control.PruneSelectedRegions();
            control.SynchronizeSelectionFromCollection();
        }
    }

    private void OnImageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Update image dimensions and reposition/resize all overlays
        if (_deviceImage != null)
        {
            // The actual rendered size becomes the coordinate space for all overlays and LED dots.
            _currentImageWidth = _deviceImage.ActualWidth;
            _currentImageHeight = _deviceImage.ActualHeight;
            UpdateOverlayPositions();
            UpdateLedDots();
        }
    }

    private static void OnShowLedDotsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceVisualizerControl control)
            control.UpdateLedDots();
    }

    private static void OnShowLabelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DeviceVisualizerControl control)
            return;

        // Only region overlays are updated; zone overlays keep their labels off.
        var showLabels = (bool)e.NewValue;
        foreach (var overlay in control._overlays.Values)
            overlay.ShowLabel = showLabels;
    }

    private static void OnLedDotPositionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DeviceVisualizerControl control)
            control.UpdateLedDots();
    }

    /// <summary>
    /// Collapses the canvas when dots are off, always clears the old dots, and draws nothing until
    /// the image has a nonzero size.
    /// </summary>
    private void UpdateLedDots()
    {
        if (_ledDotCanvas == null)
            return;

        // SetCurrentValue changes visibility without removing a binding the template may have
        // placed on it.
        _ledDotCanvas.SetCurrentValue(VisibilityProperty,
            ShowLedDots ? Visibility.Visible : Visibility.Collapsed);
        _ledDotCanvas.Children.Clear();

        if (!ShowLedDots || LedDotPositions == null || _currentImageWidth <= 0 || _currentImageHeight <= 0)
            return;

        var w = _currentImageWidth;
        var h = _currentImageHeight;

        // One frozen border brush is shared by every dot; each fill is its own frozen brush.
        var borderBrush = new Media.SolidColorBrush(Media.Color.FromArgb(160, 0, 0, 0));
        borderBrush.Freeze();

        foreach (var dot in LedDotPositions)
        {
            var fill = new Media.SolidColorBrush(dot.FillColor);
            fill.Freeze();

            var ellipse = new Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = fill,
                Stroke = borderBrush,
                StrokeThickness = 1.0,
                IsHitTestVisible = false,
                ToolTip = dot.GroupName
            };

            // Dots are 6×6, so subtracting 3 centres them on the point; NormalizedX 0.5 on a
            // 400-wide image gives centre 200 and left 197.
            Canvas.SetLeft(ellipse, dot.NormalizedX * w - 3);
            Canvas.SetTop(ellipse, dot.NormalizedY * h - 3);
            _ledDotCanvas.Children.Add(ellipse);
        }
    }

    private void LoadDeviceImage()
    {
        if (DeviceRegionMap == null)
        {
            SetCurrentValue(DeviceImageSourceProperty, null);
            return;
        }

        try
        {
            // ImageAsset may be relative or absolute; any failure creating the Uri or bitmap
            // leaves the control with no image instead of throwing.
            var imagePath = new Uri(DeviceRegionMap.ImageAsset, UriKind.RelativeOrAbsolute);
            SetCurrentValue(DeviceImageSourceProperty, new BitmapImage(imagePath));
        }
        catch (Exception)
        {
            SetCurrentValue(DeviceImageSourceProperty, null);
        }
    }

    private void RebuildOverlays()
    {
        // Without a canvas no overlays exist, but the selection is still pruned and the mode still
        // refreshed so both match the region map.
        if (_regionCanvas == null)
        {
            PruneSelectedRegions();
            RefreshFromMode();
            return;
        }

        // The canvas, overlay lookup, ring layouts and zones are all cleared together, so none of
        // them points to a previous map's regions.
        _regionCanvas.Children.Clear();
        _overlays.Clear();
        _ringLayoutsByHubId.Clear();
        _zoneOverlays.Clear();

        if (DeviceRegionMap == null)
        {
            PruneSelectedRegions();
            RefreshFromMode();
            return;
        }

        foreach (var region in DeviceRegionMap.Regions)
        {
            if (!RegionVisibilityEvaluator.ShouldShowRegion(region, DeviceSettings))
                continue;

            if (region.Type != RegionType.LedEncoderRing)
            {
                AddRegionOverlay(region);
                continue;
            }

            // The ring region itself becomes a faint, non-hit-testable backdrop. It is not added
            // to _overlays, so it is only ever resized.
            var zoneOverlay = new RegionOverlay
            {
                Region = region,
                ImageWidth = _currentImageWidth,
                ImageHeight = _currentImageHeight,
                ShowLabel = false,
                IsInteractive = false,
                IsHitTestVisible = false,
                OverlayOpacity = EncoderRingZoneOpacity
            };
            _zoneOverlays.Add(zoneOverlay);
            _regionCanvas.Children.Add(zoneOverlay);

            var ringLayout = EncoderRingLayout.For(region, DeviceRegionMap.NativeImageSize);
            // Registering the hub id makes a hub click select the ring and ties the hub's selected
            // state to its segments.
            _ringLayoutsByHubId[ringLayout.Hub.Id] = ringLayout;
            AddRegionOverlay(ringLayout.Hub);
            foreach (var segment in ringLayout.Segments)
                AddRegionOverlay(segment);
        }

        // The selection is matched against the new visible set before colours are reapplied.
        PruneSelectedRegions();
        RefreshFromMode();
    }

    /// <summary>
    /// Without a mode, overlays are interactive and keep their own default colour and opacity.
    /// Called only after RebuildOverlays has checked the canvas, hence the null-forgiving operator.
    /// </summary>
    private void AddRegionOverlay(DeviceRegion region)
    {
        var overlay = new RegionOverlay
        {
            Region = region,
            ImageWidth = _currentImageWidth,
            ImageHeight = _currentImageHeight,
            ShowLabel = ShowLabels,
            IsInteractive = VisualizerMode?.IsRegionInteractive(region) ?? true
        };

        if (VisualizerMode != null)
        {
            ApplyLedSamples(overlay);
            overlay.OverlayColor = VisualizerMode.GetRegionColor(region);
            overlay.OverlayOpacity = VisualizerMode.GetRegionOpacity(region);
        }

        overlay.RegionClicked += OnOverlayClicked;

        // Overlays are keyed by region id, the key SyncOverlaySelectionStates and the hub lookup
        // use.
        _overlays[region.Id] = overlay;
        _regionCanvas!.Children.Add(overlay);
    }

    private void ApplyLedSamples(RegionOverlay overlay)
    {
        // Only the LED mode supplies samples; any other mode clears them to null.
        var samples = VisualizerMode is LedVisualizerMode ledMode && overlay.Region is { } region
            ? ledMode.GetRegionLedSamples(region)
            : null;
        var currentSamples = overlay.OverlayLedSamples;
        // Two nulls count as unchanged, and non-null lists are compared element by element.
        var unchanged = samples == null
            ? currentSamples == null
            : currentSamples != null && currentSamples.SequenceEqual(samples);
        if (!unchanged)
            overlay.SetCurrentValue(RegionOverlay.OverlayLedSamplesProperty, samples);
    }

    private void UpdateOverlayPositions()
    {
        // Zone overlays are resized too, even though they are not in _overlays.
        foreach (var overlay in _overlays.Values.Concat(_zoneOverlays))
        {
            overlay.ImageWidth = _currentImageWidth;
            overlay.ImageHeight = _currentImageHeight;
        }
    }

    private void SelectEncoderRing(EncoderRingLayout layout, bool isCtrlPressed)
    {
        if (SelectedRegions == null)
            return;

        // Without Ctrl, or when multi-select is off, the ring's segments replace the whole
        // selection.
        if (!AllowMultiSelect || !isCtrlPressed)
        {
            SetSelectedRegions(layout.Segments, raiseEvents: true);
            return;
        }

        // With Ctrl the ring toggles as a unit. For a 3-segment ring with 2 segments selected, all
        // 3 are added and SetSelectedRegions drops the duplicate ids; with all 3 selected, all are
        // removed.
        var segmentIds = layout.Segments.Select(segment => segment.Id).ToHashSet(StringComparer.Ordinal);
        var regions = SelectedRegions.ToList();
        if (segmentIds.All(id => regions.Any(region => region.Id == id)))
        {
            regions.RemoveAll(region => segmentIds.Contains(region.Id));
        }
        else
        {
            regions.AddRange(layout.Segments);
        }

        SetSelectedRegions(regions, raiseEvents: true);
    }

    private void OnOverlayClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is RegionOverlay overlay && overlay.Region != null)
        {
            var region = overlay.Region;
            var isCtrlPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // A hub click is routed to ring selection before the Ctrl toggle and the plain click.
            if (_ringLayoutsByHubId.TryGetValue(region.Id, out var ringLayout))
            {
                SelectEncoderRing(ringLayout, isCtrlPressed);
            }
            else if (AllowMultiSelect && isCtrlPressed)
            {
                ToggleRegionSelection(region);
            }
            else
            {
                // DeselectAll and SelectRegion each notify, so a plain click raises two selection
                // notifications.
                DeselectAll();
                SelectRegion(region);
            }

            // Notify mode
            VisualizerMode?.OnRegionClicked(region);

            // Raise public event
            RaiseEvent(new RegionClickedEventArgs(RegionClickedEvent, this, region));
        }
    }

    private void ObserveSelectedRegions(ObservableCollection<DeviceRegion>? regions)
    {
        // Reassigning the same instance keeps the existing single subscription.
        if (ReferenceEquals(_observedSelectedRegions, regions))
            return;

        if (_observedSelectedRegions != null)
            _observedSelectedRegions.CollectionChanged -= OnSelectedRegionsCollectionChanged;

        _observedSelectedRegions = regions;

        if (_observedSelectedRegions != null)
            _observedSelectedRegions.CollectionChanged += OnSelectedRegionsCollectionChanged;
    }

    private void OnSelectedRegionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only edits made from outside, such as by a binding's owner, are synchronized here.
        if (!_isSynchronizingSelection)
            SynchronizeSelectionFromCollection();
    }

    private void SynchronizeSelectionFromCollection()
    {
        SyncOverlaySelectionStates();
        NotifyModeOfSelectionChange();
    }

    /// <summary>
    /// The collection is cleared before regions is enumerated, so callers pass copies (ToList or
    /// visible-region queries) rather than a live view of SelectedRegions.
    /// </summary>
    private void SetSelectedRegions(IEnumerable<DeviceRegion> regions, bool raiseEvents)
    {
        if (SelectedRegions == null)
            return;

        _isSynchronizingSelection = true;
        try
        {
            SelectedRegions.Clear();
            // The first region with a given id is kept; later entries with that id are dropped.
            foreach (var region in regions.DistinctBy(region => region.Id))
                SelectedRegions.Add(region);

            SyncOverlaySelectionStates();
        }
        finally
        {
            // Reset in finally so a throwing Add doesn't leave external edits ignored.
            _isSynchronizingSelection = false;
        }

        if (raiseEvents)
            NotifyModeOfSelectionChange();
    }

    /// <summary>
    /// Replaces each selected region with the current visible instance that has the same id, and
    /// drops ids no longer visible. Returns true only when it notified with events.
    /// </summary>
    private bool PruneSelectedRegions()
    {
        if (SelectedRegions == null)
            return false;

        // Ids are matched case-insensitively here, but SyncOverlaySelectionStates and
        // SelectEncoderRing use ordinal matching; when two visible regions share an id under this
        // comparison, the first one is kept.
        var visibleRegions = GetVisibleRegions()
            .DistinctBy(region => region.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(region => region.Id, StringComparer.OrdinalIgnoreCase);

        var prunedSelection = SelectedRegions
            .Where(region => visibleRegions.ContainsKey(region.Id))
            .Select(region => visibleRegions[region.Id])
            .ToList();

        // Nothing changes when the pruned list equals the current selection item by item.
        if (SelectedRegions.SequenceEqual(prunedSelection))
            return false;

        // When only the instances changed (same ids, same order), the list is swapped silently and
        // the LED mode is updated directly. Example: [A(old), B] with only A visible gives
        // [A(new)]; the ids differ, so events are raised and true is returned.
        var raiseEvents = !SelectedRegions.Select(region => region.Id)
            .SequenceEqual(prunedSelection.Select(region => region.Id), StringComparer.OrdinalIgnoreCase);

        SetSelectedRegions(prunedSelection, raiseEvents);
        if (!raiseEvents && VisualizerMode is LedVisualizerMode ledMode)
            ledMode.SetSelectedRegions(prunedSelection);

        return raiseEvents;
    }

    private void SyncOverlaySelectionStates()
    {
        if (SelectedRegions == null)
            return;

        // The id set uses the default ordinal comparer.
        var selectedIds = SelectedRegions.Select(r => r.Id).ToHashSet();

        foreach (var (regionId, overlay) in _overlays)
        {
            // A hub overlay is selected only when its ring has segments and every one of them is
            // selected; with 3 of 4 selected, the hub stays unselected while those 3 segment
            // overlays are selected.
            overlay.IsSelected = _ringLayoutsByHubId.TryGetValue(regionId, out var ringLayout)
                ? ringLayout.Segments.Count > 0 && ringLayout.Segments.All(segment => selectedIds.Contains(segment.Id))
                : selectedIds.Contains(regionId);
        }
    }

    private void NotifyModeOfSelectionChange()
    {
        // While unloaded, neither the mode nor SelectionChanged listeners are notified.
        if (_lifecycleStarted && !_lifecycleAttached)
            return;

        if (VisualizerMode != null && SelectedRegions != null)
        {
            // The mode receives a snapshot, so later collection edits don't change the list it
            // holds.
            var selectedRegions = SelectedRegions.ToList();
            VisualizerMode.OnSelectionChanged(selectedRegions);
        }

        // Raise public event
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
    }
}

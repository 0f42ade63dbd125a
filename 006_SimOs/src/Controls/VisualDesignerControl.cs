/*
 * Shows an image in a scroll viewer under a zoom (scale) transform and a pan (translate)
 * transform. Named layer and overlay canvases are stacked on top for items, grid, guides, handles
 * and marquee. OnApplyTemplate binds the named template elements and re-parents the retained
 * layers; it builds the services once and a new input handler on each application. Selection goes
 * through a selection service, and each change is diffed against an id snapshot taken just before
 * it to raise SelectionChanged. Zoom and pan pass through SetZoom, ZoomToFit or ZoomToRect, which
 * redraw the rulers and notify the viewport service; ruler drags add, move or delete guides, each
 * raised as GuideActionRecorded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Commands;
using SimOs.Controls.Designer.Menu;
using SimOs.Controls.Designer.Services;
using SimOs.Controls.Designer.Snap;
using SimOs.Core.Dashboard.Models;
using SimOs.Resources.Strings;

namespace SimOs.Controls;

[TemplatePart(Name = PartScrollViewer, Type = typeof(ScrollViewer))]
[TemplatePart(Name = PartZoomTransform, Type = typeof(ScaleTransform))]
[TemplatePart(Name = PartPanTransform, Type = typeof(TranslateTransform))]
[TemplatePart(Name = PartImage, Type = typeof(System.Windows.Controls.Image))]
[TemplatePart(Name = PartLayerHost, Type = typeof(Grid))]
[TemplatePart(Name = PartZoomLevelText, Type = typeof(TextBlock))]
[TemplatePart(Name = PartCoordinateText, Type = typeof(TextBlock))]
[TemplatePart(Name = PartSelectionInfoBar, Type = typeof(Border))]
[TemplatePart(Name = PartSelectionInfoText, Type = typeof(TextBlock))]
[TemplatePart(Name = PartTopRuler, Type = typeof(Canvas))]
[TemplatePart(Name = PartLeftRuler, Type = typeof(Canvas))]
[TemplatePart(Name = PartRulerCorner, Type = typeof(Border))]
[TemplatePart(Name = PartLegendHost, Type = typeof(Grid))]
[TemplatePart(Name = PartOverlayHost, Type = typeof(Grid))]
public class VisualDesignerControl : Control
{
    /// <summary>
    /// Names that OnApplyTemplate looks up. Each lookup uses an 'as' cast, so an element that is
    /// absent or of another type leaves its field null, and every feature that depends on it
    /// returns early instead of throwing.
    /// </summary>
    private const string PartScrollViewer = "PART_ScrollViewer";
    private const string PartZoomTransform = "PART_ZoomTransform";
    private const string PartPanTransform = "PART_PanTransform";
    private const string PartImage = "PART_Image";
    private const string PartLayerHost = "PART_LayerHost";
    private const string PartZoomLevelText = "PART_ZoomLevelText";
    private const string PartCoordinateText = "PART_CoordinateText";
    private const string PartSelectionInfoBar = "PART_SelectionInfoBar";
    private const string PartSelectionInfoText = "PART_SelectionInfoText";

    /// <summary>
    /// No change callback here. A new image is picked up through the SizeChanged handler on the
    /// image element, which resyncs coordinates, rebuilds the grid and, on first sizing, zooms to
    /// fit.
    /// </summary>
    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(VisualDesignerControl),
            new PropertyMetadata(propertyChangedCallback: null));

    /// <summary>
    /// Lower bound for every zoom change. SetZoom, ZoomToFit and ZoomToRect all pass through
    /// Math.Clamp(value, MinZoom, MaxZoom), which throws ArgumentException if MinZoom is greater
    /// than MaxZoom, so the pair must stay ordered.
    /// </summary>
    public static readonly DependencyProperty MinZoomProperty =
        DependencyProperty.Register(nameof(MinZoom), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(0.1));

    /// <summary>
    /// Upper bound for the same clamp. With the default 5.0, a request for 8x zoom settles at 5x,
    /// shown as 500%.
    /// </summary>
    public static readonly DependencyProperty MaxZoomProperty =
        DependencyProperty.Register(nameof(MaxZoom), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(5.0));

    /// <summary>
    /// Multiplicative step for the zoom commands. From 100%, one zoom-in gives 1.0 × 1.15 = 115%
    /// and one zoom-out gives 1.0 / 1.15 ≈ 87%. A value of 1 makes the commands change nothing
    /// beyond re-announcing the zoom.
    /// </summary>
    public static readonly DependencyProperty ZoomFactorProperty =
        DependencyProperty.Register(nameof(ZoomFactor), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(1.15));

    public static readonly DependencyProperty EmptyStateTextProperty =
        DependencyProperty.Register(nameof(EmptyStateText), typeof(string), typeof(VisualDesignerControl),
            new PropertyMetadata("No image loaded"));

    public static readonly DependencyProperty ShowZoomControlsProperty =
        DependencyProperty.Register(nameof(ShowZoomControls), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Toggles the line grid. This property and the other two grid properties all rebuild the grid
    /// lines through RebuildGridOverlay.
    /// </summary>
    public static readonly DependencyProperty ShowGridProperty =
        DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false, OnGridPropertyChanged));

    /// <summary>
    /// Spacing is a fraction of the image size, not pixels. A value of 0.25 on a 400 px wide image
    /// draws vertical lines at 100, 200 and 300 px. Values below 0.01 draw no grid at all.
    /// </summary>
    public static readonly DependencyProperty GridSpacingProperty =
        DependencyProperty.Register(nameof(GridSpacing), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(0.1, OnGridPropertyChanged));

    /// <summary>
    /// The default is a semi-transparent white with alpha 40 of 255. Metadata defaults are shared
    /// by every instance of the control, so the brush is frozen.
    /// </summary>
    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(VisualDesignerControl),
            new PropertyMetadata(CreateFrozenBrush(Color.FromArgb(40, 255, 255, 255)), OnGridPropertyChanged));

    /// <summary>
    /// When true, pointer moves write normalized coordinates into the coordinate text, except while
    /// SetStatusText has pinned a message there.
    /// </summary>
    public static readonly DependencyProperty ShowCoordinatesProperty =
        DependencyProperty.Register(nameof(ShowCoordinates), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SnapThresholdProperty =
        DependencyProperty.Register(nameof(SnapThreshold), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(5.0));

    public static readonly DependencyProperty SnapModeProperty =
        DependencyProperty.Register(nameof(SnapMode), typeof(SnapMode), typeof(VisualDesignerControl),
            new PropertyMetadata(SnapMode.Snap));

    public static readonly DependencyProperty ExpandContractStepProperty =
        DependencyProperty.Register(nameof(ExpandContractStep), typeof(double), typeof(VisualDesignerControl),
            new PropertyMetadata(0.02));

    /// <summary>
    /// Changing either dimension property re-runs UpdateDimensionOverlay. That call shows or hides
    /// the overlay and refreshes the selection info bar.
    /// </summary>
    public static readonly DependencyProperty ShowDimensionsProperty =
        DependencyProperty.Register(nameof(ShowDimensions), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false, OnDimensionPropertyChanged));

    public static readonly DependencyProperty DimensionModeProperty =
        DependencyProperty.Register(nameof(DimensionMode), typeof(DimensionDisplayMode), typeof(VisualDesignerControl),
            new PropertyMetadata(DimensionDisplayMode.Minimal, OnDimensionPropertyChanged));

    public static readonly DependencyProperty AllowDrawingProperty =
        DependencyProperty.Register(nameof(AllowDrawing), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Changing the tool swaps the control's cursor. Any tool other than None shows a cross, and
    /// None restores the arrow.
    /// </summary>
    public static readonly DependencyProperty DrawingToolProperty =
        DependencyProperty.Register(nameof(DrawingTool), typeof(DesignerDrawingTool), typeof(VisualDesignerControl),
            new PropertyMetadata(DesignerDrawingTool.None, OnDrawingToolChanged));

    public static readonly DependencyProperty DrawingContextProperty =
        DependencyProperty.Register(nameof(DrawingContext), typeof(object), typeof(VisualDesignerControl),
            new PropertyMetadata(propertyChangedCallback: null));

    /// <summary>
    /// Showing rulers toggles both ruler canvases and the corner, then redraws the ticks after
    /// layout. With rulers hidden, UpdateRulers stops drawing but still syncs the coordinate
    /// service.
    /// </summary>
    public static readonly DependencyProperty ShowRulersProperty =
        DependencyProperty.Register(nameof(ShowRulers), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false, OnShowRulersChanged));

    /// <summary>
    /// Collapses or shows the guide overlay canvas and repositions all guide lines. The guides
    /// themselves stay in the guide manager either way.
    /// </summary>
    public static readonly DependencyProperty ShowGuidesProperty =
        DependencyProperty.Register(nameof(ShowGuides), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(true, OnShowGuidesChanged));

    /// <summary>
    /// The pixel grid is one rectangle on the Grid layer. It is drawn only when this property is
    /// true and PixelGridOverlay.ShouldShow accepts the current zoom.
    /// </summary>
    public static readonly DependencyProperty ShowPixelGridProperty =
        DependencyProperty.Register(nameof(ShowPixelGrid), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false, OnShowPixelGridChanged));

    /// <summary>
    /// Chooses the scroll viewer background in UpdateCanvasBackground: a solid dark grey, a
    /// checkerboard brush, or no brush for ThemeAware and any other value.
    /// </summary>
    public static readonly DependencyProperty CanvasBackgroundModeProperty =
        DependencyProperty.Register(nameof(CanvasBackgroundMode), typeof(CanvasBackground), typeof(VisualDesignerControl),
            new PropertyMetadata(CanvasBackground.ThemeAware, OnCanvasBackgroundModeChanged));

    public static readonly DependencyProperty EnableSnapSoundProperty =
        DependencyProperty.Register(nameof(EnableSnapSound), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Controls the visibility of the CanvasBoundary layer. Its positions are refreshed by
    /// UpdateCanvasBoundary on template application and on viewport changes.
    /// </summary>
    public static readonly DependencyProperty ShowCanvasBoundaryProperty =
        DependencyProperty.Register(nameof(ShowCanvasBoundary), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(true, OnShowCanvasBoundaryChanged));

    public static readonly DependencyProperty ShowSettingsBarProperty =
        DependencyProperty.Register(nameof(ShowSettingsBar), typeof(bool), typeof(VisualDesignerControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Assigning commands re-registers the built-in designer commands with the new value, but only
    /// after EnsurePersistentState has run. Before the first template application, OnApplyTemplate
    /// does that registration itself.
    /// </summary>
    public static readonly DependencyProperty DesignerCommandsProperty =
        DependencyProperty.Register(nameof(DesignerCommands), typeof(IDesignerCommands), typeof(VisualDesignerControl),
            new PropertyMetadata(null, OnDesignerCommandsChanged));

    /// <summary>
    /// These events bubble, so ancestors can handle them without holding a reference to this
    /// control. ItemCreated carries normalized bounds, the drawing tool and a context object.
    /// </summary>
    public static readonly RoutedEvent ItemCreatedEvent =
        EventManager.RegisterRoutedEvent(nameof(ItemCreated), RoutingStrategy.Bubble,
            typeof(EventHandler<DesignerItemCreatedEventArgs>), typeof(VisualDesignerControl));

    public static readonly RoutedEvent ContextMenuRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(ContextMenuRequested), RoutingStrategy.Bubble,
            typeof(EventHandler<DesignerContextMenuEventArgs>), typeof(VisualDesignerControl));

    public static readonly RoutedEvent EscapePressedEvent =
        EventManager.RegisterRoutedEvent(nameof(EscapePressed), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(VisualDesignerControl));

    /// <summary>
    /// Bound to handlers in the constructor together with Ctrl key gestures. They are static so
    /// markup and outside UI can refer to them.
    /// </summary>
    public static readonly RoutedCommand ZoomInCommand = new(nameof(ZoomInCommand), typeof(VisualDesignerControl));
    public static readonly RoutedCommand ZoomOutCommand = new(nameof(ZoomOutCommand), typeof(VisualDesignerControl));
    public static readonly RoutedCommand ZoomFitCommand = new(nameof(ZoomFitCommand), typeof(VisualDesignerControl));

    /// <summary>
    /// Layers keyed by name, and they outlive any template. DetachOldTemplate only takes their
    /// canvases off the old host, and OnApplyTemplate re-adds them to the new host in ZOrder order.
    /// </summary>
    private readonly Dictionary<string, DesignerLayer> _layers = new();
    /// <summary>
    /// Ruler element names, handled the same way as the names above. The ruler canvases receive the
    /// guide-drag mouse handlers; the corner only follows ShowRulers visibility.
    /// </summary>
    private const string PartTopRuler = "PART_TopRuler";
    private const string PartLeftRuler = "PART_LeftRuler";
    private const string PartRulerCorner = "PART_RulerCorner";
    /// <summary>
    /// Zoom and pan as ZoomToFit last left them. OnScrollViewerSizeChanged re-fits only while the
    /// live zoom and pan still equal these exactly, so any zoom or pan since the fit stops
    /// automatic re-fitting.
    /// </summary>
    private double? _fitZoom;
    private Vector _fitPan;
    /// <summary>
    /// Set when the template is re-applied with a preserved viewport. The new image element's first
    /// sizing (width 0 to positive) then keeps that viewport instead of calling ZoomToFit.
    /// OnImageSizeChanged consumes the flag, or RefreshChromeAfterLayout clears it, whichever runs
    /// first.
    /// </summary>
    private bool _keepViewportOnNextImageSize;

    /// <summary>
    /// Speaks zoom, selection and guide messages. It can be replaced within the assembly and
    /// defaults to the shared LiveRegionDesignerAnnouncer instance.
    /// </summary>
    internal IDesignerAnnouncer Announcer { get; set; } = LiveRegionDesignerAnnouncer.Instance;
    private const string PartLegendHost = "PART_LegendHost";
    private const string PartOverlayHost = "PART_OverlayHost";
    /// <summary>
    /// Overlay canvases keyed by name. Like layers, they survive template changes and are re-added
    /// to the new overlay host.
    /// </summary>
    private readonly Dictionary<string, Canvas> _overlays = new();
    /// <summary>
    /// Maps an item id to its item and visual. Registering an id again overwrites the entry, so at
    /// most one visual per id is known. Hit testing, selection lookups and visual lookups all read
    /// this map.
    /// </summary>
    private readonly Dictionary<string, (IDesignerItem Item, FrameworkElement Visual)> _registeredItems = new();
    /// <summary>
    /// The authoritative zoom, which the scale transform mirrors. It starts at 1.0 (100%) and is
    /// carried onto new transforms when the template is re-applied.
    /// </summary>
    private double _currentZoom = 1.0;
    private Image? _image;
    private ScrollViewer? _scrollViewer;
    private ScaleTransform? _zoomTransform;
    private TranslateTransform? _panTransform;
    private Grid? _layerHost;
    private TextBlock? _zoomLevelText;
    private TextBlock? _coordinateText;
    private Border? _selectionInfoBar;
    private TextBlock? _selectionInfoText;
    private DesignerInputHandler? _inputHandler;
    private DimensionOverlay? _dimensionOverlay;
    private DesignerGuideManager? _guideManager;
    private Canvas? _topRuler;
    private Canvas? _leftRuler;
    private Border? _rulerCorner;
    /// <summary>
    /// Guide-drag state shared by the ruler mouse handlers. The flag marks a drag in progress, the
    /// orientation is the kind of guide being dragged, the line is the dashed preview, and the id
    /// names an existing guide being moved (null when creating one).
    /// </summary>
    private bool _isDraggingGuide;
    private Orientation _dragGuideOrientation;
    private Line? _dragGuideLine;
    private string? _repositioningGuideId;
    /// <summary>
    /// Id of the guide that keyboard moves and deletes act on. It can still name a guide that no
    /// longer exists; ResolveActiveGuide treats that as no active guide.
    /// </summary>
    private string? _activeGuideId;
    /// <summary>
    /// The pixel-grid rectangle currently in the Grid layer. It is tracked so it can be removed
    /// before a new one is added.
    /// </summary>
    private Rectangle? _pixelGridRect;
    /// <summary>
    /// Non-null exactly while the shortcut legend is shown; IsShortcutLegendVisible reads this.
    /// </summary>
    private Border? _shortcutLegend;
    /// <summary>
    /// The element that had focus when the legend opened, so focus can be returned when it closes.
    /// </summary>
    private IInputElement? _focusBeforeLegend;
    private Grid? _legendHost;
    private Grid? _overlayHost;
    private Canvas? _guideOverlay;
    /// <summary>
    /// Maps a guide id to the overlay line that draws that guide across the viewport.
    /// </summary>
    private readonly Dictionary<string, Line> _guideLines = new();
    private CanvasBoundaryLayer? _canvasBoundaryLayer;
    /// <summary>
    /// Coalesces ScheduleChromeRefreshAfterLayout requests. Several template re-applications before
    /// the dispatcher runs queue only one refresh.
    /// </summary>
    private bool _chromeRefreshPending;
    private readonly List<IContextMenuContributor> _contextMenuContributors = new();
    private readonly DesignerCommandRegistry _commandRegistry = new();
    private DesignerViewportService? _viewportService;
    private DesignerCoordinateService? _coordinateService;
    private DesignerServices? _services;
    private DesignerSelectionService? _selectionService;
    /// <summary>
    /// Ids that were selected just before a change made through this control.
    /// OnSelectionServiceChanged diffs against this set and then clears it; when it is null, the
    /// diff treats the previous selection as empty.
    /// </summary>
    private HashSet<string>? _selectionSnapshot;
    /// <summary>
    /// While non-null, pointer moves do not overwrite the coordinate text, so a pinned message such
    /// as a guide description stays visible.
    /// </summary>
    private string? _statusTextOverride;
    /// <summary>
    /// The count AnnounceSelectionCount last spoke. Because it starts at 0, clearing an already
    /// empty selection is never announced.
    /// </summary>
    private int _announcedSelectionCount;
    private SelectionMenuContributor? _selectionMenuContributor;
    private ClipboardMenuContributor? _clipboardMenuContributor;
    private SnapEngine? _snapEngine;
    /// <summary>
    /// The same blue at two alphas, 0x66 and 0xCC of 0xFF. The passive brush strokes guide lines on
    /// the overlay. The brushes are frozen so one instance can be shared by every line.
    /// </summary>
    private static readonly Brush GuidePassiveBrush = CreateFrozenBrush(Color.FromArgb(0x66, 0x00, 0x78, 0xD4));
    private static readonly Brush GuideActiveBrush = CreateFrozenBrush(Color.FromArgb(0xCC, 0x00, 0x78, 0xD4));
    /// <summary>
    /// A six-on, three-off dash for settled guide lines. AnimateGuideToPassive also switches new
    /// guides to this dash.
    /// </summary>
    private static readonly DoubleCollection GuideDashArray = FrozenDash(6, 3);

    static VisualDesignerControl()
    {
        // Points default style lookup at this type, so the theme's style for VisualDesignerControl
        // supplies the template and its named elements.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(VisualDesignerControl),
            new FrameworkPropertyMetadata(typeof(VisualDesignerControl)));
    }

    public VisualDesignerControl()
    {
        // Needed so that OnDragOver, OnDrop and OnDragLeave fire for external drags.
        AllowDrop = true;

        // No focal point is passed, so the pan transform is left as it is and only the scale
        // changes.
        CommandBindings.Add(new CommandBinding(ZoomInCommand, (_, _) =>
        {
            SetZoom(_currentZoom * ZoomFactor);
            AnnounceZoom();
        }));

        CommandBindings.Add(new CommandBinding(ZoomOutCommand, (_, _) =>
        {
            SetZoom(_currentZoom / ZoomFactor);
            AnnounceZoom();
        }));

        CommandBindings.Add(new CommandBinding(ZoomFitCommand, (_, _) =>
        {
            ZoomToFit();
            AnnounceZoom();
        }));

        // Both the main-keyboard and numeric-keypad plus and minus keys are bound, so Ctrl with
        // either one works. Ctrl+0 fits the image.
        InputBindings.Add(new KeyBinding(ZoomInCommand, Key.OemPlus, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(ZoomInCommand, Key.Add, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(ZoomOutCommand, Key.OemMinus, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(ZoomOutCommand, Key.Subtract, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(ZoomFitCommand, Key.D0, ModifierKeys.Control));
    }

    public event EventHandler<DesignerSelectionChangedEventArgs>? SelectionChanged;

    public event EventHandler<DesignerItemDragEventArgs>? ItemDragStarted;
    public event EventHandler<DesignerItemDragEventArgs>? ItemDragDelta;
    public event EventHandler<DesignerItemDragEventArgs>? ItemDragCompleted;
    public event EventHandler<DesignerItemDragEventArgs>? ItemDragCancelled;

    public event EventHandler<DesignerItemResizeEventArgs>? ItemResizeStarted;
    public event EventHandler<DesignerItemResizeEventArgs>? ItemResizeDelta;
    public event EventHandler<DesignerItemResizeEventArgs>? ItemResizeCompleted;
    public event EventHandler<DesignerItemResizeEventArgs>? ItemResizeCancelled;

    public event EventHandler<GuideActionEventArgs>? GuideActionRecorded;

    public event EventHandler? ZoomLevelChanged;
    public event EventHandler? ImageSizeChanged;

    public event EventHandler<DesignerDropEventArgs>? ItemDropPreview;
    public event EventHandler<DesignerDropEventArgs>? ItemDropped;

    public event EventHandler<DesignerItemDoubleClickedEventArgs>? ItemDoubleClicked;

    public event EventHandler? ExternalDragLeft;
    public event EventHandler<DesignerCopyDragCompletedEventArgs>? CopyDragCompleted;

    public ImageSource? ImageSource
    {
        get => (ImageSource?)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public double MinZoom
    {
        get => (double)GetValue(MinZoomProperty);
        set => SetValue(MinZoomProperty, value);
    }

    public double MaxZoom
    {
        get => (double)GetValue(MaxZoomProperty);
        set => SetValue(MaxZoomProperty, value);
    }

    public double ZoomFactor
    {
        get => (double)GetValue(ZoomFactorProperty);
        set => SetValue(ZoomFactorProperty, value);
    }

    public string EmptyStateText
    {
        get => (string)GetValue(EmptyStateTextProperty);
        set => SetValue(EmptyStateTextProperty, value);
    }

    public bool ShowZoomControls
    {
        get => (bool)GetValue(ShowZoomControlsProperty);
        set => SetValue(ShowZoomControlsProperty, value);
    }

    public bool ShowGrid
    {
        get => (bool)GetValue(ShowGridProperty);
        set => SetValue(ShowGridProperty, value);
    }

    public double GridSpacing
    {
        get => (double)GetValue(GridSpacingProperty);
        set => SetValue(GridSpacingProperty, value);
    }

    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public bool ShowCoordinates
    {
        get => (bool)GetValue(ShowCoordinatesProperty);
        set => SetValue(ShowCoordinatesProperty, value);
    }

    public double SnapThreshold
    {
        get => (double)GetValue(SnapThresholdProperty);
        set => SetValue(SnapThresholdProperty, value);
    }

    public SnapMode SnapMode
    {
        get => (SnapMode)GetValue(SnapModeProperty);
        set => SetValue(SnapModeProperty, value);
    }

    public Func<IDesignerItem, SnapProfile?>? SnapProfileOverride { get; set; }

    public double ExpandContractStep
    {
        get => (double)GetValue(ExpandContractStepProperty);
        set => SetValue(ExpandContractStepProperty, value);
    }

    public bool ShowDimensions
    {
        get => (bool)GetValue(ShowDimensionsProperty);
        set => SetValue(ShowDimensionsProperty, value);
    }

    public DimensionDisplayMode DimensionMode
    {
        get => (DimensionDisplayMode)GetValue(DimensionModeProperty);
        set => SetValue(DimensionModeProperty, value);
    }

    public bool AllowDrawing
    {
        get => (bool)GetValue(AllowDrawingProperty);
        set => SetValue(AllowDrawingProperty, value);
    }

    public DesignerDrawingTool DrawingTool
    {
        get => (DesignerDrawingTool)GetValue(DrawingToolProperty);
        set => SetValue(DrawingToolProperty, value);
    }

    public object? DrawingContext
    {
        get => GetValue(DrawingContextProperty);
        set => SetValue(DrawingContextProperty, value);
    }

    public bool ShowRulers
    {
        get => (bool)GetValue(ShowRulersProperty);
        set => SetValue(ShowRulersProperty, value);
    }

    public bool ShowGuides
    {
        get => (bool)GetValue(ShowGuidesProperty);
        set => SetValue(ShowGuidesProperty, value);
    }

    public bool ShowPixelGrid
    {
        get => (bool)GetValue(ShowPixelGridProperty);
        set => SetValue(ShowPixelGridProperty, value);
    }

    public CanvasBackground CanvasBackgroundMode
    {
        get => (CanvasBackground)GetValue(CanvasBackgroundModeProperty);
        set => SetValue(CanvasBackgroundModeProperty, value);
    }

    public bool EnableSnapSound
    {
        get => (bool)GetValue(EnableSnapSoundProperty);
        set => SetValue(EnableSnapSoundProperty, value);
    }

    public bool ShowCanvasBoundary
    {
        get => (bool)GetValue(ShowCanvasBoundaryProperty);
        set => SetValue(ShowCanvasBoundaryProperty, value);
    }

    public bool ShowSettingsBar
    {
        get => (bool)GetValue(ShowSettingsBarProperty);
        set => SetValue(ShowSettingsBarProperty, value);
    }

    public IDesignerCommands? DesignerCommands
    {
        get => (IDesignerCommands?)GetValue(DesignerCommandsProperty);
        set => SetValue(DesignerCommandsProperty, value);
    }

    public event EventHandler<DesignerItemCreatedEventArgs>? ItemCreated
    {
        add => AddHandler(ItemCreatedEvent, value);
        remove => RemoveHandler(ItemCreatedEvent, value);
    }

    public event EventHandler<DesignerContextMenuEventArgs>? ContextMenuRequested
    {
        add => AddHandler(ContextMenuRequestedEvent, value);
        remove => RemoveHandler(ContextMenuRequestedEvent, value);
    }

    public event RoutedEventHandler? EscapePressed
    {
        add => AddHandler(EscapePressedEvent, value);
        remove => RemoveHandler(EscapePressedEvent, value);
    }

    /// <summary>
    /// These are null until the first template application creates the persistent services.
    /// </summary>
    public DesignerGuideManager? GuideManager => _guideManager;
    public IDesignerServices? Services => _services;
    public DesignerCommandRegistry CommandRegistry => _commandRegistry;
    /// <summary>
    /// Resolved on every read, so it becomes null once the active id no longer matches a guide in
    /// the manager.
    /// </summary>
    public GuideDefinition? ActiveGuide => ResolveActiveGuide();

    public event EventHandler? ActiveGuideChanged;

    /// <summary>
    /// Localized description of the active guide, or null when no active guide resolves.
    /// SelectNextGuide pins and announces this text.
    /// </summary>
    public string? ActiveGuideDescription
    {
        get
        {
            var guide = ResolveActiveGuide();
            return guide is null ? null : DescribeGuide(guide);
        }
    }

    /// <summary>
    /// Cycles through guides in a fixed order: horizontal guides first, then vertical ones, each
    /// sorted by position. Returns false only when there is no manager or no guide.
    /// </summary>
    public bool SelectNextGuide(bool reverse = false)
    {
        if (_guideManager is null || _guideManager.Guides.Count == 0) return false;

        var ordered = _guideManager.Guides
            .OrderBy(g => g.Orientation.ToOrientation() == Orientation.Vertical ? 1 : 0)
            .ThenBy(g => g.Position)
            .ToArray();

        var active = ResolveActiveGuide();
        // With no active guide, the walk starts at the first guide (or the last when reversed).
        // Otherwise the index wraps: with three guides and the active one at index 2, forward
        // gives (2 + 1 + 3) % 3 = 0, and reversing from 0 gives (0 − 1 + 3) % 3 = 2. Adding the
        // length keeps the left operand non-negative.
        var nextIndex = active is null
            ? (reverse ? ordered.Length - 1 : 0)
            : (Array.FindIndex(ordered, g => g.Id == active.Id) + (reverse ? -1 : 1) + ordered.Length) % ordered.Length;

        // SetActiveGuide announces only when the id actually changes. With a single guide that is
        // already active it returns false, so the description is announced explicitly below;
        // otherwise it would be spoken twice.
        var changed = SetActiveGuide(ordered[nextIndex].Id);
        UpdateRulers();

        var message = ActiveGuideDescription;
        // Pins the description in the coordinate text. UpdateCoordinateDisplay then leaves that
        // text alone until SetStatusText(null) is called.
        SetStatusText(message);
        if (!changed) AnnounceStatus(message!);
        return true;
    }

    public Func<IDesignerItem, IDesignerItem?>? ItemCloneFactory { get; set; }
    public Action<IDesignerItem>? ItemCloneRemoved { get; set; }

    /// <summary>
    /// Zero before the image element exists or has been laid out. Most methods here treat a
    /// non-positive size as no image and return early.
    /// </summary>
    public double ImageActualWidth => _image?.ActualWidth ?? 0;
    public double ImageActualHeight => _image?.ActualHeight ?? 0;
    public double CurrentZoom => _currentZoom;
    /// <summary>
    /// Empty until EnsurePersistentState creates the selection service.
    /// </summary>
    public IReadOnlyList<IDesignerItem> SelectedItems => _selectionService?.SelectedItems ?? Array.Empty<IDesignerItem>();
    public DesignerInteractionState InteractionState => _inputHandler?.State ?? DesignerInteractionState.Idle;

    internal bool IsShortcutLegendVisible => _shortcutLegend != null;
    internal ScrollViewer? InternalScrollViewer => _scrollViewer;
    internal TranslateTransform? PanTransform => _panTransform;
    internal Grid? LegendHost => _legendHost;

    public override void OnApplyTemplate()
    {
        // An existing input handler means the template is being re-applied. Only in that case is
        // the current pan carried over to the new transforms.
        var hadInputHandler = _inputHandler != null;
        var preservedPan = hadInputHandler && _panTransform != null
            ? (Vector?)new Vector(_panTransform.X, _panTransform.Y)
            : null;

        // Runs before the new elements are fetched. It unhooks events on the old elements and
        // empties the old layer and overlay hosts. A WPF element can have only one parent panel,
        // so the retained layer canvases must leave the old host before the new host can take
        // them.
        DetachOldTemplate();

        base.OnApplyTemplate();

        _scrollViewer = GetTemplateChild(PartScrollViewer) as ScrollViewer;
        _zoomTransform = GetTemplateChild(PartZoomTransform) as ScaleTransform;
        _panTransform = GetTemplateChild(PartPanTransform) as TranslateTransform;
        _image = GetTemplateChild(PartImage) as System.Windows.Controls.Image;
        _layerHost = GetTemplateChild(PartLayerHost) as Grid;
        _zoomLevelText = GetTemplateChild(PartZoomLevelText) as TextBlock;
        _coordinateText = GetTemplateChild(PartCoordinateText) as TextBlock;
        _selectionInfoBar = GetTemplateChild(PartSelectionInfoBar) as Border;
        _selectionInfoText = GetTemplateChild(PartSelectionInfoText) as TextBlock;
        _topRuler = GetTemplateChild(PartTopRuler) as Canvas;
        _leftRuler = GetTemplateChild(PartLeftRuler) as Canvas;
        _rulerCorner = GetTemplateChild(PartRulerCorner) as Border;
        _legendHost = GetTemplateChild(PartLegendHost) as Grid;
        _overlayHost = GetTemplateChild(PartOverlayHost) as Grid;

        // Copies the preserved zoom and pan onto the new transforms. It also sets the flag that
        // stops the new image element's first size change from zooming to fit.
        if (preservedPan is { } pan)
        {
            _keepViewportOnNextImageSize = true;
            _zoomTransform?.SetCurrentValue(ScaleTransform.ScaleXProperty, _currentZoom);
            _zoomTransform?.SetCurrentValue(ScaleTransform.ScaleYProperty, _currentZoom);
            _panTransform?.SetCurrentValue(TranslateTransform.XProperty, pan.X);
            _panTransform?.SetCurrentValue(TranslateTransform.YProperty, pan.Y);
        }

        // Both left and right button presses go to the mouse-down handler, where a right-click
        // opens a guide menu. Only a left-button release ends a drag.
        if (_topRuler is not null)
        {
            _topRuler.MouseLeftButtonDown += OnTopRulerMouseDown;
            _topRuler.MouseRightButtonDown += OnTopRulerMouseDown;
            _topRuler.MouseMove += OnRulerMouseMove;
            _topRuler.MouseLeftButtonUp += OnRulerMouseUp;
            _topRuler.MouseLeave += OnRulerMouseLeave;
            _topRuler.LostMouseCapture += OnRulerLostMouseCapture;
        }

        if (_leftRuler is not null)
        {
            _leftRuler.MouseLeftButtonDown += OnLeftRulerMouseDown;
            _leftRuler.MouseRightButtonDown += OnLeftRulerMouseDown;
            _leftRuler.MouseMove += OnRulerMouseMove;
            _leftRuler.MouseLeftButtonUp += OnRulerMouseUp;
            _leftRuler.MouseLeave += OnRulerMouseLeave;
            _leftRuler.LostMouseCapture += OnRulerLostMouseCapture;
        }

        if (_image is not null)
        {
            _image.SizeChanged += OnImageSizeChanged;
        }

        if (_layerHost is not null)
        {
            // On the first application this dictionary is empty. On later applications the loop
            // re-adds every retained layer, lowest ZOrder first.
            foreach (var layer in _layers.Values.OrderBy(l => l.ZOrder))
            {
                _layerHost.Children.Add(layer.Canvas);
            }
        }

        if (_overlayHost is not null)
        {
            foreach (var overlay in _overlays.Values)
            {
                _overlayHost.Children.Add(overlay);
            }
        }
        // Registers any built-in layer that does not exist yet. On the first application the layer
        // host is already bound, so RegisterLayer inserts each layer in z order at once. On later
        // applications all built-in layers exist and the loop above has re-added them.
        EnsureBuiltInLayers();

        // The boundary wrapper is rebuilt every time because DetachOldTemplate detached and
        // dropped the previous one.
        var boundaryLayer = GetLayer("CanvasBoundary");
        if (boundaryLayer is not null)
        {
            _canvasBoundaryLayer = new CanvasBoundaryLayer(boundaryLayer);
            _canvasBoundaryLayer.IsVisible = ShowCanvasBoundary;
            UpdateCanvasBoundary();
        }

        // Creates the guide, snapping, viewport, coordinate, selection and history services and
        // the menu contributors only once. Later template applications return immediately, so
        // state such as guides and selection survives a template change.
        EnsurePersistentState();

        // EnsurePersistentState sets _guideOverlay on its first run and never clears it, so it is
        // non-null here.
        _guideOverlay!.SetCurrentValue(VisibilityProperty, ShowGuides ? Visibility.Visible : Visibility.Collapsed);

        // The dimension overlay is rebuilt on the new Dimensions layer each time;
        // DetachOldTemplate has already nulled the old one.
        var dimensionLayer = GetLayer("Dimensions");
        if (dimensionLayer is not null)
            _dimensionOverlay = new DimensionOverlay(dimensionLayer);

        // A fresh input handler is wired to the new scroll viewer (which can be null), the
        // persistent snap engine and the services.
        _inputHandler = new DesignerInputHandler(this);
        _inputHandler.Attach(_scrollViewer, _snapEngine);
        _inputHandler.ActivateWithServices(_services!);

        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged += OnScrollViewerScrollChanged;
            _scrollViewer.SizeChanged += OnScrollViewerSizeChanged;
            // Registered with handledEventsToo set to true. A mouse press anywhere in the viewport
            // then moves keyboard focus to the control even if a child marks the event handled,
            // and the Ctrl key gestures need that focus.
            _scrollViewer.AddHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)OnScrollViewerPreviewMouseDownFocus, true);
        }

        UpdateZoomLevelText();
        UpdateRulerVisibility();
        UpdateCanvasBackground();

        // Runs again on every template application with the current DesignerCommands value.
        foreach (var command in BuiltInDesignerCommands.CreateAll(this, DesignerCommands))
        {
            _commandRegistry.Register(command);
        }

        UpdateAllGuideLinePositions();
        UpdateRulers();

        // After a re-application, the handles, dimension overlay and info bar are refreshed once
        // layout has run against the new elements.
        if (hadInputHandler)
        {
            ScheduleChromeRefreshAfterLayout();
        }
    }

    /// <summary>
    /// Layers can be registered before the template is applied; they wait in the dictionary until
    /// OnApplyTemplate adds them to the host. Throws InvalidOperationException for a name already
    /// in use, built-in names included.
    /// </summary>
    public DesignerLayer RegisterLayer(string name, int zIndex, bool isHitTestVisible = true,
        bool clippedToCanvas = true)
    {
        if (_layers.ContainsKey(name))
            throw new InvalidOperationException($"Layer '{name}' already exists.");

        var layer = new DesignerLayer(name, zIndex, clippedToCanvas)
        {
            IsHitTestVisible = isHitTestVisible,
        };
        _layers[name] = layer;

        if (_layerHost is not null)
        {
            InsertLayerInOrder(layer);
        }

        return layer;
    }

    /// <summary>
    /// Overlays stack by Panel z index inside the overlay host, not by insertion order. By default
    /// they are not hit-testable, so clicks pass through to the canvas. Duplicate names throw
    /// InvalidOperationException.
    /// </summary>
    public Canvas RegisterOverlay(string name, int zIndex = 50, bool isHitTestVisible = false)
    {
        if (_overlays.ContainsKey(name))
            throw new InvalidOperationException($"Overlay '{name}' already exists.");

        var canvas = new Canvas
        {
            IsHitTestVisible = isHitTestVisible,
        };
        Panel.SetZIndex(canvas, zIndex);
        _overlays[name] = canvas;
        _overlayHost?.Children.Add(canvas);
        return canvas;
    }

    public Canvas? GetOverlay(string name) => _overlays.GetValueOrDefault(name);

    /// <summary>
    /// Unknown names are ignored. The canvas is emptied before it leaves the host.
    /// </summary>
    public void RemoveOverlay(string name)
    {
        if (_overlays.Remove(name, out var canvas))
        {
            canvas.Children.Clear();
            _overlayHost?.Children.Remove(canvas);
        }
    }

    public DesignerLayer? GetLayer(string name)
        => _layers.GetValueOrDefault(name);

    internal IEnumerable<DesignerLayer> GetLayers() => _layers.Values;

    /// <summary>
    /// Unknown names are ignored. The layer's canvas is removed from the host but keeps its
    /// children.
    /// </summary>
    public void RemoveLayer(string name)
    {
        if (_layers.Remove(name, out var layer))
        {
            _layerHost?.Children.Remove(layer.Canvas);
        }
    }

    /// <summary>
    /// Re-registering a selected id with a different instance also swaps the selected instance.
    /// "Different" is decided by reference comparison, since interfaces cannot overload ==. The
    /// snapshot is taken before the swap so the resulting SelectionChanged can report the
    /// difference.
    /// </summary>
    public void RegisterItem(IDesignerItem item, FrameworkElement visual)
    {
        var replacingSelectedVisual = _selectionService is not null &&
            _registeredItems.TryGetValue(item.Id, out var existing) &&
            existing.Item != item &&
            _selectionService.IsSelected(item.Id);

        _registeredItems[item.Id] = (item, visual);

        if (replacingSelectedVisual)
        {
            SnapshotSelection();
            _selectionService!.ReplaceItem(item);
            _inputHandler?.RefreshHandles();
            UpdateDimensionOverlay();
        }
    }

    /// <summary>
    /// Deselects before removing the item from the map. OnSelectionServiceChanged resolves removed
    /// ids through the registered items, so reversing the order would drop this item from the
    /// removed list of the resulting SelectionChanged.
    /// </summary>
    public void UnregisterItem(IDesignerItem item)
    {
        if (_selectionService?.IsSelected(item.Id) == true)
        {
            SnapshotSelection();
            _selectionService?.Deselect(item.Id);
            _inputHandler?.RefreshHandles();
            UpdateDimensionOverlay();
        }

        _registeredItems.Remove(item.Id);
        _inputHandler?.ClearHoverIfItem(item);
    }

    /// <summary>
    /// Duplicate references are ignored, and the list is re-sorted by Order after every add.
    /// List.Sort is not stable, so contributors with equal Order have no guaranteed relative
    /// position.
    /// </summary>
    public void RegisterContextMenuContributor(IContextMenuContributor contributor)
    {
        if (_contextMenuContributors.Contains(contributor)) return;
        _contextMenuContributors.Add(contributor);
        _contextMenuContributors.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    /// <summary>
    /// Does nothing before the selection service exists. Every path snapshots the current ids
    /// first, so the service's change event can be turned into an added/removed diff.
    /// </summary>
    public void Select(IDesignerItem item, bool additive = false)
    {
        if (_selectionService is null) return;

        if (!additive)
        {
            SnapshotSelection();
            _selectionService.Select(item.Id, addToSelection: false);
            return;
        }

        // Additive mode toggles, and it decides from the item's own IsSelected flag rather than by
        // asking the selection service.
        if (item.IsSelected)
        {
            SnapshotSelection();
            _selectionService.Deselect(item.Id);
        }
        else
        {
            SnapshotSelection();
            _selectionService.Select(item.Id, addToSelection: true);
        }
    }

    public void SelectRange(IEnumerable<IDesignerItem> items)
    {
        if (_selectionService is null) return;
        SnapshotSelection();
        _selectionService.SelectRange(items.Select(i => i.Id));
    }

    public void ClearSelection()
    {
        if (_selectionService is null) return;
        SnapshotSelection();
        _selectionService.ClearSelection();
    }

    /// <summary>
    /// Divides by the laid-out image size and clamps to [0, 1]. On an 800 × 600 image, (400, 700)
    /// becomes (0.5, 1). With no image size it returns the origin.
    /// </summary>
    public Point CanvasToNormalized(Point canvasPoint)
    {
        var w = ImageActualWidth;
        var h = ImageActualHeight;
        if (w <= 0 || h <= 0) return new Point(0, 0);
        return new Point(
            Math.Clamp(canvasPoint.X / w, 0, 1),
            Math.Clamp(canvasPoint.Y / h, 0, 1));
    }

    /// <summary>
    /// The inverse of CanvasToNormalized, without clamping. Inputs outside [0, 1] map outside the
    /// image, and the result is zero when there is no image.
    /// </summary>
    public Point NormalizedToCanvas(double nx, double ny)
    {
        return new Point(nx * ImageActualWidth, ny * ImageActualHeight);
    }

    /// <summary>
    /// Needs the image, the scroll viewer and the pan transform, plus positive sizes for both image
    /// and viewport. Otherwise it leaves the view unchanged.
    /// </summary>
    public void ZoomToFit()
    {
        if (_image is null || _scrollViewer is null || _panTransform is null) return;

        var imgW = _image.ActualWidth;
        var imgH = _image.ActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        var viewW = _scrollViewer.ActualWidth;
        var viewH = _scrollViewer.ActualHeight;
        if (viewW <= 0 || viewH <= 0) return;

        var scaleX = viewW / imgW;
        var scaleY = viewH / imgH;
        // Fits the tighter axis with a 5% margin. For a 1000 × 500 image in an 800 × 600 viewport,
        // the scales are 0.8 and 1.2, so zoom = 0.8 × 0.95 = 0.76. The scaled image is 760 × 380,
        // centered with pads (800 − 760) / 2 = 20 and (600 − 380) / 2 = 110.
        var fitZoom = Math.Min(scaleX, scaleY) * 0.95;
        fitZoom = Math.Clamp(fitZoom, MinZoom, MaxZoom);

        var scaledW = imgW * fitZoom;
        var scaledH = imgH * fitZoom;
        var pad = (viewW - scaledW) / 2;
        var padY = (viewH - scaledH) / 2;

        // Pan is set before SetZoom, which gets no focal point here and therefore leaves the pan
        // alone.
        _panTransform.SetCurrentValue(TranslateTransform.XProperty, pad);
        _panTransform.SetCurrentValue(TranslateTransform.YProperty, padY);
        SetZoom(fitZoom);
        // Records the result after SetZoom has clamped it. A later viewport resize can then tell
        // whether the view has changed since this fit.
        _fitZoom = _currentZoom;
        _fitPan = new Vector(_panTransform.X, _panTransform.Y);
        // Scroll offsets return to zero so that the pan alone positions the image.
        _scrollViewer.ScrollToHome();
    }

    /// <summary>
    /// With nothing selected this falls back to ZoomToFit. Otherwise it zooms to the union of the
    /// selected items' pixel bounds, with 40 px of padding.
    /// </summary>
    public void ZoomToSelection()
    {
        if (SelectedItems.Count == 0)
        {
            ZoomToFit();
            return;
        }

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        var bounds = SelectedItems[0].GetBounds(imgW, imgH);
        for (int i = 1; i < SelectedItems.Count; i++)
        {
            bounds.Union(SelectedItems[i].GetBounds(imgW, imgH));
        }

        ZoomToRect(bounds, 40);
    }

    /// <summary>
    /// Zooms so the rectangle (in image pixels) fits the viewport minus padding on each side, then
    /// pans it to the viewport center. For an 800 × 600 viewport, a 200 × 100 rect at (100, 100)
    /// and padding 20: zoom = min(760 / 200, 560 / 100) = 3.8, center (200, 150), pan X = 400 − 200
    /// × 3.8 = −360, pan Y = 300 − 150 × 3.8 = −270.
    /// </summary>
    public void ZoomToRect(Rect canvasRect, double padding = 20)
    {
        if (_scrollViewer is null || _panTransform is null || _zoomTransform is null) return;

        var viewW = _scrollViewer.ActualWidth;
        var viewH = _scrollViewer.ActualHeight;
        if (viewW <= 0 || viewH <= 0 || canvasRect.Width <= 0 || canvasRect.Height <= 0) return;

        var fitZoom = (viewW - padding * 2) / canvasRect.Width;
        var fitZoomY = (viewH - padding * 2) / canvasRect.Height;
        var zoom = Math.Clamp(Math.Min(fitZoom, fitZoomY), MinZoom, MaxZoom);

        // Writes the zoom directly instead of calling SetZoom, so the refresh steps of SetZoom are
        // repeated below. The fit record is not updated, so the new zoom no longer matches it and
        // viewport resizes stop re-fitting.
        _currentZoom = zoom;
        _zoomTransform.SetCurrentValue(ScaleTransform.ScaleXProperty, zoom);
        _zoomTransform.SetCurrentValue(ScaleTransform.ScaleYProperty, zoom);

        var centerX = canvasRect.Left + canvasRect.Width / 2;
        var centerY = canvasRect.Top + canvasRect.Height / 2;
        _panTransform.SetCurrentValue(TranslateTransform.XProperty, viewW / 2 - centerX * zoom);
        _panTransform.SetCurrentValue(TranslateTransform.YProperty, viewH / 2 - centerY * zoom);

        UpdateZoomLevelText();
        UpdateRulers();
        UpdatePixelGrid();
        _viewportService?.NotifyViewportChanged();
        ZoomLevelChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RefreshHandles()
    {
        _inputHandler?.RefreshHandles();
    }

    /// <summary>
    /// AddGuideAndRecordAction yields null when the guide manager does not exist yet or InsertGuide
    /// refuses the guide. That null is handed straight to the caller.
    /// </summary>
    public GuideDefinition AddGuide(Orientation orientation, double position)
    {
        var guide = AddGuideAndRecordAction(orientation, position);
        UpdateRulers();
        return guide!;
    }

    /// <summary>
    /// A successful move makes the guide active and redraws the rulers. Returns false when there is
    /// no manager or no guide with that id.
    /// </summary>
    public bool MoveGuide(string guideId, double newPosition)
    {
        var moved = MoveGuideAndRecordAction(guideId, newPosition);
        if (moved)
        {
            SetActiveGuide(guideId);
            UpdateRulers();
        }

        return moved;
    }

    public bool RemoveGuide(string guideId)
    {
        var removed = RemoveGuideAndRecordAction(guideId);
        if (removed)
            UpdateRulers();

        return removed;
    }

    /// <param name="orientation">Filters the active selection to guides of this orientation.</param>
    /// <returns>True when the active guide was resolved (even if it ended up at the same position); false when no guide matched the optional orientation filter.</returns>
    public bool MoveGuideBy(Orientation orientation, double delta)
    {
        // Delta is in normalized units, and MoveGuideAndRecordAction clamps the result to [0, 1].
        // Moving a guide at 0.98 by 0.05 lands it at 1.0 and still returns true.
        var guide = ResolveActiveGuide(orientation);
        return guide is not null && MoveGuide(guide.Id, guide.Position + delta);
    }

    /// <summary>
    /// Deletes whichever guide is active; returns false when no active guide resolves.
    /// </summary>
    public bool RemoveActiveGuide()
    {
        var guide = ResolveActiveGuide();
        return guide is not null && RemoveGuide(guide.Id);
    }

    /// <summary>
    /// True only when the active guide has the given orientation.
    /// </summary>
    public bool CanMoveGuide(Orientation orientation)
        => ResolveActiveGuide(orientation) is not null;

    public bool CanRemoveGuide()
        => ResolveActiveGuide() is not null;

    /// <summary>
    /// Clears the selection first, while the items are still registered, so the SelectionChanged it
    /// raises can list them as removed.
    /// </summary>
    public void ResetSurface()
    {
        ClearSelection();

        // Handles, shadows and marquee are emptied explicitly because those layers sit outside the
        // z range cleared below.
        GetLayer("ResizeHandles")?.Canvas.Children.Clear();
        GetLayer("Shadows")?.Canvas.Children.Clear();
        GetLayer("Marquee")?.Canvas.Children.Clear();
        _inputHandler?.ResetSnapVisuals();
        _dimensionOverlay?.Hide();

        // Copied to a list before the map is cleared, and each item has its hover state dropped in
        // the input handler.
        foreach (var item in _registeredItems.Values.Select(pair => pair.Item).ToList())
        {
            _inputHandler?.ClearHoverIfItem(item);
        }
        _registeredItems.Clear();

        // Empties every layer with a ZOrder from 20 through 69. Built-in layers use 3, 5, 8, 15,
        // 70, 75, 80 and 85, so boundary, grid, guides and the upper chrome keep their content.
        // Layers registered in that range are treated as item content.
        foreach (var layer in _layers.Values)
        {
            if (layer.ZOrder >= 20 && layer.ZOrder < 70)
                layer.Canvas.Children.Clear();
        }
    }

    /// <summary>
    /// Opens or closes the shortcut legend. Opening needs the legend host: it records the focused
    /// element in this focus scope and builds the panel from the command registry. The host is
    /// hit-testable only while the legend is shown, so it does not block clicks otherwise.
    /// </summary>
    internal void ToggleShortcutLegend()
    {
        if (_shortcutLegend is not null)
        {
            DismissShortcutLegend();
        }
        else if (_legendHost is not null)
        {
            _focusBeforeLegend = System.Windows.Input.FocusManager.GetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(this));
            _shortcutLegend = ShortcutLegendOverlay.CreateLegendPanel(_commandRegistry);
            _shortcutLegend.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            _shortcutLegend.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // Clicking the legend dismisses it. The handler marks the click handled so it does not
            // reach the canvas.
            _shortcutLegend.MouseLeftButtonDown += OnLegendClickDismiss;
            _legendHost.Children.Add(_shortcutLegend);
            _legendHost.SetCurrentValue(IsHitTestVisibleProperty, true);
        }
    }

    /// <summary>
    /// Removes the legend and returns focus. The saved element is cleared before focusing, so a
    /// reentrant dismiss cannot reuse it.
    /// </summary>
    private void DismissShortcutLegend()
    {
        if (_shortcutLegend is not null)
        {
            _shortcutLegend.MouseLeftButtonDown -= OnLegendClickDismiss;
            _legendHost?.Children.Remove(_shortcutLegend);
            _legendHost?.SetCurrentValue(IsHitTestVisibleProperty, false);
            var previousFocus = _focusBeforeLegend;
            _focusBeforeLegend = null;
            // Focus is restored only if the saved element is still connected to a presentation
            // source. An element that has left its window since then is skipped.
            if (previousFocus is System.Windows.DependencyObject dep && System.Windows.PresentationSource.FromDependencyObject(dep) is not null)
            {
                System.Windows.Input.FocusManager.SetFocusedElement(
                    System.Windows.Input.FocusManager.GetFocusScope(this), previousFocus);
                previousFocus.Focus();
            }
            _shortcutLegend = null;
        }
    }

    private void OnLegendClickDismiss(object sender, MouseButtonEventArgs e)
    {
        DismissShortcutLegend();
        e.Handled = true;
    }

    /// <summary>
    /// Clamps first, so the pan math below uses the zoom that will actually be applied.
    /// </summary>
    internal void SetZoom(double zoom, Point? focalPoint = null)
    {
        var clamped = Math.Clamp(zoom, MinZoom, MaxZoom);

        // With a focal point, given in the same space as the pan, the pan is adjusted so the image
        // point under it stays in place. For pan 0, zoom 1, focal (100, 100) and new zoom 2: newX
        // = 100 − (100 − 0) / 1 × 2 = −100, and image x 100 lands at 100 × 2 − 100 = 100. The
        // 0.001 guard avoids dividing by a near-zero zoom.
        if (_panTransform is not null && focalPoint.HasValue && Math.Abs(_currentZoom) > 0.001)
        {
            var screen = focalPoint.Value;
            var newX = screen.X - (screen.X - _panTransform.X) / _currentZoom * clamped;
            var newY = screen.Y - (screen.Y - _panTransform.Y) / _currentZoom * clamped;
            _panTransform.SetCurrentValue(TranslateTransform.XProperty, newX);
            _panTransform.SetCurrentValue(TranslateTransform.YProperty, newY);
        }

        _currentZoom = clamped;

        if (_zoomTransform is not null)
        {
            _zoomTransform.SetCurrentValue(ScaleTransform.ScaleXProperty, _currentZoom);
            _zoomTransform.SetCurrentValue(ScaleTransform.ScaleYProperty, _currentZoom);
        }

        // Every zoom change refreshes the percentage text, the rulers (which also sync the
        // coordinate service), the pixel grid and the viewport listeners, then raises
        // ZoomLevelChanged.
        UpdateZoomLevelText();
        UpdateRulers();
        UpdatePixelGrid();
        _viewportService?.NotifyViewportChanged();
        ZoomLevelChanged?.Invoke(this, EventArgs.Empty);
    }

    internal IEnumerable<(IDesignerItem Item, FrameworkElement Visual)> GetRegisteredItems()
        => _registeredItems.Values;

    /// <summary>
    /// Returns entries top-most first. Hidden layers and hidden or collapsed visuals are skipped.
    /// Entries sort descending by layer ZOrder, item ZIndex and position among the layer canvas's
    /// children (later children draw on top), with ordinal id as the final tie-break for a
    /// repeatable order. Visuals outside any layer count as layer order 0 and child index −1.
    /// </summary>
    internal IEnumerable<(IDesignerItem Item, FrameworkElement Visual)> GetRegisteredItemsInHitTestOrder()
        => _registeredItems.Values
            .Select(entry => (Entry: entry, Layer: GetLayerForVisual(entry.Visual)))
            .Where(x => x.Layer is null || x.Layer.IsVisible)
            .Where(x => x.Entry.Visual.Visibility == Visibility.Visible)
            .OrderByDescending(x => x.Layer?.ZOrder ?? 0)
            .ThenByDescending(x => x.Entry.Item.ZIndex)
            .ThenByDescending(x => GetVisualOrder(x.Entry.Visual, x.Layer))
            .ThenBy(x => x.Entry.Item.Id, StringComparer.Ordinal)
            .Select(x => x.Entry);

    /// <summary>
    /// Matches only a direct child of a layer canvas. A visual nested inside another element on the
    /// canvas has a different Parent and is treated as outside any layer.
    /// </summary>
    private DesignerLayer? GetLayerForVisual(FrameworkElement visual)
    {
        foreach (var layer in _layers.Values)
        {
            if (ReferenceEquals(visual.Parent, layer.Canvas))
                return layer;
        }
        return null;
    }

    private static int GetVisualOrder(FrameworkElement visual, DesignerLayer? layer)
        => layer?.Canvas.Children.IndexOf(visual) ?? -1;

    /// <summary>
    /// Null for items that were never registered or have been unregistered.
    /// </summary>
    internal FrameworkElement? GetVisualForItem(IDesignerItem item)
    {
        return _registeredItems.TryGetValue(item.Id, out var pair) ? pair.Visual : null;
    }

    /// <summary>
    /// Shows the pointer as normalized coordinates with three decimals, so the image center reads
    /// (0.500, 0.500). Skipped while a status text is pinned or coordinates are off; the text is
    /// blanked when there is no image.
    /// </summary>
    internal void UpdateCoordinateDisplay(MouseEventArgs e)
    {
        if (_statusTextOverride is not null) return;
        if (_coordinateText is null || !ShowCoordinates) return;
        if (ImageActualWidth <= 0 || ImageActualHeight <= 0)
        {
            _coordinateText.SetCurrentValue(TextBlock.TextProperty, string.Empty);
            return;
        }

        // Without a layer host the point is the origin, which normalizes to (0, 0).
        var position = _layerHost is not null
            ? e.GetPosition(_layerHost)
            : default;
        var normalized = CanvasToNormalized(position);
        _coordinateText.SetCurrentValue(TextBlock.TextProperty,
            $"({normalized.X:F3}, {normalized.Y:F3})");
    }

    /// <summary>
    /// A non-null text pins that message and blocks coordinate updates. Null blanks the text and
    /// lets the updates resume.
    /// </summary>
    internal void SetStatusText(string? text)
    {
        _statusTextOverride = text;
        if (_coordinateText is null) return;
        if (text is not null)
        {
            _coordinateText.SetCurrentValue(TextBlock.TextProperty, text);
        }
        else
        {
            _coordinateText.SetCurrentValue(TextBlock.TextProperty, string.Empty);
        }
    }

    /// <summary>
    /// Announces the zoom text element, whose automation name UpdateZoomLevelText keeps current.
    /// </summary>
    internal void AnnounceZoom()
    {
        if (_zoomLevelText is not null)
            Announcer.Announce(_zoomLevelText);
    }

    /// <summary>
    /// The message becomes the element's automation name before the announcement, so the announcer
    /// speaks it even when the visible text differs.
    /// </summary>
    internal void AnnounceStatus(string message)
    {
        if (_coordinateText is null)
            return;

        AutomationProperties.SetName(_coordinateText, message);
        Announcer.Announce(_coordinateText);
    }

    /// <summary>
    /// Speaks only when the count differs from the last one spoken, so selecting three items twice
    /// in a row is announced once. Zero, one and many items use separate localized strings; the
    /// many case is formatted with the count.
    /// </summary>
    internal void AnnounceSelectionCount()
    {
        var count = SelectedItems.Count;
        if (count == _announcedSelectionCount)
            return;

        _announcedSelectionCount = count;
        var message = count switch
        {
            0 => CommonStrings.Designer_Selection_Cleared,
            1 => CommonStrings.Designer_Selection_One,
            _ => string.Format(System.Globalization.CultureInfo.CurrentCulture, CommonStrings.Designer_Selection_Many, count),
        };
        AnnounceStatus(message);
    }

    /// <summary>
    /// Thin raisers called from outside this class. Each call creates fresh event args around the
    /// given item list.
    /// </summary>
    internal void RaiseItemDragStarted(IReadOnlyList<IDesignerItem> items)
        => ItemDragStarted?.Invoke(this, new DesignerItemDragEventArgs(items));

    internal void RaiseItemDragDelta(IReadOnlyList<IDesignerItem> items)
        => ItemDragDelta?.Invoke(this, new DesignerItemDragEventArgs(items));

    internal void RaiseItemDragCompleted(IReadOnlyList<IDesignerItem> items)
        => ItemDragCompleted?.Invoke(this, new DesignerItemDragEventArgs(items));

    internal void RaiseItemDragCancelled(IReadOnlyList<IDesignerItem> items)
        => ItemDragCancelled?.Invoke(this, new DesignerItemDragEventArgs(items));

    /// <summary>
    /// Wraps a programmatic move in one history batch, labelled by the caller, and raises drag
    /// started and completed around it so listeners treat it like a finished drag. EndBatch runs
    /// even if the mutation throws, but handles and the dimension overlay refresh only when it
    /// returns normally. An empty list does nothing.
    /// </summary>
    internal void ApplyItemMove(IReadOnlyList<IDesignerItem> items, string label, Action mutate)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(mutate);

        if (items.Count == 0)
            return;

        var history = _services?.History;
        history?.BeginBatch(label);
        try
        {
            RaiseItemDragStarted(items);
            mutate();
            RaiseItemDragCompleted(items);
        }
        finally
        {
            history?.EndBatch();
        }

        _inputHandler?.RefreshHandles();
        UpdateDimensionOverlay();
    }

    internal void RaiseCopyDragCompleted(IReadOnlyList<IDesignerItem> clones, IReadOnlyList<IDesignerItem> originals)
        => CopyDragCompleted?.Invoke(this, new DesignerCopyDragCompletedEventArgs(clones, originals));

    /// <summary>
    /// Start, completion and cancellation carry no clamp flag (default null); only delta events
    /// report whether the resize was clamped.
    /// </summary>
    internal void RaiseItemResizeStarted(IResizableDesignerItem item, ResizeDirection direction)
        => ItemResizeStarted?.Invoke(this, new DesignerItemResizeEventArgs(item, direction, default));

    internal void RaiseItemResizeDelta(IResizableDesignerItem item, ResizeDirection direction, bool? isClamped = null)
        => ItemResizeDelta?.Invoke(this, new DesignerItemResizeEventArgs(item, direction, isClamped));

    internal void RaiseItemResizeCompleted(IResizableDesignerItem item, ResizeDirection direction)
        => ItemResizeCompleted?.Invoke(this, new DesignerItemResizeEventArgs(item, direction, default));

    internal void RaiseItemResizeCancelled(IResizableDesignerItem item, ResizeDirection direction)
        => ItemResizeCancelled?.Invoke(this, new DesignerItemResizeEventArgs(item, direction, default));

    internal void RaiseItemDoubleClicked(IDesignerItem item)
        => ItemDoubleClicked?.Invoke(this, new DesignerItemDoubleClickedEventArgs(item));

    /// <summary>
    /// Routed, unlike the other item events, so containers can handle creation without subscribing
    /// to this control directly.
    /// </summary>
    internal void RaiseItemCreated(Rect normalizedBounds, DesignerDrawingTool tool, object? context)
        => RaiseEvent(new DesignerItemCreatedEventArgs(ItemCreatedEvent, this, normalizedBounds, tool, context));

    /// <summary>
    /// Raises the routed event first, and a handler that marks it handled replaces the built-in
    /// menu. Otherwise a menu is built from the contributors using the hit item, the normalized
    /// position, a copy of the selection and the services. It opens only if some contributor added
    /// entries.
    /// </summary>
    internal void RaiseContextMenuRequested(Point canvasPosition, IDesignerItem? hitItem, bool isKeyboardInvoked = false)
    {
        var args = new DesignerContextMenuEventArgs(ContextMenuRequestedEvent, this, canvasPosition, hitItem, isKeyboardInvoked);
        RaiseEvent(args);
        if (args.Handled) return;

        if (_services is null) return;

        var normalized = CanvasToNormalized(canvasPosition);
        var ctx = new ContextMenuContext(
            hitItem,
            normalized,
            SelectedItems.ToList(),
            _services);

        var menu = BuildContextMenu(ctx);
        if (menu is not null)
        {
            PlaceContextMenu(menu, args);
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Mouse-invoked menus open at the pointer. Keyboard-invoked menus are placed relative to this
    /// control, at the canvas position translated out of the Grid layer's canvas, or at the
    /// control's center if that layer does not exist.
    /// </summary>
    public void PlaceContextMenu(ContextMenu menu, DesignerContextMenuEventArgs e)
    {
        menu.PlacementTarget = this;

        if (!e.IsKeyboardInvoked)
        {
            menu.Placement = PlacementMode.MousePoint;
            return;
        }

        menu.Placement = PlacementMode.RelativePoint;
        var layer = GetLayer("Grid")?.Canvas;
        var point = layer?.TranslatePoint(e.CanvasPosition, this)
                    ?? new Point(ActualWidth / 2, ActualHeight / 2);
        menu.HorizontalOffset = point.X;
        menu.VerticalOffset = point.Y;

        // Returns focus to the element that had it when the menu opened, exactly once. The closed
        // handler unsubscribes itself and skips elements that are hidden or already contain
        // keyboard focus.
        var previousFocus = Keyboard.FocusedElement as UIElement;
        RoutedEventHandler? onClosed = null;
        onClosed = (_, _) =>
        {
            menu.Closed -= onClosed;
            if (previousFocus is not null && previousFocus.IsVisible && !previousFocus.IsKeyboardFocusWithin)
                previousFocus.Focus();
        };
        menu.Closed += onClosed;
    }

    /// <summary>
    /// Builds a keyboard context-menu request. The visible normalized region (the whole image when
    /// there is no viewport service) is converted to image pixels so the anchor can be kept on
    /// screen.
    /// </summary>
    internal void OpenContextMenuFromKeyboard()
    {
        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        var visible = _viewportService?.VisibleNormalizedRect ?? new Rect(0, 0, 1, 1);
        var visibleCanvasRect = new Rect(
            visible.X * imgW, visible.Y * imgH,
            visible.Width * imgW, visible.Height * imgH);

        // Without a selection, the menu anchors at the center of the visible area and has no hit
        // item.
        if (SelectedItems.Count == 0)
        {
            var fallback = new Point(visibleCanvasRect.X + visibleCanvasRect.Width / 2,
                                     visibleCanvasRect.Y + visibleCanvasRect.Height / 2);
            RaiseContextMenuRequested(fallback, hitItem: null, isKeyboardInvoked: true);
            return;
        }

        // Only the first selected item is used, and its center is clamped into the visible area.
        // If the center is at x = 900 but the visible area spans 0 to 800, the anchor sits at 800.
        var item = SelectedItems[0];
        var bounds = item.GetBounds(imgW, imgH);
        var anchor = new Point(
            Math.Clamp(bounds.X + bounds.Width / 2, visibleCanvasRect.Left, visibleCanvasRect.Right),
            Math.Clamp(bounds.Y + bounds.Height / 2, visibleCanvasRect.Top, visibleCanvasRect.Bottom));
        RaiseContextMenuRequested(anchor, item, isKeyboardInvoked: true);
    }

    /// <summary>
    /// Collects entries from each contributor in Order, skipping any contributor that throws. A
    /// separator goes before a contributor's entries whenever an earlier contributor added some. If
    /// A adds 2, B adds 0 and C adds 3, the result is a1, a2, separator, c1, c2, c3. Returns null
    /// when nothing was added, so no empty menu opens.
    /// </summary>
    public ContextMenu? BuildContextMenu(ContextMenuContext context)
    {
        var items = new List<object>();
        var lastNonEmptyCount = 0;

        foreach (var contributor in _contextMenuContributors)
        {
            var before = items.Count;
            try
            {
                contributor.Contribute(context, items);
            }
            catch
            {
                continue;
            }

            if (items.Count > before && lastNonEmptyCount > 0)
            {
                items.Insert(before, new Separator());
            }

            // For separators only whether this value is above zero matters, meaning whether any
            // earlier contributor added entries. A contributor that adds nothing therefore
            // produces no separator.
            if (items.Count > lastNonEmptyCount)
                lastNonEmptyCount = items.Count;
        }

        if (items.Count == 0) return null;

        var menu = new ContextMenu();
        foreach (var item in items)
        {
            menu.Items.Add(item);
        }
        return menu;
    }

    internal void RaiseEscapePressed()
    {
        RaiseEvent(new RoutedEventArgs(EscapePressedEvent, this));
    }

    /// <summary>
    /// Active only when something subscribes to ItemDropPreview. A subscriber that leaves the args
    /// unhandled refuses the drop with effect None, and the drag event is marked handled either
    /// way.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (ItemDropPreview is null) return;

        var args = CreateDropEventArgs(e);
        ItemDropPreview(this, args);
        if (!args.Handled) e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// The handled status comes from the ItemDropped subscriber.
    /// </summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (ItemDropped is null) return;

        var args = CreateDropEventArgs(e);
        ItemDropped(this, args);
        e.Handled = args.Handled;
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        base.OnDragLeave(e);
        // Raised for every drag leave, whether or not preview subscribers exist.
        ExternalDragLeft?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// GetPosition maps the pointer into the layer host's coordinates, the same space
    /// CanvasToNormalized divides by the image size. The raw point, the normalized point and the
    /// original drag args are all passed along.
    /// </summary>
    private DesignerDropEventArgs CreateDropEventArgs(DragEventArgs e)
    {
        var position = _layerHost is not null
            ? e.GetPosition(_layerHost)
            : default;
        var normalized = CanvasToNormalized(position);
        return new DesignerDropEventArgs(normalized, position, e);
    }

    /// <summary>
    /// Hides the overlay when dimensions are off or nothing is selected. Otherwise it redraws for a
    /// copy of the selection at the current image size. The info bar is refreshed in both cases.
    /// </summary>
    internal void UpdateDimensionOverlay()
    {
        if (_dimensionOverlay is null) return;

        if (!ShowDimensions || SelectedItems.Count == 0)
        {
            _dimensionOverlay.Hide();
        }
        else
        {
            _dimensionOverlay.Update(SelectedItems.ToList(), ImageActualWidth, ImageActualHeight, DimensionMode);
        }

        UpdateSelectionInfo();
    }

    /// <summary>
    /// Collapses the bar when nothing is selected. One item shows its type name with "Editable" and
    /// "ViewModel" removed, plus its pixel size and position: a type named EditableBoxViewModel,
    /// 120 × 40 px at (10, 20), reads "Box | 120 × 40 px | (10, 20)". Several items show only a
    /// count. Math.Round rounds halves to even, so 2.5 shows as 2.
    /// </summary>
    internal void UpdateSelectionInfo()
    {
        if (_selectionInfoBar is null || _selectionInfoText is null) return;

        if (SelectedItems.Count == 0)
        {
            _selectionInfoBar.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
            return;
        }

        _selectionInfoBar.SetCurrentValue(VisibilityProperty, Visibility.Visible);

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;

        if (SelectedItems.Count == 1)
        {
            var item = SelectedItems[0];
            var bounds = item.GetBounds(imgW, imgH);
            var typeName = item.GetType().Name.Replace("Editable", "").Replace("ViewModel", "");
            _selectionInfoText.SetCurrentValue(TextBlock.TextProperty,
                $"{typeName} | {Math.Round(bounds.Width)} × {Math.Round(bounds.Height)} px | ({Math.Round(bounds.X)}, {Math.Round(bounds.Y)})");
        }
        else
        {
            _selectionInfoText.SetCurrentValue(TextBlock.TextProperty, $"Selected: {SelectedItems.Count} items");
        }
    }

    private static void OnDimensionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc) vdc.UpdateDimensionOverlay();
    }

    private static void OnDesignerCommandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc) vdc.ReseedDesignerCommands();
    }

    /// <summary>
    /// The contributors are created only in EnsurePersistentState, so this guard skips reseeding
    /// until the services exist.
    /// </summary>
    private void ReseedDesignerCommands()
    {
        if (_selectionMenuContributor is null || _clipboardMenuContributor is null) return;
        foreach (var command in BuiltInDesignerCommands.CreateAll(this, DesignerCommands))
        {
            _commandRegistry.Register(command);
        }
    }

    private static void OnDrawingToolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.Cursor = (DesignerDrawingTool)e.NewValue != DesignerDrawingTool.None
                ? Cursors.Cross
                : Cursors.Arrow;
    }

    private static void OnGridPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.RebuildGridOverlay();
    }

    private static void OnShowRulersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.UpdateRulerVisibility();
    }

    private static void OnShowGuidesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
        {
            if (vdc._guideOverlay is not null)
            {
                var visibility = vdc.ShowGuides ? Visibility.Visible : Visibility.Collapsed;
                vdc._guideOverlay.SetCurrentValue(VisibilityProperty, visibility);
            }
            vdc.UpdateAllGuideLinePositions();
        }
    }

    private static void OnShowPixelGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.UpdatePixelGrid();
    }

    private static void OnCanvasBackgroundModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.UpdateCanvasBackground();
    }

    private static void OnShowCanvasBoundaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualDesignerControl vdc)
            vdc.UpdateCanvasBoundaryVisibility();
    }

    private void UpdateCanvasBoundaryVisibility()
    {
        if (_canvasBoundaryLayer is not null)
            _canvasBoundaryLayer.IsVisible = ShowCanvasBoundary;
    }

    /// <summary>
    /// Repositions the boundary only while it is shown and the image has a size.
    /// </summary>
    private void UpdateCanvasBoundary()
    {
        if (_canvasBoundaryLayer is null || !ShowCanvasBoundary)
            return;

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW > 0 && imgH > 0)
            _canvasBoundaryLayer.UpdatePositions(imgW, imgH);
    }

    /// <summary>
    /// Frozen brushes are immutable and can be shared across instances and threads, which lets them
    /// serve as static defaults.
    /// </summary>
    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color); brush.Freeze(); return brush;
    }

    private static DoubleCollection FrozenDash(params double[] values)
    {
        var dash = new DoubleCollection(values);
        dash.Freeze();
        return dash;
    }

    /// <summary>
    /// Captures the selected ids before a mutation. With no service the snapshot is an empty set.
    /// </summary>
    private void SnapshotSelection()
    {
        _selectionSnapshot = _selectionService is not null
            ? new HashSet<string>(_selectionService.SelectedItems.Select(i => i.Id))
            : new HashSet<string>();
    }

    /// <summary>
    /// Turns the service's untyped change into a diff. Items selected now but absent from the
    /// snapshot are added. Snapshot ids no longer selected are removed, resolved through the
    /// registered items, so an id that is no longer registered is left out. A change made without a
    /// snapshot treats every current item as added.
    /// </summary>
    private void OnSelectionServiceChanged(object? sender, EventArgs e)
    {
        if (_selectionService is null) return;

        var current = _selectionService.SelectedItems;
        var currentIds = new HashSet<string>(current.Select(i => i.Id));
        var previousIds = _selectionSnapshot ?? new HashSet<string>();

        var added = new List<IDesignerItem>();
        var removed = new List<IDesignerItem>();

        foreach (var item in current)
        {
            if (!previousIds.Contains(item.Id))
                added.Add(item);
        }

        foreach (var id in previousIds)
        {
            if (!currentIds.Contains(id))
            {
                var item = GetRegisteredItems().Select(p => p.Item).FirstOrDefault(i => i.Id == id);
                if (item is not null) removed.Add(item);
            }
        }

        // Cleared so that each snapshot serves exactly one change.
        _selectionSnapshot = null;

        // Raised only when the diff is non-empty; a change that ends with the same set raises
        // nothing.
        if (added.Count > 0 || removed.Count > 0)
            SelectionChanged?.Invoke(this, new DesignerSelectionChangedEventArgs(added, removed));
    }

    /// <summary>
    /// Runs once per control, with the services field serving as the done flag. Everything created
    /// here is kept across template changes.
    /// </summary>
    private void EnsurePersistentState()
    {
        if (_services is not null)
            return;

        _guideManager = new DesignerGuideManager(50);
        _guideManager.GuideAdded += OnGuideAdded;
        _guideManager.GuideRemoved += OnGuideRemoved;
        _guideManager.GuideMoved += OnGuideMoved;
        _guideManager.GuidesReloaded += OnGuidesReloaded;

        // On the first template application the overlay host is already bound, so RegisterOverlay
        // adds this canvas at once. Later applications re-add it from the overlay dictionary.
        _guideOverlay = RegisterOverlay("guides", 50, false);

        _snapEngine = SnapEngineFactory.CreateDefault();

        _viewportService = new DesignerViewportService(this);
        // Viewport changes reposition the guide lines and the canvas boundary.
        _viewportService.ViewportChanged += OnViewportChangedForGuides;

        _coordinateService = new DesignerCoordinateService();

        // The selection service looks items up by id through the registered-item map and can
        // enumerate all of them. Only items whose IsSelectable is true can be selected.
        _selectionService = new DesignerSelectionService(
            id => GetRegisteredItems().Select(p => p.Item).FirstOrDefault(i => i.Id == id),
            () => GetRegisteredItems().Select(p => p.Item));
        _selectionService.SelectionFilter = item => item.IsSelectable;
        _selectionService.SelectionChanged += OnSelectionServiceChanged;

        var history = new DesignerActionHistoryService();

        _services = new DesignerServices(_coordinateService, _selectionService, history, _viewportService, _guideManager, _snapEngine);

        _selectionMenuContributor = new SelectionMenuContributor(this);
        _clipboardMenuContributor = new ClipboardMenuContributor(this);

        // Registration order does not set menu order, because RegisterContextMenuContributor sorts
        // by each contributor's Order.
        RegisterContextMenuContributor(new SelectAtCursorContributor(this));
        RegisterContextMenuContributor(new SelectAllItemsContributor(this));
        RegisterContextMenuContributor(_selectionMenuContributor);
        RegisterContextMenuContributor(new LockingMenuContributor());
        RegisterContextMenuContributor(new AlignmentMenuContributor(this));
        RegisterContextMenuContributor(new DistributionMenuContributor(this));
        RegisterContextMenuContributor(_clipboardMenuContributor);
        RegisterContextMenuContributor(new GuideMenuContributor(_guideManager));
        RegisterContextMenuContributor(new ViewMenuContributor(this));

        // Subscribed here so that every diffed selection change refreshes the dimension overlay
        // and info bar and may announce the count.
        SelectionChanged += OnSelectionChangedForChrome;
    }

    /// <summary>
    /// Announcements are skipped during marquee selection so intermediate counts are not spoken.
    /// AnnounceSelectionCount compares against the last count it spoke, so a later call speaks the
    /// current count if it differs.
    /// </summary>
    private void OnSelectionChangedForChrome(object? sender, DesignerSelectionChangedEventArgs e)
    {
        UpdateDimensionOverlay();
        UpdateSelectionInfo();
        if (InteractionState != DesignerInteractionState.MarqueeSelecting)
            AnnounceSelectionCount();
    }

    /// <summary>
    /// Queues one refresh at Loaded priority, which the dispatcher runs after pending layout and
    /// render work. The new elements then have sizes when the handles are placed.
    /// </summary>
    private void ScheduleChromeRefreshAfterLayout()
    {
        if (_chromeRefreshPending)
            return;

        _chromeRefreshPending = true;
        Dispatcher.InvokeAsync(RefreshChromeAfterLayout, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Also drops the keep-viewport flag. If the new image element had not reported its first size
    /// by this point, a later first sizing zooms to fit as usual.
    /// </summary>
    private void RefreshChromeAfterLayout()
    {
        _chromeRefreshPending = false;
        _keepViewportOnNextImageSize = false;
        _inputHandler?.RefreshHandles();
        UpdateDimensionOverlay();
        UpdateSelectionInfo();
    }

    /// <summary>
    /// Releases everything tied to the old elements. The layer and overlay canvases stay in their
    /// dictionaries for the next host.
    /// </summary>
    private void DetachOldTemplate()
    {
        _inputHandler?.Detach();
        _inputHandler = null;

        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -= OnScrollViewerScrollChanged;
            _scrollViewer.SizeChanged -= OnScrollViewerSizeChanged;
            _scrollViewer.RemoveHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)OnScrollViewerPreviewMouseDownFocus);
        }
        _canvasBoundaryLayer?.Detach();
        _canvasBoundaryLayer = null;
        _dimensionOverlay = null;

        if (_image is not null)
            _image.SizeChanged -= OnImageSizeChanged;

        _layerHost?.Children.Clear();
        _overlayHost?.Children.Clear();
    }

    /// <summary>
    /// Built-in layers with fixed z orders: background aids below 20 and interaction chrome at 70
    /// and above. That leaves 20 through 69 for item layers, which ResetSurface clears wholesale.
    /// </summary>
    private void EnsureBuiltInLayers()
    {
        AddLayerIfMissing("CanvasBoundary", 3, isHitTestVisible: false);
        AddLayerIfMissing("Grid", 5, isHitTestVisible: false);
        AddLayerIfMissing("Guides", 8, isHitTestVisible: false);
        AddLayerIfMissing("Shadows", 15, isHitTestVisible: false);
        AddLayerIfMissing("ResizeHandles", 70, isHitTestVisible: true);
        AddLayerIfMissing("Dimensions", 75, isHitTestVisible: false);
        AddLayerIfMissing("Marquee", 80, isHitTestVisible: false);
        AddLayerIfMissing("SnapGuides", 85, isHitTestVisible: false);
    }

    private void AddLayerIfMissing(string name, int zOrder, bool isHitTestVisible)
    {
        if (!_layers.ContainsKey(name))
            RegisterLayer(name, zOrder, isHitTestVisible);
    }

    /// <summary>
    /// Inserts before the first child whose Panel z index exceeds the new layer's ZOrder, so an
    /// equal value goes after existing children. With children at 3, 5, 8 and 70, a new layer at 30
    /// gets index 3, between 8 and 70.
    /// </summary>
    private void InsertLayerInOrder(DesignerLayer newLayer)
    {
        if (_layerHost is null)
            return;
        var index = 0;
        foreach (UIElement child in _layerHost.Children)
        {
            if (Panel.GetZIndex(child) > newLayer.ZOrder)
                break;
            index++;
        }
        _layerHost.Children.Insert(index, newLayer.Canvas);
    }

    /// <summary>
    /// Shows whole percent, so 1.15 becomes "115%". It also sets a localized automation name
    /// containing the same text for screen readers.
    /// </summary>
    private void UpdateZoomLevelText()
    {
        if (_zoomLevelText is not null)
        {
            var percent = $"{_currentZoom * 100:F0}%";
            _zoomLevelText.SetCurrentValue(TextBlock.TextProperty, percent);
            AutomationProperties.SetName(_zoomLevelText,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    CommonStrings.Designer_Zoom_AutomationName, percent));
        }
    }

    /// <summary>
    /// Clearing the Grid canvas also removes the pixel-grid rectangle, so its field is nulled first
    /// and UpdatePixelGrid adds a fresh one at the end. Lines are drawn only when the grid is on,
    /// the image has a size and spacing is at least 0.01.
    /// </summary>
    private void RebuildGridOverlay()
    {
        var gridLayer = GetLayer("Grid");
        if (gridLayer is null) return;

        _pixelGridRect = null;
        gridLayer.Canvas.Children.Clear();

        if (ShowGrid &&
            ImageActualWidth > 0 &&
            ImageActualHeight > 0 &&
            GridSpacing >= 0.01)
        {
            var imgW = ImageActualWidth;
            var imgH = ImageActualHeight;
            var brush = GridBrush;
            var spacing = GridSpacing;

            // Positions are normalized steps rounded to whole pixels. Lines start one step in and
            // stop before the far edge, so the borders get no grid line.
            for (var x = spacing; x < 1.0; x += spacing)
            {
                var px = Math.Round(x * imgW);
                gridLayer.Canvas.Children.Add(new Line
                {
                    X1 = px,
                    Y1 = 0,
                    X2 = px,
                    Y2 = imgH,
                    Stroke = brush,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true,
                });
            }

            for (var y = spacing; y < 1.0; y += spacing)
            {
                var py = Math.Round(y * imgH);
                gridLayer.Canvas.Children.Add(new Line
                {
                    X1 = 0,
                    Y1 = py,
                    X2 = imgW,
                    Y2 = py,
                    Stroke = brush,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true,
                });
            }
        }

        UpdatePixelGrid();
    }

    /// <summary>
    /// Replaces the pixel-grid rectangle instead of updating it, because its brush depends on the
    /// zoom. The rectangle covers the whole image and is not hit-testable.
    /// </summary>
    internal void UpdatePixelGrid()
    {
        var gridLayer = GetLayer("Grid");
        if (gridLayer is null) return;

        if (_pixelGridRect is not null)
        {
            gridLayer.Canvas.Children.Remove(_pixelGridRect);
            _pixelGridRect = null;
        }

        if (!ShowPixelGrid || !PixelGridOverlay.ShouldShow(_currentZoom))
            return;

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        _pixelGridRect = new Rectangle
        {
            Width = imgW,
            Height = imgH,
            Fill = PixelGridOverlay.CreateGridBrush(_currentZoom),
            IsHitTestVisible = false,
        };
        gridLayer.Canvas.Children.Add(_pixelGridRect);
    }

    /// <summary>
    /// ThemeAware and any other value put no brush on the scroll viewer. The solid brush is created
    /// anew on each call.
    /// </summary>
    private void UpdateCanvasBackground()
    {
        if (_scrollViewer is null) return;

        _scrollViewer.SetCurrentValue(BackgroundProperty, CanvasBackgroundMode switch
        {
            CanvasBackground.Solid => new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
            CanvasBackground.Checkerboard => PixelGridOverlay.CreateCheckerboardBrush(),
            _ => null,
        });
    }

    /// <summary>
    /// A scroll event with no offset or viewport change only syncs the coordinate service. A real
    /// change redraws the rulers, which also syncs and notifies viewport listeners such as the
    /// guide lines.
    /// </summary>
    private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.HorizontalChange == 0 && e.VerticalChange == 0 &&
            e.ViewportWidthChange == 0 && e.ViewportHeightChange == 0)
        {
            SyncCoordinateService();
        }
        else
        {
            UpdateRulers();
        }
    }

    /// <summary>
    /// Keeps keyboard focus on the control after any press in the viewport, so its key bindings and
    /// commands stay reachable.
    /// </summary>
    private void OnScrollViewerPreviewMouseDownFocus(object sender, MouseButtonEventArgs e)
    {
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), this);
        Focus();
    }

    /// <summary>
    /// Automatic re-fit on resize applies only while zoom and pan exactly equal what the last
    /// ZoomToFit produced.
    /// </summary>
    private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_fitZoom is { } fitZoom && _panTransform is not null && fitZoom == _currentZoom && _fitPan == new Vector(_panTransform.X, _panTransform.Y))
        {
            ZoomToFit();
        }
    }

    /// <summary>
    /// Every image resize resyncs coordinates, rebuilds the grid and repositions guides before
    /// raising ImageSizeChanged.
    /// </summary>
    private void OnImageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncCoordinateService();
        RebuildGridOverlay();
        UpdateAllGuideLinePositions();
        ImageSizeChanged?.Invoke(this, EventArgs.Empty);

        // Only the first sizing (width from 0 to positive) resets the view, and only when no
        // preserved viewport is waiting. The fit is deferred to Loaded priority so the scroll
        // viewer has its final size.
        if (ShouldResetViewportOnImageSizeChange(e.PreviousSize, e.NewSize))
        {
            if (_keepViewportOnNextImageSize)
            {
                _keepViewportOnNextImageSize = false;
                return;
            }

            Dispatcher.InvokeAsync(ZoomToFit, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private static bool ShouldResetViewportOnImageSizeChange(Size previousSize, Size newSize)
    {
        return previousSize.Width == 0 && newSize.Width > 0;
    }

    /// <summary>
    /// Recreates every guide line in its settled look (passive brush, dashed, 1 px) after the
    /// manager reloads its guides, dropping lines for ids that no longer exist. Aliased edges keep
    /// the 1 px line crisp.
    /// </summary>
    private void RebuildGuideOverlayLines()
    {
        if (_guideOverlay is null || _guideManager is null) return;

        foreach (var line in _guideLines.Values)
        {
            _guideOverlay.Children.Remove(line);
        }
        _guideLines.Clear();

        foreach (var guide in _guideManager.Guides)
        {
            var line = new Line
            {
                Stroke = GuidePassiveBrush,
                StrokeThickness = 1,
                StrokeDashArray = GuideDashArray,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
            };
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            _guideLines[guide.Id] = line;
            _guideOverlay.Children.Add(line);
            UpdateGuideLinePosition(guide, line);
        }
    }

    /// <summary>
    /// A new guide becomes active and gets a line that starts solid and brighter, then animates
    /// into the settled dashed look. The rulers are redrawn to show its head.
    /// </summary>
    private void OnGuideAdded(object? sender, GuideEventArgs e)
    {
        SetActiveGuide(e.Guide.Id);
        if (_guideOverlay is null) return;

        var line = new Line
        {
            Stroke = GuidePassiveBrush,
            StrokeThickness = 1.5,
            Opacity = 1.0,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
        RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);

        _guideLines[e.Guide.Id] = line;
        _guideOverlay.Children.Add(line);
        UpdateGuideLinePosition(e.Guide, line);
        UpdateRulers();
        AnimateGuideToPassive(line);
    }

    /// <summary>
    /// Over 300 ms, fades opacity from 1.0 to 0.4 and thins the stroke from 1.5 to 1.0 with
    /// quadratic easing, switching to the dash pattern at 150 ms. Storyboards hold their final
    /// values by default, so those values keep overriding the line's local settings afterwards.
    /// </summary>
    private static void AnimateGuideToPassive(Line line)
    {
        var duration = TimeSpan.FromMilliseconds(300);
        var ease = new QuadraticEase();

        var opacityAnim = new DoubleAnimation(1.0, 0.4, new Duration(duration)) { EasingFunction = ease };
        var thicknessAnim = new DoubleAnimation(1.5, 1.0, new Duration(duration)) { EasingFunction = ease };
        var dashAnim = new ObjectAnimationUsingKeyFrames();
        dashAnim.KeyFrames.Add(new DiscreteObjectKeyFrame(GuideDashArray, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));

        var storyboard = new Storyboard();
        storyboard.Children.Add(opacityAnim);
        storyboard.Children.Add(thicknessAnim);
        storyboard.Children.Add(dashAnim);

        Storyboard.SetTarget(opacityAnim, line);
        Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(UIElement.OpacityProperty));
        Storyboard.SetTarget(thicknessAnim, line);
        Storyboard.SetTargetProperty(thicknessAnim, new PropertyPath(Shape.StrokeThicknessProperty));
        Storyboard.SetTarget(dashAnim, line);
        Storyboard.SetTargetProperty(dashAnim, new PropertyPath(Shape.StrokeDashArrayProperty));

        storyboard.Begin();
    }

    /// <summary>
    /// If the removed guide is the active one, the active guide is cleared first. Then its line is
    /// dropped and the rulers are redrawn.
    /// </summary>
    private void OnGuideRemoved(object? sender, GuideEventArgs e)
    {
        if (_activeGuideId == e.Guide.Id)
            SetActiveGuide(null);

        if (_guideLines.Remove(e.Guide.Id, out var line))
        {
            _guideOverlay?.Children.Remove(line);
        }
        UpdateRulers();
    }

    private void OnGuideMoved(object? sender, GuideEventArgs e)
    {
        SetActiveGuide(e.Guide.Id);
        if (_guideLines.TryGetValue(e.Guide.Id, out var line))
        {
            UpdateGuideLinePosition(e.Guide, line);
        }
        UpdateRulers();
    }

    /// <summary>
    /// Keeps the active id only if it still names a guide after the reload, and clears it
    /// otherwise. Then all lines are rebuilt.
    /// </summary>
    private void OnGuidesReloaded(object? sender, EventArgs e)
    {
        SetActiveGuide(ResolveActiveGuide()?.Id);
        RebuildGuideOverlayLines();
    }

    private void OnViewportChangedForGuides(object? sender, EventArgs e)
    {
        UpdateAllGuideLinePositions();
        UpdateCanvasBoundary();
    }

    private void UpdateAllGuideLinePositions()
    {
        if (_guideManager is null) return;
        foreach (var guide in _guideManager.Guides)
        {
            if (_guideLines.TryGetValue(guide.Id, out var line))
                UpdateGuideLinePosition(guide, line);
        }
    }

    /// <summary>
    /// Positions a guide's line across the whole control, skipping until both the control and the
    /// image have sizes. When rulers are shown and a ruler canvas is null, its size counts as 20
    /// px.
    /// </summary>
    private void UpdateGuideLinePosition(GuideDefinition guide, Line line)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0 || ImageActualWidth <= 0 || ImageActualHeight <= 0)
            return;

        var leftRulerWidth = ShowRulers ? (_leftRuler?.ActualWidth ?? 20) : 0;
        var topRulerHeight = ShowRulers ? (_topRuler?.ActualHeight ?? 20) : 0;

        // The coordinate service maps the normalized position to screen space, and the ruler size
        // is added as an offset.
        if (_coordinateService is not null)
        {
            var normalized = guide.Orientation.ToOrientation() == Orientation.Horizontal
                ? new Point(0, guide.Position)
                : new Point(guide.Position, 0);
            var screen = _coordinateService.Transform(normalized, CoordinateSpace.Normalized, CoordinateSpace.Screen);
            if (guide.Orientation.ToOrientation() == Orientation.Horizontal)
            {
                var screenY = topRulerHeight + screen.Y;
                line.SetCurrentValue(Line.X1Property, 0.0);
                line.SetCurrentValue(Line.X2Property, ActualWidth);
                line.SetCurrentValue(Line.Y1Property, screenY);
                line.SetCurrentValue(Line.Y2Property, screenY);
            }
            else
            {
                var screenX = leftRulerWidth + screen.X;
                line.SetCurrentValue(Line.X1Property, screenX);
                line.SetCurrentValue(Line.X2Property, screenX);
                line.SetCurrentValue(Line.Y1Property, 0.0);
                line.SetCurrentValue(Line.Y2Property, ActualHeight);
            }
        }
        else
        {
            // The same mapping done by hand: ruler offset + position × image size × zoom + pan −
            // scroll. For a horizontal guide at 0.5, image height 600, zoom 2, pan Y −100, scroll
            // 50 and a 20 px top ruler: 20 + 600 − 100 − 50 = 470.
            var zoom = CurrentZoom;
            var panX = PanTransform?.X ?? 0;
            var panY = PanTransform?.Y ?? 0;
            var scrollX = _scrollViewer?.HorizontalOffset ?? 0;
            var scrollY = _scrollViewer?.VerticalOffset ?? 0;

            if (guide.Orientation.ToOrientation() == Orientation.Horizontal)
            {
                var screenY = topRulerHeight + guide.Position * ImageActualHeight * zoom + panY - scrollY;
                line.SetCurrentValue(Line.X1Property, 0.0);
                line.SetCurrentValue(Line.X2Property, ActualWidth);
                line.SetCurrentValue(Line.Y1Property, screenY);
                line.SetCurrentValue(Line.Y2Property, screenY);
            }
            else
            {
                var screenX = leftRulerWidth + guide.Position * ImageActualWidth * zoom + panX - scrollX;
                line.SetCurrentValue(Line.X1Property, screenX);
                line.SetCurrentValue(Line.X2Property, screenX);
                line.SetCurrentValue(Line.Y1Property, 0.0);
                line.SetCurrentValue(Line.Y2Property, ActualHeight);
            }
        }
    }

    /// <summary>
    /// Pushes image size, zoom, pan and scroll into the coordinate service. Every Transform call
    /// relies on these being current, which is why UpdateRulers calls this first.
    /// </summary>
    private void SyncCoordinateService()
    {
        if (_coordinateService is null) return;
        _coordinateService.CanvasWidth = ImageActualWidth;
        _coordinateService.CanvasHeight = ImageActualHeight;
        _coordinateService.ZoomLevel = _currentZoom;
        _coordinateService.PanOffset = new Vector(PanTransform?.X ?? 0, PanTransform?.Y ?? 0);
        _coordinateService.ScrollOffset = new Vector(_scrollViewer?.HorizontalOffset ?? 0, _scrollViewer?.VerticalOffset ?? 0);
    }

    /// <summary>
    /// Always syncs coordinates and notifies viewport listeners, even when rulers are hidden or
    /// absent. Only the tick drawing depends on the rulers.
    /// </summary>
    internal void UpdateRulers()
    {
        SyncCoordinateService();
        _viewportService?.NotifyViewportChanged();

        if (_topRuler is null || _leftRuler is null || _coordinateService is null)
            return;

        if (!ShowRulers)
            return;

        // Children are cleared and rebuilt on every call, guide heads included.
        _topRuler.Children.Clear();
        _leftRuler.Children.Clear();

        var zoom = CurrentZoom;
        // The tick interval depends only on zoom. The visible range starts at the image coordinate
        // under the screen origin and spans the ruler length divided by zoom, in image pixels.
        var tickInterval = DesignerRuler.ComputeTickInterval(zoom);

        var minorBrush = new SolidColorBrush(Color.FromArgb(0x8C, 0xB4, 0xB4, 0xB4));
        minorBrush.Freeze();
        var labelBrush = new SolidColorBrush(Color.FromArgb(0xB4, 0xC8, 0xC8, 0xC8));
        labelBrush.Freeze();

        var originCanvas = _coordinateService.Transform(new Point(0, 0), CoordinateSpace.Screen, CoordinateSpace.Canvas);

        var topWidth = _topRuler.ActualWidth;
        if (topWidth > 0)
        {
            var ticks = DesignerRuler.ComputeVisibleTicks(originCanvas.X, topWidth / zoom, zoom, tickInterval);
            foreach (var tick in ticks)
            {
                var screen = _coordinateService.Transform(new Point(tick.Position, 0), CoordinateSpace.Canvas, CoordinateSpace.Screen);
                var screenX = screen.X;
                // Ticks hang from the inner edge of the 20 px ruler: 12 px long for major ticks
                // and 6 px for minor ones. Labels sit just past the tick.
                var tickHeight = tick.IsMajor ? 12.0 : 6.0;

                _topRuler.Children.Add(new Line
                {
                    X1 = screenX, Y1 = 20 - tickHeight, X2 = screenX, Y2 = 20,
                    Stroke = minorBrush,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                });

                if (tick.Label is not null)
                {
                    var labelText = new TextBlock
                    {
                        Text = tick.Label,
                        FontSize = 9,
                        Foreground = labelBrush,
                        IsHitTestVisible = false,
                    };
                    Canvas.SetLeft(labelText, screenX + 2);
                    Canvas.SetTop(labelText, 1);
                    _topRuler.Children.Add(labelText);
                }
            }
        }

        var leftHeight = _leftRuler.ActualHeight;
        if (leftHeight > 0)
        {
            var ticks = DesignerRuler.ComputeVisibleTicks(originCanvas.Y, leftHeight / zoom, zoom, tickInterval);
            foreach (var tick in ticks)
            {
                var screen = _coordinateService.Transform(new Point(0, tick.Position), CoordinateSpace.Canvas, CoordinateSpace.Screen);
                var screenY = screen.Y;
                var tickHeight = tick.IsMajor ? 12.0 : 6.0;

                _leftRuler.Children.Add(new Line
                {
                    X1 = 20 - tickHeight, Y1 = screenY, X2 = 20, Y2 = screenY,
                    Stroke = minorBrush,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                });

                if (tick.Label is not null)
                {
                    var labelText = new TextBlock
                    {
                        Text = tick.Label,
                        FontSize = 9,
                        Foreground = labelBrush,
                        IsHitTestVisible = false,
                        RenderTransform = new RotateTransform(-90),
                        RenderTransformOrigin = new Point(0, 0),
                    };
                    Canvas.SetLeft(labelText, 1);
                    Canvas.SetTop(labelText, screenY + 2);
                    _leftRuler.Children.Add(labelText);
                }
            }
        }

        RenderGuideTrackHeads();
    }

    /// <summary>
    /// Draws a triangle head and a faint marker line on the ruler facing each guide: horizontal
    /// guides on the left ruler, vertical guides on the top ruler. Each head's Tag carries its
    /// guide id, which the ruler mouse handlers use to pick the guide.
    /// </summary>
    private void RenderGuideTrackHeads()
    {
        if (_guideManager is null || _topRuler is null || _leftRuler is null || _coordinateService is null) return;

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        // Theme brushes are used when the resources resolve, with a fixed blue and white as
        // fallbacks.
        var accentBrush = TryFindResource("AccentTextFillColorPrimaryBrush") as Brush
                          ?? new SolidColorBrush(Color.FromRgb(0, 120, 215));
        var passiveLine = new SolidColorBrush(Color.FromArgb(0x64, 0x00, 0xB4, 0xFF));
        passiveLine.Freeze();
        var strokeBrush = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? System.Windows.Media.Brushes.White;

        foreach (var guide in _guideManager.Guides)
        {
            if (guide.Orientation.ToOrientation() == Orientation.Horizontal)
            {
                var screenY = _coordinateService.Transform(new Point(0, guide.Position), CoordinateSpace.Normalized, CoordinateSpace.Screen).Y;

                var triangle = CreateTrackHeadPolygon(
                    new Point(10, screenY - 6), new Point(20, screenY), new Point(10, screenY + 6),
                    accentBrush, guide.Id, guide.Id == _activeGuideId, strokeBrush, DescribeGuide(guide));

                _leftRuler.Children.Add(triangle);
                _leftRuler.Children.Add(new Line
                {
                    X1 = 0, Y1 = screenY, X2 = 20, Y2 = screenY,
                    Stroke = passiveLine,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                });
            }
            else
            {
                var screenX = _coordinateService.Transform(new Point(guide.Position, 0), CoordinateSpace.Normalized, CoordinateSpace.Screen).X;

                var triangle = CreateTrackHeadPolygon(
                    new Point(screenX - 6, 10), new Point(screenX, 20), new Point(screenX + 6, 10),
                    accentBrush, guide.Id, guide.Id == _activeGuideId, strokeBrush, DescribeGuide(guide));

                _topRuler.Children.Add(triangle);
                _topRuler.Children.Add(new Line
                {
                    X1 = screenX, Y1 = 0, X2 = screenX, Y2 = 20,
                    Stroke = passiveLine,
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                });
            }
        }
    }

    /// <summary>
    /// Every head gets a hand cursor, a tooltip and the guide description as its automation name.
    /// Active heads also get an outline and a localized item status so assistive tools can tell
    /// them apart.
    /// </summary>
    private static Polygon CreateTrackHeadPolygon(Point p1, Point p2, Point p3, Brush fill, string guideId, bool isActive, Brush activeStroke, string automationName)
    {
        var polygon = new Polygon
        {
            Points = new PointCollection { p1, p2, p3 },
            Fill = fill,
            Cursor = Cursors.Hand,
            Tag = guideId,
            IsHitTestVisible = true,
            ToolTip = CommonStrings.Guides_HeadTooltip,
        };
        AutomationProperties.SetName(polygon, automationName);
        if (isActive)
        {
            polygon.Stroke = activeStroke;
            polygon.StrokeThickness = 1.5;
            AutomationProperties.SetItemStatus(polygon, CommonStrings.Guides_HeadActiveStatus);
        }
        return polygon;
    }

    /// <summary>
    /// Visibility follows ShowRulers for both rulers and the corner. Ticks are redrawn at Loaded
    /// priority because the rulers have no ActualWidth or ActualHeight until layout has measured
    /// them.
    /// </summary>
    private void UpdateRulerVisibility()
    {
        if (_topRuler is not null)
            _topRuler.SetCurrentValue(VisibilityProperty,
                ShowRulers ? Visibility.Visible : Visibility.Collapsed);

        if (_leftRuler is not null)
            _leftRuler.SetCurrentValue(VisibilityProperty,
                ShowRulers ? Visibility.Visible : Visibility.Collapsed);

        if (_rulerCorner is not null)
            _rulerCorner.SetCurrentValue(VisibilityProperty,
                ShowRulers ? Visibility.Visible : Visibility.Collapsed);

        if (ShowRulers)
            Dispatcher.InvokeAsync(UpdateRulers, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A right-click on a head activates it and opens its delete menu; a right-click elsewhere is
    /// swallowed. A left press on a head starts moving that vertical guide, since top-ruler heads
    /// belong to vertical guides. A left press elsewhere starts dragging a new horizontal guide out
    /// of the top ruler.
    /// </summary>
    private void OnTopRulerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right)
        {
            if (e.OriginalSource is Polygon triangle && triangle.Tag is string guideId)
            {
                SetActiveGuide(guideId);
                ShowTrackHeadContextMenu(guideId);
            }
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is Polygon hitTriangle && hitTriangle.Tag is string existingGuideId)
        {
            SetActiveGuide(existingGuideId);
            _isDraggingGuide = true;
            _dragGuideOrientation = Orientation.Vertical;
            _repositioningGuideId = existingGuideId;
            // Mouse capture routes later moves and the release to this ruler, even when the
            // pointer is over the image.
            _topRuler?.CaptureMouse();
            e.Handled = true;
            return;
        }

        _isDraggingGuide = true;
        _dragGuideOrientation = Orientation.Horizontal;
        _repositioningGuideId = null;
        _topRuler?.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Mirrors the top ruler: heads here belong to horizontal guides, and a press elsewhere starts
    /// a new vertical guide.
    /// </summary>
    private void OnLeftRulerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right)
        {
            if (e.OriginalSource is Polygon hitTriangle && hitTriangle.Tag is string hitGuideId)
            {
                SetActiveGuide(hitGuideId);
                ShowTrackHeadContextMenu(hitGuideId);
            }
            e.Handled = true;
            return;
        }

        if (e.OriginalSource is Polygon triangle && triangle.Tag is string guideId)
        {
            SetActiveGuide(guideId);
            _isDraggingGuide = true;
            _dragGuideOrientation = Orientation.Horizontal;
            _repositioningGuideId = guideId;
            _leftRuler?.CaptureMouse();
            e.Handled = true;
            return;
        }

        _isDraggingGuide = true;
        _dragGuideOrientation = Orientation.Vertical;
        _repositioningGuideId = null;
        _leftRuler?.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Deleting from the head menu goes through the same recorded removal as other deletes. With no
    /// placement target, the menu opens at the mouse pointer, which is the ContextMenu default
    /// placement.
    /// </summary>
    private void ShowTrackHeadContextMenu(string guideId)
    {
        var menu = new ContextMenu();
        var deleteItem = new MenuItem
        {
            Header = "_Delete Guide",
        };
        deleteItem.Click += (_, _) =>
        {
            RemoveGuideAndRecordAction(guideId);
            UpdateRulers();
        };
        menu.Items.Add(deleteItem);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Draws the dashed preview in the Guides layer, whose coordinates are image pixels, clamped so
    /// it never extends past the image. The preview line is created on the first move of a drag.
    /// </summary>
    private void OnRulerMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingGuide) return;

        var layer = GetLayer("Guides");
        if (layer is null) return;

        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        var pos = e.GetPosition(layer.Canvas);

        if (_dragGuideLine is null)
        {
            var brush = new SolidColorBrush(Color.FromArgb(0xA0, 0x00, 0xB4, 0xFF));
            brush.Freeze();
            _dragGuideLine = new Line
            {
                Stroke = brush,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                IsHitTestVisible = false,
            };
            layer.Canvas.Children.Add(_dragGuideLine);
        }

        if (_dragGuideOrientation == Orientation.Horizontal)
        {
            var y = Math.Clamp(pos.Y, 0, imgH);
            _dragGuideLine.SetCurrentValue(Line.X1Property, 0.0);
            _dragGuideLine.SetCurrentValue(Line.Y1Property, y);
            _dragGuideLine.SetCurrentValue(Line.X2Property, imgW);
            _dragGuideLine.SetCurrentValue(Line.Y2Property, y);
        }
        else
        {
            var x = Math.Clamp(pos.X, 0, imgW);
            _dragGuideLine.SetCurrentValue(Line.X1Property, x);
            _dragGuideLine.SetCurrentValue(Line.Y1Property, 0.0);
            _dragGuideLine.SetCurrentValue(Line.X2Property, x);
            _dragGuideLine.SetCurrentValue(Line.Y2Property, imgH);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Clears the drag flag before releasing capture. Releasing raises LostMouseCapture, and with
    /// the flag already false that handler does nothing instead of cancelling this drop.
    /// </summary>
    private void OnRulerMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingGuide) return;

        _isDraggingGuide = false;
        _topRuler?.ReleaseMouseCapture();
        _leftRuler?.ReleaseMouseCapture();

        if (_dragGuideLine is not null)
        {
            GetLayer("Guides")?.Canvas.Children.Remove(_dragGuideLine);
            _dragGuideLine = null;
        }

        var layer = GetLayer("Guides");
        if (layer is null) return;

        var pos = e.GetPosition(layer.Canvas);
        var imgW = ImageActualWidth;
        var imgH = ImageActualHeight;
        if (imgW <= 0 || imgH <= 0) return;

        // The drop position is normalized against the image, so y = 150 on a 600 px image gives
        // 0.25. Inside [0, 1], the dragged guide moves or a new one is added. Outside that range,
        // an existing guide dragged off is removed and a new one is simply discarded.
        double normPos;
        if (_dragGuideOrientation == Orientation.Horizontal)
        {
            normPos = pos.Y / imgH;
        }
        else
        {
            normPos = pos.X / imgW;
        }

        if (normPos >= 0 && normPos <= 1)
        {
            if (_repositioningGuideId is not null)
            {
                MoveGuideAndRecordAction(_repositioningGuideId, normPos);
            }
            else
            {
                AddGuideAndRecordAction(_dragGuideOrientation, normPos);
            }
        }
        else
        {
            if (_repositioningGuideId is not null)
                RemoveGuideAndRecordAction(_repositioningGuideId);
        }

        _repositioningGuideId = null;
        UpdateRulers();
        e.Handled = true;
    }

    /// <summary>
    /// Guide ids are version 7 GUIDs in "N" format (32 hex digits, no hyphens), which sort roughly
    /// by creation time. The position is clamped to [0, 1], and the action is raised only when the
    /// manager accepts the guide.
    /// </summary>
    private GuideDefinition? AddGuideAndRecordAction(Orientation orientation, double position)
    {
        if (_guideManager is null) return null;

        var guide = new GuideDefinition(
            Guid.CreateVersion7().ToString("N"),
            orientation.ToGuideOrientation(),
            Math.Clamp(position, 0, 1));

        if (!_guideManager.InsertGuide(guide))
            return null;

        GuideActionRecorded?.Invoke(this, new GuideActionEventArgs(new AddGuideAction(_guideManager, guide)));
        return guide;
    }

    /// <summary>
    /// Returns true whenever the guide exists, even if the clamped position equals the current one.
    /// The recorded action receives the looked-up definition's Position and the clamped target.
    /// </summary>
    private bool MoveGuideAndRecordAction(string guideId, double newPosition)
    {
        if (_guideManager is null) return false;

        var guide = _guideManager.Guides.FirstOrDefault(g => g.Id == guideId);
        if (guide is null) return false;

        var clampedPosition = Math.Clamp(newPosition, 0, 1);
        _guideManager.MoveGuide(guideId, clampedPosition);

        GuideActionRecorded?.Invoke(this, new GuideActionEventArgs(new MoveGuideAction(_guideManager, guideId, guide.Position, clampedPosition)));
        return true;
    }

    /// <summary>
    /// The definition is looked up before removal so the recorded action can hold the full guide.
    /// </summary>
    private bool RemoveGuideAndRecordAction(string guideId)
    {
        if (_guideManager is null) return false;

        var guide = _guideManager.Guides.FirstOrDefault(g => g.Id == guideId);
        if (guide is null) return false;

        _guideManager.RemoveGuide(guideId);
        GuideActionRecorded?.Invoke(this, new GuideActionEventArgs(new RemoveGuideAction(_guideManager, guide)));
        return true;
    }

    /// <summary>
    /// Null when there is no manager, no active id, an active id no longer in the manager, or a
    /// guide that fails the orientation filter.
    /// </summary>
    private GuideDefinition? ResolveActiveGuide(Orientation? orientation = null)
    {
        if (_guideManager is null) return null;

        var guide = _activeGuideId is null
            ? null
            : _guideManager.Guides.FirstOrDefault(g => g.Id == _activeGuideId);
        if (guide is not null && (orientation is null || guide.Orientation.ToOrientation() == orientation))
            return guide;
        return null;
    }

    /// <summary>
    /// Returns whether the active id changed. A change raises ActiveGuideChanged and announces the
    /// new guide's description. Clearing to null, or an id that does not resolve, gives no
    /// description and announces nothing.
    /// </summary>
    private bool SetActiveGuide(string? guideId)
    {
        if (_activeGuideId == guideId) return false;
        _activeGuideId = guideId;
        ActiveGuideChanged?.Invoke(this, EventArgs.Empty);
        var description = ActiveGuideDescription;
        if (description is not null)
            AnnounceStatus(description);
        return true;
    }

    /// <summary>
    /// The index is 1-based among guides of the same orientation sorted by position. Pixels come
    /// from the image height for horizontal guides and the width for vertical ones. With vertical
    /// guides at 0.2, 0.5 and 0.8 on a 1000 px wide image, the middle one is described as 2 of 3 at
    /// 500. The pixel value is formatted in the invariant culture, the template in the current
    /// culture.
    /// </summary>
    private string DescribeGuide(GuideDefinition guide)
    {
        var isHorizontal = guide.Orientation.ToOrientation() == Orientation.Horizontal;
        var siblings = _guideManager!.Guides
            .Where(g => g.Orientation == guide.Orientation)
            .OrderBy(g => g.Position)
            .ToArray();
        var index = Array.FindIndex(siblings, g => g.Id == guide.Id) + 1;
        var pixels = Math.Round(guide.Position * (isHorizontal ? ImageActualHeight : ImageActualWidth));
        var template = isHorizontal ? CommonStrings.Guides_HorizontalDescription : CommonStrings.Guides_VerticalDescription;
        var pixelsString = pixels.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, index, siblings.Length, pixelsString);
    }

    private void OnRulerMouseLeave(object sender, MouseEventArgs e)
    {
        // No cancel on leave -- capture holds during drag.
    }

    /// <summary>
    /// Losing capture mid-drag other than through the normal release cancels the drag. No guide is
    /// added, moved or removed, and the preview line is taken away.
    /// </summary>
    private void OnRulerLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isDraggingGuide) return;

        _isDraggingGuide = false;
        _repositioningGuideId = null;

        if (_dragGuideLine is not null)
        {
            GetLayer("Guides")?.Canvas.Children.Remove(_dragGuideLine);
            _dragGuideLine = null;
        }
    }
}

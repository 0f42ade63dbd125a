using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Positioning;
using SimOs.Core.Dashboard.Components;
using System.Windows;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableComponentDefinition : TrackableObject, IResizableDesignerItem
{
    /// <summary>
    /// Written into the target field when `HistoryAxis` switches axes; the change hooks then clear
    /// the other field.
    /// </summary>
    private const int DefaultHistorySamples = 120;
    private const double DefaultHistorySeconds = 4.0;

    private double? _designerX;
    private double? _designerY;
    private double? _designerWidth;
    private double? _designerHeight;
    /// <summary>
    /// Set by the size setters and `SetDesignerSize`, and read together through `IsResizeClamped`.
    /// </summary>
    private bool _widthWasClamped;
    private bool _heightWasClamped;
    /// <summary>
    /// Becomes true only in `SetDesignerSize`; the freeform `NormalizedWidth`/`NormalizedHeight`
    /// setters store a size without setting it.
    /// </summary>
    private bool _sizeInitialized;
    /// <summary>
    /// Canvas pixel size used by the grid-mode getters and setters. Both start at 0, so grid
    /// getters fall back to proportional estimates and grid size setters do nothing until a size is
    /// supplied.
    /// </summary>
    private double _canvasWidth;
    private double _canvasHeight;
    /// <summary>
    /// Strategy cache paired with the grid instance it was built for; `GridStrategy` rebuilds it
    /// when a different grid reference is passed.
    /// </summary>
    private IGridPositioningStrategy? _gridStrategy;
    private EditableGridDefinition? _gridStrategySource;

    [ObservableProperty]
    private string _componentId = string.Empty;

    [ObservableProperty]
    private ComponentType _type;

    public string? UnrecognizedType { get; set; }

    [ObservableProperty]
    private int _column;

    [ObservableProperty]
    private int _row;

    [ObservableProperty]
    private int _columnSpan = 1;

    [ObservableProperty]
    private int _rowSpan = 1;

    [ObservableProperty]
    private double? _explicitWidth;

    [ObservableProperty]
    private double? _explicitHeight;

    [ObservableProperty]
    private string? _dataBinding;

    [ObservableProperty]
    private ObservableCollection<string> _cycleBindings = [];

    [ObservableProperty]
    private string? _formatTemplate;

    [ObservableProperty]
    private string? _formatString;

    [ObservableProperty]
    private string? _staticText;

    [ObservableProperty]
    private string? _minBinding;

    [ObservableProperty]
    private string? _maxBinding;

    [ObservableProperty]
    private string? _valueBinding;

    /// <summary>
    /// After either change hook runs, at most one of `HistorySamples` and `HistorySeconds` holds a
    /// value; `HistoryAxis` is derived from which one it is.
    /// </summary>
    [ObservableProperty]
    private int? _historySamples;

    [ObservableProperty]
    private double? _historySeconds;

    /// <summary>
    /// The getter reports Seconds only when `HistorySeconds` has a value, so it also reports
    /// Samples when both are null. Setting the axis it already reports does nothing, which leaves
    /// both fields null in that case. Example: with `HistorySamples` = 200, setting Seconds writes
    /// 4.0 to `HistorySeconds`, whose hook nulls `HistorySamples` and raises `HistoryAxis`.
    /// </summary>
    public TraceHistoryAxis HistoryAxis
    {
        get => HistorySeconds.HasValue
            ? TraceHistoryAxis.Seconds
            : TraceHistoryAxis.Samples;
        set
        {
            if (value == HistoryAxis)
                return;

            if (value == TraceHistoryAxis.Samples)
            {
                HistorySamples = DefaultHistorySamples;
            }
            else
            {
                HistorySeconds = DefaultHistorySeconds;
            }
        }
    }

    [ObservableProperty]
    private string? _markerBinding;

    [ObservableProperty]
    private bool _showMarkerLabel;

    [ObservableProperty]
    private double? _startAngle;

    [ObservableProperty]
    private double? _sweepAngle;

    [ObservableProperty]
    private double? _thickness;

    [ObservableProperty]
    private string? _iconPath;

    [ObservableProperty]
    private string? _iconBinding;

    [ObservableProperty]
    private string? _imageKey;

    [ObservableProperty]
    private bool _isVertical;

    [ObservableProperty]
    private ButtonAction? _buttonAction;

    [ObservableProperty]
    private string? _targetBinding;

    /// <summary>
    /// Each assignment is checked by `ValidateStepValueNotZero`, and the result is reported through
    /// the data-error notification rather than by throwing.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(EditableComponentDefinition), nameof(ValidateStepValueNotZero))]
    private double? _stepValue;

    [ObservableProperty]
    private string? _buttonLabel;

    [ObservableProperty]
    private double? _sliderStep;

    [ObservableProperty]
    private bool _isSliderVertical;

    /// <summary>
    /// Inner layout for a container's children. Assigning a new instance runs `OnGridChanged`,
    /// which re-derives every child's `ParentGrid`.
    /// </summary>
    [ObservableProperty]
    private EditableComponentGrid? _grid;

    [ObservableProperty]
    private ObservableCollection<EditableComponentDefinition> _children = [];

    [ObservableProperty]
    private EditableComponentStyleOverrides _style = new();

    [ObservableProperty]
    private string? _styleRef;

    [ObservableProperty]
    private ObservableCollection<EditableConditionalRule> _rules = [];

    [ObservableProperty]
    private ObservableCollection<EditableConditionalRuleBand> _bands = [];

    [ObservableProperty]
    private ObservableCollection<ZoneMarkerDefinition> _zoneMarkers = [];

    [ObservableProperty]
    private ObservableCollection<EditableEventTrigger> _triggers = [];

    /// <summary>
    /// In freeform mode `GetBounds` uses `OriginX`/`OriginY` as the anchor fraction of the
    /// component's own size. The default 0.5 centres the rectangle on the normalized point, and 0
    /// would make the point the top-left corner.
    /// </summary>
    [ObservableProperty]
    private double _originX = 0.5;

    [ObservableProperty]
    private double _originY = 0.5;

    [ObservableProperty]
    private string? _visibilityBinding;

    [ObservableProperty]
    private EditableConditionExpression? _visibilityCondition;

    /// <summary>
    /// Passed straight through between the domain model and this editor model, so unknown JSON
    /// members survive a round trip.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; set; }

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool _isSelected;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool _isExpanded = true;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private int _zIndex;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private bool _isLocked;

    /// <summary>
    /// Selects grid mode (non-null) or freeform mode (null) for every geometry member. It is a
    /// plain property, so assigning it raises no change notification.
    /// </summary>
    public EditableGridDefinition? ParentGrid { get; set; }
    public bool SizeInitialized => _sizeInitialized;

    /// <summary>
    /// True when the component's type was not recognized and is kept as <see cref="UnrecognizedType"/>.
    /// </summary>
    public bool IsUnrecognized => UnrecognizedType != null;

    /// <summary>
    /// Reflects the most recent clamping result on each axis; each flag is updated only by its own
    /// dimension's resize path.
    /// </summary>
    public bool IsResizeClamped => _widthWasClamped || _heightWasClamped;

    // IDesignerItem
    string IDesignerItem.Id => ComponentId;
    /// <summary>
    /// Locked components can still be selected; they just cannot be moved.
    /// </summary>
    bool IDesignerItem.IsDraggable => !IsLocked;

    /// <summary>
    /// Show resize handles for every component, including children nested inside a grid.
    /// Dragging a child's handle mutates the same <see cref="ColumnSpan"/>/<see cref="RowSpan"/>
    /// that the Column Editor binds to, which means both editing paths drive the same backing
    /// state — an edit via either keeps the other in sync. Unrecognized components still hide
    /// the handles, since their geometry is preserved opaquely and shouldn't be restructured.
    /// </summary>
    bool IResizableDesignerItem.ShowsResizeHandles => UnrecognizedType == null;
    bool IDesignerItem.IsSelectable => true;
    string IDesignerItem.DisplayName => DisplayName;
    string? IDesignerItem.GroupPath => null;

    // Normalized coordinates (for IResizableDesignerItem)
    bool IResizableDesignerItem.NormalizedPositionIsTopLeft => ParentGrid != null;

    /// <summary>
    /// In grid mode with a known canvas, this is the cell block's pixel X divided by the canvas
    /// width. Without a canvas it is `Column`/`Columns`; for example, column 3 of 12 gives 0.25,
    /// and a grid with zero columns gives 0.
    /// </summary>
    public double NormalizedX
    {
        get
        {
            if (ParentGrid != null)
            {
                if (_canvasWidth <= 0)
                {
                    // No canvas context - provide a best-effort proportion
                    return ParentGrid.Columns > 0 ? (double)Column / ParentGrid.Columns : 0;
                }
                var bounds = GridStrategy(ParentGrid).GetCellBounds(Column, Row, ColumnSpan, RowSpan,
                    _canvasWidth, _canvasHeight);
                return _canvasWidth > 0 ? bounds.X / _canvasWidth : 0;
            }
            return _designerX ?? 0;
        }
        set
        {
            // Maps the point to a cell and keeps only its column; the current `NormalizedY`
            // supplies the other coordinate. The clamp keeps the span inside the grid: with 12
            // columns and `ColumnSpan` 4 the largest column is 8, and a span wider than the grid
            // forces column 0.
            if (ParentGrid != null)
            {
                var point = GridStrategy(ParentGrid).NormalizedToCell(new Point(value, NormalizedY), _canvasWidth,
                    _canvasHeight);
                Column = Math.Clamp(point.column, 0, Math.Max(0, ParentGrid.Columns - ColumnSpan));
            }
            else
            {
                // Only the anchor point is clamped to 0..1; with the origin offset and the size,
                // the rendered rectangle can still extend past the canvas edge.
                _designerX = Math.Clamp(value, 0, 1.0);
            }

            // Needed in freeform mode, where no observable property changes. In grid mode the
            // `Column` change also raises this through `OnColumnChanged`.
            OnPropertyChanged(nameof(NormalizedX));
        }
    }

    public double NormalizedY
    {
        get
        {
            if (ParentGrid != null)
            {
                if (_canvasHeight <= 0)
                {
                    return ParentGrid.Rows > 0 ? (double)Row / ParentGrid.Rows : 0;
                }
                var bounds = GridStrategy(ParentGrid).GetCellBounds(Column, Row, ColumnSpan, RowSpan,
                    _canvasWidth, _canvasHeight);
                return _canvasHeight > 0 ? bounds.Y / _canvasHeight : 0;
            }
            return _designerY ?? 0;
        }
        set
        {
            if (ParentGrid != null)
            {
                var point = GridStrategy(ParentGrid).NormalizedToCell(new Point(NormalizedX, value), _canvasWidth,
                    _canvasHeight);
                // Same mapping as `NormalizedX`, keeping only the row. For example, with 6 rows
                // and `RowSpan` 2, the row is clamped to 0..4.
                Row = Math.Clamp(point.row, 0, Math.Max(0, ParentGrid.Rows - RowSpan));
            }
            else
            {
                _designerY = Math.Clamp(value, 0, 1.0);
            }

            OnPropertyChanged(nameof(NormalizedY));
        }
    }

    public void SetDesignerSize(double normalizedWidth, double normalizedHeight)
    {
        // Freeform sizing only applies to components NOT inside a grid. Children
        // of a grid have their size driven by ColumnSpan/RowSpan.
        if (ParentGrid != null)
            return;

        // Each dimension is clamped to the minimum..1 range, and a flag records whether clamping
        // changed it. For example, (0.02, 0.5) stores a width of 0.05 and marks the width as
        // clamped.
        _designerWidth = Math.Clamp(normalizedWidth, MinNormalizedWidth, 1.0);
        _designerHeight = Math.Clamp(normalizedHeight, MinNormalizedHeight, 1.0);
        _widthWasClamped = _designerWidth != normalizedWidth;
        _heightWasClamped = _designerHeight != normalizedHeight;
        _sizeInitialized = true;
        OnPropertyChanged(nameof(NormalizedWidth));
        OnPropertyChanged(nameof(NormalizedHeight));
    }

    /// <summary>
    /// Only stores the size. No notification is raised, so bound normalized values refresh on the
    /// next property change. The cached strategy stays valid because the canvas size is passed to
    /// it on every call.
    /// </summary>
    public void SetCanvasDimensions(double width, double height)
    {
        _canvasWidth = width;
        _canvasHeight = height;
    }

    /// <summary>
    /// Caches by reference identity. Any different grid instance, even one with identical geometry,
    /// causes a new strategy to be built.
    /// </summary>
    private IGridPositioningStrategy GridStrategy(EditableGridDefinition grid)
    {
        if (_gridStrategy == null || !ReferenceEquals(_gridStrategySource, grid))
        {
            _gridStrategy = new GridPositioningStrategy(grid);
            _gridStrategySource = grid;
        }

        return _gridStrategy;
    }

    /// <summary>
    /// Configures this component to be positioned within a grid.
    /// </summary>
    public void ConfigureForGrid(EditableGridDefinition parentGrid, double canvasWidth, double canvasHeight)
    {
        // Switches to grid mode without raising change notifications; the cached strategy is
        // replaced lazily on the next `GridStrategy` call if the grid differs.
        ParentGrid = parentGrid;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
    }

    /// <summary>
    /// Clears grid configuration, using freeform mode.
    /// </summary>
    public void ClearGridConfiguration()
    {
        // The freeform fields are left untouched, so returning to freeform mode restores whatever
        // position and size were stored before, or 0 if none were.
        ParentGrid = null;
        _gridStrategy = null;
        _gridStrategySource = null;
    }

    // Pixel bounds — delegates to ParentGrid when set, otherwise uses stored normalized values
    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        // Uses the canvas size passed to this method rather than the stored one, so it works even
        // before `SetCanvasDimensions` is called.
        if (ParentGrid != null)
        {
            return GridStrategy(ParentGrid).GetCellBounds(Column, Row, ColumnSpan, RowSpan, canvasWidth, canvasHeight);
        }

        // Example: a 1000×500 canvas with X = Y = 0.5, W = 0.2, H = 0.1 and origin 0.5 gives a
        // 200×50 rectangle at left 500 − 100 = 400 and top 250 − 25 = 225.
        var pixelWidth = NormalizedWidth * canvasWidth;
        var pixelHeight = NormalizedHeight * canvasHeight;
        var left = (NormalizedX * canvasWidth) - (OriginX * pixelWidth);
        var top = (NormalizedY * canvasHeight) - (OriginY * pixelHeight);

        return new Rect(left, top, pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Normalized width (0..1) — the resize-handle setter writes here so dragging an
    /// 8-handle behaves identically regardless of whether the item lives in a grid
    /// or in the freeform canvas.
    /// </summary>
    public double NormalizedWidth
    {
        get
        {
            // Without a canvas the fallback is `ColumnSpan`/`Columns` (a span of 3 of 12 gives
            // 0.25), or the full width 1 when the grid has no columns.
            if (ParentGrid != null)
            {
                if (_canvasWidth <= 0)
                {
                    return ParentGrid.Columns > 0 ? (double)ColumnSpan / ParentGrid.Columns : 1;
                }
                var bounds = GridStrategy(ParentGrid).GetCellBounds(Column, Row, ColumnSpan, RowSpan,
                    _canvasWidth, _canvasHeight);
                return _canvasWidth > 0 ? bounds.Width / _canvasWidth : 1;
            }
            // A freeform size that was never set reads as 0 here, unlike the grid fallbacks, which
            // read as 1.
            return _designerWidth ?? 0;
        }
        set
        {
            if (ParentGrid != null)
            {
                // Without a canvas size, the pixel-based mapping below cannot be computed, so the
                // resize is ignored.
                if (_canvasWidth <= 0)
                    return;

                // The left edge is taken from a single cell at the current column, and the
                // requested width is added to find the target right edge. That edge is mapped back
                // to a column, giving a span of (that column − `Column` + 1), at least 1. Example:
                // with 100-pixel columns on a 1200 canvas and `Column` 2, a value of 0.26 puts the
                // right edge at 512, which falls in column 5, so the span is 4.
                var strategy = GridStrategy(ParentGrid);
                var currentBounds = strategy.GetCellBounds(Column, Row, 1, 1, _canvasWidth, _canvasHeight);
                var currentNormalizedWidth = NormalizedWidth;
                var previousColumnSpan = ColumnSpan;
                var targetRight = currentBounds.X + (value * _canvasWidth);
                var cell = strategy.NormalizedToCell(new Point(targetRight / _canvasWidth, 0), _canvasWidth, _canvasHeight);
                var requestedSpan = Math.Max(1, cell.column - Column + 1);
                // The maximum is the number of columns remaining from the current column. For
                // example, `Column` 10 in a 12-column grid allows a span of at most 2.
                var clamped = Math.Clamp(
                    requestedSpan,
                    1,
                    Math.Max(1, ParentGrid.Columns - Column));

                // Assigning `ColumnSpan` runs `OnColumnSpanChanged`, which raises
                // `NormalizedWidth`, so no explicit notification is needed in this branch.
                ColumnSpan = clamped;
                // Also reported as clamped when a single-column item is dragged narrower than its
                // current width, because the span cannot drop below 1.
                _widthWasClamped = requestedSpan != clamped || (previousColumnSpan == 1 && clamped == 1 && value < currentNormalizedWidth);
            }
            else
            {
                _designerWidth = Math.Clamp(value, MinNormalizedWidth, 1.0);
                _widthWasClamped = _designerWidth != value;
                // Raised explicitly because the freeform size field is not an observable property.
                OnPropertyChanged(nameof(NormalizedWidth));
            }
        }
    }

    /// <summary>
    /// Normalized height (0..1) — see <see cref="NormalizedWidth"/> for the symmetric
    /// drag-resize translation rules.
    /// </summary>
    public double NormalizedHeight
    {
        get
        {
            if (ParentGrid != null)
            {
                if (_canvasHeight <= 0)
                {
                    return ParentGrid.Rows > 0 ? (double)RowSpan / ParentGrid.Rows : 1;
                }
                var bounds = GridStrategy(ParentGrid).GetCellBounds(Column, Row, ColumnSpan, RowSpan,
                    _canvasWidth, _canvasHeight);
                return _canvasHeight > 0 ? bounds.Height / _canvasHeight : 1;
            }
            return _designerHeight ?? 0;
        }
        set
        {
            if (ParentGrid != null)
            {
                if (_canvasHeight <= 0)
                    return;

                // Mirrors the width setter along the row axis: single-cell top edge plus the
                // requested height gives the target bottom edge. The row containing that edge sets
                // `RowSpan`, limited to the rows remaining below `Row`.
                var strategy = GridStrategy(ParentGrid);
                var currentBounds = strategy.GetCellBounds(Column, Row, 1, 1, _canvasWidth, _canvasHeight);
                var currentNormalizedHeight = NormalizedHeight;
                var previousRowSpan = RowSpan;
                var targetBottom = currentBounds.Y + (value * _canvasHeight);
                var cell = strategy.NormalizedToCell(new Point(0, targetBottom / _canvasHeight), _canvasWidth, _canvasHeight);
                var requestedSpan = Math.Max(1, cell.row - Row + 1);
                var clamped = Math.Clamp(
                    requestedSpan,
                    1,
                    Math.Max(1, ParentGrid.Rows - Row));

                RowSpan = clamped;
                _heightWasClamped = requestedSpan != clamped || (previousRowSpan == 1 && clamped == 1 && value < currentNormalizedHeight);
            }
            else
            {
                _designerHeight = Math.Clamp(value, MinNormalizedHeight, 1.0);
                _heightWasClamped = _designerHeight != value;
                OnPropertyChanged(nameof(NormalizedHeight));
            }
        }
    }

    // Minimum size in normalized terms (roughly 60px at 1200px wide canvas)
    public double MinNormalizedWidth => 0.05;
    /// <summary>
    /// Shared by `SetDesignerSize` and the freeform setters. Grid-mode sizing has its own minimum
    /// of one cell instead.
    /// </summary>
    public double MinNormalizedHeight => 0.05;

    /// <summary>
    /// `StaticText` takes precedence over `DataBinding`. For example, a Text component with static
    /// text "RPM" shows "Text: RPM", and with neither value set only the type name is shown.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (string.IsNullOrEmpty(StaticText))
                return string.IsNullOrEmpty(DataBinding) ? Type.ToString() : $"{Type}: {DataBinding}";

            return $"{Type}: {StaticText}";
        }
    }

    /// <summary>
    /// `Gauge` and `RadialBar` share one abbreviation; any type not listed here, including
    /// unrecognized ones, shows "?".
    /// </summary>
    public string TypeIcon => Type switch
    {
        ComponentType.Text => "T",
        ComponentType.Button => "B",
        ComponentType.Gauge or ComponentType.RadialBar => "G",
        ComponentType.Icon => "I",
        ComponentType.Slider => "Sl",
        ComponentType.Image => "Im",
        ComponentType.ProgressRing => "PR",
        ComponentType.Trace => "ST",
        ComponentType.Container => "C",
        _ => "?"
    };

    /// <summary>
    /// Custom validator: a <see cref="StepValue"/> of 0 is rejected; an unset value is allowed.
    /// </summary>
    public static System.ComponentModel.DataAnnotations.ValidationResult ValidateStepValueNotZero(
        double? value, System.ComponentModel.DataAnnotations.ValidationContext context)
        => value != 0
            ? System.ComponentModel.DataAnnotations.ValidationResult.Success!
            : new(SimOs.Resources.Strings.ValidationStrings.StepValue_Zero, new[] { nameof(StepValue) });

    /// <summary>
    /// Copies scalar values in the initializer, then fills collections, freeform position and size,
    /// style, rules and nested content. `ParentGrid` is assigned in the initializer, so the
    /// position and size calls below already see the final mode.
    /// </summary>
    public static EditableComponentDefinition FromDomain(ComponentDefinition domain, EditableGridDefinition? parentGrid = null)
    {
        var editable = new EditableComponentDefinition
        {
            ComponentId = domain.Id,
            Type = domain.Type,
            UnrecognizedType = domain.UnrecognizedType,
            Column = domain.Column,
            Row = domain.Row,
            ColumnSpan = domain.ColumnSpan,
            RowSpan = domain.RowSpan,
            ExplicitWidth = domain.Width,
            ExplicitHeight = domain.Height,
            DataBinding = domain.DataBinding,
            FormatTemplate = domain.FormatTemplate,
            FormatString = domain.FormatString,
            StaticText = domain.StaticText,
            MinBinding = domain.MinBinding,
            MaxBinding = domain.MaxBinding,
            ValueBinding = domain.ValueBinding,
            HistorySamples = domain.HistorySamples,
            HistorySeconds = domain.HistorySeconds,
            MarkerBinding = domain.MarkerBinding,
            ShowMarkerLabel = domain.ShowMarkerLabel,
            StartAngle = domain.StartAngle,
            SweepAngle = domain.SweepAngle,
            Thickness = domain.Thickness,
            IconPath = domain.IconPath,
            IconBinding = domain.IconBinding,
            ImageKey = domain.ImageKey,
            IsVertical = domain.IsVertical,
            ButtonAction = domain.ButtonAction,
            TargetBinding = domain.TargetBinding,
            StepValue = domain.StepValue,
            ButtonLabel = domain.ButtonLabel,
            SliderStep = domain.SliderStep,
            IsSliderVertical = domain.IsSliderVertical,
            OriginX = domain.OriginX,
            OriginY = domain.OriginY,
            VisibilityBinding = domain.VisibilityBinding,
            VisibilityCondition = domain.VisibilityCondition != null
                ? EditableConditionExpression.FromDomain(domain.VisibilityCondition)
                : null,
            ZIndex = domain.ZIndex,
            IsLocked = domain.IsLocked,
            StyleRef = domain.StyleRef,
            ParentGrid = parentGrid,
            ExtensionData = domain.ExtensionData
        };

        if (domain.CycleBindings is { Count: > 0 })
        {
            foreach (var binding in domain.CycleBindings)
                editable.CycleBindings.Add(binding);
        }

        // Position is restored only when both coordinates are present; a lone X or Y is dropped.
        // Size is handled the same way and goes through the clamping in `SetDesignerSize`.
        if (domain.FreeformX.HasValue && domain.FreeformY.HasValue)
        {
            editable.NormalizedX = domain.FreeformX.Value;
            editable.NormalizedY = domain.FreeformY.Value;
        }

        if (domain.FreeformWidth.HasValue && domain.FreeformHeight.HasValue)
        {
            editable.SetDesignerSize(domain.FreeformWidth.Value, domain.FreeformHeight.Value);
        }

        if (domain.Style != null)
        {
            editable.Style = EditableComponentStyleOverrides.FromDomain(domain.Style);
        }

        if (domain.Rules is { Count: > 0 })
        {
            foreach (var rule in domain.Rules)
            {
                editable.Rules.Add(EditableConditionalRule.FromDomain(rule));
            }
        }

        if (domain.Bands is { Count: > 0 })
        {
            foreach (var band in domain.Bands)
            {
                editable.Bands.Add(EditableConditionalRuleBand.FromDomain(band));
            }
        }

        if (domain.ZoneMarkers is { Count: > 0 })
        {
            foreach (var marker in domain.ZoneMarkers)
            {
                editable.ZoneMarkers.Add(marker);
            }
        }

        if (domain.Triggers is { Count: > 0 })
        {
            foreach (var trigger in domain.Triggers)
            {
                editable.Triggers.Add(EditableEventTrigger.FromDomain(trigger));
            }
        }

        if (domain.Grid != null)
        {
            // `Children` is still empty at this point, so the `OnGridChanged` hook returns early.
            // The children's grid is derived explicitly below instead.
            editable.Grid = EditableComponentGrid.FromDomain(domain.Grid);
        }

        if (domain.Children is { Count: > 0 })
        {
            // One derived grid is built per container and shared by every child, so their
            // strategies are built for the same grid reference. A container without a `Grid` gives
            // its children null, which puts them in freeform mode.
            var containerGrid = DeriveChildParentGrid(editable.Grid);
            foreach (var child in domain.Children)
            {
                editable.Children.Add(FromDomain(child, containerGrid));
            }
        }

        return editable;
    }

    /// <summary>
    /// Builds a synthetic <see cref="EditableGridDefinition"/> whose geometry mirrors the
    /// container's inner <see cref="EditableComponentGrid"/>. Returns <c>null</c> when the
    /// container's grid is null.
    /// </summary>
    private static EditableGridDefinition? DeriveChildParentGrid(EditableComponentGrid? grid)
    {
        if (grid == null) return null;
        // Round-trips through the domain form to build the definition, so each call returns a new
        // instance.
        return EditableGridDefinition.FromDomain(grid.ToDomain());
    }

    /// <summary>
    /// Empty collections become null. Freeform coordinates are written only in freeform mode, so
    /// grid children omit them. Selection and expansion state are not written.
    /// </summary>
    public ComponentDefinition ToDomain()
    {
        var definition = new ComponentDefinition
        {
            Id = ComponentId,
            Type = Type,
            UnrecognizedType = UnrecognizedType,
            Column = Column,
            Row = Row,
            ColumnSpan = ColumnSpan,
            RowSpan = RowSpan,
            Width = ExplicitWidth,
            Height = ExplicitHeight,
            DataBinding = DataBinding,
            CycleBindings = CycleBindings.Count > 0 ? CycleBindings.ToList() : null,
            FormatTemplate = FormatTemplate,
            FormatString = FormatString,
            StaticText = StaticText,
            MinBinding = MinBinding,
            MaxBinding = MaxBinding,
            ValueBinding = ValueBinding,
            HistorySamples = HistorySamples,
            HistorySeconds = HistorySeconds,
            MarkerBinding = MarkerBinding,
            ShowMarkerLabel = ShowMarkerLabel,
            StartAngle = StartAngle,
            SweepAngle = SweepAngle,
            Thickness = Thickness,
            IconPath = IconPath,
            IconBinding = IconBinding,
            ImageKey = ImageKey,
            IsVertical = IsVertical,
            ButtonAction = ButtonAction,
            TargetBinding = TargetBinding,
            StepValue = StepValue,
            ButtonLabel = ButtonLabel,
            SliderStep = SliderStep,
            IsSliderVertical = IsSliderVertical,
            OriginX = OriginX,
            OriginY = OriginY,
            FreeformX = ParentGrid == null ? _designerX : null,
            FreeformY = ParentGrid == null ? _designerY : null,
            FreeformWidth = ParentGrid == null ? _designerWidth : null,
            FreeformHeight = ParentGrid == null ? _designerHeight : null,
            VisibilityBinding = VisibilityBinding,
            VisibilityCondition = VisibilityCondition?.ToDomain(),
            Style = Style.ToDomain(),
            StyleRef = StyleRef,
            Rules = Rules.Count > 0 ? Rules.Select(r => r.ToDomain()).ToList() : null,
            Bands = Bands.Count > 0 ? Bands.Select(b => b.ToDomain()).ToList() : null,
            ZoneMarkers = ZoneMarkers.Count > 0 ? ZoneMarkers.ToList() : null,
            Triggers = Triggers.Count > 0 ? Triggers.Select(t => t.ToDomain()).ToList() : null,
            Grid = Grid?.ToDomain(),
            Children = Children.Count > 0 ? Children.Select(c => c.ToDomain()).ToList() : null,
            ZIndex = ZIndex,
            IsLocked = IsLocked,
            ExtensionData = ExtensionData
        };

        return definition;
    }

    /// <summary>
    /// `Column`, `Row` and span changes raise the matching derived normalized property, so designer
    /// adorners bound to the normalized values refresh in grid mode.
    /// </summary>
    partial void OnColumnChanged(int value) => OnPropertyChanged(nameof(NormalizedX));

    partial void OnRowChanged(int value) => OnPropertyChanged(nameof(NormalizedY));

    partial void OnColumnSpanChanged(int value) => OnPropertyChanged(nameof(NormalizedWidth));

    partial void OnRowSpanChanged(int value) => OnPropertyChanged(nameof(NormalizedHeight));

    /// <summary>
    /// Setting a sample count nulls the seconds, whose hook receives null and leaves the samples
    /// alone, so the two hooks do not loop.
    /// </summary>
    partial void OnHistorySamplesChanged(int? value)
    {
        if (value.HasValue)
            HistorySeconds = null;

        OnPropertyChanged(nameof(HistoryAxis));
    }

    partial void OnHistorySecondsChanged(double? value)
    {
        if (value.HasValue)
            HistorySamples = null;

        OnPropertyChanged(nameof(HistoryAxis));
    }

    /// <summary>
    /// Fires only when the `Grid` reference is replaced, not when the current grid is edited in
    /// place. Each child then gets a freshly derived grid, or null for freeform mode if `Grid` was
    /// cleared.
    /// </summary>
    partial void OnGridChanged(EditableComponentGrid? value)
    {
        if (Children.Count == 0)
            return;

        var childParentGrid = DeriveChildParentGrid(value);
        foreach (var child in Children)
        {
            child.ParentGrid = childParentGrid;
        }
    }
}

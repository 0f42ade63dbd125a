/*
 * Shows an LED painting view model as a list of clusters, groups and LEDs, and forwards the user's
 * brush, search, selection and paint actions to it. When the DataContext becomes a
 * LedRulePaintingViewModel, the control subscribes to its PropertyChanged, mirrors its color,
 * intent and search text into the picker, label and search box, and builds a tree of presentation
 * objects. Later Clusters changes are reconciled into that tree by identity, so LED presentations
 * survive and keep their preview color, assignment kind and inclusion flag. Those values come from
 * the control's own dependency properties, not the view model, and each LED presentation turns
 * them into a fill brush and display labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Visualizer.Models;
using SimOs.Controls;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using SimOs.ViewModels.Led;
using SimOs.ViewModels;

namespace SimOs.Views.Controls.Led;

public partial class LedRulePaintingControl : UserControl
{
    /// <summary>
    /// Registered read-only so only this control, which holds the key, can set PaintingModel;
    /// OnDataContextChanged writes the current view model through it.
    /// </summary>
    private static readonly DependencyPropertyKey PaintingModelPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(PaintingModel),
            typeof(LedRulePaintingViewModel),
            typeof(LedRulePaintingControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty PaintingModelProperty = PaintingModelPropertyKey.DependencyProperty;

    /// <summary>
    /// Keyed by LED identity, like AssignmentKinds and IncludedLeds; changing any of the three, or
    /// IsRuleInspectionMode, reapplies all values to every LED presentation through
    /// RefreshPreviewValues.
    /// </summary>
    public static readonly DependencyProperty PreviewColorsProperty = DependencyProperty.Register(
        nameof(PreviewColors),
        typeof(IReadOnlyDictionary<string, Color>),
        typeof(LedRulePaintingControl),
        new PropertyMetadata(null, OnPreviewValuesChanged));

    public static readonly DependencyProperty AssignmentKindsProperty = DependencyProperty.Register(
        nameof(AssignmentKinds),
        typeof(IReadOnlyDictionary<string, LedPaintingAssignmentKind>),
        typeof(LedRulePaintingControl),
        new PropertyMetadata(null, OnPreviewValuesChanged));

    public static readonly DependencyProperty IncludedLedsProperty = DependencyProperty.Register(
        nameof(IncludedLeds),
        typeof(IReadOnlyDictionary<string, bool>),
        typeof(LedRulePaintingControl),
        new PropertyMetadata(null, OnPreviewValuesChanged));

    public static readonly DependencyProperty IsRuleInspectionModeProperty = DependencyProperty.Register(
        nameof(IsRuleInspectionMode),
        typeof(bool),
        typeof(LedRulePaintingControl),
        new PropertyMetadata(false, OnPreviewValuesChanged));

    public static readonly DependencyProperty DeviceRegionMapProperty = DependencyProperty.Register(
        nameof(DeviceRegionMap),
        typeof(DeviceRegionMap),
        typeof(LedRulePaintingControl));

    /// <summary>
    /// Turning this off while the spatial tab is selected moves the selection to the list tab; see
    /// OnHasSpatialPositionsChanged.
    /// </summary>
    public static readonly DependencyProperty HasSpatialPositionsProperty = DependencyProperty.Register(
        nameof(HasSpatialPositions),
        typeof(bool),
        typeof(LedRulePaintingControl),
        new PropertyMetadata(false, OnHasSpatialPositionsChanged));

    public static readonly DependencyProperty SpatialCoverageProperty = DependencyProperty.Register(
        nameof(SpatialCoverage),
        typeof(string),
        typeof(LedRulePaintingControl));

    /// <summary>
    /// Bound as ClusterItemsControl's items; RebuildPresentations edits it in place with insert,
    /// move and remove rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<LedPaintingClusterPresentation> _presentations = [];

    public LedRulePaintingControl()
    {
        InitializeComponent();
        ClusterItemsControl.ItemsSource = _presentations;
        // The view model arrives only through DataContext; each change rewires the subscription
        // and rebuilds the presentation tree.
        DataContextChanged += OnDataContextChanged;
    }

    public IReadOnlyDictionary<string, Color>? PreviewColors
    {
        get => (IReadOnlyDictionary<string, Color>?)GetValue(PreviewColorsProperty);
        set => SetValue(PreviewColorsProperty, value);
    }

    public IReadOnlyDictionary<string, LedPaintingAssignmentKind>? AssignmentKinds
    {
        get => (IReadOnlyDictionary<string, LedPaintingAssignmentKind>?)GetValue(AssignmentKindsProperty);
        set => SetValue(AssignmentKindsProperty, value);
    }

    public IReadOnlyDictionary<string, bool>? IncludedLeds
    {
        get => (IReadOnlyDictionary<string, bool>?)GetValue(IncludedLedsProperty);
        set => SetValue(IncludedLedsProperty, value);
    }

    public bool IsRuleInspectionMode
    {
        get => (bool)GetValue(IsRuleInspectionModeProperty);
        set => SetValue(IsRuleInspectionModeProperty, value);
    }

    public DeviceRegionMap? DeviceRegionMap
    {
        get => (DeviceRegionMap?)GetValue(DeviceRegionMapProperty);
        set => SetValue(DeviceRegionMapProperty, value);
    }

    public bool HasSpatialPositions
    {
        get => (bool)GetValue(HasSpatialPositionsProperty);
        set => SetValue(HasSpatialPositionsProperty, value);
    }

    public string? SpatialCoverage
    {
        get => (string?)GetValue(SpatialCoverageProperty);
        set => SetValue(SpatialCoverageProperty, value);
    }

    public bool IsSpatialViewSelected => PaintingSpatialTab.IsSelected;

    public TabItem ListTab => PaintingListTab;
    public TabItem SpatialTab => PaintingSpatialTab;

    public IReadOnlyList<LedPaintingClusterPresentation> PresentationClusters => _presentations;

    /// <summary>
    /// Reads the value written through PaintingModelPropertyKey, which always matches _viewModel.
    /// </summary>
    public LedRulePaintingViewModel? PaintingModel => (LedRulePaintingViewModel?)GetValue(PaintingModelProperty);

    private LedRulePaintingViewModel? ViewModel => _viewModel;

    private static void OnHasSpatialPositionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Acts only when the new value is false; a true value, or one that isn't a bool, leaves
        // the tabs alone.
        if (e.NewValue is not bool isAvailable || isAvailable)
        {
            return;
        }

        if (d is LedRulePaintingControl control
            && control.PaintingSpatialTab is { } spatialTab
            && spatialTab.IsSelected)
        {
            // SetCurrentValue changes the tab's selection without discarding a binding or local
            // value on IsSelected.
            control.PaintingListTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
        }
    }

    private LedRulePaintingViewModel? _viewModel;
    /// <summary>
    /// Set while SyncBrushPicker writes the model's color into the picker, so OnPickedColorChanged
    /// ignores that change instead of sending it back as a user pick.
    /// </summary>
    private bool _syncingBrushPicker;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Same instance again: the subscription and presentations are already correct.
        if (ReferenceEquals(_viewModel, e.NewValue))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Cleared before the swap because each presentation holds the owner it was built with;
        // RebuildPresentations then creates all entries afresh for the new model.
        _presentations.Clear();
        // A DataContext of any other type yields null, which leaves the control empty and makes
        // every forwarding handler a no-op.
        _viewModel = e.NewValue as LedRulePaintingViewModel;
        SetValue(PaintingModelPropertyKey, _viewModel);

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            SyncBrushPicker();
            SyncBrushIntent();
            // The search box is written directly because OnSearchTextChanged only pushes text to
            // the model, not the reverse.
            SearchBox.SetCurrentValue(TextBox.TextProperty, _viewModel.SearchText);
        }

        RebuildPresentations();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (e.PropertyName == nameof(LedRulePaintingViewModel.Clusters))
        {
            RebuildPresentations();
        }

        // When box and model text differ, only the box is updated here; writing it can raise
        // TextChanged, whose handler passes the same text back to the model. When they already
        // match, as after typing, the else branch refreshes each group instead, since filtering
        // may have changed visibility and counts.
        if (e.PropertyName == nameof(LedRulePaintingViewModel.SearchText)
            && !string.Equals(SearchBox.Text, _viewModel.SearchText, StringComparison.Ordinal))
        {
            SearchBox.SetCurrentValue(TextBox.TextProperty, _viewModel.SearchText);
        }
        else if (e.PropertyName is nameof(LedRulePaintingViewModel.SearchText)
            or nameof(LedRulePaintingViewModel.VisibleLeds)
            or nameof(LedRulePaintingViewModel.SelectedCount)
            or nameof(LedRulePaintingViewModel.VisibleSelectedCount)
            or nameof(LedRulePaintingViewModel.HiddenSelectedCount)
            or nameof(LedRulePaintingViewModel.CanPaint))
        {
            // Only re-announces selection, visibility and group paint state; the LED presentations
            // themselves are not rebuilt.
            foreach (var cluster in _presentations)
            {
                foreach (var group in cluster.Groups)
                {
                    group.RefreshFromModel();
                }
            }
        }

        if (e.PropertyName == nameof(LedRulePaintingViewModel.Color))
        {
            SyncBrushPicker();
        }

        if (e.PropertyName == nameof(LedRulePaintingViewModel.Intent))
        {
            SyncBrushIntent();
        }
    }

    private static void OnPreviewValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LedRulePaintingControl control)
        {
            control.RefreshPreviewValues();
        }
    }

    private void RebuildPresentations()
    {
        if (_viewModel is null)
        {
            _presentations.Clear();
            return;
        }

        // One forward pass: for each position, search only the not-yet-placed tail for the same
        // identity and move it into place, or insert a new entry. Example: current [A, B, C],
        // model [B, D]: B moves from 1 to 0 giving [B, A, C]; D isn't found in [A, C] and is
        // inserted at 1 giving [B, D, A, C]; the trim loop then removes C and A.
        for (var index = 0; index < _viewModel.Clusters.Count; index++)
        {
            var model = _viewModel.Clusters[index];
            var currentIndex = -1;
            for (var existingIndex = index; existingIndex < _presentations.Count; existingIndex++)
            {
                if (string.Equals(_presentations[existingIndex].Identity, model.Identity, StringComparison.Ordinal))
                {
                    currentIndex = existingIndex;
                    break;
                }
            }

            if (currentIndex < 0)
            {
                // A new cluster presentation reconciles itself in its constructor, so it skips the
                // Reconcile call below.
                _presentations.Insert(index, new LedPaintingClusterPresentation(_viewModel, model));
                continue;
            }

            if (currentIndex != index)
            {
                _presentations.Move(currentIndex, index);
            }

            _presentations[index].Reconcile(model);
        }

        // Everything past the model's count matched no model cluster, so it is dropped from the
        // end.
        while (_presentations.Count > _viewModel.Clusters.Count)
        {
            _presentations.RemoveAt(_presentations.Count - 1);
        }

        // New LED presentations start transparent, with the default assignment kind and included,
        // so the control's preview dictionaries are reapplied to them.
        RefreshPreviewValues();
    }

    private void RefreshPreviewValues()
    {
        foreach (var cluster in _presentations)
        {
            foreach (var group in cluster.Groups)
            {
                foreach (var led in group.Leds)
                {
                    // An LED with no identity, or no entry in a dictionary, falls back to
                    // Transparent, the default assignment kind and included. For example, with
                    // IncludedLeds null every LED counts as included; with IncludedLeds[id] =
                    // false only that LED shows as excluded.
                    led.PreviewColor = led.Identity is not null
                        && PreviewColors?.TryGetValue(led.Identity, out var color) == true
                            ? color
                            : Colors.Transparent;
                    led.AssignmentKind = led.Identity is not null
                        && AssignmentKinds?.TryGetValue(led.Identity, out var kind) == true
                            ? kind
                            : default;
                    var inherited = true;
                    if (led.Identity is not null)
                    {
                        if (IncludedLeds?.TryGetValue(led.Identity, out var included) == true)
                        {
                            inherited = included;
                        }
                    }

                    led.IsIncludedInRule = inherited;
                    led.IsRuleInspectionMode = IsRuleInspectionMode;
                }
            }
        }
    }

    /// <summary>
    /// Forwards every text change; the model's SearchText notification returns to
    /// OnViewModelPropertyChanged, where matching text stops a write loop.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => ViewModel?.SetSearchText(SearchBox.Text);

    /// <summary>
    /// Resets the model's search text to empty, the same call RevealInList makes for an LED that
    /// isn't visible.
    /// </summary>
    private void OnRevealHiddenClick(object sender, RoutedEventArgs e) => ViewModel?.SetSearchText(string.Empty);

    private void OnClearSelectionClick(object sender, RoutedEventArgs e) => ViewModel?.ClearSelection();

    private void OnPickedColorChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingBrushPicker || sender is not ColorPickerControl picker)
        {
            return;
        }

        // Only RGB is passed on and the picker's alpha is dropped; SyncBrushPicker likewise writes
        // the model color back as opaque through FromRgb.
        ViewModel?.UsePickedColor(new RgbColor(
            picker.SelectedColor.R,
            picker.SelectedColor.G,
            picker.SelectedColor.B));
    }

    private void SyncBrushPicker()
    {
        if (_viewModel is not null)
        {
            var color = _viewModel.Color;
            _syncingBrushPicker = true;
            // try/finally resets the flag even if setting the picker value throws, so later user
            // picks are not ignored.
            try
            {
                BrushPicker.SetCurrentValue(
                    ColorPickerControl.SelectedColorProperty,
                    Color.FromRgb(color.R, color.G, color.B));
            }
            finally
            {
                _syncingBrushPicker = false;
            }
        }
    }

    private void SyncBrushIntent()
    {
        // A null view model makes the switch input null, which, like any intent not listed, falls
        // to the effect label.
        var label = _viewModel?.Intent switch
        {
            LedPaintingIntent.Color => LedWorkspaceStrings.Painting_Assignment_Custom,
            LedPaintingIntent.Transparent => LedWorkspaceStrings.Painting_Assignment_Transparent,
            LedPaintingIntent.Black => LedWorkspaceStrings.Painting_Assignment_Black,
            LedPaintingIntent.Remove => LedWorkspaceStrings.Painting_Remove_Button,
            _ => LedWorkspaceStrings.Painting_Assignment_Effect,
        };
        BrushIntentText.SetCurrentValue(TextBlock.TextProperty, label);
    }

    private void OnEffectColorClick(object sender, RoutedEventArgs e) => ViewModel?.UseEffectColor();

    private void OnTransparentClick(object sender, RoutedEventArgs e) => ViewModel?.UseTransparent();

    private void OnBlackClick(object sender, RoutedEventArgs e) => ViewModel?.UseExplicitBlack();

    private void OnRemoveClick(object sender, RoutedEventArgs e) => ViewModel?.UseRemove();

    private void OnApplySelectedClick(object sender, RoutedEventArgs e) => ViewModel?.ApplySelected();

    private void OnPaintGroupClick(object sender, RoutedEventArgs e)
    {
        // Each group's paint button carries its presentation in Tag; the click is ignored unless
        // the owner currently allows painting that group.
        if (sender is FrameworkElement { Tag: LedPaintingGroupPresentation group }
            && group.CanPaintGroup)
        {
            ViewModel?.PaintGroup(group.Identity);
        }
    }
}

/// <summary>
/// Wraps one LedPaintingLed for binding: selection and visibility are read from the model and
/// owner, while preview color, assignment kind, inclusion and inspection mode are pushed in by the
/// control and turned into brushes and labels. UpdateModel can swap the model while this object and
/// its pushed state stay.
/// </summary>
public sealed class LedPaintingLedPresentation : ObservableObject
{
    /// <summary>
    /// Owner view model that selection changes, visibility checks and search resets go through.
    /// </summary>
    private readonly LedRulePaintingViewModel _owner;
    private LedPaintingAssignmentKind _assignmentKind;
    private bool _isRuleInspectionMode;
    private Color _previewColor = Colors.Transparent;
    /// <summary>
    /// Cached so PreviewFill returns the same brush until PreviewColor or IsRuleInspectionMode
    /// changes; RefreshPreviewFill replaces it.
    /// </summary>
    private System.Windows.Media.Brush _previewFill = Brushes.Transparent;
    private bool _isIncludedInRule = true;

    internal LedPaintingLedPresentation(LedRulePaintingViewModel owner, LedPaintingLed model)
    {
        _owner = owner;
        Model = model;
    }

    public LedPaintingLed Model { get; private set; }

    public string Identity => Model.Identity;

    public string DisplayName => Model.DisplayName;

    /// <summary>
    /// GroupOffset is zero-based, so the first LED in a group, offset 0, is labeled 1.
    /// </summary>
    public string RowLabel => string.Format(
        CultureInfo.CurrentCulture,
        LedWorkspaceStrings.Painting_LedRow_Format,
        Model.GroupOffset + 1);

    public Color PreviewColor
    {
        get => _previewColor;
        internal set
        {
            // The fill and the number's contrast brush depend on the color, so both are refreshed
            // only on a real change.
            if (SetProperty(ref _previewColor, value))
            {
                RefreshPreviewFill();
                OnPropertyChanged(nameof(NumberForeground));
            }
        }
    }

    /// <summary>
    /// Zero-based LogicalIndex shown one-based: index 4 displays 5.
    /// </summary>
    public int LedNumber => Model.LogicalIndex + 1;

    public System.Windows.Media.Brush NumberForeground => LedDotContrast.ForegroundBrushFor(PreviewColor);

    public System.Windows.Media.Brush PreviewFill => _previewFill;

    public bool IsIncludedInRule
    {
        get => _isIncludedInRule;
        internal set
        {
            // Inclusion changes the display label and cue, and the labels built from them.
            if (SetProperty(ref _isIncludedInRule, value))
            {
                OnPropertyChanged(nameof(DisplayAssignmentLabel));
                OnPropertyChanged(nameof(DisplayAssignmentCue));
                OnPropertyChanged(nameof(AccessibleLabel));
                OnPropertyChanged(nameof(SelectionTooltip));
            }
        }
    }

    public bool IsRuleInspectionMode
    {
        get => _isRuleInspectionMode;
        internal set
        {
            if (SetProperty(ref _isRuleInspectionMode, value))
            {
                RefreshPreviewFill();
            }
        }
    }

    public LedPaintingAssignmentKind AssignmentKind
    {
        get => _assignmentKind;
        internal set
        {
            if (SetProperty(ref _assignmentKind, value))
            {
                OnPropertyChanged(nameof(AssignmentLabel));
                OnPropertyChanged(nameof(AssignmentCue));
                OnPropertyChanged(nameof(DisplayAssignmentLabel));
                OnPropertyChanged(nameof(DisplayAssignmentCue));
                OnPropertyChanged(nameof(AccessibleLabel));
                OnPropertyChanged(nameof(SelectionTooltip));
            }
        }
    }

    public string AssignmentLabel => AssignmentKind switch
    {
        LedPaintingAssignmentKind.CustomColor => LedWorkspaceStrings.Painting_Assignment_Custom,
        LedPaintingAssignmentKind.Transparent => LedWorkspaceStrings.Painting_Assignment_Transparent,
        LedPaintingAssignmentKind.Black => LedWorkspaceStrings.Painting_Assignment_Black,
        _ => LedWorkspaceStrings.Painting_Assignment_Effect,
    };

    public string AssignmentCue => AssignmentKind switch
    {
        LedPaintingAssignmentKind.CustomColor => LedWorkspaceStrings.Painting_Assignment_Custom_Cue,
        LedPaintingAssignmentKind.Transparent => LedWorkspaceStrings.Painting_Assignment_Transparent_Cue,
        LedPaintingAssignmentKind.Black => LedWorkspaceStrings.Painting_Assignment_Black_Cue,
        _ => LedWorkspaceStrings.Painting_Assignment_Effect_Cue,
    };

    /// <summary>
    /// Excluded LEDs keep their assignment visible: the format receives the excluded text and the
    /// normal label, so an excluded custom-color LED still names its custom assignment.
    /// </summary>
    public string DisplayAssignmentLabel => IsIncludedInRule
        ? AssignmentLabel
        : string.Format(
            CultureInfo.CurrentCulture,
            LedWorkspaceStrings.Painting_Participation_ExcludedWithAssignment_Format,
            LedWorkspaceStrings.Painting_Participation_Excluded,
            AssignmentLabel);

    public string DisplayAssignmentCue => IsIncludedInRule
        ? AssignmentCue
        : LedWorkspaceStrings.Painting_Participation_Excluded_Cue;

    public string AccessibleLabel => $"{DisplayName}, {DisplayAssignmentLabel}";

    /// <summary>
    /// Non-editable LEDs show an explanation instead of their label; SelectionHelpText carries the
    /// same text for them and null for editable LEDs.
    /// </summary>
    public string SelectionTooltip => IsEditable
        ? AccessibleLabel
        : LedWorkspaceStrings.Painting_LedIdentityUnavailable_Tooltip;

    public string? SelectionHelpText => IsEditable
        ? null
        : LedWorkspaceStrings.Painting_LedIdentityUnavailable_Tooltip;

    public bool IsSelected
    {
        get => Model.IsSelected;
        // The setter stores nothing; it asks the owner to change selection by identity, and the
        // getter reads the model. Non-editable LEDs, or ones without an identity, ignore the set.
        // Bindings see the new state once RefreshFromModel raises IsSelected.
        set
        {
            if (IsEditable && Model.Identity is { } identity)
            {
                _owner.SetLedSelected(identity, value);
            }
        }
    }

    /// <summary>
    /// Recomputed on each read by checking the owner's VisibleLeds for the current model object;
    /// RefreshFromModel signals when it may have changed.
    /// </summary>
    public bool IsVisible => _owner.VisibleLeds.Contains(Model);

    public bool IsEditable => Model.IsIdentityEditable;

    /// <summary>
    /// MiniX and MiniY raise no notification when set; set both, then call NotifyMiniCoordinates.
    /// </summary>
    public double MiniX { get; internal set; }

    public double MiniY { get; internal set; }

    /// <summary>
    /// Plain checkerboard shared by every fully transparent preview in inspection mode; built with
    /// a transparent overlay, so no overlay layer is added.
    /// </summary>
    private static readonly System.Windows.Media.Brush CheckerboardPreviewBrush = CreateCheckerboardPreviewBrush(Colors.Transparent);

    internal void RefreshFromModel()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsVisible));
    }

    internal void RevealInList()
    {
        if (!IsVisible)
        {
            _owner.SetSearchText(string.Empty);
        }
    }

    /// <summary>
    /// Called when a group reconcile matches this LED by identity; the pushed preview state is left
    /// untouched and the model-derived properties are re-announced.
    /// </summary>
    internal void UpdateModel(LedPaintingLed model)
    {
        Model = model;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(RowLabel));
        OnPropertyChanged(nameof(AccessibleLabel));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(SelectionTooltip));
        OnPropertyChanged(nameof(SelectionHelpText));
        RefreshFromModel();
    }

    internal void NotifyMiniCoordinates()
    {
        OnPropertyChanged(nameof(MiniX));
        OnPropertyChanged(nameof(MiniY));
    }

    private void RefreshPreviewFill()
    {
        // In inspection mode, colors that aren't fully opaque are drawn over a checkerboard so
        // transparency shows: alpha 0 uses the shared brush, while alpha 128 gets a new
        // checkerboard with the half-transparent color on top. Otherwise, or at alpha 255, a plain
        // frozen solid brush is used.
        if (IsRuleInspectionMode && PreviewColor.A < 255)
        {
            _previewFill = PreviewColor.A == 0
                ? CheckerboardPreviewBrush
                : CreateCheckerboardPreviewBrush(PreviewColor);
        }
        else
        {
            var solidBrush = new SolidColorBrush(PreviewColor);
            // Freezing makes the brush unmodifiable, letting WPF skip change tracking for it.
            solidBrush.Freeze();
            _previewFill = solidBrush;
        }

        OnPropertyChanged(nameof(PreviewFill));
    }

    private static System.Windows.Media.Brush CreateCheckerboardPreviewBrush(Color overlay)
    {
        // One 8 by 8 tile: a light gray base with gray 4 by 4 squares at top-left and
        // bottom-right, giving two checker cells of each shade.
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(
            Brushes.LightGray,
            null,
            new RectangleGeometry(new Rect(0, 0, 8, 8))));
        drawing.Children.Add(new GeometryDrawing(
            Brushes.Gray,
            null,
            new RectangleGeometry(new Rect(0, 0, 4, 4))));
        drawing.Children.Add(new GeometryDrawing(
            Brushes.Gray,
            null,
            new RectangleGeometry(new Rect(4, 4, 4, 4))));
        // The overlay covers the whole tile, tinting both shades alike.
        if (overlay.A > 0)
        {
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(overlay),
                null,
                new RectangleGeometry(new Rect(0, 0, 8, 8))));
        }

        // Absolute viewbox and viewport keep each square 4 units across and repeat the tile,
        // whatever the size of the filled element.
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewbox = new Rect(0, 0, 8, 8),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// One entry per cluster; its group presentations are kept across rebuilds by identity.
/// </summary>
public sealed class LedPaintingClusterPresentation : ObservableObject
{
    /// <summary>
    /// Owner passed to each group presentation this cluster creates.
    /// </summary>
    private readonly LedRulePaintingViewModel _owner;

    internal LedPaintingClusterPresentation(LedRulePaintingViewModel owner, LedPaintingCluster model)
    {
        _owner = owner;
        Model = model;
        // Builds Groups from model.Groups; Reconcile also sets Model again.
        Reconcile(model);
    }

    public LedPaintingCluster Model { get; private set; }

    public string Identity => Model.Identity;

    public string Name => Model.Name;

    public ObservableCollection<LedPaintingGroupPresentation> Groups { get; } = [];

    internal void Reconcile(LedPaintingCluster model)
    {
        Model = model;
        OnPropertyChanged(nameof(Name));
        // Old presentations are indexed by identity before Groups is cleared, so the existing
        // group identities must be distinct for ToDictionary. Matches are reconciled and reused in
        // model order, unmatched model groups get new presentations, and any old entry missing
        // from the model is dropped.
        var existing = Groups.ToDictionary(group => group.Identity, StringComparer.Ordinal);
        Groups.Clear();
        foreach (var group in model.Groups)
        {
            if (existing.TryGetValue(group.Identity, out var presentation))
            {
                presentation.Reconcile(group);
            }
            else
            {
                presentation = new LedPaintingGroupPresentation(_owner, group);
            }

            Groups.Add(presentation);
        }
    }
}

/// <summary>
/// One entry per group; its LED presentations keep their preview state while models are swapped.
/// </summary>
public sealed class LedPaintingGroupPresentation : ObservableObject
{
    private readonly LedRulePaintingViewModel _owner;

    internal LedPaintingGroupPresentation(LedRulePaintingViewModel owner, LedPaintingGroup model)
    {
        _owner = owner;
        Model = model;
        Reconcile(model);
    }

    public LedPaintingGroup Model { get; private set; }

    public string Identity => Model.Identity;

    public string Name => Model.Name;

    public ObservableCollection<LedPaintingLedPresentation> Leds { get; } = [];

    /// <summary>
    /// Asked of the owner on every read; Reconcile and RefreshFromModel raise it when the answer
    /// may change.
    /// </summary>
    public bool CanPaintGroup => _owner.CanPaintGroup(Identity);

    internal void Reconcile(LedPaintingGroup model)
    {
        Model = model;
        OnPropertyChanged(nameof(Name));
        // Same keep-by-identity pass as at cluster level: a reused LED presentation keeps its
        // preview color, assignment kind, inclusion and inspection flag and only gets the new
        // model. Example: LEDs [a, b] and new model [b, c] reuse b and create c with default
        // preview state until the control's RefreshPreviewValues runs.
        var existing = Leds.ToDictionary(led => led.Identity, StringComparer.Ordinal);
        Leds.Clear();
        foreach (var led in model.Leds)
        {
            if (existing.TryGetValue(led.Identity, out var presentation))
            {
                presentation.UpdateModel(led);
            }
            else
            {
                presentation = new LedPaintingLedPresentation(_owner, led);
            }

            Leds.Add(presentation);
        }

        OnPropertyChanged(nameof(CanPaintGroup));
    }

    /// <summary>
    /// Called by the control after search, visibility, count or CanPaint changes; re-announces the
    /// group's paint state and each LED's selection and visibility.
    /// </summary>
    internal void RefreshFromModel()
    {
        OnPropertyChanged(nameof(CanPaintGroup));
        foreach (var led in Leds)
        {
            led.RefreshFromModel();
        }
    }
}

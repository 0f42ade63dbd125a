/*
 * View-state half of the dashboard designer view model: observable flags for panels, preview,
 * overlay and popup layers, palette and structure filtering, and the current selection. Derived
 * values such as the inspector component, contrast issues and binding preview are computed on
 * every read from CurrentLayout and CompositionEditor. They are re-announced by the change
 * handlers at the bottom. Selecting a freeform component, overlay ghost or popup ghost clears the
 * other selections and hooks the new target into the inspector bridge. The structure selection is
 * synced after _suppressStructureSync is lowered again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Shared;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Display;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DashboardDesignerViewModel : ObservableObject, IDesignerCommands, IDisposable
{
    /// <summary>
    /// Changing this also re-raises PreviewResolutionText and forces a preview render through
    /// OnSelectedScreenConfigChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewResolutionText))]
    public partial ScreenConfiguration? SelectedScreenConfig { get; set; }

    public IReadOnlyList<ScreenConfiguration> AvailableScreenConfigs => ScreenConfigurations.All;

    /// <summary>
    /// A config rendering at 1024 by 600 gives "1024×600". With no config the layout's target size
    /// is used, and with no layout either the text falls back to "800×480".
    /// </summary>
    public string PreviewResolutionText => SelectedScreenConfig is not null
        ? $"{SelectedScreenConfig.RenderWidth}×{SelectedScreenConfig.RenderHeight}"
        : $"{CurrentLayout?.TargetWidth ?? 800}×{CurrentLayout?.TargetHeight ?? 480}";

    [ObservableProperty]
    public partial bool IsAnimating { get; set; } = true;

    /// <summary>
    /// Only this class can set the flag; views read it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsProtectedSnapshotUnavailable { get; private set; }

    /// <summary>
    /// The attribute re-raises ProtectedViewMessage, so the view switches between the failure text
    /// and the normal protected-view text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProtectedViewMessage))]
    public partial bool ProtectedEnableFailed { get; private set; }
    public string ProtectedViewMessage => ProtectedEnableFailed
        ? DevToolsStrings.Designer_Protected_EnableFailed
        : DevToolsStrings.Designer_Protected_Message;
    /// <summary>
    /// The default is resolved once per instance at construction; an object initializer can replace
    /// it because the setter is init-only.
    /// </summary>
    internal string ThumbnailFolder { get; init; } = DashboardsFolder.ForCurrentUser();

    [ObservableProperty]
    public partial bool IsLeftPanelVisible { get; set; } = true;

    [ObservableProperty]
    public partial InspectorMode InspectorMode { get; set; } = InspectorMode.Properties;

    [ObservableProperty]
    public partial string SearchFilter { get; set; } = "";

    [ObservableProperty]
    public partial bool IsLivePreviewEnabled { get; set; }

    [ObservableProperty]
    public partial DirtyOverlayMode DirtyOverlay { get; set; } = DirtyOverlayMode.Off;

    [ObservableProperty]
    public partial WriteableBitmap? LivePreviewFrame { get; set; }

    [ObservableProperty]
    public partial DimensionDisplayMode DimensionMode { get; set; } = DimensionDisplayMode.Minimal;

    /// <summary>
    /// The Level-2 preview size starts at the pod defaults in pixels.
    /// </summary>
    [ObservableProperty]
    public partial int Level2PreviewWidth { get; set; } = PodSizes.Level2DefaultWidth;

    [ObservableProperty]
    public partial int Level2PreviewHeight { get; set; } = PodSizes.Level2DefaultHeight;

    /// <summary>
    /// The simulated grid starts at the same default Level-2 size, counted in Level-0 cells instead
    /// of pixels.
    /// </summary>
    [ObservableProperty]
    public partial int SimulateGridCols { get; set; } = PodSizes.Level2DefaultWidthInLevel0Cells;

    [ObservableProperty]
    public partial int SimulateGridRows { get; set; } = PodSizes.Level2DefaultHeightInLevel0Cells;

    [ObservableProperty]
    public partial EditablePopupPreview? PopupPreview { get; set; }

    [ObservableProperty]
    public partial EditableOverlayPreview? OverlayPreview { get; set; }

    [ObservableProperty]
    public partial bool IsOverlayLayerVisible { get; set; }

    [ObservableProperty]
    public partial EditableOverlayGhost? SelectedOverlayGhost { get; set; }

    [ObservableProperty]
    public partial bool IsPopupLayerVisible { get; set; }

    [ObservableProperty]
    public partial EditablePopupGhost? SelectedPopupGhost { get; set; }
    /// <summary>
    /// The unfiltered palette source; FilteredPaletteItems is what gets shown and is derived from
    /// it.
    /// </summary>
    public IReadOnlyList<PodPaletteGroup> PaletteItems { get; }

    [ObservableProperty]
    public partial string PaletteFilter { get; set; } = "";

    [ObservableProperty]
    public partial string StructureFilter { get; set; } = "";

    /// <summary>
    /// Null until ApplyPaletteFilter first runs. Afterwards it holds either this same PaletteItems
    /// reference, when the filter is blank, or a newly built list.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<PodPaletteGroup>? FilteredPaletteItems { get; set; }

    /// <summary>
    /// Filters each root of the structure tree; the per-root match result is not needed here
    /// because roots have no parent to expand.
    /// </summary>
    private void ApplyStructureFilter(string filter)
    {
        foreach (var item in StructureItems)
        {
            FilterStructureItem(item, filter);
        }
    }

    /// <summary>
    /// Returns true when the item or any descendant matches. With filter "gauge", a child "Speed
    /// Gauge" matches, so its parent "Row" returns true, stays visible and is expanded even though
    /// "Row" itself does not match. A blank filter clears IsFilteredOut across the whole subtree
    /// and leaves IsExpanded unchanged, so expansion from an earlier search remains.
    /// </summary>
    private static bool FilterStructureItem(StructureItem item, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            item.IsFilteredOut = false;
            foreach (var child in item.Children)
                FilterStructureItem(child, filter);
            return true;
        }

        // Case-insensitive match on either the display name or the type label; unlike the palette
        // filter, the text is not trimmed first.
        var selfMatch = item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                     || item.TypeLabel.Contains(filter, StringComparison.OrdinalIgnoreCase);

        var childMatch = false;
        // Every child is visited without stopping at the first match, so each descendant's
        // IsFilteredOut flag is updated on every pass.
        foreach (var child in item.Children)
        {
            if (FilterStructureItem(child, filter))
                childMatch = true;
        }

        item.IsFilteredOut = !(selfMatch || childMatch);
        // Expanding on a child match keeps matching descendants reachable in the tree.
        if (childMatch && !string.IsNullOrWhiteSpace(filter))
            item.IsExpanded = true;

        return selfMatch || childMatch;
    }

    private void ApplyPaletteFilter()
    {
        // A blank filter shows the original groups unchanged.
        if (string.IsNullOrWhiteSpace(PaletteFilter))
        {
            FilteredPaletteItems = PaletteItems;
            return;
        }

        // Trimming lets " gauge " match the same items as "gauge".
        var filter = PaletteFilter.Trim();
        var result = new List<PodPaletteGroup>();

        foreach (var group in PaletteItems)
        {
            // An item matches on display name or description, case-insensitively.
            var matches = group.Items
                .Where(item =>
                    item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    item.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Groups left with no matches are dropped; surviving groups are rebuilt under the same
            // name with only their matching items.
            if (matches.Count > 0)
                result.Add(new PodPaletteGroup(group.Name, matches));
        }

        FilteredPaletteItems = result;
    }

    /// <summary>
    /// Gets the current layout's freeform components collection, or an empty collection if no layout is loaded.
    /// This property delegates to CurrentLayout.FreeformComponents and never returns null.
    /// </summary>
    public ObservableCollection<EditableComponentDefinition> FreeformComponents => 
        CurrentLayout?.FreeformComponents ?? _emptyFreeformComponents;

    /// <summary>
    /// Gets a value indicating whether a layout is currently loaded.
    /// </summary>
    public bool HasLayout => CurrentLayout is not null;

    /// <summary>
    /// Gets a value indicating whether the designer is in Level-2 pod sub-composition mode
    /// (as opposed to Level-0 screen composition mode).
    /// </summary>
    public bool IsLevel2 => CompositionEditor is not null;

    /// <summary>
    /// Gets a value indicating whether the screen-layout commands are enabled. They are
    /// disabled when editing a Level-2 pod sub-composition.
    /// </summary>
    public bool AreScreenCommandsEnabled => !IsLevel2;

    /// <summary>
    /// Gets the component currently shown in the Properties inspector. In Level-0 this
    /// is the freeform-components selection; in Level-2 it is the active sub-editor's
    /// selection.
    /// </summary>
    public EditableComponentDefinition? SelectedComponentForInspector
        => IsLevel2 ? CompositionEditor?.SelectedComponent : SelectedFreeformComponent;

    /// <summary>
    /// Gets a value indicating whether a component is selected in the active editing level.
    /// </summary>
    public bool HasSelectedComponent => SelectedComponentForInspector is not null;

    /// <summary>
    /// Gets the contrast issues found in the active theme, or an empty collection
    /// when no layout is loaded.
    /// </summary>
    public IReadOnlyList<DashboardContrastIssue> ThemeContrastIssues
        => CurrentLayout is not null
            ? DashboardContrastAnalyzer.AnalyzeTheme(CurrentLayout.Theme)
            : Array.Empty<DashboardContrastIssue>();

    /// <summary>
    /// Gets a value indicating whether <see cref="ThemeContrastIssues"/> is non-empty.
    /// </summary>
    public bool HasThemeContrastIssues => ThemeContrastIssues.Count > 0;

    /// <summary>
    /// Gets the contrast issues for the currently selected component within the active
    /// theme, taking the composed pod's style overrides into account when a pod editor
    /// is available, or an empty collection when no layout is loaded.
    /// </summary>
    public IReadOnlyList<DashboardContrastIssue> SelectedComponentContrastIssues
        => CurrentLayout is not null
            ? DashboardContrastAnalyzer.AnalyzeComponent(
                CurrentLayout.Theme,
                SelectedComponentForInspector,
                PodCompositionEditor?.Pod.Configuration.StyleOverrides)
            : Array.Empty<DashboardContrastIssue>();

    /// <summary>
    /// Gets a value indicating whether <see cref="SelectedComponentContrastIssues"/> is
    /// non-empty.
    /// </summary>
    public bool HasSelectedComponentContrastIssues => SelectedComponentContrastIssues.Count > 0;

    /// <summary>
    /// Gets the Level-2 editor's title for the composition tab strip.
    /// Returns <c>null</c> when no Level-2 editor is active.
    /// </summary>
    public string? Level2Title => CompositionEditor?.Title;

    /// <summary>
    /// Gets the resolved-value preview for the currently-selected component's data binding
    /// as a single inline string. Returns <c>null</c> when nothing is selected, the binding
    /// is empty, or the binding is not a known sentinel or Registry key.
    /// </summary>
    public string? ResolvedBindingPreview
    {
        // Sentinel bindings resolve through the pod's primary binding, which is only looked up in
        // Level-2 mode. In Level-0 every sentinel reports that the primary binding is not set.
        get
        {
            var selected = SelectedComponentForInspector;
            if (selected is null) return null;

            var mode = selected.DataBinding;
            if (string.IsNullOrEmpty(mode)) return null;

            // Null outside Level-2 or when no pod composition editor is present.
            var primary = IsLevel2 ? PodCompositionEditor?.Pod.PrimaryBinding : null;

            // Sentinel cases: the underlying binding lives on the pod's PrimaryBinding,
            // so the preview surfaces that key's label/unit.
            if (mode == "$PrimaryValue")
            {
                return primary is not null
                    ? $"→ {primary}"
                    : "→ $PrimaryValue (primary binding not set)";
            }

            if (mode == "$Label")
            {
                // A primary key known to the Registry shows its quoted label. A key that is set
                // but not registered falls back to a generic "label for" text.
                if (primary is not null && DataBindingInfo.Registry.TryGetValue(primary, out var primaryInfo))
                {
                    return $"→ \"{primaryInfo.Label}\"";
                }
                return primary is null
                    ? "→ $Label (primary binding not set)"
                    : $"→ label for {primary}";
            }

            if (mode == "$Unit")
            {
                if (primary is not null && DataBindingInfo.Registry.TryGetValue(primary, out var unitInfo))
                {
                    // A registered key without a unit is reported explicitly rather than shown as
                    // empty quotes.
                    return unitInfo.Unit is null ? $"→ (no unit for {primary})" : $"→ \"{unitInfo.Unit}\"";
                }
                return primary is null
                    ? "→ $Unit (primary binding not set)"
                    : $"→ unit for {primary}";
            }

            // Direct Registry key: no primary fallback.
            if (DataBindingInfo.Registry.TryGetValue(mode, out var info))
            {
                // An entry labelled "Speed" with unit "km/h" gives "→ Speed (km/h)"; with no unit
                // it gives "→ Speed".
                var unitSuffix = info.Unit is { } u ? $" ({u})" : string.Empty;
                return $"→ {info.Label}{unitSuffix}";
            }

            // Unknown key → no preview.
            return null;
        }
    }

    /// <summary>
    /// Backing field for the generated SelectedFreeformComponent property; the Level-0 selection
    /// that SelectedComponentForInspector reads outside Level-2.
    /// </summary>
    [ObservableProperty]
    private SimOs.Core.Dashboard.Editor.EditableComponentDefinition? _selectedFreeformComponent;

    /// <summary>
    /// Clearing the ghost selections only raises their handlers when they were non-null, because
    /// the generated setter skips equal values. The derived inspector properties are then
    /// re-raised, and the structure selection is synced last.
    /// </summary>
    partial void OnSelectedFreeformComponentChanged(SimOs.Core.Dashboard.Editor.EditableComponentDefinition? value)
    {
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                SelectedOverlayGhost = null;
                SelectedPopupGhost = null;
                // Subscribes so later edits on the selected component reach
                // OnSelectedComponentPropertyChanged.
                value.PropertyChanged += OnSelectedComponentPropertyChanged;
                TrackComponent(value);
                TrackSelectedComponentStyleForContrast(value);
            }

            // These values are computed on read and have no change notification of their own, so
            // each one has to be raised here.
            OnPropertyChanged(nameof(SelectedComponentForInspector));
            OnPropertyChanged(nameof(HasSelectedComponent));
            OnPropertyChanged(nameof(ResolvedBindingPreview));
            NotifyBindingAdvisoriesChanged();
            NotifySelectedComponentContrastChanged();
        }
        finally
        {
            _suppressStructureSync = false;
        }

        // Runs after the flag is cleared so the structure tree reflects the final selection state.
        SyncStructureSelection();
    }

    /// <summary>
    /// Runs before the reference is replaced, so CompositionEditor still refers to the outgoing
    /// editor here. Its handler and its grid's inspector tracking are detached, and the tracked
    /// Level-2 component is released. Contrast style tracking is reset first.
    /// </summary>
    partial void OnCompositionEditorChanging(SimOs.Core.Dashboard.Editor.ICompositionEditor? value)
    {
        TrackSelectedComponentStyleForContrast(null);
        if (CompositionEditor is not null)
        {
            CompositionEditor.PropertyChanged -= OnCompositionEditorViewModelSelectedComponentChanged;
            _inspectorBridge?.Untrack(CompositionEditor.Grid);
        }

        if (_trackedLevel2Component is not null)
        {
            _trackedLevel2Component.PropertyChanged -= OnSelectedComponentPropertyChanged;
            UntrackComponent(_trackedLevel2Component);
            _trackedLevel2Component = null;
        }
    }

    /// <summary>
    /// The new editor's grid is tracked with the input-commit throttle. The inspector-derived
    /// values are re-raised, and contrast tracking moves to the new editor's selected component, or
    /// to none when the value is null.
    /// </summary>
    partial void OnCompositionEditorChanged(SimOs.Core.Dashboard.Editor.ICompositionEditor? value)
    {
        if (value is not null)
        {
            value.PropertyChanged += OnCompositionEditorViewModelSelectedComponentChanged;
            _inspectorBridge?.Track(value.Grid, new ThrottleProfile { Default = EditThrottles.InputCommit });
        }

        OnPropertyChanged(nameof(SelectedComponentForInspector));
        OnPropertyChanged(nameof(HasSelectedComponent));
        OnPropertyChanged(nameof(ResolvedBindingPreview));
        NotifyBindingAdvisoriesChanged();
        TrackSelectedComponentStyleForContrast(value?.SelectedComponent);
    }

    /// <summary>
    /// Turning preview on in protected view is reverted at once. The nested assignment runs this
    /// handler again with false, which releases the preview and clears the frame.
    /// </summary>
    partial void OnIsLivePreviewEnabledChanged(bool value)
    {
        if (value && IsProtectedView)
        {
            IsLivePreviewEnabled = false;
            return;
        }

        // Without a preview service only the flag changes.
        if (_previewService is null)
        {
            return;
        }

        if (value)
        {
            // The view model passes itself, so the service receives the same reference when the
            // preview is later released.
            _previewService.RequestEnabled(this);
        }
        else
        {
            // The last frame is cleared so a stale image is not shown after the preview is
            // released.
            _previewService.ReleaseEnabled(this);
            LivePreviewFrame = null;
        }
    }

    /// <summary>
    /// The overlay mode only affects rendering, so a frame is forced to show it right away.
    /// </summary>
    partial void OnDirtyOverlayChanged(DirtyOverlayMode value)
    {
        ForceRenderFrame();
    }

    /// <summary>
    /// Forces a render so the preview redraws at the newly chosen screen configuration.
    /// </summary>
    partial void OnSelectedScreenConfigChanged(SimOs.Core.Display.ScreenConfiguration? value)
    {
        OnPropertyChanged(nameof(PreviewResolutionText));
        ForceRenderFrame();
    }

    /// <summary>
    /// Untracks the outgoing overlay while SelectedOverlayGhost still refers to it.
    /// </summary>
    partial void OnSelectedOverlayGhostChanging(EditableOverlayGhost? value)
    {
        if (SelectedOverlayGhost is not null)
        {
            _inspectorBridge?.Untrack(SelectedOverlayGhost.Overlay);
        }
    }

    /// <summary>
    /// Selecting an overlay clears the pod, component and popup selections and switches the
    /// inspector to Overlay mode. Its overlay is tracked with a null throttle profile, unlike the
    /// editor grid. Clearing to null only re-syncs the structure selection.
    /// </summary>
    partial void OnSelectedOverlayGhostChanged(EditableOverlayGhost? value)
    {
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                SelectedPod = null;
                SelectedFreeformComponent = null;
                SelectedPopupGhost = null;
                InspectorMode = InspectorMode.Overlay;
                _inspectorBridge?.Track(value.Overlay, null);
            }
        }
        finally
        {
            _suppressStructureSync = false;
        }
        SyncStructureSelection();
    }

    /// <summary>
    /// Untracks the outgoing popup while SelectedPopupGhost still refers to it.
    /// </summary>
    partial void OnSelectedPopupGhostChanging(EditablePopupGhost? value)
    {
        if (SelectedPopupGhost is not null)
        {
            _inspectorBridge?.Untrack(SelectedPopupGhost.Popup);
        }
    }

    /// <summary>
    /// Mirrors the overlay handler: clears the pod, component and overlay selections, switches the
    /// inspector to Popup mode and tracks the popup.
    /// </summary>
    partial void OnSelectedPopupGhostChanged(EditablePopupGhost? value)
    {
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                SelectedPod = null;
                SelectedFreeformComponent = null;
                SelectedOverlayGhost = null;
                InspectorMode = InspectorMode.Popup;
                _inspectorBridge?.Track(value.Popup, null);
            }
        }
        finally
        {
            _suppressStructureSync = false;
        }
        SyncStructureSelection();
    }

    /// <summary>
    /// Re-filters the palette on every keystroke of the bound filter text.
    /// </summary>
    partial void OnPaletteFilterChanged(string value)
    {
        ApplyPaletteFilter();
    }

    /// <summary>
    /// Re-filters the structure tree with the new text; a blank value restores every item.
    /// </summary>
    partial void OnStructureFilterChanged(string value)
    {
        ApplyStructureFilter(value);
    }

    partial void OnIsStructureViewChanged(bool value)
    {
    }
}

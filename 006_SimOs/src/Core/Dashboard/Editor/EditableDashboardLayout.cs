using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableDashboardLayout : TrackableObject
{
    [ObservableProperty]
    private string id = string.Empty;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private EditableGridDefinition grid = new();

    [ObservableProperty]
    private ObservableCollection<EditablePodPlacement> pods = [];

    [ObservableProperty]
    private EditableDashboardTheme theme = new();

    /// <summary>
    /// Keys compare ordinally (case-sensitive); both conversions copy into a new dictionary with
    /// the same comparer, so edits to one side do not reach the other.
    /// </summary>
    public IReadOnlyDictionary<string, ComponentStyleOverrides> Styles { get; set; } =
        new Dictionary<string, ComponentStyleOverrides>(StringComparer.Ordinal);

    [ObservableProperty]
    private int targetWidth = 800;

    [ObservableProperty]
    private int targetHeight = 480;

    [ObservableProperty]
    private ObservableCollection<EditableComponentDefinition> freeformComponents = [];

    [ObservableProperty]
    private ObservableCollection<EditableDashboardScreen> screens = [];

    [ObservableProperty]
    private ObservableCollection<EditablePopupDefinition> popups = [];

    [ObservableProperty]
    private ObservableCollection<EditableOverlayDefinition> overlays = [];

    public ScreenCycleConfig ScreenCycleConfig { get; set; }
    public IReadOnlyList<GuideDefinition> Guides { get; set; }
    public DashboardResizeMode ResizeMode { get; set; }

    public IReadOnlyDictionary<string, JsonElement> ExtensionData { get; set; }

    public IReadOnlyList<DashboardColorway> Colorways { get; set; } = Array.Empty<DashboardColorway>();
    public IReadOnlyList<OverlayLayoutDefinition> LegacyOverlays { get; set; }

    public IReadOnlyDictionary<string, IReadOnlyList<GuideDefinition>> PodGuides { get; set; }

    /// <summary>Bundle-embedded custom templates supplied by an installed dashboard bundle.</summary>
    // Preserved verbatim on reopen, like LegacyOverlays.
    public IReadOnlyList<ComponentTemplate> CustomTemplates { get; set; }

    public bool IsHidden { get; set; }

    [ObservableProperty]
    private bool isBuiltIn;

    [ObservableProperty]
    private string author;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private DateTimeOffset createdAt;

    [ObservableProperty]
    [property: ExcludeFromHistory]
    private DateTimeOffset modifiedAt;

    /// <summary>
    /// Version 2 applies only to layouts created directly; FromDomain overwrites it with the stored
    /// version.
    /// </summary>
    public int Version { get; set; } = 2;

    [ObservableProperty]
    private bool screenCycleButtonEnabled = true;
    [ObservableProperty]
    private bool screenCycleTouchEnabled = true;
    [ObservableProperty]
    private bool screenCycleAutoRotate = false;
    [ObservableProperty]
    private int screenCycleIntervalMs = 10_000;

    /// <summary>
    /// Each of the four handlers rebuilds the whole config, so one edit also writes the current
    /// values of the other three scalars.
    /// </summary>
    partial void OnScreenCycleButtonEnabledChanged(bool value) => SyncScreenCycleConfig();

    partial void OnScreenCycleTouchEnabledChanged(bool value) => SyncScreenCycleConfig();

    partial void OnScreenCycleAutoRotateChanged(bool value) => SyncScreenCycleConfig();

    partial void OnScreenCycleIntervalMsChanged(int value) => SyncScreenCycleConfig();

    /// <summary>
    /// Writes the four editable cycle scalars back into the
    /// <see cref="ScreenCycleConfig"/> property so the round-tripped domain
    /// value reflects any GUI edit to the cycle UI.
    /// </summary>
    private void SyncScreenCycleConfig()
    {
        // A fresh instance is assigned on every change rather than mutating the existing one, so a
        // config shared with the domain layout passed to FromDomain is never changed in place.
        ScreenCycleConfig = new ScreenCycleConfig
        {
            ButtonCycleEnabled = ScreenCycleButtonEnabled,
            TouchSwipeEnabled = ScreenCycleTouchEnabled,
            AutoRotateEnabled = ScreenCycleAutoRotate,
            AutoRotateIntervalMs = ScreenCycleIntervalMs
        };
    }

    public static EditableDashboardLayout FromDomain(DashboardLayout domain)
    {
        var editable = new EditableDashboardLayout
        {
            Id = domain.Id,
            Name = domain.Name,
            Description = domain.Description,
            Grid = EditableGridDefinition.FromDomain(domain.Grid),
            Theme = EditableDashboardTheme.FromDomain(domain.Theme),
            Styles = new Dictionary<string, ComponentStyleOverrides>(domain.Styles, StringComparer.Ordinal),
            TargetWidth = domain.TargetWidth,
            TargetHeight = domain.TargetHeight,
            IsBuiltIn = domain.IsBuiltIn,
            Author = domain.Author,
            CreatedAt = domain.CreatedAt,
            ModifiedAt = domain.ModifiedAt,
            ScreenCycleConfig = domain.ScreenCycleConfig,
            Guides = domain.Guides,
            ResizeMode = domain.ResizeMode,
            ExtensionData = domain.ExtensionData,
            Colorways = domain.Colorways,
            LegacyOverlays = domain.Overlays,
            PodGuides = domain.PodGuides,
            CustomTemplates = domain.CustomTemplates,
            IsHidden = domain.IsHidden,
            Version = domain.Version,
            // Cycle scalars start from the domain so SyncScreenCycleConfig does not
            // silently rebuild ScreenCycleConfig to its defaults on every reload.
            // A later GUI edit will overwrite via the On*Changed partial handlers.
            ScreenCycleButtonEnabled = domain.ScreenCycleConfig?.ButtonCycleEnabled ?? true,
            ScreenCycleTouchEnabled = domain.ScreenCycleConfig?.TouchSwipeEnabled ?? true,
            ScreenCycleAutoRotate = domain.ScreenCycleConfig?.AutoRotateEnabled ?? false,
            ScreenCycleIntervalMs = domain.ScreenCycleConfig?.AutoRotateIntervalMs ?? 10_000
        };

        // Pods and screens are built after Grid is set so each placement binds to the editable
        // grid instance held by this layout.
        foreach (var pod in domain.Pods)
        {
            editable.Pods.Add(EditablePodPlacement.FromDomain(pod, editable.Grid));
        }

        foreach (var screen in domain.Screens)
        {
            editable.Screens.Add(EditableDashboardScreen.FromDomain(screen, editable.Grid));
        }

        foreach (var popup in domain.Popups)
        {
            editable.Popups.Add(EditablePopupDefinition.FromDomain(popup));
        }

        // A null OverlayDefinitions or FreeformComponents list on the domain is skipped rather
        // than enumerated.
        if (domain.OverlayDefinitions is { Count: > 0 })
        {
            foreach (var overlay in domain.OverlayDefinitions)
            {
                editable.Overlays.Add(EditableOverlayDefinition.FromDomain(overlay));
            }
        }

        if (domain.FreeformComponents is { Count: > 0 })
        {
            foreach (var component in domain.FreeformComponents)
            {
                editable.FreeformComponents.Add(EditableComponentDefinition.FromDomain(component));
            }
        }

        return editable;
    }

    public DashboardLayout ToDomain()
    {
        return new DashboardLayout
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Grid = Grid.ToDomain(),
            // A screen-bearing layout keeps Pods empty — screen content is authoritative. Callers add
            // pods to ActiveScreen.Layer rather than the layout-level collection.
            Pods = Screens.Count > 0 ? [] : Pods.Select(p => p.ToDomain()).ToList(),
            Screens = Screens.Count > 0 ? Screens.Select(s => s.ToDomain()).ToList() : [],
            Popups = Popups.Count > 0 ? Popups.Select(p => p.ToDomain()).ToList() : [],
            ScreenCycleConfig = ScreenCycleConfig,
            Guides = Guides,
            ResizeMode = ResizeMode,
            ExtensionData = ExtensionData,
            Colorways = Colorways,
            Overlays = LegacyOverlays,
            PodGuides = PodGuides,
            CustomTemplates = CustomTemplates,
            IsHidden = IsHidden,
            Version = Version,
            OverlayDefinitions = Overlays.Select(o => o.ToDomain()).ToList(),
            FreeformComponents = FreeformComponents.Count > 0
                ? FreeformComponents.Select(c => c.ToDomain()).ToList()
                : [],
            Theme = Theme.ToDomain(),
            Styles = new Dictionary<string, ComponentStyleOverrides>(Styles, StringComparer.Ordinal),
            TargetWidth = TargetWidth,
            TargetHeight = TargetHeight,
            IsBuiltIn = IsBuiltIn,
            Author = Author,
            CreatedAt = CreatedAt,
            ModifiedAt = ModifiedAt
        };
    }

    public EditablePodPlacement CreatePod(
        PodType type,
        string dataBinding,
        int column,
        int row,
        int colSpan = 1,
        int rowSpan = 1,
        EditableGridDefinition? grid = null)
    {
        // A caller-supplied grid lets pods be sized against a layer's grid rather than the layout
        // grid; GridColumns and GridRows are copied from the same grid so they agree with Grid.
        var targetGrid = grid ?? Grid;
        // A bare field name such as "Speed" becomes "Telemetry.Speed"; any value containing a dot
        // is taken as already qualified, and null or empty passes through unchanged. Configuration
        // keeps the unqualified value.
        var bindingPath = !string.IsNullOrEmpty(dataBinding) && !dataBinding.Contains('.')
            ? $"Telemetry.{dataBinding}"
            : dataBinding;
        return new EditablePodPlacement
        {
            PodId = Guid.CreateVersion7().ToString("N"),
            Column = column,
            Row = row,
            ColumnSpan = colSpan,
            RowSpan = rowSpan,
            GridColumns = targetGrid.Columns,
            GridRows = targetGrid.Rows,
            Grid = targetGrid,
            PrimaryBinding = bindingPath,
            Configuration = new EditablePodConfiguration
            {
                Type = type,
                DataBinding = dataBinding
            }
        };
    }

    public EditablePodPlacement AddPod(
        PodType type,
        string dataBinding,
        int column,
        int row,
        int colSpan = 1,
        int rowSpan = 1)
    {
        ThrowIfScreensPresent();
        var pod = CreatePod(type, dataBinding, column, row, colSpan, rowSpan);
        Pods.Add(pod);
        return pod;
    }

    /// <summary>
    /// Unlike AddPod this does not check for screens; it returns false when the pod is not in the
    /// layout-level collection.
    /// </summary>
    public bool RemovePod(EditablePodPlacement pod) => Pods.Remove(pod);

    /// <summary>
    /// Duplicates a pod at the next free grid position. The returned placement is detached — callers
    /// add it to the active layer's pod collection rather than the layout-level one.
    /// </summary>
    public EditablePodPlacement? DuplicatePod(EditablePodPlacement source)
    {
        // The layout-level overload uses Pods and Grid, so it is guarded the same way as AddPod.
        ThrowIfScreensPresent();
        return DuplicatePod(source, Pods, Grid);
    }

    private void ThrowIfScreensPresent()
    {
        if (Screens.Count > 0)
        {
            throw new InvalidOperationException(
                "Layout-level pod writes are not valid on a layout with screens; add pods to the active layer's collection instead.");
        }
    }

    /// <summary>
    /// Duplicates a pod at the next free position within <paramref name="targetPods"/>, which <b>must
    /// belong to the same layer/collection scope as <paramref name="source"/></b>.
    ///
    /// UI pod duplicate passes the layer that owns <paramref name="source"/> here so the
    /// copy never lands on the layout-level fallback. Adding to <c>layout.Pods</c> when the source is a
    /// narrow-layer pod compiles fine but the narrow layer never sees it, and because
    /// <see cref="DashboardPodNameRules.HasGloballyUniquePodNames"/> sees no Select-layer collision it
    /// stays narrow — the duo "black screen + missing narrow pod" was the saved layout after duplicate.
    /// Duplicates are constructed via <c>with</c> so author-side extension data (e.g. <c>sortItems</c>
    /// sources) survives.
    /// </summary>
    public EditablePodPlacement? DuplicatePod(
        EditablePodPlacement source,
        ObservableCollection<EditablePodPlacement> targetPods,
        EditableGridDefinition grid)
    {
        // The copy is built from the domain record so every id is re-keyed before it becomes
        // editable; reusing the source placement would keep its PodId and component ids.
        var duplicateDomain = WithRegeneratedIds(source.ToDomain());
        var column = source.Column + source.ColumnSpan;
        var row = source.Row;

        // Placement tries the cell right of the source first, then wraps to the row below at the
        // source column. Example: a 2-wide pod at column 3 on a 6-column grid tries column 5, and
        // 5 + 2 > 6, so it drops to column 3 on the next row.
        if (column + source.ColumnSpan > grid.Columns)
        {
            column = source.Column;
            row = source.Row + source.RowSpan;
        }

        // Only the row overflow is checked after wrapping; if the pod does not fit below either,
        // no copy is made and nothing is added to targetPods.
        if (row + source.RowSpan > grid.Rows)
        {
            return null;
        }

        // Duplicate carries the same PodType + config but a fresh PodId / ComponentId AND fresh
        // ids on any nested composite children (see WithRegeneratedIds). Without that, a copied
        // composite kept the source's (now duplicated) child-component ids → SupersetPodName
        // collision on the runtime's selectable-component id registry → the duplicate didn't
        // render.
        var duplicate = EditablePodPlacement.FromDomain(
            duplicateDomain with { Column = column, Row = row },
            grid);

        // The copy is added to the collection the caller passed in, not to this layout's Pods
        // unless that is the collection supplied.
        targetPods.Add(duplicate);
        return duplicate;
    }

    /// <summary>
    /// Re-keys a copied pod so none of its ids collide with the source's (a VM-local id
    /// registry): the <see cref="PodPlacement.PodId"/> AND, when the pod hosts composite
    /// components, every nested child <see cref="ComponentDefinition.Id"/> (and its descendants')
    /// — what the renderer registers as selectable <c>SupersetPodName</c>s. <c>with</c> carries
    /// the verbatim existing ids, so any caller that doesn't re-key lets both the pod id and the
    /// nested children collide → the duplicate doesn't render. Display colour/child structure is
    /// preserved. Shared by every copy/paste entry point so they all stay consistent.
    /// </summary>
    public static PodPlacement WithRegeneratedIds(PodPlacement pod)
    {
        // Throws ArgumentNullException for a null pod; everything other than PodId and component
        // ids is carried over by the with expression.
        ArgumentNullException.ThrowIfNull(pod);
        return pod with
        {
            PodId = Guid.CreateVersion7().ToString("N"),
            Components = WithRegeneratedIds(pod.Components)
        };
    }

    private static IReadOnlyList<ComponentDefinition> WithRegeneratedIds(IReadOnlyList<ComponentDefinition>? components)
    {
        // Null and empty lists are returned as the same instance, so a pod without components
        // keeps null or its empty list.
        if (components is not { Count: > 0 })
        {
            return components;
        }

        // Recursion re-keys every descendant, each with its own new id, so no two nodes in the
        // copy share an id with the source tree.
        return components
            .Select(component => component with
            {
                Id = Guid.CreateVersion7().ToString("N"),
                Children = WithRegeneratedIds(component.Children)
            })
            .ToList();
    }
}

using System.Text.Json;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Templates;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Complete dashboard configuration including grid settings, pod placements, and theme.
/// </summary>
public sealed record DashboardLayout
{
    /// <summary>
    /// Unique identifier for this layout.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Display name for this layout.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Optional description of this layout.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Grid configuration for this dashboard.
    /// </summary>
    public required DashboardGridDefinition Grid { get; init; }

    /// <summary>
    /// Collection of pod placements in this dashboard.
    /// </summary>
    public IReadOnlyList<PodPlacement> Pods { get; init; } = Array.Empty<PodPlacement>();

    /// <summary>
    /// Theme and styling configuration.
    /// </summary>
    public DashboardTheme Theme { get; init; } = DashboardTheme.Default;

    /// <summary>
    /// Styling overrides for UI components by ID.
    /// </summary>
    public IReadOnlyDictionary<string, ComponentStyleOverrides> Styles { get; init; } =
        new Dictionary<string, ComponentStyleOverrides>(StringComparer.Ordinal);

    /// <summary>
    /// User-selectable colorways that overlay only color properties on top of the base
    /// dashboard and theme. The collection should begin with an empty Default colorway.
    /// </summary>
    public IReadOnlyList<DashboardColorway> Colorways { get; init; } = Array.Empty<DashboardColorway>();

    /// <summary>
    /// Target logical Renderer width. Layouts default to 800x480 logical pixels.
    /// </summary>
    public int TargetWidth { get; init; } = 800;

    /// <summary>
    /// Target logical Renderer height. See the note on TargetWidth.
    /// </summary>
    public int TargetHeight { get; init; } = 480;

    /// <summary>
    /// Collection of screens in this dashboard. Populated when Screens[] is present in the layout JSON.
    /// When non-empty, takes precedence over the legacy Pods property.
    /// </summary>
    public IReadOnlyList<DashboardScreen> Screens { get; init; } = Array.Empty<DashboardScreen>();

    /// <summary>
    /// Reusable popup definitions loadable into a runtime primary slot.
    /// </summary>
    public IReadOnlyList<PopupDefinition> Popups { get; init; } = Array.Empty<PopupDefinition>();

    /// <summary>
    /// Configuration for automatic screen cycling outside of game actions.
    /// </summary>
    public ScreenCycleConfig? ScreenCycleConfig { get; init; }

    /// <summary>
    /// Overlay layout definitions providing bounds and ordering per overlay type.
    /// </summary>
    public IReadOnlyList<OverlayLayoutDefinition> Overlays { get; init; } = Array.Empty<OverlayLayoutDefinition>();

    /// <summary>
    /// Scene-scoped typed overlay element definitions. These are separate from legacy Overlays.
    /// </summary>
    public IReadOnlyList<OverlayDefinition> OverlayDefinitions { get; init; } = Array.Empty<OverlayDefinition>();

    /// <summary>
    /// Layout-level free-form component positions. Complete custom layouts can still
    /// include a normal Rows grid; these components render over the grid.
    /// </summary>
    public IReadOnlyList<ComponentDefinition> FreeformComponents { get; init; } = Array.Empty<ComponentDefinition>();

    /// <summary>
    /// Decides how the layout reacts to a change of display size; Fixed is the default.
    /// </summary>
    public DashboardResizeMode ResizeMode { get; init; } = DashboardResizeMode.Fixed;

    public IReadOnlyList<GuideDefinition> Guides { get; init; } = Array.Empty<GuideDefinition>();

    public IReadOnlyDictionary<string, IReadOnlyList<GuideDefinition>> PodGuides { get; init; }
        = new Dictionary<string, IReadOnlyList<GuideDefinition>>(StringComparer.Ordinal);

    public IReadOnlyList<ComponentTemplate> CustomTemplates { get; init; } = Array.Empty<ComponentTemplate>();

    /// <summary>
    /// Indicates whether this is a built-in or seeded default layout.
    /// </summary>
    public bool IsBuiltIn { get; init; }

    public bool IsHidden { get; init; }

    /// <summary>
    /// New layouts default to version 2.
    /// </summary>
    public int Version { get; init; } = 2;

    public string? Author { get; init; }

    /// <summary>
    /// Both timestamps default to the UTC time when the record is created, not when it is saved.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset ModifiedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Holds JSON properties that have no matching member here.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <summary>
    /// Validates the layout for consistency and constraints.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(this.Id))
        {
            errors.Add("Layout ID is required.");
        }

        if (string.IsNullOrWhiteSpace(this.Name))
        {
            errors.Add("Layout name is required.");
        }

        // A bad column or row count is reported but validation goes on, so pod bounds errors below
        // may follow from the same bad grid.
        if (this.Grid.Columns < 1 || this.Grid.Columns > 16)
        {
            errors.Add($"Grid columns must be between 1 and 16, got {this.Grid.Columns}.");
        }

        if (this.Grid.Rows < 1 || this.Grid.Rows > 10)
        {
            errors.Add($"Grid rows must be between 1 and 10, got {this.Grid.Rows}.");
        }

        // Validate all pod placements
        if (this.Screens.Count > 0)
        {
            // Multi-screen: validate pods per-screen and cross-screen duplicate IDs
            var allPodIds = new List<string>();
            foreach (var screen in this.Screens)
            {
                // A screen with its own grid is checked against that grid and not against the
                // layout grid.
                var screenGrid = GetActiveGrid(screen);
                foreach (var layer in screen.Layers)
                {
                    // Overlap is checked only within a single layer, so pods on different layers
                    // or screens may share cells, while their IDs must still be unique across the
                    // whole layout.
                    ValidatePods(layer.Pods, screenGrid, errors);
                    foreach (var pod in layer.Pods)
                    {
                        allPodIds.Add(pod.PodId);
                    }
                }
            }

            // Check for duplicate pod IDs across all screens
            var duplicateIds = allPodIds
                .GroupBy(id => id)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateIds.Count > 0)
            {
                errors.Add($"Duplicate pod IDs found: {string.Join(", ", duplicateIds)}.");
            }
        }
        else
        {
            ValidatePods(this.Pods, this.Grid, errors);

            // Check for duplicate pod IDs
            var duplicateIds = this.Pods
                .GroupBy(p => p.PodId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateIds.Count > 0)
            {
                errors.Add($"Duplicate pod IDs found: {string.Join(", ", duplicateIds)}.");
            }
        }

        // Colorways are checked after pods whichever pod branch runs, so their errors always come
        // last in the list.
        this.ValidateColorways(errors);

        return errors;
    }

    private void ValidateColorways(List<string> errors)
    {
        // Colorway IDs are compared ordinally, so "Night" and "night" are separate colorways.
        foreach (var duplicate in this.Colorways.GroupBy(colorway => colorway.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key))
        {
            errors.Add($"Duplicate colorway ID found: {duplicate}.");
        }

        // Index 0 is treated as the Default colorway, so it must be empty; an empty Colorways list
        // passes this check.
        if (this.Colorways.Count > 0 && !this.Colorways[0].IsEmpty)
        {
            errors.Add($"The first colorway '{this.Colorways[0].Id}' must leave the layout unchanged.");
        }

        foreach (var colorway in this.Colorways)
        {
            // A '#' is rejected in colorway IDs, and a blank or whitespace ID gets this error even
            // when it is also reported as a duplicate above.
            if (string.IsNullOrWhiteSpace(colorway.Id) || colorway.Id.Contains('#', StringComparison.Ordinal))
            {
                errors.Add($"Colorway ID '{colorway.Id}' must be non-empty and must not contain '#'.");
            }

            // Only the theme colour token names are checked here; the colour values are not
            // checked.
            foreach (var token in colorway.ThemeColors.Keys
                .Where(token => !DashboardThemeColorTokens.IsKnownName(token)))
            {
                errors.Add($"Colorway '{colorway.Id}' uses the unknown theme color token '{token}'.");
            }
        }
    }

    /// <summary>
    /// Returns the grid definition to use for a given screen, falling back to the global grid.
    /// </summary>
    public DashboardGridDefinition GetActiveGrid(DashboardScreen? activeScreen)
        => activeScreen?.Grid ?? this.Grid;

    /// <summary>
    /// Gets the overlay layout definition for a specific overlay type.
    /// </summary>
    public OverlayLayoutDefinition? GetOverlayLayout(SimOs.Core.Dashboard.Overlays.OverlayType overlayType)
    {
        // Overlays has a non-null default, so this only returns early when null was set
        // explicitly.
        if (this.Overlays is null)
        {
            return null;
        }

        foreach (var definition in this.Overlays)
        {
            if (definition.OverlayType == overlayType)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first definition of this type; later ones with the same type are never reached.
    /// </summary>
    public PopupDefinition? GetPopupDefinition(SimOs.Core.Dashboard.Popups.PopupType popupType)
    {
        foreach (var definition in this.Popups)
        {
            if (definition.PopupType == popupType)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// IDs are matched with ordinal, case-sensitive equality, and the first match wins.
    /// </summary>
    public PopupDefinition? GetPopupDefinition(string definitionId)
    {
        foreach (var definition in this.Popups)
        {
            if (definition.Id == definitionId)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the typed overlay element definition for the specified overlay type, if present.
    /// </summary>
    public OverlayDefinition? GetOverlayDefinition(SimOs.Core.Dashboard.Overlays.OverlayType overlayType)
    {
        if (this.OverlayDefinitions is null)
        {
            return null;
        }

        foreach (var definition in this.OverlayDefinitions)
        {
            if (definition.OverlayType == overlayType)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first definition whose ID matches exactly.
    /// </summary>
    public OverlayDefinition? GetOverlayDefinition(string definitionId)
    {
        if (this.OverlayDefinitions is null)
        {
            return null;
        }

        foreach (var definition in this.OverlayDefinitions)
        {
            if (definition.Id == definitionId)
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates a new empty dashboard layout with default settings.
    /// </summary>
    public static DashboardLayout CreateEmpty(string name)
    {
        // Each layer, screen and layout gets its own version 7 GUID in "N" format, 32 hex digits
        // with no hyphens.
        var firstLayer = new ScreenLayer
        {
            Id = Guid.CreateVersion7().ToString("N"),
            Name = "Default",
            Pods = Array.Empty<PodPlacement>()
        };
        var firstScreen = new DashboardScreen
        {
            Id = Guid.CreateVersion7().ToString("N"),
            Name = "Main",
            Layers = [firstLayer]
        };
        return new DashboardLayout
        {
            Id = Guid.CreateVersion7().ToString("N"),
            Name = name,
            Grid = DashboardGridDefinition.Default,
            Screens = [firstScreen],
            OverlayDefinitions = BuiltInOverlayDefinitions.GetDefaults(),
            Popups = BuiltInPopupDefinitions.GetDefaults()
        };
    }

    private static void ValidatePods(
        IReadOnlyList<PodPlacement> pods,
        DashboardGridDefinition grid,
        List<string> errors)
    {
        foreach (var pod in pods)
        {
            // The bounds checks below still run for an invalid pod, so one pod can add more than
            // one error.
            if (!pod.IsValid)
            {
                errors.Add($"Pod '{pod.PodId}' has invalid placement configuration.");
            }

            // Column plus span must not pass the column count, which treats Column as zero-based:
            // on a 16-column grid a pod at column 12 may span up to 4 columns.
            if (pod.Column + pod.ColumnSpan > grid.Columns)
            {
                errors.Add($"Pod '{pod.PodId}' extends beyond grid columns.");
            }

            if (pod.Row + pod.RowSpan > grid.Rows)
            {
                errors.Add($"Pod '{pod.PodId}' extends beyond grid rows.");
            }
        }

        // Each unordered pair is compared once, so n pods take n(n-1)/2 checks (10 pods give 45)
        // and an overlapping pair is reported once, not twice.
        for (var i = 0; i < pods.Count; i++)
        {
            for (var j = i + 1; j < pods.Count; j++)
            {
                if (pods[i].OverlapsWith(pods[j]))
                {
                    errors.Add($"Pods '{pods[i].PodId}' and '{pods[j].PodId}' overlap.");
                }
            }
        }
    }
}

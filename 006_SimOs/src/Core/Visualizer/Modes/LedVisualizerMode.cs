using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Visualizer.Models;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SimOs.Core.Visualizer.Modes;

/// <summary>
/// Interactive LED visualizer mode for assigning colors to LED regions.
/// Users can select one or multiple LED regions and apply a color via color picker.
/// Supports multiple selection: hold Ctrl for individual LEDs, click whole LED for group.
/// </summary>
public partial class LedVisualizerMode : ObservableObject, IVisualizerMode
{
    private readonly Dictionary<string, Color> _ledColors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Color[]> _ledColorsPerLed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Point[]> _ledPositions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<int>> _selectedLedOffsets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _wholeLedGroupSelections = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _ledColorsLock = new();
    private bool _isApplyingRegionSelection;

    [ObservableProperty]
    private IReadOnlyList<DeviceRegion> selectedRegions = [];

    [ObservableProperty]
    private IReadOnlyList<string> selectedLedGroups = [];

    /// <summary>
    /// Gets the mode name for display in the visualizer mode selector.
    /// </summary>
    public string ModeName => "LED Editor";

    /// <summary>
    /// Raised when LED colors change via ApplyColor.
    /// </summary>
    public event EventHandler<LedColorChangedEventArgs>? ColorChanged;

    /// <summary>
    /// Raised when visualizer state needs refresh (selection changes, color updates, etc.).
    /// </summary>
    public event EventHandler? VisualizerStateChanged;

    private static bool IsLedRegion(RegionType type) => type is
        RegionType.Led or
        RegionType.LedButton;

    /// <summary>
    /// Called when selection changes. Updates selected regions and LED groups.
    /// For LED regions, tracks individual LED offsets within each group.
    /// </summary>
    /// <param name="selectedRegions">The currently selected regions.</param>
    public void OnSelectionChanged(IReadOnlyList<DeviceRegion> selectedRegions)
    {
        SelectedRegions = selectedRegions;

        // Clear LED offset tracking
        _selectedLedOffsets.Clear();
        _wholeLedGroupSelections.Clear();

        // Build map from LedGroupId to selected LED offsets
        foreach (var region in selectedRegions)
        {
            // An LED region without an offset stands for the whole group, so its group is recorded
            // as a whole-group selection. Its offsets are not tracked here, and
            // GetSelectedLedOffsets then hides any offsets for that group.
            if (region.LedOffset is null &&
                IsLedRegion(region.Type) &&
                !string.IsNullOrEmpty(region.LedGroupId))
            {
                _wholeLedGroupSelections.Add(region.LedGroupId);
                continue;
            }

            // Offsets are tracked for any region type that carries an offset and a group id, not
            // only LED types.
            if (region.LedOffset is int offset &&
                !string.IsNullOrEmpty(region.LedGroupId))
            {
                if (!_selectedLedOffsets.TryGetValue(region.LedGroupId, out var offsets))
                {
                    offsets = [];
                    _selectedLedOffsets[region.LedGroupId] = offsets;
                }
                offsets.Add(offset);
            }
        }

        // Update SelectedLedGroups for coarse filtering
        _isApplyingRegionSelection = true;
        try
        {
            // The guard flag stops OnSelectedLedGroupsChanged from pruning the offsets that were
            // just rebuilt above; without it, a group whose selected id only suffix-matches could
            // lose its offsets.
            SelectedLedGroups = selectedRegions
                .Where(r => IsLedRegion(r.Type) && !string.IsNullOrEmpty(r.LedGroupId))
                .Select(r => r.LedGroupId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            _isApplyingRegionSelection = false;
        }
    }

    /// <summary>
    /// Gets the LED offsets that should receive full brightness (selected).
    /// Returns a list of (LedGroupId, offsets) pairs for selected LED regions.
    /// </summary>
    /// <returns>The selected LED offsets per Led group.</returns>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> GetSelectedLedOffsets() =>
        _selectedLedOffsets
            .Where(pair => !_wholeLedGroupSelections.Contains(pair.Key))
            .ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<int>)pair.Value.OrderBy(x => x).ToList(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true if the region is currently selected.
    /// </summary>
    /// <param name="region">The region to check.</param>
    public bool IsRegionSelected(DeviceRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);

        var groupId = region.LedGroupId;
        // A region counts as selected only when its group matches a selected group id, exactly or
        // as the last dotted segment, so "Cluster.Bar" in the selection also selects a region
        // whose group id is "Bar".
        if (string.IsNullOrEmpty(groupId) || !SelectedLedGroups.Any(selected => MatchesLedGroupId(groupId, selected)))
        {
            return false;
        }

        // When offsets are tracked for the group, only those LEDs count as selected. Without
        // tracked offsets, every LED in a matched group counts, including whole-group regions.
        if (region.LedOffset is int offset &&
            _selectedLedOffsets.TryGetValue(groupId, out var offsets))
        {
            return offsets.Contains(offset);
        }

        return true;
    }

    /// <summary>
    /// Matching runs one way: the selected id may be qualified while the region id is short.
    /// "Wheel.Ring" matches the region id "Ring", but "Ring" never matches "Wheel.Ring". The
    /// comparison ignores case.
    /// </summary>
    public static bool MatchesLedGroupId(string regionGroupId, string selectedGroupId) =>
        string.Equals(regionGroupId, selectedGroupId, StringComparison.OrdinalIgnoreCase) ||
        selectedGroupId.EndsWith("." + regionGroupId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets the currently selected regions.
    /// Called by VisualizerPage after updating Selection.SelectedRegions.
    /// </summary>
    /// <param name="selectedRegions">The selected regions.</param>
    public void SetSelectedRegions(IReadOnlyList<DeviceRegion> selectedRegions)
    {
        SelectedRegions = selectedRegions;
    }

    /// <summary>
    /// Called when a region is clicked.
    /// </summary>
    /// <param name="region">The clicked region.</param>
    public void OnRegionClicked(DeviceRegion region) { }

    /// <summary>
    /// Gets the current color for a region.
    /// LED regions return their assigned color or null if not colored.
    /// </summary>
    /// <param name="region">The region to get color for.</param>
    /// <returns>The assigned color, or null if not colored.</returns>
    public Color? GetRegionColor(DeviceRegion region)
    {
        if (!IsLedRegion(region.Type) || string.IsNullOrEmpty(region.LedGroupId))
        {
            return null;
        }

        lock (_ledColorsLock)
        {
            // A per-LED color wins over the group color only when the offset indexes into the
            // stored array. Out-of-range or negative offsets fall through to the group color.
            if (region.LedOffset is int offset &&
                _ledColorsPerLed.TryGetValue(region.LedGroupId, out var perLedColors) &&
                offset >= 0 &&
                offset < perLedColors.Length)
            {
                return perLedColors[offset];
            }

            return _ledColors.TryGetValue(region.LedGroupId, out var color) ? color : null;
        }
    }

    /// <summary>
    /// Returns normalized LED centers plus their current simulator colors.
    /// </summary>
    /// <param name="region">The group region.</param>
    /// <returns>The sampled LEDs, or null when the region is not a colored group.</returns>
    public IReadOnlyList<RegionLedSample>? GetRegionLedSamples(DeviceRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);

        if (region.LedOffset is not null ||
            !IsLedRegion(region.Type) ||
            string.IsNullOrEmpty(region.LedGroupId))
        {
            return null;
        }

        lock (_ledColorsLock)
        {
            // Samples are returned only when per-LED colors and positions both exist for the same
            // key, have equal length, and number at least two. A single LED or a length mismatch
            // falls back to the group color.
            if (!_ledColorsPerLed.TryGetValue(region.LedGroupId, out var colors) ||
                !_ledPositions.TryGetValue(region.LedGroupId, out var positions) ||
                colors.Length < 2 ||
                colors.Length != positions.Length)
            {
                return null;
            }

            var samples = new RegionLedSample[colors.Length];
            for (var index = 0; index < colors.Length; index++)
            {
                samples[index] = new RegionLedSample(
                    positions[index].X,
                    positions[index].Y,
                    colors[index]);
            }

            return samples;
        }
    }

    /// <summary>
    /// Loads LED positions from a LedMap.
    /// Called by VisualizerAssignmentService when loading an LED map.
    /// </summary>
    /// <param name="map">The LED map containing position data.</param>
    public void LoadLedPositions(LedMap? map)
    {
        lock (_ledColorsLock)
        {
            _ledPositions.Clear();
            if (map.HasValue)
            {
                var ledMap = map.Value;
                var ambiguousLedGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var cluster in ledMap.Clusters)
                {
                    foreach (var group in cluster.Groups)
                    {
                        // A group is skipped entirely when any of its positions lies outside 0..1
                        // or is not finite, so partial position arrays are never stored.
                        if (group.HasPositions && group.Positions.All(IsNormalizedPosition))
                        {
                            // Convert positions to array for faster indexing
                            var positionsArray = group.Positions
                                .Select(position => new Point(position.X, position.Y))
                                .ToArray();
                            // Store under qualified name: "ClusterName.GroupName"
                            if (cluster.Name is not null)
                            {
                                // The qualified key is written with the indexer, so a duplicate
                                // cluster and group pair replaces the earlier entry silently.
                                // Groups with a null cluster name get only the short key.
                                _ledPositions[$"{cluster.Name}.{group.Name}"] = positionsArray;
                            }

                            // Keep short-name lookup when unambiguous. The layout compiler can
                            // compile LEDs across clusters, so short names are not unique in
                            // production even when fully-qualified names are.
                            if (!_ledPositions.TryAdd(group.Name, positionsArray))
                            {
                                ambiguousLedGroupIds.Add(group.Name);
                            }
                        }
                    }
                }

                foreach (var ambiguousLedGroupId in ambiguousLedGroupIds)
                {
                    _ledPositions.Remove(ambiguousLedGroupId);
                }
            }
        }

        // Signal visualizer to refresh visuals
        NotifyColorsUpdated();
    }

    private static bool IsNormalizedPosition(LedPositionData position) =>
        double.IsFinite(position.X) &&
        double.IsFinite(position.Y) &&
        position.X >= 0.0 &&
        position.X <= 1.0 &&
        position.Y >= 0.0 &&
        position.Y <= 1.0;

    /// <summary>
    /// Returns opacity for a region.
    /// Non-LED regions: 20% (dimmed for reference).
    /// Uncolored LED regions: 30% (visible with dashed border).
    /// Colored LED regions: 70% (vibrant).
    /// </summary>
    /// <param name="region">The region to get opacity for.</param>
    /// <returns>The opacity between 0.0 and 1.0.</returns>
    public double GetRegionOpacity(DeviceRegion region)
    {
        if (!IsLedRegion(region.Type))
            return 0.2; // Non-LED: dimmed for reference

        // Here "colored" means only that a group color is stored; per-LED colors alone leave the
        // region at 0.3.
        if (!string.IsNullOrEmpty(region.LedGroupId) && ContainsLedGroup(region.LedGroupId))
            return 0.7; // Colored: vibrant

        return 0.3; // Uncolored LED: visible with dashed border
    }

    /// <summary>
    /// Returns whether a region is interactive (can be selected).
    /// All regions are clickable for testing/reference.
    /// </summary>
    /// <param name="region">The region to check.</param>
    /// <returns>True if the region can be interacted with.</returns>
    public bool IsRegionInteractive(DeviceRegion region)
    {
        return true; // All regions are clickable for testing/reference
    }

    /// <summary>
    /// Called periodically to update mode state (e.g., animations).
    /// </summary>
    public void Update() { }

    /// <summary>
    /// Applies a color to all currently selected LED regions.
    /// Updates the simulator's stored LED colors and raises ColorChanged.
    /// </summary>
    /// <param name="color">The color to apply.</param>
    public void ApplyColor(Color color)
    {
        var changes = new List<(string LedGroupId, Color Color)>();
        lock (_ledColorsLock)
        {
            // The group color is written here and any stored per-LED colors for that group are
            // dropped, so GetRegionColor and the samples show the applied color.
            foreach (var region in SelectedRegions.Where(r => IsLedRegion(r.Type)))
            {
                if (!string.IsNullOrEmpty(region.LedGroupId))
                {
                    // Several selected regions that share a group write the same key, so the group
                    // takes one color but appears once per region in the change list.
                    _ledColors[region.LedGroupId] = color;
                    _ledColorsPerLed.Remove(region.LedGroupId);
                    changes.Add((region.LedGroupId, color));
                }
            }
        }

        // Event invocation outside lock
        if (changes.Count > 0)
        {
            ColorChanged?.Invoke(this, new LedColorChangedEventArgs(changes));
            VisualizerStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Applies a gradient across all currently selected LED regions using the
    /// gradient definition's linear direction. Projection is computed over the
    /// selected regions' bounds (min/max), not a fixed unit square, so two
    /// vertically stacked LED bars span the full gradient instead of collapsing
    /// to one stop.
    /// </summary>
    public void ApplyGradient(GradientDefinition definition)
    {
        var ledRegions = SelectedRegions
            .Where(r => IsLedRegion(r.Type) && !string.IsNullOrEmpty(r.LedGroupId))
            .ToList();
        if (ledRegions.Count == 0)
        {
            return;
        }

        // Region centers are projected together, so each region's gradient position depends on the
        // bounds of the whole selection. Each projection is indexed in the same order as
        // ledRegions.
        var points = ledRegions.Select(r => (r.Bounds.Center.X, r.Bounds.Center.Y)).ToList();
        var projections = GradientProjector.ProjectRegions(
            points, definition.Direction, definition.CustomAngleDegrees);

        var changes = new List<(string, Color)>(ledRegions.Count);
        lock (_ledColorsLock)
        {
            for (var i = 0; i < ledRegions.Count; i++)
            {
                var color = GradientEvaluator.Sample(definition.Stops, projections[i]);
                var groupId = ledRegions[i].LedGroupId!;
                // A region for one LED of a group writes its sample into that group's per-LED
                // colors, so several LEDs of one group keep their own samples and the group's
                // other LEDs keep their color. A whole-group region writes the group color.
                if (ledRegions[i].LedOffset is int offset && offset >= 0)
                {
                    if (!_ledColorsPerLed.TryGetValue(groupId, out var perLed) || offset >= perLed.Length)
                    {
                        var grown = Enumerable.Repeat(
                            _ledColors.GetValueOrDefault(groupId, color),
                            Math.Max(offset + 1, _ledPositions.GetValueOrDefault(groupId)?.Length ?? 0)).ToArray();
                        perLed?.CopyTo(grown, 0);
                        _ledColorsPerLed[groupId] = perLed = grown;
                    }

                    perLed[offset] = color;
                    _ledColors.TryAdd(groupId, color);
                }
                else
                {
                    _ledColors[groupId] = color;
                    _ledColorsPerLed.Remove(groupId);
                }

                changes.Add((groupId, color));
            }
        }

        // Event invocation outside lock
        if (changes.Count > 0)
        {
            ColorChanged?.Invoke(this, new LedColorChangedEventArgs(changes));
            VisualizerStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ApplyGradient(Color startColor, Color endColor) =>
        ApplyGradient(GradientDefinition.FromTwoColors(startColor.ToArgbColor(), endColor.ToArgbColor()));

    /// <summary>
    /// Gets the current color of an LED group (most recently applied color).
    /// </summary>
    /// <param name="ledGroupId">The LED group identifier.</param>
    /// <returns>The stored color, or null if not colored.</returns>
    public Color? GetLedGroupColor(string ledGroupId)
    {
        lock (_ledColorsLock)
        {
            return _ledColors.TryGetValue(ledGroupId, out var color) ? color : null;
        }
    }

    /// <summary>
    /// Returns true if the LED group ID is currently colored.
    /// </summary>
    private bool ContainsLedGroup(string ledGroupId)
    {
        lock (_ledColorsLock)
        {
            return _ledColors.ContainsKey(ledGroupId);
        }
    }

    /// <summary>
    /// Sets a color for an LED group without triggering ColorChanged event.
    /// Used internally for loading colors from storage.
    /// </summary>
    /// <param name="ledGroupId">The LED group identifier.</param>
    /// <param name="color">The color to set.</param>
    public void SetLedGroupColor(string ledGroupId, Color color)
    {
        lock (_ledColorsLock)
        {
            // No event is raised, so the caller must call NotifyColorsUpdated to get a refresh.
            _ledColors[ledGroupId] = color;
        }
    }

    /// <summary>
    /// Clears all LED colors.
    /// </summary>
    public void ClearAllColors()
    {
        lock (_ledColorsLock)
        {
            // No refresh event is raised here either.
            _ledColors.Clear();
            _ledColorsPerLed.Clear();
        }
    }

    /// <summary>
    /// Gets the storage-compatible color dictionary for reference.
    /// This dictionary can be used directly with VisualizerAssignmentService.
    /// </summary>
    /// <returns>A read-only view of current LED colors.</returns>
    public IReadOnlyDictionary<string, Color> GetAllColors()
    {
        lock (_ledColorsLock)
        {
            // The copy is taken under the lock, so callers may enumerate it while colors change.
            return new Dictionary<string, Color>(_ledColors, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Loads LED colors from a dictionary (e.g., from storage).
    /// Existing colors are cleared before loading.
    /// </summary>
    /// <param name="colors">The LED colors to load.</param>
    public void LoadColors(IReadOnlyDictionary<string, Color> colors)
    {
        LoadColors(colors, null);
    }

    /// <summary>
    /// Loads LED colors from a dictionary (e.g., from storage).
    /// Existing colors are cleared before loading.
    /// </summary>
    /// <param name="colors">The LED colors to load.</param>
    /// <param name="ledColors">Optional per-LED colors for gradient support.</param>
    public void LoadColors(
        IReadOnlyDictionary<string, Color> colors,
        IReadOnlyDictionary<string, Color[]>? ledColors)
    {
        lock (_ledColorsLock)
        {
            _ledColors.Clear();
            foreach (var (groupId, color) in colors)
            {
                _ledColors[groupId] = color;
            }

            _ledColorsPerLed.Clear();
            if (ledColors is not null)
            {
                foreach (var (groupId, colorsArray) in ledColors)
                {
                    // Arrays are stored as given, not copied, so later changes by the caller show
                    // up here.
                    _ledColorsPerLed[groupId] = colorsArray;
                }
            }
        }

        // Signal visualizer to refresh visuals
        NotifyColorsUpdated();
    }

    /// <summary>
    /// Notifies that colors have been externally updated (e.g., via game button click).
    /// Triggers a refresh of region appearance.
    /// </summary>
    public void NotifyColorsUpdated()
    {
        VisualizerStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Linear interpolation between two colors.
    /// </summary>
    /// <param name="start">The start color.</param>
    /// <param name="end">The end color.</param>
    /// <param name="t">The interpolation factor (0.0 to 1.0).</param>
    /// <returns>The interpolated color.</returns>
    private static Color LerpColor(Color start, Color end, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // The byte cast truncates rather than rounds. For example, with the red channel going from
        // 0 to 255 and t = 0.5, red becomes 127.
        return Color.FromArgb(
            (byte)(start.A + (end.A - start.A) * t),
            (byte)(start.R + (end.R - start.R) * t),
            (byte)(start.G + (end.G - start.G) * t),
            (byte)(start.B + (end.B - start.B) * t)
        );
    }

    partial void OnSelectedLedGroupsChanged(IReadOnlyList<string> value)
    {
        if (!_isApplyingRegionSelection)
        {
            // Keys are copied to a list first because entries are removed while iterating. This
            // runs only for outside changes to SelectedLedGroups, keeping offsets whose group
            // still matches a selected id.
            foreach (var groupId in _selectedLedOffsets.Keys.ToList())
            {
                if (!value.Any(selected => MatchesLedGroupId(groupId, selected)))
                {
                    _selectedLedOffsets.Remove(groupId);
                }
            }
        }

        // A refresh is raised on every change, including the one made from OnSelectionChanged.
        VisualizerStateChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Event arguments for LED color changes.
/// </summary>
public class LedColorChangedEventArgs : EventArgs
{
    public LedColorChangedEventArgs(IReadOnlyList<(string LedGroupId, Color Color)> changes)
    {
        Changes = changes;
    }

    /// <summary>
    /// Gets the list of LED group changes (LedGroupId, Color pairs).
    /// </summary>
    public IReadOnlyList<(string LedGroupId, Color Color)> Changes { get; }
}

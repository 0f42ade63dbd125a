/*
 * Keeps per-LED colour editing state for the LED groups of a map and shows the selected group as a
 * list of row view models. LoadFromLedMap builds the group catalogue, and LoadFromProfile seeds
 * each group's uniform colour, per-LED array and mode from a profile. SelectGroup, a user change
 * of Mode, and ResetToUniform then rebuild the rows from those dictionaries. A colour edit on a
 * row flows back through OnRowPropertyChanged into the group's per-LED array, switches the group
 * to Individual and raises PerLedEdited. WriteInto folds the dictionaries into a new profile. Two
 * flags, _isRebuildingRows and OnModeSyncing, stop programmatic row creation and programmatic Mode
 * assignments from being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Effects;
using SimOs.ViewModels.Led.Effects;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led
{
    [ServiceRegistration(Lifetime.Transient)]
    public partial class LedPerLedGridViewModel : ObservableObject
    {
        /// <summary>
        /// Uniform colour per group key, compared case-insensitively. It is shown in All mode and
        /// used as the fill for new per-LED arrays; a missing entry falls back to black everywhere
        /// it is read.
        /// </summary>
        private readonly Dictionary<string, Color> _uniformColor = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Working per-LED array per group, mutated in place by OnRowPropertyChanged. An edit only
        /// lands if the row index is inside this array, which SelectGroup sizes to GroupLedCount.
        /// </summary>
        private readonly Dictionary<string, Color[]> _individualColors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Snapshot taken when a group leaves Individual mode. HandleAllToIndividualTransition
        /// restores it only if its length still equals the group's LED count.
        /// </summary>
        private readonly Dictionary<string, Color[]?> _cachedIndividualColors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mode per group. Its keys are exactly the groups that WriteInto rewrites.
        /// </summary>
        private readonly Dictionary<string, PerLedMode> _groupMode = new(StringComparer.OrdinalIgnoreCase);

        // LoadFromProfile stashes the full group state objects here so WriteInto can carry
        // the fields the grid does not edit into the re-emitted state untouched.
        private readonly Dictionary<string, LedGroupState> _profileBaseState = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Map groups keyed as "Cluster.Group", filled by LoadFromLedMap and read by every lookup
        /// of the selected group.
        /// </summary>
        private readonly Dictionary<string, LedGroup> _groupsByKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while the current rows are subscribed to OnRowPropertyChanged, so RebuildRows knows
        /// it must unsubscribe them first.
        /// </summary>
        private bool _rowListenersAttached;
        /// <summary>
        /// Set for the whole of RebuildRows so that colour assignments made while building rows are
        /// not taken as user edits.
        /// </summary>
        private bool _isRebuildingRows;

        public ObservableCollection<string> AvailableGroups { get; } = new();
        public ObservableCollection<PerLedRowViewModel> PerLedRows { get; } = new();
        /// <summary>
        /// The distribution picker is hidden because ApplyGradient computes each row's gradient
        /// position itself.
        /// </summary>
        public GradientEffectEditorViewModel GradientEditor { get; } = new()
        {
            IsDistributionPickerVisible = false,
        };

        /// <summary>
        /// Assigning this directly only raises notifications for the two derived properties. It
        /// neither rebuilds rows nor syncs Mode; SelectGroup does both.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedGroupHasPositions))]
        [NotifyPropertyChangedFor(nameof(SelectedGroupLedCount))]
        private string? _selectedGroupId;

        /// <summary>
        /// Mirrors _groupMode for the selected group. Only assignments made outside OnModeSyncing
        /// reach the transition logic in OnModeChanged.
        /// </summary>
        [ObservableProperty]
        private PerLedMode _mode = PerLedMode.All;

        /// <summary>
        /// Gate checked by RequestProbe; while false, probe requests are dropped.
        /// </summary>
        [ObservableProperty]
        private bool _isProbeEnabled;

        // === Derived properties ===

        public bool SelectedGroupHasPositions =>
            SelectedGroupId is not null && _groupsByKey.TryGetValue(SelectedGroupId, out var group) && group.HasPositions;

        /// <summary>
        /// Zero when nothing is selected or the selected key is not in the current map.
        /// </summary>
        public int SelectedGroupLedCount =>
            SelectedGroupId is null || !_groupsByKey.TryGetValue(SelectedGroupId, out var group) ? 0 : group.GroupLedCount;

        // === Events ===

        /// <summary>
        /// Raised once per row when a *user edit* on an LED row's color commits to
        /// the per-LED state.
        /// Edits during programmatic rebuilds or external loads do NOT raise this.
        /// </summary>
        public virtual event EventHandler<PerLedEditedEventArgs>? PerLedEdited;

        /// <summary>
        /// Raised by RequestProbe with the group key, the row's logical index and the mapped
        /// hardware index.
        /// </summary>
        public virtual event EventHandler<ProbeLedRequestedEventArgs>? ProbeLedRequested;

        /// <summary>Fires when a live drag/edit session begins.</summary>
        public virtual event EventHandler? EditSessionStarted;

        /// <summary>Fires when the live edit session on this grid ends.</summary>
        public virtual event EventHandler? EditSessionEnded;

        // === Methods ===

        public void BeginEditSession() => EditSessionStarted?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Both session methods only raise events and keep no state here, so pairing Begin with End
        /// is up to the callers.
        /// </summary>
        public void EndEditSession() => EditSessionEnded?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Maps a row's logical index to a hardware index through group.Indices; for example, with
        /// Indices [12, 13, 20], row 2 requests hardware LED 20.
        /// </summary>
        public void RequestProbe(PerLedRowViewModel row)
        {
            // Requests are dropped silently when probing is off, the row is null or no group is
            // selected.
            if (!IsProbeEnabled || row is null || SelectedGroupId is null)
            {
                return;
            }
            // The bounds check uses the length of Indices rather than GroupLedCount, so the array
            // access below stays in range.
            if (!_groupsByKey.TryGetValue(SelectedGroupId, out var group) ||
                row.LedIndex < 0 || row.LedIndex >= group.Indices.Length)
            {
                return;
            }
            int hardwareIndex = group.Indices[row.LedIndex];
            ProbeLedRequested?.Invoke(this, new ProbeLedRequestedEventArgs(SelectedGroupId, row.LedIndex, hardwareIndex));
        }

        /// <summary>
        /// Replaces the group catalogue but leaves the per-group colour dictionaries alone, so
        /// colours survive a map reload for keys that still exist.
        /// </summary>
        public virtual void LoadFromLedMap(LedMap map)
        {
            AvailableGroups.Clear();
            _groupsByKey.Clear();

            foreach (var cluster in map.Clusters)
            {
                foreach (var group in cluster.Groups)
                {
                    // For example, cluster "Front" and group "Strip" give "Front.Strip". Keys that
                    // differ only in case replace each other in the case-insensitive dictionary.
                    string key = cluster.Name + "." + group.Name;
                    AvailableGroups.Add(key);
                    _groupsByKey[key] = group;
                }
            }

            // Rows are not rebuilt here, so PerLedRows stays as it was until SelectGroup runs.
            if (SelectedGroupId is null && AvailableGroups.Count > 0)
            {
                // Set the property directly so we don't trigger SelectGroup's mode/rebuild side-effects.
                SelectedGroupId = AvailableGroups[0];
            }
        }

        /// <summary>
        /// Seed colours from the profile's existing group state. Profile-loaded colour
        /// state is *not* user-edit — we don't fire PerLedEdited here.
        /// </summary>
        public virtual void LoadFromProfile(LedProfile profile)
        {
            ArgumentNullException.ThrowIfNull(profile);

            // All five dictionaries are emptied so that no colour, cache, mode or base state
            // carries over from a previously loaded profile.
            _uniformColor.Clear();
            _individualColors.Clear();
            _cachedIndividualColors.Clear();
            _groupMode.Clear();
            _profileBaseState.Clear();

            foreach (var kvp in profile.BaseState)
            {
                // Stash the *full* state so WriteInto can carry over the fields the grid does not edit.
                _profileBaseState[kvp.Key] = kvp.Value;

                var state = kvp.Value;
                var c = state.Color;
                // Only R, G and B are copied, and FromRgb yields an opaque colour.
                _uniformColor[kvp.Key] = Color.FromRgb(c.R, c.G, c.B);

                var perLed = state.PerLedColors;
                // A null or empty per-LED list puts the group in All mode.
                if (perLed is { Count: > 0 })
                {
                    var colors = new Color[perLed.Count];
                    for (int i = 0; i < perLed.Count; i++)
                    {
                        var p = perLed[i];
                        colors[i] = Color.FromRgb(p.R, p.G, p.B);
                    }

                    _individualColors[kvp.Key] = colors;
                    // The cache gets its own clone so that later in-place edits to the working
                    // array do not change the snapshot.
                    _cachedIndividualColors[kvp.Key] = (Color[])colors.Clone();
                    _groupMode[kvp.Key] = PerLedMode.Individual;
                }
                else
                {
                    _groupMode[kvp.Key] = PerLedMode.All;
                }
            }

            // Selection and rows are cleared and Mode is left unchanged; a later SelectGroup
            // brings Mode into line with the stored group mode.
            SelectedGroupId = null;
            PerLedRows.Clear();
        }

        /// <summary>
        /// Select a different LED group, rebuild rows, and (if the group already carries
        /// per-LED state from a profile) sync Mode so the per-LED pickers can render with
        /// their stored values rather than overwriting them with a blank default.
        /// </summary>
        public void SelectGroup(string groupId)
        {
            ArgumentNullException.ThrowIfNull(groupId);
            // An unknown group or a group with zero LEDs is just selected and rebuilt; an unknown
            // key yields no rows.
            int requiredLength = _groupsByKey.TryGetValue(groupId, out var g) ? g.GroupLedCount : 0;
            if (requiredLength == 0)
            {
                SelectedGroupId = groupId;
                RebuildRows();
                return;
            }

            var current = _uniformColor.TryGetValue(groupId, out var col) ? col : Colors.Black;
            // Writes the value back so the group always has an explicit uniform entry, black by
            // default.
            _uniformColor[groupId] = current;

            // Resizes the array to the LED count, keeping the existing prefix and padding with the
            // uniform colour. For example, 3 stored colours for a 5-LED group become [c0, c1, c2,
            // u, u], and 6 stored colours are cut to the first 5.
            if (!_individualColors.TryGetValue(groupId, out var colors) || colors.Length != requiredLength)
            {
                var arr = new Color[requiredLength];
                for (int i = 0; i < requiredLength; i++)
                {
                    arr[i] = colors is not null && i < colors.Length ? colors[i] : current;
                }

                _individualColors[groupId] = arr;
            }

            if (!_groupMode.TryGetValue(groupId, out var mode))
            {
                mode = PerLedMode.All;
                _groupMode[groupId] = mode;
            }

            // Mode is assigned under OnModeSyncing so OnModeChanged skips its transition and its
            // extra rebuild; the single RebuildRows below then uses the synced Mode.
            SelectedGroupId = groupId;
            if (Mode != mode)
            {
                OnModeSyncing = true;
                try { Mode = mode; }
                finally { OnModeSyncing = false; }
            }

            RebuildRows();
        }

        /// <summary>
        /// While true, OnModeChanged ignores assignments to Mode.
        /// </summary>
        private bool OnModeSyncing { get; set; }

        /// <summary>
        /// Reset the group to uniform colouring, discarding any per-LED state.
        /// </summary>
        public void ResetToUniform()
        {
            if (SelectedGroupId is null)
            {
                return;
            }

            // Removing both the working and the cached array makes HandleAllToIndividualTransition
            // build a fresh full-length array filled with the uniform colour, so later edits still
            // have an array to write into.
            _individualColors.Remove(SelectedGroupId);
            _cachedIndividualColors.Remove(SelectedGroupId);
            HandleAllToIndividualTransition(SelectedGroupId);
            _groupMode[SelectedGroupId] = PerLedMode.All;

            OnModeSyncing = true;
            try { Mode = PerLedMode.All; }
            finally { OnModeSyncing = false; }

            RebuildRows();
        }

        public void ApplyGradient()
        {
            // With no rows there is nothing to colour.
            if (PerLedRows.Count == 0)
            {
                return;
            }

            // The cast expects the editor to build a GradientEffect.
            var effect = (GradientEffect)GradientEditor.BuildEffect();
            // AsImmutableArray wraps the freshly made array without copying it.
            var stops = ImmutableCollectionsMarshal.AsImmutableArray(effect.Stops.ToArray());
            if (stops.Length == 0)
            {
                return;
            }

            double[] positions = ComputeGradientPositions(PerLedRows, effect.Direction, effect.CustomAngleDegrees, SelectedGroupHasPositions);
            // Each colour assignment goes through OnRowPropertyChanged because no rebuild is
            // running. So applying a gradient writes the per-LED array, switches the group to
            // Individual and raises PerLedEdited once per row.
            for (int i = 0; i < PerLedRows.Count; i++)
            {
                PerLedRows[i].Color = GradientEvaluator.Sample(stops, positions[i]);
            }
        }

        /// <summary>
        /// Returns one gradient position per row, in row order.
        /// </summary>
        private static double[] ComputeGradientPositions(
            IReadOnlyList<PerLedRowViewModel> rows,
            GradientDirection direction,
            double customAngleDegrees,
            bool hasPositions)
        {
            int count = rows.Count;

            // With positions, the normalised diagram coordinates set by RebuildRows are projected
            // along the chosen direction.
            if (hasPositions)
            {
                var diagramPositions = new List<(double X, double Y)>(count);
                foreach (var row in rows)
                {
                    diagramPositions.Add((row.DiagramX, row.DiagramY));
                }

                return GradientProjector.ProjectRegions(diagramPositions, direction, customAngleDegrees);
            }

            // Without positions, the position follows the row index. Only RightToLeft reverses it;
            // every other direction runs left to right.
            bool reverse = direction == GradientDirection.RightToLeft;
            var result = new double[count];
            for (int i = 0; i < count; i++)
            {
                // For example, 5 rows give 0, 0.25, 0.5, 0.75 and 1, and a single row gives 0.
                double pos = count > 1 ? (double)i / (count - 1) : 0.0;
                result[i] = reverse ? 1.0 - pos : pos;
            }

            return result;
        }

        /// <summary>
        /// Returns a new profile snapshot with the per-LED grid's state applied.
        /// Groups with PerLedMode.All emit Color + empty PerLedColors.
        /// Groups with PerLedMode.Individual emit Color + PerLedColors (one per LED).
        ///
        /// All fields the grid does not surface are carried over from the baseline
        /// via a `with` expression; see `_profileBaseState`.
        /// </summary>
        public virtual LedProfile WriteInto(LedProfile baseline)
        {
            ArgumentNullException.ThrowIfNull(baseline);

            // The copy keeps every baseline group the grid has no mode for exactly as it was.
            var newBaseState = new Dictionary<string, LedGroupState>(baseline.BaseState, StringComparer.OrdinalIgnoreCase);

            // Only groups present in _groupMode are rewritten, meaning groups from the loaded
            // profile or groups that have been selected.
            foreach (var kvp in _groupMode)
            {
                string groupName = kvp.Key;
                var mode = kvp.Value;

                // The grid surfaces a subset of LedGroupState (Color, PerLedColors). For fields
                // it does not surface or edit we start from whatever the host already has —
                // the baseline first, then the state stashed from the loaded profile.
                if (!newBaseState.TryGetValue(groupName, out var baselineState))
                {
                    if (!_profileBaseState.TryGetValue(groupName, out var stashedState))
                    {
                        // A group found in neither the baseline nor the loaded profile starts as
                        // an enabled state with the other fields at their defaults.
                        stashedState = new LedGroupState { IsEnabled = true };
                    }

                    baselineState = stashedState;
                }

                if (!_uniformColor.TryGetValue(groupName, out var uniform))
                {
                    uniform = Colors.Black;
                }

                // An Individual group with no working array falls to the else branch and is
                // written with no per-LED colours.
                if (mode == PerLedMode.Individual && _individualColors.TryGetValue(groupName, out var colors))
                {
                    var rgb = new RgbColor[colors.Length];
                    for (int i = 0; i < colors.Length; i++)
                    {
                        rgb[i] = new RgbColor(colors[i].R, colors[i].G, colors[i].B);
                    }

                    newBaseState[groupName] = baselineState with
                    {
                        Color = new RgbColor(uniform.R, uniform.G, uniform.B),
                        PerLedColors = ImmutableArray.Create(rgb),
                    };
                }
                else
                {
                    // In All mode PerLedColors is set to null and only the uniform colour is kept.
                    newBaseState[groupName] = baselineState with
                    {
                        Color = new RgbColor(uniform.R, uniform.G, uniform.B),
                        PerLedColors = null,
                    };
                }
            }
            
            return baseline with { BaseState = newBaseState };
        }

        /// <summary>
        /// Restores the cached snapshot when its length matches; otherwise it fills a new array
        /// with the uniform colour. For example, a cache of 8 for a group that now has 10 LEDs
        /// gives 10 uniform entries.
        /// </summary>
        private void HandleAllToIndividualTransition(string groupId)
        {
            int requiredLength = _groupsByKey.TryGetValue(groupId, out var g) ? g.GroupLedCount : 0;
            if (requiredLength == 0)
            {
                return;
            }

            if (_cachedIndividualColors.TryGetValue(groupId, out var cached) &&
                cached is not null &&
                cached.Length == requiredLength)
            {
                _individualColors[groupId] = (Color[])cached.Clone();
                return;
            }

            var fill = _uniformColor.TryGetValue(groupId, out var col) ? col : Colors.Black;
            var arr = new Color[requiredLength];
            Array.Fill(arr, fill);
            _individualColors[groupId] = arr;
        }

        /// <summary>
        /// Only takes a snapshot. The working array stays in place, and WriteInto ignores it while
        /// the group's mode is All.
        /// </summary>
        private void HandleIndividualToAllTransition(string groupId)
        {
            if (_individualColors.TryGetValue(groupId, out var colors))
            {
                _cachedIndividualColors[groupId] = (Color[])colors.Clone();
            }

            // individualColors kept intact in case the user toggles back; LoadFromProfile
            // clears them whenever a fresh profile is loaded.
        }

        /// <summary>
        /// Recreates every row from the dictionaries and Mode, so any per-row state not held in
        /// those dictionaries is lost.
        /// </summary>
        private void RebuildRows()
        {
            _isRebuildingRows = true;
            try
            {
                // The old rows are unsubscribed so that rows being discarded no longer call
                // OnRowPropertyChanged.
                if (_rowListenersAttached)
                {
                    foreach (var existingRow in PerLedRows)
                    {
                        existingRow.PropertyChanged -= OnRowPropertyChanged;
                    }
                }

                PerLedRows.Clear();

                if (SelectedGroupId is null || !_groupsByKey.TryGetValue(SelectedGroupId, out var group))
                {
                    _rowListenersAttached = false;
                    return;
                }

                var uniform = _uniformColor.TryGetValue(SelectedGroupId, out var col) ? col : Colors.Black;
                var individuals = _individualColors.TryGetValue(SelectedGroupId, out var arr) ? arr : null;

                // Compute bounding box for [0..1] normalization.
                var (minX, minY, width, height) = ComputeBoundingBox(group);

                for (int i = 0; i < group.GroupLedCount; i++)
                {
                    // In All mode (or when no per-LED colors yet), show the uniform color
                    // in every row. Individual mode shows actual per-LED values — this is
                    // what makes the mode switch visually *do* something.
                    Color rowColor = Mode == PerLedMode.Individual && individuals is not null && i < individuals.Length
                        ? individuals[i]
                        : uniform;

                    // A LED with no position uses 0,0 as its raw coordinates before the same
                    // normalisation.
                    var pos = group.GetPosition(i);
                    double x = pos?.X ?? 0;
                    double y = pos?.Y ?? 0;
                    // Normalises into the bounding box; a zero extent gives 0.5. For example, minX
                    // 10, width 40 and x 30 give 0.5.
                    double diagramX = width > 0 ? (x - minX) / width : 0.5;
                    double diagramY = height > 0 ? (y - minY) / height : 0.5;

                    var row = new PerLedRowViewModel
                    {
                        LedIndex = i,
                        Color = rowColor,
                        X = x,
                        Y = y,
                        DiagramX = diagramX,
                        DiagramY = diagramY,
                        HasPosition = pos is not null,
                        IsEnabled = true,
                    };
                    row.PropertyChanged += OnRowPropertyChanged;
                    PerLedRows.Add(row);
                }

                _rowListenersAttached = true;
            }
            finally
            {
                _isRebuildingRows = false;
            }
        }

        /// <summary>
        /// Reacts only to Color changes made outside a rebuild.
        /// </summary>
        private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isRebuildingRows || e.PropertyName != nameof(PerLedRowViewModel.Color))
            {
                return;
            }

            if (sender is not PerLedRowViewModel row || SelectedGroupId is null)
            {
                return;
            }

            // Edits are ignored when there is no working array or the index is outside it, as for
            // a group selected with zero LEDs.
            if (!_individualColors.TryGetValue(SelectedGroupId, out var colors) ||
                row.LedIndex < 0 ||
                row.LedIndex >= colors.Length)
            {
                return;
            }

            // When an edit leaves All mode, the whole array is first overwritten with the uniform
            // colour so the other LEDs keep the colour they were showing. For example, with
            // uniform red and LED 3 edited to blue, the array becomes all red except blue at index
            // 3.
            if (Mode != PerLedMode.Individual)
            {
                Array.Fill(colors, _uniformColor.TryGetValue(SelectedGroupId, out var shown) ? shown : Colors.Black);
            }

            colors[row.LedIndex] = row.Color;

            // Per-LED edit implies Individual mode.
            if (Mode != PerLedMode.Individual)
            {
                // Mode is set under OnModeSyncing so OnModeChanged does not restore the cached
                // array or rebuild rows, which would replace the row being edited.
                _groupMode[SelectedGroupId] = PerLedMode.Individual;
                OnModeSyncing = true;
                try { Mode = PerLedMode.Individual; }
                finally { OnModeSyncing = false; }
            }

            PerLedEdited?.Invoke(this, new PerLedEditedEventArgs(SelectedGroupId, row.LedIndex));
        }

        /// <summary>
        /// Returns the minimum corner and the extents of group.Positions, or all zeros when the
        /// group has no positions.
        /// </summary>
        private static (double MinX, double MinY, double Width, double Height) ComputeBoundingBox(LedGroup group)
        {
            if (!group.HasPositions)
            {
                return (0, 0, 0, 0);
            }

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < group.Positions.Length; i++)
            {
                var p = group.Positions[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            return (minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Hook generated for Mode changes; only user-driven changes of a selected group get past
        /// the first check.
        /// </summary>
        partial void OnModeChanged(PerLedMode value)
        {
            if (OnModeSyncing || SelectedGroupId is null)
            {
                return;
            }

            var groupId = SelectedGroupId;
            // The new mode is recorded before the transition so a later WriteInto and SelectGroup
            // see it. The rebuild then shows either the uniform colour or the per-LED colours.
            _groupMode[groupId] = value;

            if (value == PerLedMode.Individual)
            {
                HandleAllToIndividualTransition(groupId);
            }
            else
            {
                HandleIndividualToAllTransition(groupId);
            }

            RebuildRows();
        }
    }
}

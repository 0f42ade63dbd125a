/*
 * Pushes preview LED colors into the visualizer and keeps the group selection, paint-owner choices
 * and LED map status in step with the view. Colors arrive in two ways: as a buffer-changed event
 * that is checked against the current map and publication, or as a stored frame snapshot. Both
 * paths pass through two builders. These read the flat color buffer at each group's logical
 * offsets and key the results by "cluster.group", and by the bare group name when that name is
 * unique. The observable fields for the device adapter, map key and map raise notifications for
 * the derived status, visibility and brightness properties, and ResolveLedMapStatus turns those
 * inputs into a DeviceSectionStatus.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.State;
using SimOs.Core.Led;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Visualizer.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;
using LedBrightnessMode = SimOs.Models.Enums.LedBrightness;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    private void OnPreviewBufferChanged(object? sender, EventArgs e)
    {
        if (e is not LedPreviewBufferChangedEventArgs a)
        {
            return;
        }

        // The acceptance checks and LoadColors run together under _previewDisplayGate, so no other
        // holder of that gate can interleave between checking and loading.
        lock (_previewDisplayGate)
        {
            // A frame is dropped when preview is paused, there is no visualizer or map, or the
            // preview service no longer treats this publication version as current. It is also
            // dropped when the event's map has a different Clusters instance. That test compares
            // references, so even an equal but reloaded map is rejected.
            if (IsPreviewPaused
                || LedVisualizerMode is null
                || LedMap is not { } map
                || !ReferenceEquals(map.Clusters, a.Map.Clusters)
                || !_previewService.IsCurrentPublication(a.PublicationVersion))
            {
                return;
            }

            LedVisualizerMode.LoadColors(BuildGroupColorMap(a.Colors, a.Map), BuildLedColorMap(a.Colors, a.Map));
        }
    }

    /// <summary>
    /// This path matches the snapshot to the current map by Id with an ordinal, case-sensitive
    /// comparison. It builds colors against the current map rather than a map carried by the
    /// snapshot, and it takes no lock.
    /// </summary>
    private void LoadDisplayedPreviewColors(LedPreviewFrameSnapshot? snapshot)
    {
        if (snapshot is null
            || LedVisualizerMode is null
            || LedMap is not { } map
            || !string.Equals(snapshot.Context.MapId, map.Id, StringComparison.Ordinal))
        {
            return;
        }

        LedVisualizerMode.LoadColors(BuildGroupColorMap(snapshot.Colors, map), BuildLedColorMap(snapshot.Colors, map));
    }

    /// <summary>
    /// Each group gets one color, the buffer entry at its LogicalStart. For example, group "Rev" in
    /// cluster "Top" with LogicalStart 4 gives buffer[4] under both "Top.Rev" and "Rev". A group
    /// whose start falls outside the buffer gets no entry.
    /// </summary>
    private static Dictionary<string, Color> BuildGroupColorMap(IReadOnlyList<RgbColor> buffer, LedMap map)
    {
        var groupColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        var ambiguousNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LedCluster cluster in map.Clusters)
        {
            // A cluster with a null Groups list adds nothing.
            if (cluster.Groups is null) continue;
            foreach (LedGroup g in cluster.Groups)
            {
                int start = g.LogicalStart;
                if (start < 0 || start >= buffer.Count) continue;
                var c = buffer[start];
                var color = Color.FromRgb(c.R, c.G, c.B);

                // A grouped identity is exact. A bare group name must still be
                // unique when callers do not know the refresh cluster.
                if (cluster.Name is not null)
                    groupColors[cluster.Name + "." + g.Name] = color;

                // TryAdd fails from the second group with this name onward, so the name is
                // recorded. Keys are case-insensitive, so "Rev" and "rev" count as the same name.
                if (!groupColors.TryAdd(g.Name, color))
                    ambiguousNames.Add(g.Name);
            }
        }

        // Ambiguous bare names are removed only after every cluster is scanned. A bare name
        // therefore survives only when exactly one group in the whole map carries it, while its
        // qualified keys stay.
        foreach (string duplicatedName in ambiguousNames)
            groupColors.Remove(duplicatedName);

        return groupColors;
    }

    /// <summary>
    /// Each group gets an array of GroupLedCount colors, copied from LogicalStart onward. A group
    /// with LogicalStart 10 and GroupLedCount 5 reads buffer[10] through buffer[14]. The range
    /// check compares LogicalEnd, not the count, against the buffer length.
    /// </summary>
    private static Dictionary<string, Color[]> BuildLedColorMap(IReadOnlyList<RgbColor> buffer, LedMap map)
    {
        var ledColors = new Dictionary<string, Color[]>(StringComparer.OrdinalIgnoreCase);
        var ambiguousNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LedCluster cluster in map.Clusters)
        {
            if (cluster.Groups is null) continue;
            foreach (LedGroup g in cluster.Groups)
            {
                if (g.LogicalStart < 0 || g.LogicalEnd >= buffer.Count) continue;
                var colors = new Color[g.GroupLedCount];
                for (int i = 0; i < colors.Length; i++)
                {
                    var c = buffer[g.LogicalStart + i];
                    colors[i] = Color.FromRgb(c.R, c.G, c.B);
                }

                // The qualified key and the bare key share the same array instance.
                if (cluster.Name is not null)
                    ledColors[cluster.Name + "." + g.Name] = colors;

                if (!ledColors.TryAdd(g.Name, colors))
                    ambiguousNames.Add(g.Name);
            }
        }

        foreach (string duplicatedName in ambiguousNames)
            ledColors.Remove(duplicatedName);

        return ledColors;
    }
    private void OnRuleEditorsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A remove / rename / move can land every rule in the impacted set
        // and change what is legal to paint. Recompute paint eligibility
        // against whatever the new baseline is.
        RefreshPaintingOwnerChoices();

        // If the rule set changed under an active selection — e.g. a delete
        // destroyed the rule that was holding the paint-ownership claim and
        // the previously-previewing composer is no longer preview-eligible —
        // the focus must move on. Run the sync BEFORE notifying
        // EligiblePaintingOwners so the accompanying paint refresh already
        // sees the post-resume state.
        SyncPaintingPresentationFocus();

        // Bindings are notified only after the focus sync has run, as required by the comment
        // above.
        OnPropertyChanged(nameof(EligiblePaintingOwners));
        // The change is forwarded with the same sender and arguments, so rule edits also go
        // through the profile-edited handling.
        OnProfileEdited(sender, e);
    }
    
    /// <summary>
    /// Setting SelectedLedGroups can lead back into this method. While _isSyncingSelection is set,
    /// that nested call returns at once, so selection updates cannot recurse.
    /// </summary>
    private void SyncSelectionToWorkspaceAndVisualizer()
    {
        if (_isSyncingSelection) return;

        // The workspace and palette are updated before the visualizer null check, so they follow
        // the sidebar even when no visualizer exists.
        RulesWorkspace.ReplaceSelectedGroupIds(Sidebar.SelectedGroupNames);
        PaletteManager.CurrentSelection = [.. Sidebar.SelectedGroupNames];
        PaletteManager.NotifySelectionChanged();

        if (LedVisualizerMode is null) return;

        _isSyncingSelection = true;
        try
        {
            // A new list is handed over, so the visualizer does not hold the sidebar's own
            // collection.
            LedVisualizerMode.SelectedLedGroups = new List<string>(Sidebar.SelectedGroupNames);
        }
        finally
        {
            _isSyncingSelection = false;
        }
    }

    [ObservableProperty] private DeviceViewModel? _deviceViewModel;
    
    /// <summary>
    /// Changing the adapter changes whether a device is attached, so every property that depends on
    /// that is renotified.
    /// </summary>
    [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LedMapStatus))]
        [NotifyPropertyChangedFor(nameof(ShowsLedWorkspace))]
        [NotifyPropertyChangedFor(nameof(ShowsLedMapNotice))]
        [NotifyPropertyChangedFor(nameof(IsPreviewDeviceDisconnected))]
        [NotifyPropertyChangedFor(nameof(CanIdentifyPaintingLed))]
        [NotifyPropertyChangedFor(nameof(ShowLedBrightness))]
        [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
        private SimOsUsbDeviceAdapter? _deviceAdapter;

        /// <summary>
        /// The map key also decides whether ImportSimHubProfilesCommand can run, so its CanExecute
        /// is re-evaluated.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ImportSimHubProfilesCommand))]
        [NotifyPropertyChangedFor(nameof(LedMapStatus))]
        [NotifyPropertyChangedFor(nameof(ShowsLedWorkspace))]
        [NotifyPropertyChangedFor(nameof(ShowsLedMapNotice))]
        [NotifyPropertyChangedFor(nameof(CanIdentifyPaintingLed))]
        private string? _ledMapKey;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CreateProfileCommand))]
        [NotifyPropertyChangedFor(nameof(LedCount))]
        [NotifyPropertyChangedFor(nameof(LedMapStatus))]
        [NotifyPropertyChangedFor(nameof(ShowsLedWorkspace))]
        [NotifyPropertyChangedFor(nameof(ShowsLedMapNotice))]
        [NotifyPropertyChangedFor(nameof(ShowsMatrixBrightnessLimit))]
        [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
        private LedMap? _ledMap;

        /// <summary>
        /// This is 0 while no map is loaded.
        /// </summary>
        public int LedCount => LedMap?.ProfileLedCount ?? 0;

        public DeviceSectionStatus LedMapStatus =>
            ResolveLedMapStatus(LedMapKey, LedMap is not null, DeviceAdapter is not null, IsLoading);

        /// <summary>
        /// Both visibility flags stay false while telemetry processing is off, whatever the map
        /// status is.
        /// </summary>
        public bool ShowsLedWorkspace => IsTelemetryProcessingEnabled && LedMapStatus.RendersContent;

        public bool ShowsLedMapNotice => IsTelemetryProcessingEnabled && LedMapStatus.RendersNotice;

        /// <summary>
        /// With no device attached, appliesToDevice and dataArrived are true and loadFinished is
        /// false. With a device attached, key "x", no map and no load in progress, the result is
        /// applies true, arrived false, finished true. The failure text is formatted on every call,
        /// and a null key becomes an empty string.
        /// </summary>
        internal static DeviceSectionStatus ResolveLedMapStatus(
            string? ledMapKey,
            bool ledMapLoaded,
            bool deviceAttached,
            bool isLoading)
        {
            var failureDescription = string.Format(
                CultureInfo.CurrentCulture,
                DeviceLedStrings.LedMap_Failed_DescriptionFormat,
                ledMapKey ?? string.Empty);

            return DeviceSectionStatus.Create(
                appliesToDevice: !deviceAttached || ledMapKey is not null,
                dataArrived: ledMapLoaded || !deviceAttached,
                loadFinished: deviceAttached && !isLoading,
                notApplicable: (
                    DeviceLedStrings.LedMap_NotApplicable_Title,
                    DeviceLedStrings.LedMap_NotApplicable_Description),
                waiting: (
                    DeviceLedStrings.LedMap_Waiting_Title,
                    DeviceLedStrings.LedMap_Waiting_Description),
                failed: (
                    DeviceLedStrings.LedMap_Failed_Title,
                    failureDescription));
        }

        /// <summary>
        /// This raises the three status-derived notifications and then logs the resolved status
        /// under the "LED" tag. It is for changes that the field attributes above do not cover.
        /// </summary>
        private void NotifyLedMapStatusChanged()
        {
            OnPropertyChanged(nameof(LedMapStatus));
            OnPropertyChanged(nameof(ShowsLedWorkspace));
            OnPropertyChanged(nameof(ShowsLedMapNotice));
            DeviceSectionStatusLog.Record(_logger, "LED", LedMapStatus);
        }

        [ObservableProperty] private bool _showVisualizerLabels = true;
        [ObservableProperty] private bool _showVisualizerLedDots = true;
        [ObservableProperty] private IReadOnlyList<LedDotDisplayInfo>? _ledDotPositions;
        [ObservableProperty] private DeviceRegionMap? _regionMap;
        /// <summary>
        /// All three brightness percentages start at 100, and each change refreshes
        /// LedBrightnessSummary.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
        private double _telemetryLedBrightnessPercent = 100d;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
        private double _buttonLedBrightnessPercent = 100d;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
        private double _matrixLedBrightnessPercent = 100d;

        /// <summary>
        /// This is false while no map is loaded. The matrix limit is offered only when the map
        /// holds Matrix or GearMatrix groups.
        /// </summary>
        public bool ShowsMatrixBrightnessLimit =>
            LedMap?.GetAllGroups().Any(group =>
                group.Role is LedGroupRole.Matrix
                    or LedGroupRole.GearMatrix) == true;
    
    /// <summary>
    /// The starting mode is Low until another value is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LedBrightnessSummary))]
    private LedBrightnessMode _currentLedBrightness = LedBrightnessMode.Low;
}

/*
 * Drives the dashboard designer's live previews and several editor hooks. Preview commands push
 * sample or user-edited flags, popups and overlays into the flag, popup and overlay managers, then
 * call ForceRenderFrame. ForceRenderFrame rebuilds CanvasLayout from CurrentLayout and raises
 * FrameInvalidated so the canvas repaints. The popup and overlay trigger buttons come from the
 * current layout's Popups and Overlays collections and are rebuilt whenever those collections
 * change. The code also renders a snapshot of the protected layout, imports picked images through
 * the asset store, keeps selection tracking in step when the pod, layer or component changes, and
 * disposes histories, timers and subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

/// <summary>
/// Main ViewModel for the dashboard editor window.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public partial class DashboardDesignerViewModel : ObservableObject, global::SimOs.Controls.Designer.IDesignerCommands, IDisposable
{
    /// <summary>
    /// Renders the layout at its target size with sample race state and a file-based image source.
    /// The result is published only if the render was not cancelled and ProtectedLayout still
    /// refers to this same instance. For example, a TargetWidth of 0 renders 1 pixel wide, because
    /// Math.Max clamps each side to at least 1.
    /// </summary>
    private async Task RenderProtectedSnapshotAsync(global::SimOs.Core.Dashboard.Models.DashboardLayout layout, CancellationToken cancellationToken)
    {
        System.Windows.Media.Imaging.BitmapSource? snapshot = null;
        try
        {
            // Without a snapshot renderer, snapshot stays null. If the layout is still current,
            // execution then reaches the end and marks the snapshot as unavailable.
            if (_snapshots is not null)
            {
                snapshot = await _snapshots.RenderAsync(
                    layout,
                    Math.Max(1, layout.TargetWidth),
                    Math.Max(1, layout.TargetHeight),
                    SimOs.Core.Display.Preview.SampleRaceState.Create(),
                    new global::SimOs.Core.Dashboard.Assets.FileDashboardImageSource(
                        AppContext.BaseDirectory,
                        global::SimOs.Core.Dashboard.Assets.DashboardsFolder.ForCurrentUser(),
                        assets: _assetStore),
                    cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the previous ProtectedSnapshot and unavailable flag are left
            // exactly as they were.
            return;
        }

        // Drops stale results. If the token was cancelled after the render finished, or a
        // different layout became protected while awaiting, this result is discarded.
        if (cancellationToken.IsCancellationRequested || !ReferenceEquals(ProtectedLayout, layout))
        {
            return;
        }

        ProtectedSnapshot = snapshot;
        // A null snapshot, from a missing renderer or a render that produced nothing, sets the
        // unavailable flag to true.
        IsProtectedSnapshotUnavailable = snapshot is null;
    }

    private void RefreshAvailableLayouts()
    {
        // The constructor copies the manager's current list into a new collection. Later changes
        // to the manager's list show up only after this method runs again.
        AvailableLayouts = new ObservableCollection<global::SimOs.Core.Dashboard.Models.DashboardLayout>(
            _dashboardManager.AvailableLayouts);
    }

    /// <summary>
    /// Finds the first (column, row) in the active grid that no pod occupies.
    /// Returns (-1, -1) when the grid is full.
    /// </summary>
    private (int column, int row) FindFirstEmptyCell()
    {
        // With no layout, the method returns the same sentinel it uses for a full grid.
        if (CurrentLayout is null)
        {
            return (-1, -1);
        }

        int cols = ActiveGrid.Columns;
        int rows = ActiveGrid.Rows;

        // Scans row by row, so the topmost empty row wins and the leftmost column within it.
        // Example: in a 2x2 grid with one pod at column 0, row 0, ColumnSpan 2, RowSpan 1, both
        // cells of row 0 are occupied and the result is (0, 1).
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Spans are half-open. A pod at Column 1 with ColumnSpan 2 covers columns 1 and 2
                // but not 3. Every cell checks every pod.
                bool occupied = ActivePods.Any(p =>
                    c >= p.Column && c < p.Column + p.ColumnSpan &&
                    r >= p.Row && r < p.Row + p.RowSpan);

                if (!occupied)
                {
                    return (c, r);
                }
            }
        }

        return (-1, -1);
    }

    // --- Preview Commands ---

    [RelayCommand]
    private void ShowPreviewFlag(FlagType flag)
    {
        // The frame is forced even when no flag manager exists, so the canvas still refreshes.
        _flagManager?.ShowFlag(flag);
        ForceRenderFrame();
    }

    [RelayCommand]
    private void ClearPreviewFlag()
    {
        _flagManager?.ClearFlag();
        ForceRenderFrame();
    }

    [RelayCommand]
    private void ShowPreviewPopup(PopupTriggerItem? item)
    {
        if (_popupManager is null || item is null)
        {
            return;
        }

        ActivePopup popup = DesignerPreviewSamples.ForPopup(item);
        // The with expression copies the sample with DurationMs set to null before it is shown.
        // The sample returned by ForPopup is not modified.
        _popupManager.ShowPopup(popup with { DurationMs = null });
        ForceRenderFrame();
    }

    [RelayCommand]
    private void ClearPreviewPopups()
    {
        _popupManager?.DismissAll();
        ForceRenderFrame();
    }

    [RelayCommand]
    private void ShowPreviewOverlay(OverlayTriggerItem? item)
    {
        if (_overlayManager is null || item is null)
        {
            return;
        }

        IOverlayState overlay = DesignerPreviewSamples.ForOverlay(item);
        _overlayManager.ShowOverlay(overlay);
        ForceRenderFrame();
    }

    /// <summary>
    /// Moves the CollectionChanged subscriptions from the previously tracked layout to the new one.
    /// Unsubscribing first means the old layout can no longer rebuild the trigger lists. Passing
    /// the same layout again does not double-subscribe.
    /// </summary>
    private void RetrackTriggerSources(global::SimOs.Core.Dashboard.Editor.EditableDashboardLayout? layout)
    {
        if (_triggerSourceLayout is not null)
        {
            _triggerSourceLayout.Popups.CollectionChanged -= OnTriggerSourceChanged;
            _triggerSourceLayout.Overlays.CollectionChanged -= OnTriggerSourceChanged;
        }

        _triggerSourceLayout = layout;

        if (_triggerSourceLayout is not null)
        {
            _triggerSourceLayout.Popups.CollectionChanged += OnTriggerSourceChanged;
            _triggerSourceLayout.Overlays.CollectionChanged += OnTriggerSourceChanged;
        }
    }

    /// <summary>
    /// Any add, remove, replace, move or reset in either collection triggers a full rebuild.
    /// </summary>
    private void OnTriggerSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RebuildTriggerLists();

    /// <summary>
    /// Rebuilds the trigger buttons from the popups/overlays defined in the
    /// current dashboard. Called when the layout changes and after
    /// add/remove/rename/duplicate operations.
    /// </summary>
    public void RebuildTriggerLists()
    {
        IReadOnlyList<PopupTriggerItem> popups =
            DesignerTriggerCatalog.BuildPopupTriggers(CurrentLayout?.Popups);
        // SequenceEqual compares items with their Equals. The bound collection is cleared and
        // refilled only when the content actually differs, so an unchanged list raises no Clear or
        // Add notifications.
        if (!AvailablePopups.SequenceEqual(popups))
        {
            AvailablePopups.Clear();
            foreach (PopupTriggerItem item in popups)
            {
                AvailablePopups.Add(item);
            }
        }

        IReadOnlyList<OverlayTriggerItem> overlays =
            DesignerTriggerCatalog.BuildOverlayTriggers(CurrentLayout?.Overlays);
        if (!AvailableOverlays.SequenceEqual(overlays))
        {
            AvailableOverlays.Clear();
            foreach (OverlayTriggerItem item in overlays)
            {
                AvailableOverlays.Add(item);
            }
        }
    }

    /// <summary>
    /// Returns <paramref name="preferred"/> unless a popup/overlay with that
    /// name (compared case-insensitively) already exists, in which case the
    /// smallest free " N" suffix is appended (e.g. "Popup 2", "Popup 3").
    /// </summary>
    private static string MakeUniqueName(string preferred, IEnumerable<string> existingNames)
    {
        // The set compares names case-insensitively, and duplicate names in the input are
        // harmless. Example: preferred "Popup" with taken {"popup", "Popup 2"} finds "Popup"
        // taken, then "Popup 2" taken, and returns "Popup 3".
        var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(preferred))
        {
            return preferred;
        }

        int suffix = 2;
        // The loop always ends, because the taken set is finite and the suffix keeps growing.
        while (true)
        {
            string candidate = $"{preferred} {suffix}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    [RelayCommand]
    private void ClearPreviewOverlay()
    {
        _overlayManager?.DismissOverlay();
        ForceRenderFrame();
    }

    [RelayCommand]
    private void ClearAllPreviews()
    {
        // Clears manager state first, then detaches the editable previews. Both Dismiss calls also
        // force a render, so the canvas repaints without an explicit call here.
        _flagManager?.ClearFlag();
        _popupManager?.DismissAll();
        _overlayManager?.DismissOverlay();
        DismissPopupPreview();
        DismissOverlayPreview();
    }

    [RelayCommand]
    private void CreatePopupPreview(bool isBanner)
    {
        // Removes any popup shown under the "designer-preview" key before the new preset is
        // pushed.
        _popupManager?.DismissPopup("designer-preview");

        EditablePopupPreview preview = isBanner
            ? EditablePopupPreview.CreateBannerPreset()
            : EditablePopupPreview.CreateStandardPreset();

        // PopupPreview must be assigned before the push, because PushPopupPreviewToManager reads
        // the property and returns early when it is null.
        PopupPreview = preview;
        preview.PropertyChanged += OnPopupPreviewPropertyChanged;
        PushPopupPreviewToManager();
    }

    [RelayCommand]
    private void DismissPopupPreview()
    {
        if (PopupPreview is not null)
        {
            // Unhooks before clearing, so later edits to the detached preview no longer reach the
            // manager.
            PopupPreview.PropertyChanged -= OnPopupPreviewPropertyChanged;
            PopupPreview = null;
        }

        _popupManager?.DismissPopup("designer-preview");
        ForceRenderFrame();
    }

    [RelayCommand]
    private void LoadPopupPreset(PopupTriggerItem? item)
    {
        if (_popupManager is null || item is null)
        {
            return;
        }

        // The trigger's sample popup is loaded into a new editable preview, which the user can
        // then modify field by field.
        ActivePopup popup = DesignerPreviewSamples.ForPopup(item);

        if (PopupPreview is not null)
        {
            // The old preview's handler is removed so its edits cannot overwrite the newly loaded
            // one.
            PopupPreview.PropertyChanged -= OnPopupPreviewPropertyChanged;
        }

        _popupManager.DismissPopup("designer-preview");

        var preview = new EditablePopupPreview();
        preview.LoadFrom(popup);

        PopupPreview = preview;
        preview.PropertyChanged += OnPopupPreviewPropertyChanged;
        PushPopupPreviewToManager();
    }

    private void OnPopupPreviewPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change re-pushes the whole popup, and each push forces a render.
        PushPopupPreviewToManager();
    }

    private void PushPopupPreviewToManager()
    {
        if (_popupManager is null || PopupPreview is null)
        {
            return;
        }

        // Each push converts the editable preview into a new ActivePopup and shows it again.
        ActivePopup popup = PopupPreview.ToActivePopup();
        _popupManager.ShowPopup(popup);
        ForceRenderFrame();
    }

    [RelayCommand]
    private void CreateOverlayPreview(OverlayPreviewKind kind)
    {
        _overlayManager?.DismissOverlay();

        // Every kind other than BitePoint and ClutchMode falls back to the simple value preset.
        EditableOverlayPreview preview = kind switch
        {
            OverlayPreviewKind.BitePoint => EditableOverlayPreview.CreateBitePointPreset(),
            OverlayPreviewKind.ClutchMode => EditableOverlayPreview.CreateClutchModePreset(),
            _ => EditableOverlayPreview.CreateSimpleValuePreset(),
        };

        if (OverlayPreview is not null)
        {
            // Detaches the previous overlay preview so only the new one pushes changes to the
            // manager.
            OverlayPreview.PropertyChanged -= OnOverlayPreviewPropertyChanged;
        }

        OverlayPreview = preview;
        preview.PropertyChanged += OnOverlayPreviewPropertyChanged;
        PushOverlayPreviewToManager();
    }

    [RelayCommand]
    private void DismissOverlayPreview()
    {
        if (OverlayPreview is not null)
        {
            OverlayPreview.PropertyChanged -= OnOverlayPreviewPropertyChanged;
            OverlayPreview = null;
        }

        _overlayManager?.DismissOverlay();
        ForceRenderFrame();
    }

    private void OnOverlayPreviewPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        PushOverlayPreviewToManager();
    }

    private void PushOverlayPreviewToManager()
    {
        if (_overlayManager is null || OverlayPreview is null)
        {
            return;
        }

        // The editable preview is converted again on every push, so the manager always receives
        // the latest edited values.
        _overlayManager.ShowOverlay(OverlayPreview.ToOverlayState());
        ForceRenderFrame();
    }

    /// <summary>
    /// Raised when a command changes dashboard state to request an immediate
    /// preview repaint.
    /// </summary>
    public event EventHandler? FrameInvalidated;

    /// <summary>
    /// Rebuilds the renderer-facing layout from editable state.
    /// </summary>
    public void RefreshCanvasLayout()
    {
        // A null CurrentLayout sets CanvasLayout to null.
        CanvasLayout = CurrentLayout?.ToDomain();
    }

    /// <summary>
    /// Synchronously invalidates the live designer canvas after
    /// renderer-visible mutation.
    /// </summary>
    public void ForceRenderFrame()
    {
        // The layout is rebuilt first, so FrameInvalidated handlers run synchronously on the
        // caller's thread and read the updated CanvasLayout.
        RefreshCanvasLayout();
        FrameInvalidated?.Invoke(this, EventArgs.Empty);
    }

    public void RefreshCanvas()
    {
        // Unlike ForceRenderFrame, this does nothing without a layout, so it neither clears
        // CanvasLayout nor raises FrameInvalidated.
        if (CurrentLayout is null)
        {
            return;
        }

        ForceRenderFrame();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only managed cleanup happens. When disposing is false, nothing is released.
        if (!disposing) return;

        // Handlers are detached before the histories are disposed. _level2History carries two
        // handlers and both are removed.
        _level1History.HistoryChanged -= OnHistoryChanged;
        _level2History.HistoryChanged -= OnHistoryChanged;
        _level2History.HistoryChanged -= OnLevel2HistoryChanged;
        _level1History.Dispose();
        _level2History.Dispose();
        _inspectorBridge?.Dispose();
        _inspectorThrottle?.Dispose();
        // Cancel runs before Dispose, so an in-flight RenderProtectedSnapshotAsync observes the
        // cancellation and returns without publishing. Nulling the field stops later code from
        // reusing the disposed source.
        _protectedSnapshotCancellation?.Cancel();
        _protectedSnapshotCancellation?.Dispose();
        _protectedSnapshotCancellation = null;

        if (_previewService is not null)
        {
            _previewService.PropertyChanged -= OnPreviewServicePropertyChanged;
            // Detaches from the preview service, then calls ReleaseEnabled with this instance as
            // the argument.
            _previewService.ReleaseEnabled(this);
        }

        // The pending-commit flag is cleared before the commit timer is disposed.
        _isCommitPending = false;
        _commitTimer.Dispose();
    }

    /// <summary>
    /// Maps a pod type to its default binding key. GearWithSpeed shares "Gear", and Empty gets an
    /// empty string. Unlisted types such as SingleValue, DualValue, MultiValueGrid, TireTemps and
    /// FlagDisplay fall back to "Speed".
    /// </summary>
    internal static string GetDefaultBinding(SimOs.Core.Dashboard.Models.PodType type) => type switch
    {
        SimOs.Core.Dashboard.Models.PodType.GearIndicator or SimOs.Core.Dashboard.Models.PodType.GearWithSpeed => "Gear",
        SimOs.Core.Dashboard.Models.PodType.RpmBar => "Rpm",
        SimOs.Core.Dashboard.Models.PodType.SpeedDisplay => "Speed",
        SimOs.Core.Dashboard.Models.PodType.DeltaDisplay => "DeltaToBest",
        SimOs.Core.Dashboard.Models.PodType.FuelGauge => "FuelLevel",
        SimOs.Core.Dashboard.Models.PodType.VerticalBars => "ThrottlePercentage",
        SimOs.Core.Dashboard.Models.PodType.PositionDisplay => "Position",
        SimOs.Core.Dashboard.Models.PodType.LapCounter => "CurrentLap",
        SimOs.Core.Dashboard.Models.PodType.SessionTimer => "SessionTimeRemaining",
        SimOs.Core.Dashboard.Models.PodType.IncidentCounter => "IncidentCount",
        SimOs.Core.Dashboard.Models.PodType.BrakeBiasDisplay => "BrakeBias",
        SimOs.Core.Dashboard.Models.PodType.TractionControlDisplay => "TractionControlLevel",
        SimOs.Core.Dashboard.Models.PodType.AbsDisplay => "AbsLevel",
        SimOs.Core.Dashboard.Models.PodType.EngineMapDisplay => "EngineMap",
        SimOs.Core.Dashboard.Models.PodType.GapDisplay => "GapAhead",
        SimOs.Core.Dashboard.Models.PodType.LapTimesStack => "CurrentLapTime",
        SimOs.Core.Dashboard.Models.PodType.Empty => string.Empty,
        _ => "Speed",
    };

    // --- Static data builders ---

    private static IReadOnlyList<DataBindingGroup> BuildAvailableBindings()
    {
        // Groups registry entries by category. Within a group, entries keep the registry's
        // enumeration order.
        var groups = new Dictionary<global::SimOs.Core.Dashboard.Models.DataBindingCategory, List<DataBindingEntry>>();

        foreach (var (key, info) in global::SimOs.Core.Dashboard.Models.DataBindingInfo.Registry)
        {
            if (!groups.TryGetValue(info.Category, out var list))
            {
                list = new List<DataBindingEntry>();
                groups[info.Category] = list;
            }

            list.Add(new DataBindingEntry(key, info.Label, info.ShortLabel, info.Unit));
        }

        // Groups are sorted by the category enum's underlying value and named with its ToString
        // text.
        return groups
            .OrderBy(g => g.Key)
            .Select(g => new DataBindingGroup(g.Key.ToString(), g.Value))
            .ToList();
    }

    private static IReadOnlyList<PodPaletteGroup> BuildPaletteItems()
    {
        // Returns a new array on every call, with six groups in fixed order. Each pod type listed
        // appears exactly once.
        return new[]
        {
            new PodPaletteGroup("Core", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.GearIndicator, "Gear", "Large gear number display", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.GearWithSpeed, "Gear + Speed", "Gear with speed below", 1, 2),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.RpmBar, "RPM Bar", "Horizontal RPM bar with color zones", 2, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.SpeedDisplay, "Speed", "Large speed display with unit", 1, 1),
            }),
            new PodPaletteGroup("Timing", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.DeltaDisplay, "Delta", "Delta time with +/- coloring", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.LapTimesStack, "Lap Times", "EST / LAST / BEST stack", 2, 2),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.LapCounter, "Lap Counter", "Current lap / total laps", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.SessionTimer, "Session Timer", "Time remaining in session", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.GapDisplay, "Gap", "Gap to car ahead or behind", 1, 1),
            }),
            new PodPaletteGroup("Data", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.SingleValue, "Single Value", "Large single telemetry value", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.DualValue, "Dual Value", "Two values side by side", 2, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.MultiValueGrid, "Multi-Value Grid", "Grid of multiple values", 2, 2),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.PositionDisplay, "Position", "Race position display", 1, 1),
            }),
            new PodPaletteGroup("Gauges", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.VerticalBars, "Vertical Bars", "Throttle / brake bars", 1, 2),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.FuelGauge, "Fuel Gauge", "Fuel level visualization", 1, 2),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.TireTemps, "Tire Temps", "Four-corner tire temperatures", 2, 2),
            }),
            new PodPaletteGroup("Car Settings", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.BrakeBiasDisplay, "Brake Bias", "Brake bias percentage", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.TractionControlDisplay, "TC", "Traction control level", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.AbsDisplay, "ABS", "ABS level display", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.EngineMapDisplay, "Engine Map", "Engine mode display", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.IncidentCounter, "Incidents", "Incident count display", 1, 1),
            }),
            new PodPaletteGroup("Other", new[]
            {
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.FlagDisplay, "Flags", "Session flag display", 1, 1),
                new PodPaletteItem(SimOs.Core.Dashboard.Models.PodType.Empty, "Empty", "Empty placeholder pod", 1, 1),
            }),
        };
    }

    /// <summary>
    /// Surfaces validation errors from image import so the
    /// Image panel can show them inline instead of silently dropping the
    /// user's picked file.
    /// </summary>
    [ObservableProperty]
    public partial string? ImageImportError { get; set; }

    /// <summary>
    /// Opens the file picker for the selected component's image and imports
    /// the chosen file via the asset store, writing the
    /// resulting key onto the component's <c>ImageKey</c>.
    /// </summary>
    [RelayCommand]
    private async Task ChooseComponentImageAsync()
    {
        // The component is captured before the await, so the imported key goes to the component
        // that was selected when the pick began, even if the selection changes meanwhile.
        EditableComponentDefinition? component = SelectedComponentForInspector;
        if (component is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so ImageKey is written where the
        // command started.
        string? key = await ImportPickedImageAsync().ConfigureAwait(true);
        if (key is not null)
        {
            // A null key leaves the existing image in place. This happens when the pick is
            // cancelled, no asset store exists, or the import fails.
            component.ImageKey = key;
        }
    }

    [RelayCommand]
    private void ClearComponentImage()
    {
        EditableComponentDefinition? component = SelectedComponentForInspector;
        if (component is not null)
        {
            // No preview commit is scheduled here, unlike ClearBackgroundImage.
            component.ImageKey = null;
        }
    }

    /// <summary>
    /// Opens the file picker for the dashboard background image and sets its
    /// path on the current theme, sharing the same import flow as component
    /// images.
    /// </summary>
    [RelayCommand]
    private async Task ChooseBackgroundImageAsync()
    {
        // The theme is captured before the await, so the path lands on the theme that was current
        // when the pick began.
        EditableDashboardTheme? theme = CurrentLayout?.Theme;
        if (theme is null)
        {
            return;
        }

        // The result is the value returned by the asset store's ImportAsync.
        string? imagePath = await ImportPickedImageAsync().ConfigureAwait(true);
        if (imagePath is not null)
        {
            theme.BackgroundImagePath = imagePath;
            // Schedules a preview commit with the label "Edit theme".
            SchedulePreviewCommit("Edit theme");
        }
    }

    [RelayCommand]
    private void ClearBackgroundImage()
    {
        EditableDashboardTheme? theme = CurrentLayout?.Theme;
        if (theme is not null)
        {
            theme.BackgroundImagePath = null;
            SchedulePreviewCommit("Edit theme");
        }
    }

    /// <summary>
    /// Picks an image file via <see cref="IDesignerImagePromptService"/> and
    /// imports it through <see cref="IDashboardAssetStore"/>. Import
    /// failures (invalid file, I/O error) are surfaced via
    /// <see cref="ImageImportError"/> instead of being silently swallowed,
    /// and any previous error is cleared once a new pick begins.
    /// </summary>
    private async Task<string?> ImportPickedImageAsync()
    {
        // The error is cleared at the start, so a stale message disappears even if the user then
        // cancels the pick.
        ImageImportError = null;

        // A missing prompt service is handled like a cancelled pick.
        string? filePath = _imagePrompts?.PickImageFile();
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        if (_assetStore is null)
        {
            return null;
        }

        try
        {
            // CancellationToken.None means this import cannot be cancelled from here.
            return await _assetStore.ImportAsync(filePath, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only IOException, UnauthorizedAccessException and InvalidDataException are turned
            // into an inline message, formatted with the current culture. Any other exception
            // propagates to the command.
            ImageImportError = string.Format(CultureInfo.CurrentCulture, CommonStrings.DashboardDesigner_Image_ImportFailedFormat, ex.Message);
            return null;
        }
    }

    // --------------------------------------------------------------------
    // Partial methods (hooks for source-generated event)
    // --------------------------------------------------------------------

    partial void OnCurrentLayoutChanged(global::SimOs.Core.Dashboard.Editor.EditableDashboardLayout? value)
    {
        // The canvas is rebuilt first, then the collection subscriptions move, and then the
        // trigger buttons are rebuilt. The buttons therefore match the new layout at once, without
        // waiting for a collection change.
        CanvasLayout = value?.ToDomain();
        RetrackTriggerSources(value);
        RebuildTriggerLists();
    }

    partial void OnActiveScreenIndexChanged(int value)
    {
        // Switching screens replaces the whole layer collection; rebind
        // tracking so property changes keep flowing after the switch.
        ObservableCollection<EditableScreenLayer>? layers = ActiveScreen?.Layers;
        // Selects the first layer, or null when there is no active screen or the screen has no
        // layers.
        SelectedLayer = layers is { Count: > 0 } ? layers[0] : null;
        RetrackActiveGrid();
    }

    partial void OnSelectedPodChanging(SimOs.Core.Dashboard.Editor.EditablePodPlacement? value)
    {
        // The Changing hook runs before the swap, so SelectedPod is still the outgoing pod here.
        if (SelectedPod is not null)
        {
            UntrackPod(SelectedPod);
        }
    }

    partial void OnSelectedPodChanged(SimOs.Core.Dashboard.Editor.EditablePodPlacement? value)
    {
        // The suppress flag is reset in finally even if a handler throws. SyncStructureSelection
        // runs afterwards with the flag already cleared.
        _suppressStructureSync = true;
        try
        {
            if (value is not null)
            {
                // A pod and a ghost are mutually-exclusive selections; the
                // last one picked wins.
                SelectedOverlayGhost = null;
                SelectedPopupGhost = null;
                TrackPod(value);
                // Inside this branch value is non-null, so the inspector switches to Pod mode.
                InspectorMode = value is not null ? InspectorMode.Pod : InspectorMode;
            }

            // The Component inspector mirrors the selected freeform
            // component; notifications are safe even if Pod mode.
            if (SelectedFreeformComponent is not null || value is null)
            {
                // Raises change notifications for the component-derived inspector properties when
                // a freeform component is selected or the pod selection is cleared.
                OnPropertyChanged(nameof(SelectedComponentForInspector));
                OnPropertyChanged(nameof(HasSelectedComponent));
                OnPropertyChanged(nameof(ResolvedBindingPreview));
                NotifyBindingAdvisoriesChanged();
            }
        }
        finally
        {
            _suppressStructureSync = false;
        }

        // Keep the structure tree highlight aligned with the selection.
        SyncStructureSelection();
    }

    partial void OnSelectedLayerChanging(SimOs.Core.Dashboard.Editor.EditableScreenLayer? value)
    {
        if (SelectedLayer is not null)
        {
            // Stops inspector tracking of the outgoing layer before the new one replaces it.
            _inspectorBridge?.Untrack(SelectedLayer);
        }
    }

    partial void OnSelectedLayerChanged(SimOs.Core.Dashboard.Editor.EditableScreenLayer? value)
    {
        if (value is not null)
        {
            _inspectorBridge?.Track(value);
        }

        // ActiveLayer and ActivePods depend on the selected layer, so both are re-announced after
        // it changes.
        OnPropertyChanged(nameof(ActiveLayer));
        OnPropertyChanged(nameof(ActivePods));
    }

    partial void OnSelectedFreeformComponentChanging(SimOs.Core.Dashboard.Editor.EditableComponentDefinition? value)
    {
        // Clears the contrast tracking of the outgoing component's style before the swap.
        TrackSelectedComponentStyleForContrast(null);

        if (SelectedFreeformComponent is not null)
        {
            // Unhooks the property handler and stops tracking the outgoing component, so its later
            // edits no longer reach this view model.
            SelectedFreeformComponent.PropertyChanged -= OnSelectedComponentPropertyChanged;
            UntrackComponent(SelectedFreeformComponent);
        }
    }
}

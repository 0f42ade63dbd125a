using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Controls.Designer.Services;
using SimOs.Core.GameTelemetry.Playback;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Models;
using SimOs.Services;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel backing the LED Profile Studio: load captured telemetry, view it as RPM-over-time,
/// auto-suggest per-gear thresholds, edit and roll out into a profile.
/// </summary>
[ServiceRegistration]
public partial class LedProfileStudioViewModel : ViewModelBase, IDesignerCommands
{
    /// <summary>The number of activated LEDs assumed until the user changes it.</summary>
    public const int DefaultLedCount = 8;

    /// <summary>Fraction of the redline used as the default floor of the usable range.</summary>
    private const double FloorFraction = 0.55;

    /// <summary>Quiet period after the last edit before a recovery snapshot is written.</summary>
    private const int AutoSaveDebounceMilliseconds = 500;

    private readonly LovelyCarDataProfileLoader? _profileLoader;

    private readonly string _recoveryFilePath;

    private IDesignerHistoryService? _history;

    private IConfirmationDialogService? _confirmationDialogService;

    private ShiftAnalysis? _analysis;

    private bool _suppressRedlineCallback;

    private bool _suppressLedCountCallback;

    private readonly Lock _autoSaveGate = new();

    /// <summary>
    /// True while captured frames are being materialized into the document; OnHistoryChanged
    /// ignores history traffic during that window.
    /// </summary>
    private bool _isDocumentTransitioning;

    /// <summary>
    /// Last wrapped profile instance (wires and unwires its PropertyChanged handler when Profile
    /// is reassigned).
    /// </summary>
    private EditableLedProfile? _trackedProfile;

    /// <summary>
    /// Coalesces rapid profile-property edits into one undo step per field (null when no history
    /// is wired).
    /// </summary>
    private IProfileHistorySession? _profileHistoryThrottle;

    /// <summary>
    /// Last observed value of each tracked profile property, so notifications that carry no
    /// actual change are ignored.
    /// </summary>
    private readonly Dictionary<string, object?> _profilePropertySnapshots = new(StringComparer.Ordinal);

    private CancellationTokenSource? _autoSaveCts;

    private StudioRecoverySnapshot? _pendingRecovery;

    /// <summary>Number of recovery snapshots written.</summary>
    internal int RecoveryWriteCount { get; private set; }

    /// <summary>The scheduled recovery write task, for callers to await deterministically (tests).</summary>
    internal Task? RecoveryWriteTask { get; private set; }

    /// <summary>Where recovery snapshots are written; tests redirect this away from real user data.</summary>
    public static string DefaultRecoveryFilePath { get; set; } = Path.Combine(
        SimOs.Core.UserDocuments.Folder, "IXTADOR simOS", "LedProfileStudioRecovery", "recovery.json");

    public LedProfileStudioViewModel(
        LovelyCarDataProfileLoader? profileLoader = null,
        IDesignerHistoryService? history = null,
        string? recoveryFilePath = null)
    {
        _profileLoader = profileLoader;
        _recoveryFilePath = string.IsNullOrWhiteSpace(recoveryFilePath)
            ? DefaultRecoveryFilePath
            : recoveryFilePath;
        PropertyChanged += OnStudioPropertyChanged;
        SetHistoryService(history);
    }

    public TelemetryGraphViewModel Timeline { get; } = new();

    public ObservableCollection<EditableThresholdValue> SelectedGearThresholds { get; } = new();

    /// <summary>
    /// Attaches the designer's history service so edits route through undo/redo. Optional; without
    /// it edits are applied directly with no history.
    /// </summary>
    public void SetHistoryService(IDesignerHistoryService? history)
    {
        // Pending coalesced edits are dropped, not committed, so they never reach a history
        // service that is being detached or replaced.
        _profileHistoryThrottle?.DropPending();
        // Release disposes the old throttle; the session must not be reused once a new history
        // service is attached.
        _profileHistoryThrottle?.Release();
        _profileHistoryThrottle = null;

        if (_history != null)
        {
            // The handler is unhooked from the previous service so a replaced service cannot keep
            // raising refreshes into this view model.
            _history.HistoryChanged -= OnHistoryChanged;
        }

        _history = history;
        if (_history != null)
        {
            _history.HistoryChanged += OnHistoryChanged;
            _profileHistoryThrottle = new ProfileHistorySession(_history);
        }
    }

    public void SetConfirmationDialogService(IConfirmationDialogService confirmationDialogService)
    {
        _confirmationDialogService = confirmationDialogService;
    }

    /// <summary>
    /// Refreshes UI state from the history service and marks the profile unsaved.
    /// Action-based history mutations alone do not raise page notifications.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));

        // Requery the commands explicitly so the undo/redo buttons reflect the new stacks
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();

        // A document transition resets history itself; this handler only covers edit-driven
        // history traffic
        if (_isDocumentTransitioning)
        {
            return;
        }

        // Undo/redo of an LED count change updates Profile.LedCount without going through the
        // view-side property. Resync it; the guard keeps OnLedCountChanged from recording the
        // change again
        if (Profile != null && LedCount != Profile.LedCount)
        {
            _suppressLedCountCallback = true;
            try
            {
                LedCount = Profile.LedCount;
            }
            finally
            {
                _suppressLedCountCallback = false;
            }
        }

        // Threshold history commands mutate EditableGearThresholds directly. Rebuild the
        // SelectedGearThresholds rows (which derive from Redline/Thresholds) so the UI reflects
        // undo and redo.
        RebuildSelectedGearThresholds();

        HasUnsavedChanges = true;
        ScheduleAutoSave();
    }

    public bool CanUndo => _history?.CanUndo ?? false;
    public bool CanRedo => _history?.CanRedo ?? false;

    /// <summary>
    /// Commits pending profile-property edits immediately. Bound text boxes update the model on
    /// LostFocus, but this is the defensive hook views call before any non-focus transition.
    /// </summary>
    internal void CommitPendingProfilePropertyEdits()
    {
        _profileHistoryThrottle?.CommitAll();
    }

    // The LED profile editor has no element selection or clipboard, so only undo/redo apply.
    // These return null so the designer's menu/toolbar treat them as absent.
    IRelayCommand? IDesignerCommands.DeleteCommand => null;
    IRelayCommand? IDesignerCommands.SelectAllCommand => null;
    IRelayCommand? IDesignerCommands.CutCommand => null;
    IRelayCommand? IDesignerCommands.CopyCommand => null;
    IRelayCommand? IDesignerCommands.PasteCommand => null;
    IRelayCommand? IDesignerCommands.DuplicateCommand => null;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        CommitPendingProfilePropertyEdits();
        _history?.Undo();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        CommitPendingProfilePropertyEdits();
        _history?.Redo();
    }

    [ObservableProperty]
    public partial bool HasUnsavedChanges { get; set; }

    /// <summary>
    /// The loaded profile - the same reference Save/Export serializes. Reassigned when a captured
    /// recording is materialized, so views binding to it must not cache the instance.
    /// </summary>
    [ObservableProperty]
    public partial EditableLedProfile? Profile { get; set; }

    private void OnStudioPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Profile))
        {
            if (_trackedProfile != null)
            {
                _trackedProfile.PropertyChanged -= OnProfilePropertyChanged;
            }

            _trackedProfile = Profile;
            if (_trackedProfile != null)
            {
                _trackedProfile.PropertyChanged += OnProfilePropertyChanged;
                CaptureProfilePropertySnapshots(_trackedProfile);
            }
        }
    }

    private void CaptureProfilePropertySnapshots(EditableLedProfile profile)
    {
        _profilePropertySnapshots[nameof(EditableLedProfile.Name)] = profile.Name;
        _profilePropertySnapshots[nameof(EditableLedProfile.CarId)] = profile.CarId;
        _profilePropertySnapshots[nameof(EditableLedProfile.CarClass)] = profile.CarClass;
        _profilePropertySnapshots[nameof(EditableLedProfile.RedlineBlinkInterval)] = profile.RedlineBlinkInterval;
        _profilePropertySnapshots[nameof(EditableLedProfile.RedlineColor)] = profile.RedlineColor;
    }

    private void OnProfilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not EditableLedProfile profile || !IsTrackedProfileProperty(e.PropertyName))
        {
            return;
        }

        string propertyName = e.PropertyName!;
        object? oldValue = _profilePropertySnapshots[propertyName];
        object? newValue = GetProfilePropertyValue(profile, propertyName);
        // The snapshot is updated before the equality check, so a notification that carries no
        // change still keeps the stored value in line with the model.
        _profilePropertySnapshots[propertyName] = newValue;
        // Equals compares boxed values, so an int blink interval of 250 followed by 250 counts as
        // unchanged and records nothing.
        if (Equals(oldValue, newValue))
        {
            return;
        }

        HasUnsavedChanges = true;
        ScheduleAutoSave();

        // Snapshots and autosave above still run during undo/redo replay, but no new history entry
        // may be recorded then, or replaying a step would push a fresh undo entry and clear the
        // redo stack.
        if (_profileHistoryThrottle is null || (_history?.IsReplaying ?? false))
        {
            return;
        }

        switch (propertyName)
        {
            case nameof(EditableLedProfile.RedlineBlinkInterval):
                _profileHistoryThrottle.OnPropertyChanged<int>(
                    modelId: propertyName,
                    propertyName: propertyName,
                    oldValue: (int)oldValue!,
                    newValue: (int)newValue!,
                    throttle: TimeSpan.Zero,
                    setter: value => profile.RedlineBlinkInterval = value,
                    label: propertyName);
                break;
            default:
                _profileHistoryThrottle.OnPropertyChanged<string>(
                    modelId: propertyName,
                    propertyName: propertyName,
                    oldValue: (string)oldValue!,
                    newValue: (string)newValue!,
                    throttle: TimeSpan.FromMilliseconds(AutoSaveDebounceMilliseconds),
                    setter: value => SetProfileStringProperty(profile, propertyName, value),
                    label: propertyName);
                break;
        }
    }

    private interface IProfileHistorySession
    {
        void OnPropertyChanged<T>(
            string modelId,
            string propertyName,
            T oldValue,
            T newValue,
            TimeSpan throttle,
            Action<T>? setter,
            string label);

        void CommitAll();

        void DropPending();

        void Release();
    }

    private sealed class ProfileHistorySession : IProfileHistorySession, IDisposable
    {
        private readonly HistoryThrottle _throttle;

        public ProfileHistorySession(IDesignerHistoryService history)
        {
            _throttle = new HistoryThrottle(history);
        }

        public void OnPropertyChanged<T>(
            string modelId,
            string propertyName,
            T oldValue,
            T newValue,
            TimeSpan throttle,
            Action<T>? setter,
            string label)
            => _throttle.OnPropertyChanged(modelId, propertyName, oldValue, newValue, throttle, setter, label);

        public void CommitAll() => _throttle.CommitAll();

        public void DropPending() => _throttle.DropPending();

        public void Release() => _throttle.Dispose();

        public void Dispose() => _throttle.Dispose();
    }

    private static bool IsTrackedProfileProperty(string? propertyName) =>
        propertyName == nameof(EditableLedProfile.Name) ||
        propertyName == nameof(EditableLedProfile.CarId) ||
        propertyName == nameof(EditableLedProfile.CarClass) ||
        propertyName == nameof(EditableLedProfile.RedlineBlinkInterval) ||
        propertyName == nameof(EditableLedProfile.RedlineColor);

    private static object? GetProfilePropertyValue(EditableLedProfile profile, string propertyName) =>
        propertyName switch
        {
            nameof(EditableLedProfile.Name) => profile.Name,
            nameof(EditableLedProfile.CarId) => profile.CarId,
            nameof(EditableLedProfile.CarClass) => profile.CarClass,
            nameof(EditableLedProfile.RedlineBlinkInterval) => profile.RedlineBlinkInterval,
            nameof(EditableLedProfile.RedlineColor) => profile.RedlineColor,
            _ => null
        };

    private static void SetProfileStringProperty(EditableLedProfile profile, string propertyName, string? value)
    {
        switch (propertyName)
        {
            case nameof(EditableLedProfile.Name):
                profile.Name = value ?? string.Empty;
                break;
            case nameof(EditableLedProfile.CarId):
                profile.CarId = value ?? string.Empty;
                break;
            case nameof(EditableLedProfile.CarClass):
                profile.CarClass = value ?? string.Empty;
                break;
            case nameof(EditableLedProfile.RedlineColor):
                profile.RedlineColor = value ?? string.Empty;
                break;
        }
    }

    [ObservableProperty]
    public partial string SimId { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<EditableGearThresholds> Gears { get; set; } = new();

    [ObservableProperty]
    public partial EditableGearThresholds? SelectedGear { get; set; }

    partial void OnSelectedGearChanged(EditableGearThresholds? value)
    {
        RebuildSelectedGearThresholds();
    }

    [ObservableProperty]
    public partial ObservableCollection<int> NeedsReviewGears { get; set; } = new();

    [ObservableProperty]
    public partial int InferredGearCount { get; set; }

    [ObservableProperty]
    public partial int LedCount { get; set; } = DefaultLedCount;

    /// <summary>
    /// Applies an LED count change to the profile: resizes the LED colours, re-suggests the
    /// thresholds of gears that were not edited by hand and records the change as one undo step.
    /// </summary>
    partial void OnLedCountChanged(int value)
    {
        if (_suppressLedCountCallback || Profile is null)
        {
            return;
        }

        int oldCount = Profile.LedCount;
        Color[] oldColors = Profile.LedColors.Select(c => c.Color).ToArray();
        // The gear states are captured before the resize so the recorded action can restore the
        // old thresholds on undo.
        LedCountAction.GearState[] oldGears = Gears.Select(g => LedCountAction.GearState.Capture(g)).ToArray();

        Profile.LedCount = value;
        SyncLedColorsToCount();
        // Gears edited by hand keep their thresholds when the LED count changes, even if their
        // length no longer matches the count.
        foreach (EditableGearThresholds gear in Gears.Where(g => !g.IsManuallyEdited))
        {
            gear.Thresholds = new ObservableCollection<int>(SuggestFor(gear));
        }

        Color[] newColors = Profile.LedColors.Select(c => c.Color).ToArray();
        LedCountAction.GearState[] newGears = Gears.Select(g => LedCountAction.GearState.Capture(g)).ToArray();

        if (_history is not null)
        {
            // The action is recorded after the change has been applied, as already executed; the
            // dirty flag then comes from OnHistoryChanged.
            _history.RecordExecuted(new LedCountAction(Profile, oldCount, value, oldColors, newColors, oldGears, newGears));
        }
        else
        {
            HasUnsavedChanges = true;
            ScheduleAutoSave();
        }

        RebuildSelectedGearThresholds();
    }

    [ObservableProperty]
    public partial SpreadMode SpreadMode { get; set; } = SpreadMode.WeightedToTop;

    partial void OnSpreadModeChanged(SpreadMode value)
    {
        Resuggest();
        RebuildSelectedGearThresholds();
    }

    [ObservableProperty]
    public partial int RedlineRpm { get; set; }

    /// <summary>
    /// Raised after the operator commits a redline or shift-point edit.
    /// </summary>
    public event EventHandler? ThresholdsEdited;

    /// <summary>
    /// Undo tooltip text for the page's toolbar; refreshed by <see cref="RefreshUndoRedoTooltips"/>.
    /// </summary>
    [ObservableProperty]
    public partial string UndoTooltip { get; set; } = "Undo (Ctrl+Z)";

    /// <summary>
    /// The user must not be allowed to drag the redline below the top threshold - the same invariant
    /// the per-threshold callback enforces - so the value is clamped here and the undoable edit
    /// recorded.
    /// </summary>
    partial void OnRedlineRpmChanged(int value)
    {
        if (!_suppressRedlineCallback)
        {
            CommitRedlineEdit(value);
        }
    }

    /// <summary>
    /// Redo tooltip text for the page's toolbar; refreshed by <see cref="RefreshUndoRedoTooltips"/>.
    /// </summary>
    [ObservableProperty]
    public partial string RedoTooltip { get; set; } = "Redo (Ctrl+Y)";

    /// <summary>
    /// Recomputes the undo/redo tooltips from the bound history service's stacks.
    /// </summary>
    public void RefreshUndoRedoTooltips()
    {
        if (_history == null)
        {
            return;
        }

        UndoTooltip = DesignerHistoryTooltips.BuildUndoTooltip(_history);
        RedoTooltip = DesignerHistoryTooltips.BuildRedoTooltip(_history);
    }

    /// <summary>
    /// Reads all frames of a captured recording and loads them into the studio.
    /// </summary>
    public async Task LoadRecordingAsync(string recordingFolder, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingFolder);

        IReadOnlyList<TelemetryData> frames = await RecordingSpool.ReadAllFramesAsync(recordingFolder, cancellationToken);
        LoadFrames(frames);
    }

    /// <summary>
    /// Materializes analysis, timeline, and inferred profile state from captured frames.
    /// This method is deterministic and can be called without filesystem I/O.
    /// </summary>
    /// <remarks>
    /// History is cleared before any transition notification so history consumers cannot replay
    /// against stale state. The transition flag wraps the whole load, so OnHistoryChanged skips
    /// the notifications raised along the way.
    /// </remarks>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="frames"/> is null.</exception>
    public void LoadFrames(IReadOnlyList<TelemetryData> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        var analysis = ShiftPointAnalyzer.Analyze(frames);

        // The analysis runs before the flag is set, so an exception from the analyzer leaves the
        // current document and its history untouched.
        _isDocumentTransitioning = true;
        try
        {
            // History and pending autosave are cleared before the new profile is assigned, so no
            // undo step can replay against gears from the previous recording.
            ResetDocumentState();

            _analysis = analysis;
            InferredGearCount = _analysis.InferredGearCount;

            // The first non-null frame identifies the sim and the car
            TelemetryData? firstResolved = frames.FirstOrDefault(f => f is not null && !f.IsNull);
            SimId = firstResolved?.SimId ?? string.Empty;

            EditableLedProfile profile = new()
            {
                Name = firstResolved?.CarName ?? string.Empty,
                CarId = ResolveCarId(firstResolved),
                CarClass = string.Empty,
                LedCount = LedCount
            };

            List<int> reviewGears = [];
            // Gears run from 1 up to the inferred count; a gear missing from the analysis still
            // gets a row, with redline 0 and no histogram.
            for (int gear = 1; gear <= InferredGearCount; gear++)
            {
                GearAnalysis? gearAnalysis = _analysis.Gears.TryGetValue(gear, out GearAnalysis? existing)
                    ? existing
                    : null;
                profile.Gears.Add(BuildGear(gear, gearAnalysis));
                if (gearAnalysis is { NeedsReview: true })
                {
                    reviewGears.Add(gear);
                }
            }

            Profile = profile;
            // Gears is the profile's own collection, not a copy, so threshold edits made through
            // Gears are the ones Save and Export serialize.
            Gears = profile.Gears;
            ObservableCollection<int> coll = new ObservableCollection<int>();
            foreach (var item in reviewGears)
            {
                coll.Add(item);
            }
            NeedsReviewGears = coll;
            SelectedGear = profile.Gears.Count > 0 ? profile.Gears[0] : null;

            Timeline.SyncWithFrames(frames);

            // The colours are synced after Profile is assigned because SyncLedColorsToCount does
            // nothing while Profile is null.
            SyncLedColorsToCount();
            // This runs last so that change notifications raised during the load do not leave a
            // freshly loaded recording marked as unsaved.
            HasUnsavedChanges = false;
        }
        finally
        {
            _isDocumentTransitioning = false;
        }
    }

    private void ResetDocumentState()
    {
        _profileHistoryThrottle?.DropPending();

        CancellationTokenSource? cts;
        using (_autoSaveGate.EnterScope())
        {
            // The token source is swapped out under the lock and cancelled outside it, so a
            // concurrent ScheduleAutoSave can never cancel or dispose the replacement source.
            cts = _autoSaveCts;
            _autoSaveCts = null;
        }

        cts?.Cancel();
        cts?.Dispose();

        RecoveryWriteTask = null;
        _pendingRecovery = null;
        try
        {
            // Deleting the recovery file is best effort; an I/O or access failure must not abort
            // loading a recording.
            File.Delete(_recoveryFilePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // History is cleared last, after the transition flag is already set, so the HistoryChanged
        // event it raises skips the dirty marking and autosave.
        _history?.Clear();
    }

    /// <summary>
    /// Loads the committed profile for the given sim and car from lovely-car-data, replacing the
    /// currently loaded state. Returns false when no profile is committed for that car; throws
    /// <see cref="InvalidOperationException"/> when the studio has no loader wired.
    /// </summary>
    public async Task<bool> LoadExistingAsync(string simId, string carId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(simId);
        ArgumentException.ThrowIfNullOrWhiteSpace(carId);

        if (_profileLoader is null)
        {
            throw new InvalidOperationException($"A {nameof(LovelyCarDataProfileLoader)} is required to load existing profiles.");
        }

        LovelyCarDataLedProfile? profile = await Task.Run(() => _profileLoader.LoadProfile(simId, carId));
        if (profile is null)
        {
            return false;
        }

        ApplyProfile(simId, EditableLedProfile.FromDomain(profile));
        HasUnsavedChanges = false;
        return true;
    }

    private void ApplyProfile(string simId, EditableLedProfile profile)
    {
        _analysis = null;
        SimId = simId;
        // Gear numbers below 1 are left out of the inferred count.
        InferredGearCount = profile.Gears.Count(g => g.GearNumber >= 1);
        // A profile with a non-positive LED count keeps the current count. LedCount is set with
        // the callback suppressed, so OnLedCountChanged does not run against the old Profile.
        _suppressLedCountCallback = true;
        try
        {
            LedCount = profile.LedCount > 0 ? profile.LedCount : LedCount;
        }
        finally
        {
            _suppressLedCountCallback = false;
        }
        Profile = profile;
        Gears = profile.Gears;
        NeedsReviewGears = [];
        SelectedGear = profile.Gears.Count > 0 ? profile.Gears[0] : null;
    }

    /// <summary>
    /// Writes the profile to its canonical location in the lovely-car-data checkout. Returns
    /// <see cref="StudioSaveStatus.NeedsOverwriteConfirmation"/> without writing when a profile
    /// already exists there and <paramref name="overwrite"/> is false.
    /// </summary>
    public async Task<StudioSaveOutcome> SaveToRepoAsync(bool overwrite = false, CancellationToken cancellationToken = default)
    {
        if (Profile is null)
        {
            throw new InvalidOperationException("There is no profile to save.");
        }
        if (_profileLoader is null)
        {
            throw new InvalidOperationException($"A {nameof(LovelyCarDataProfileLoader)} is required to save into lovely-car-data.");
        }
        if (string.IsNullOrWhiteSpace(SimId))
        {
            throw new InvalidOperationException("A sim id is required to resolve the save path.");
        }

        string path = _profileLoader.GetProfilePath(SimId, Profile.CarId);
        // Without overwrite, an existing file returns the confirmation status and nothing is
        // written.
        if (!overwrite && File.Exists(path))
        {
            return new StudioSaveOutcome(StudioSaveStatus.NeedsOverwriteConfirmation, path);
        }

        try
        {
            await WriteProfileAsync(path, cancellationToken);
            // The loader cache is cleared after the write so later loads return the saved file
            // rather than a cached copy.
            _profileLoader.ClearCache();
            HasUnsavedChanges = false;
            // The recovery snapshot is discarded only after a successful write; if the write
            // fails, control goes to the catch blocks and the recovery file is kept.
            await DiscardRecoveryAsync();
            return new StudioSaveOutcome(StudioSaveStatus.Saved, path);
        }
        catch (IOException)
        {
            return new StudioSaveOutcome(StudioSaveStatus.Failed, path);
        }
        catch (UnauthorizedAccessException)
        {
            return new StudioSaveOutcome(StudioSaveStatus.Failed, path);
        }
    }

    /// <summary>
    /// Writes the profile JSON (2-space indented) to an arbitrary path.
    /// </summary>
    public async Task ExportAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (Profile is null)
        {
            throw new InvalidOperationException("There is no profile to export.");
        }

        await WriteProfileAsync(path, cancellationToken);
    }

    private async Task WriteProfileAsync(string path, CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Callers have already checked that Profile is not null before reaching this point.
        LovelyCarDataLedProfile domain = Profile!.ToDomain();
        string json = JsonConvert.SerializeObject(domain, Formatting.Indented);
        await SimOs.Core.IO.SafeFile.WriteAllTextAtomicAsync(path, json, cancellationToken);
    }

    private void ScheduleAutoSave()
    {
        // With no sim id the snapshot could not be matched to a committed profile, so nothing is
        // scheduled.
        if (Profile is null || string.IsNullOrWhiteSpace(SimId))
        {
            return;
        }

        // The snapshot is taken at edit time, so the write that runs after the debounce stores the
        // state as of the last edit.
        StudioRecoverySnapshot snapshot = new StudioRecoverySnapshot
        {
            SimId = SimId,
            Profile = Profile.ToDomain()
        };
        _pendingRecovery = snapshot;

        CancellationTokenSource cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        using (_autoSaveGate.EnterScope())
        {
            previous = _autoSaveCts;
            _autoSaveCts = cts;
        }

        // Cancelling the previous token restarts the debounce: a burst of edits 100 ms apart
        // produces one write, 500 ms after the last edit.
        previous?.Cancel();
        previous?.Dispose();

        RecoveryWriteTask = DebounceAndWriteRecoveryAsync(cts.Token);
    }

    private async Task CancelPendingAutoSaveAsync()
    {
        CancellationTokenSource? cts;
        Task? pending;
        using (_autoSaveGate.EnterScope())
        {
            cts = _autoSaveCts;
            _autoSaveCts = null;
            pending = RecoveryWriteTask;
        }

        cts?.Cancel();
        cts?.Dispose();

        if (pending is not null)
        {
            // Awaiting the cancelled write ensures no write can recreate the recovery file after a
            // discard deletes it.
            try
            {
                await pending;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The snapshot is cleared only after the write has finished, so the write never reads a
        // half-reset state.
        _pendingRecovery = null;
    }

    private async Task DebounceAndWriteRecoveryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(AutoSaveDebounceMilliseconds, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // The cancellation check is repeated because cancellation can arrive after the delay has
        // already completed.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The latest pending snapshot is read at write time, not the one captured when this
        // debounce started.
        StudioRecoverySnapshot? snapshot = _pendingRecovery;
        if (snapshot is null)
        {
            return;
        }

        try
        {
            string? directory = Path.GetDirectoryName(_recoveryFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
            // The cancellation token is passed down so a discard that arrives mid-write can stop
            // it.
            await SimOs.Core.IO.SafeFile.WriteAllTextAtomicAsync(_recoveryFilePath, json, cancellationToken);
            // RecoveryWriteCount counts only completed writes; failed writes are skipped silently
            // and not counted.
            RecoveryWriteCount++;
        }
        catch (IOException)
        {
            // Best-effort autosave: recovery is a convenience, not a guarantee.
        }
        catch (UnauthorizedAccessException)
        {
            // Recovery directory inaccessible; skip silently rather than disrupt editing.
        }
    }

    /// <summary>
    /// Reports (without mutating state) whether a recovery snapshot exists that is newer than
    /// the committed profile. Returns false for stale snapshots — those are not actionable and
    /// should be discarded by the caller via <see cref="DiscardRecoveryAsync"/>.
    /// </summary>
    public bool TryPeekRecovery(out StudioRecoveryInfo info)
    {
        info = default;

        if (!File.Exists(_recoveryFilePath))
        {
            return false;
        }

        StudioRecoverySnapshot? snapshot;
        try
        {
            string json = File.ReadAllText(_recoveryFilePath);
            snapshot = JsonConvert.DeserializeObject<StudioRecoverySnapshot>(json);
        }
        catch (JsonException)
        {
            // Quarantine so the next save doesn't inherit corrupt bytes.
            SimOs.Core.IO.SafeFile.PreserveCorruptFile(_recoveryFilePath);
            return false;
        }
        catch (IOException)
        {
            return false;
        }

        // A snapshot without a sim or car id cannot be matched to a committed path, so it is
        // reported as absent.
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.SimId) || string.IsNullOrWhiteSpace(snapshot.Profile.CarId))
        {
            return false;
        }

        if (_profileLoader is not null)
        {
            string committedPath = _profileLoader.GetProfilePath(snapshot.SimId, snapshot.Profile.CarId);

            // Recovery is only useful when the snapshot is *newer* than the committed JSON.
            if (File.Exists(committedPath))
            {
                DateTime recoveryUtc = File.GetLastWriteTimeUtc(_recoveryFilePath);
                DateTime committedUtc = File.GetLastWriteTimeUtc(committedPath);
                // Timestamps that are equal count as stale, so a recovery written in the same tick
                // as a save is not offered.
                if (recoveryUtc <= committedUtc)
                {
                    return false;
                }
            }
        }

        info = new StudioRecoveryInfo(snapshot.SimId, snapshot.Profile.CarId, snapshot.Profile.Name);
        return true;
    }

    /// <summary>
    /// Loads the recovery snapshot into the studio with unsaved changes marked. Returns false when
    /// no recovery snapshot exists.
    /// </summary>
    public async Task<bool> RestoreFromRecoveryAsync()
    {
        if (!File.Exists(_recoveryFilePath))
        {
            return false;
        }

        StudioRecoverySnapshot? snapshot;
        try
        {
            string json = await File.ReadAllTextAsync(_recoveryFilePath);
            snapshot = JsonConvert.DeserializeObject<StudioRecoverySnapshot>(json);
        }
        catch (JsonException)
        {
            // Only JSON errors are caught here; unlike TryPeekRecovery, an I/O error is passed on
            // to the caller.
            SimOs.Core.IO.SafeFile.PreserveCorruptFile(_recoveryFilePath);
            return false;
        }

        if (snapshot is null)
        {
            return false;
        }

        // The restored state leaves history untouched and is marked unsaved, since it was never
        // committed.
        ApplyProfile(snapshot.SimId, EditableLedProfile.FromDomain(snapshot.Profile));
        HasUnsavedChanges = true;
        return true;
    }

    /// <summary>
    /// Cancels any pending autosave and removes the recovery file if present.
    /// </summary>
    public async Task DiscardRecoveryAsync()
    {
        await CancelPendingAutoSaveAsync();

        try
        {
            if (File.Exists(_recoveryFilePath))
            {
                File.Delete(_recoveryFilePath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Combined startup workflow: when a fresh recovery snapshot exists, ask the operator to
    /// restore or discard. Returns the resolved car name on restore so the caller can fold it
    /// into the window title, or <c>null</c> on discard / no recovery / no callback.
    /// </summary>
    public async Task<string?> OfferRecoveryRestoreAsync()
    {
        if (_confirmationDialogService is null || !TryPeekRecovery(out StudioRecoveryInfo info))
        {
            return null;
        }

        string message = string.Format(
            CultureInfo.CurrentCulture,
            Resources.Strings.DevToolsStrings.Authoring_RestoreRecovery_MessageFormat,
            info.CarName);

        bool restore = await _confirmationDialogService.ConfirmAsync(
            title: Resources.Strings.DevToolsStrings.Authoring_RestoreRecovery_Title,
            message: message,
            affirmativeText: Resources.Strings.DevToolsStrings.Authoring_RestoreRecovery_RestoreButton,
            cancelText: Resources.Strings.DevToolsStrings.Authoring_RestoreRecovery_DiscardButton);

        if (!restore)
        {
            // Declining removes the file so the same prompt does not come back at the next start.
            await DiscardRecoveryAsync();
            return null;
        }

        await RestoreFromRecoveryAsync();
        return info.CarName;
    }

    /// <summary>
    /// Asks the operator whether unsaved profile edits should be saved to the repo, discarded, or
    /// kept before leaving the studio. Returns <see cref="StudioChangesConfirmationStatus.NoChanges"/>
    /// when there is nothing to lose or no confirmation service is wired; otherwise the choice is
    /// returned so the caller decides whether to navigate away.
    /// </summary>
    public async Task<StudioChangesConfirmationOutcome> ConfirmUnsavedChangesAsync()
    {
        if (!HasUnsavedChanges || _confirmationDialogService is null)
        {
            return new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.NoChanges);
        }

        string carName = Profile?.Name ?? "this profile";
        string message = string.Format(
            CultureInfo.CurrentCulture,
            Resources.Strings.DevToolsStrings.Authoring_UnsavedChanges_MessageFormat,
            carName);

        SaveChangesChoice choice = await _confirmationDialogService.ConfirmSaveChangesAsync(
            title: Resources.Strings.DevToolsStrings.Authoring_UnsavedChanges_Title,
            message: message,
            discardText: Resources.Strings.DevToolsStrings.Authoring_UnsavedChanges_DiscardButton);

        switch (choice)
        {
            case SaveChangesChoice.Save:
                try
                {
                    // Leaving the studio saves with overwrite on, because the user has already
                    // chosen to save.
                    StudioSaveOutcome outcome = await SaveToRepoAsync(overwrite: true);
                    return outcome.Status == StudioSaveStatus.Saved
                        ? new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.Saved, outcome)
                        : new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.SaveFailed, outcome);
                }
                catch (InvalidOperationException)
                {
                    return new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.SaveFailed);
                }
            case SaveChangesChoice.Discard:
                await DiscardRecoveryAsync();
                return new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.Discarded);
            default:
                return new StudioChangesConfirmationOutcome(StudioChangesConfirmationStatus.Cancelled);
        }
    }

    /// <summary>
    /// Saves to the repo, asking for overwrite confirmation when a profile already exists so an
    /// existing profile is never replaced without explicit confirmation. Returns the final outcome
    /// (or <see cref="StudioSaveStatus.NeedsOverwriteConfirmation"/> when the user cancels).
    /// </summary>
    public async Task<StudioSaveOutcome> SaveToRepoWithOverwriteConfirmationAsync()
    {
        StudioSaveOutcome outcome = await SaveToRepoAsync(overwrite: false);
        if (outcome.Status != StudioSaveStatus.NeedsOverwriteConfirmation || _confirmationDialogService is null)
        {
            return outcome;
        }

        string message = string.Format(
            CultureInfo.CurrentCulture,
            Resources.Strings.DevToolsStrings.Authoring_OverwriteConfirm_MessageFormat,
            outcome.Path);

        bool confirmed = await _confirmationDialogService.ConfirmDestructiveAsync(
            title: Resources.Strings.DevToolsStrings.Authoring_OverwriteConfirm_Title,
            message: message,
            affirmativeText: Resources.Strings.DevToolsStrings.Authoring_OverwriteConfirm_OverwriteButton);

        // If the user cancels, the original NeedsOverwriteConfirmation outcome is returned
        // unchanged.
        return confirmed ? await SaveToRepoAsync(overwrite: true) : outcome;
    }

    /// <summary>
    /// Re-suggests thresholds. Manually-edited rows are skipped unless
    /// <paramref name="includeManual"/> is true.
    /// </summary>
    private void Resuggest(bool includeManual = false)
    {
        if (Profile is null)
        {
            return;
        }

        List<EditableGearThresholds> targets = Gears
            .Where(g => includeManual || !g.IsManuallyEdited)
            .ToList();
        if (targets.Count == 0)
        {
            return;
        }

        // All per-gear suggestions form one batch, so a single undo reverts the whole re-suggest.
        _history?.BeginBatch("Auto-suggest Thresholds");
        try
        {
            foreach (EditableGearThresholds gear in targets)
            {
                int[] before = gear.Thresholds.ToArray();
                int[] suggested = SuggestFor(gear);
                // The prior manual flag is passed to the action so an undo can restore it.
                bool wasManual = gear.IsManuallyEdited;

                if (_history is null)
                {
                    // Without history, suggestions are applied directly and the manual flag is
                    // cleared.
                    gear.Thresholds = new ObservableCollection<int>(suggested);
                    gear.IsManuallyEdited = false;
                    continue;
                }

                _history.Record(new AutoSuggestAction(gear, before, suggested, wasManual));
            }
        }
        finally
        {
            _history?.EndBatch();
        }
    }

    /// <summary>
    /// Re-suggests every gear, including manually-edited rows.
    /// </summary>
    public void ResuggestAll()
    {
        Resuggest(includeManual: true);
        RebuildSelectedGearThresholds();
    }

    /// <summary>
    /// Return the RPM dwell histogram captured for a gear during the most recent load, or null
    /// when no histogram is available (no analysis attached yet or the gear wasn't observed in
    /// the recording).
    /// </summary>
    /// <param name="gearNumber">
    /// One-based (matches <see cref="EditableGearThresholds.GearNumber"/>).
    /// </param>
    /// <remarks>
    /// Kept view-agnostic — the ViewModel surfaces the raw counts so views can choose their own
    /// visualization.
    /// </remarks>
    public int[]? DwellHistogramFor(int gearNumber)
    {
        if (_analysis is null || !_analysis.Gears.TryGetValue(gearNumber, out GearAnalysis? gearAnalysis))
        {
            return null;
        }

        return gearAnalysis.DwellHistogram;
    }

    private int[] SuggestFor(EditableGearThresholds gear)
    {
        // The comparison with true is needed because the null-conditional call yields a nullable
        // bool; no analysis means no histogram and the default floor.
        GearAnalysis? analysis = _analysis?.Gears.TryGetValue(gear.GearNumber, out GearAnalysis? a) == true ? a : null;
        int floor = ComputeFloor(gear.Redline, analysis);
        return ThresholdSuggestionService.Suggest(gear.Redline, floor, LedCount, SpreadMode, analysis?.DwellHistogram);
    }

    /// <summary>
    /// Returns the RPM a threshold at <paramref name="index"/> (0-based) may take, keeping the
    /// list strictly increasing and bounded by the previous threshold below and the redline above.
    /// Returns the requested value unchanged when the index is out of range.
    /// </summary>
    public static int ClampThreshold(IReadOnlyList<int> thresholds, int index, int redline, int requested)
    {
        ArgumentNullException.ThrowIfNull(thresholds);

        if (index < 0 || index >= thresholds.Count)
        {
            return requested;
        }

        // The lowest threshold is at least 1. For example, with thresholds [3000, 4000, 5000] and
        // a request of 2500 at index 1, the result is 3001.
        int lower = index > 0 ? thresholds[index - 1] + 1 : 1;
        // The top threshold may equal the redline, not just sit below it.
        int upper = index < thresholds.Count - 1 ? thresholds[index + 1] - 1 : Math.Max(redline, 1);
        // When neighbours leave no gap, for example 4000 and 4001 around index 1, the current
        // value is kept rather than breaking the ordering.
        if (upper < lower)
        {
            return thresholds[index];
        }

        return Math.Clamp(requested, lower, upper);
    }

    /// <summary>
    /// Returns the RPM the redline may be set to: it must stay above the current top threshold,
    /// which must remain the highest band edge, so any lower value is raised to just above it.
    /// With no thresholds the value is kept at 1 or more.
    /// </summary>
    public static int ClampRedline(IReadOnlyList<int> thresholds, int requested)
    {
        ArgumentNullException.ThrowIfNull(thresholds);

        // For example, a top threshold of 7200 and a request of 7000 give 7201.
        int minimumRedline = thresholds.Count > 0 ? thresholds[^1] + 1 : 1;
        return Math.Max(requested, minimumRedline);
    }

    /// <summary>
    /// Pushes the model's current redline and shift points into the per-row values for the
    /// selected gear without triggering their edit callbacks.
    /// </summary>
    public void RefreshSelectedGearThresholdValues()
    {
        EditableGearThresholds? gear = SelectedGear;
        if (gear is null)
        {
            return;
        }

        // The redline is pushed silently so refreshing the view records no edit.
        SetRedlineRpmSilently(gear.Redline);

        // A changed number of shift points needs the rows rebuilt; otherwise the existing rows
        // are updated in place
        if (SelectedGearThresholds.Count != gear.Thresholds.Count)
        {
            RebuildSelectedGearThresholds();
            return;
        }

        for (int i = 0; i < gear.Thresholds.Count; i++)
        {
            SelectedGearThresholds[i].SetRpmSilently(gear.Thresholds[i]);
        }
    }

    private void RebuildSelectedGearThresholds()
    {
        SelectedGearThresholds.Clear();
        EditableGearThresholds? gear = SelectedGear;
        // With no selected gear the redline box is reset to 0 without running the clamp.
        SetRedlineRpmSilently(gear?.Redline ?? 0);
        if (gear is null)
        {
            return;
        }

        for (int i = 0; i < gear.Thresholds.Count; i++)
        {
            // Row numbers are 1-based for display while the index stays 0-based for the model.
            SelectedGearThresholds.Add(new EditableThresholdValue(i + 1, i, gear.Thresholds[i], CommitThresholdEdit));
        }
    }

    /// <summary>
    /// Commits a shift-point edit made in the per-threshold view, clamping against the neighbouring
    /// values and the redline before applying it. This is the single path an edited number box reaches.
    /// </summary>
    private void CommitThresholdEdit(EditableThresholdValue edited)
    {
        EditableGearThresholds? gear = SelectedGear;
        if (gear is null || edited.Index < 0 || edited.Index >= gear.Thresholds.Count)
        {
            return;
        }

        int oldValue = gear.Thresholds[edited.Index];
        int clamped = ClampThreshold(gear.Thresholds, edited.Index, gear.Redline, edited.Rpm);
        // The row is corrected silently so the box shows the clamped value without a second
        // commit.
        if (clamped != edited.Rpm)
        {
            edited.SetRpmSilently(clamped);
        }

        // An edit that clamps back to the stored value records nothing and raises no event.
        if (clamped == oldValue)
        {
            return;
        }

        if (_history is not null)
        {
            // With history wired, the old value is put back first because the recorded action
            // applies the clamped value and marks the gear as hand-edited itself; writing it here
            // as well would leave the action starting from the new state.
            gear.Thresholds[edited.Index] = oldValue;
            _history.Record(new SetThresholdAction(gear, edited.Index, oldValue, clamped));
        }
        else
        {
            gear.Thresholds[edited.Index] = clamped;
            gear.IsManuallyEdited = true;
        }
        ThresholdsEdited?.Invoke(this, EventArgs.Empty);
    }

    private void SetRedlineRpmSilently(int redline)
    {
        _suppressRedlineCallback = true;
        try
        {
            RedlineRpm = redline;
        }
        finally
        {
            _suppressRedlineCallback = false;
        }
    }

    private void CommitRedlineEdit(int requested)
    {
        EditableGearThresholds? gear = SelectedGear;
        if (gear is null)
        {
            return;
        }

        int oldRedline = gear.Redline;
        int clamped = ClampRedline(gear.Thresholds, requested);
        if (clamped != requested)
        {
            SetRedlineRpmSilently(clamped);
        }

        if (clamped == oldRedline)
        {
            return;
        }

        if (_history is not null)
        {
            // The old redline is restored before recording, for the same reason as threshold
            // edits: the recorded action performs the change and owns the hand-edited flag.
            gear.Redline = oldRedline;
            _history.Record(new SetRedlineAction(gear, oldRedline, clamped));
        }
        else
        {
            gear.Redline = clamped;
            gear.IsManuallyEdited = true;
        }
        ThresholdsEdited?.Invoke(this, EventArgs.Empty);
    }

    private void SyncLedColorsToCount()
    {
        if (Profile is null)
        {
            return;
        }

        ObservableCollection<EditableLedColor> colors = Profile.LedColors;
        while (colors.Count < LedCount)
        {
            // New LEDs are given default colours; existing LEDs keep the colours already set on
            // them.
            colors.Add(new EditableLedColor(colors.Count + 1, DefaultLedColor(colors.Count, LedCount)));
        }
        while (colors.Count > LedCount)
        {
            // LEDs are removed from the end, so the lower LEDs keep their colours.
            colors.RemoveAt(colors.Count - 1);
        }

        for (int i = 0; i < colors.Count; i++)
        {
            // After a resize, LED numbers are renumbered to stay 1-based and contiguous.
            colors[i].Number = i + 1;
        }
    }

    /// <summary>green to amber to red fill by LED position.</summary>
    private static Color DefaultLedColor(int index, int count)
    {
        // For example, with 8 LEDs the fractions step by 1/7: LEDs 1 to 5 are green, 6 is amber
        // (5/7 ≈ 0.71) and 7 to 8 are red (≥ 0.857); a single LED is green.
        double fraction = count <= 1 ? 0d : (double)index / (count - 1);
        if (fraction < 0.6)
        {
            return Color.FromRgb(0x00, 0xC8, 0x53);
        }

        return fraction < 0.85
            ? Color.FromRgb(0xFF, 0xC1, 0x07)
            : Color.FromRgb(0xE5, 0x39, 0x35);
    }

    private EditableGearThresholds BuildGear(int gear, GearAnalysis? analysis)
    {
        // A gear with no analysis gets redline 0, and therefore floor 0, before suggestions are
        // made.
        int redline = analysis is null ? 0 : (int)Math.Round(analysis.RedlineRpm);
        int floor = ComputeFloor(redline, analysis);
        int[] thresholds = ThresholdSuggestionService.Suggest(redline, floor, LedCount, SpreadMode, analysis?.DwellHistogram);

        return new EditableGearThresholds
        {
            GearKey = gear.ToString(CultureInfo.InvariantCulture),
            Redline = redline,
            Thresholds = new ObservableCollection<int>(thresholds),
            NeedsReview = analysis?.NeedsReview == true
        };
    }

    /// <summary>
    /// The usable-range floor: 55% of the redline, lowered to the observed minimum RPM of the gear
    /// when that lies between zero and the redline.
    /// </summary>
    private static int ComputeFloor(int redline, GearAnalysis? analysis)
    {
        // For example, a redline of 8000 gives a floor of 4400; an observed minimum of 3500 lowers
        // the floor to 3500.
        int defaultFloor = (int)Math.Round(redline * FloorFraction);
        if (analysis is null)
        {
            return defaultFloor;
        }

        int observedMin = (int)Math.Round(analysis.MinRpm);
        // An observed minimum that is zero or below, or at or above the redline, is ignored
        // because it cannot bound a usable range.
        if (observedMin <= 0 || observedMin >= redline)
        {
            return defaultFloor;
        }

        return Math.Min(observedMin, defaultFloor);
    }

    private static string ResolveCarId(TelemetryData? identity)
    {
        if (identity is null)
        {
            return string.Empty;
        }

        // A non-blank car path is preferred as the id, with the car name as fallback.
        if (!string.IsNullOrWhiteSpace(identity.CarPath))
        {
            return identity.CarPath;
        }

        return identity.CarName ?? string.Empty;
    }
}

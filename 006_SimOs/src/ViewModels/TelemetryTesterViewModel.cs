/*
 * Lets a developer switch telemetry between the live feed and recorded data, record, import .ibt
 * files into the recordings folder, pick disk recordings and drive playback, mostly by delegating
 * to RecordingManager and PlaybackEngine. Source changes, whether from SetSourceAsync or the
 * manager's SourceChanged event, go through SetupSource, which toggles live mode and, for any
 * non-live source, loads the manager's in-memory recorded frames. Disk recordings take a separate
 * path that reads frames from a folder. Playback position changes are mirrored into the attached
 * Graph's viewport.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;


using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Playback;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Singleton)]
public partial class TelemetryTesterViewModel : ViewModelBase
{
    private readonly IbtPlaybackImporter _ibtImporter;

    public ObservableCollection<RecordingItem> AvailableRecordings { get; } = new();

    public TelemetryTesterViewModel(RecordingManager recordingManager, PlaybackEngine playbackEngine, IbtPlaybackImporter ibtImporter)
    {
        _ibtImporter = ibtImporter;
        // PlaybackEngine is assigned before RecordingManager because the generated
        // RecordingManager setter calls OnRecordingManagerChanged, which runs SetupSource against
        // the engine.
        PlaybackEngine = playbackEngine;
        RecordingManager = recordingManager;

        // Sync initial state
        SetupSource(RecordingManager.CurrentSourceName);

        // Subscribe to changes
        RecordingManager.SourceChanged += OnSourceChanged;
        PlaybackEngine.PropertyChanged += OnPlaybackEnginePropertyChanged;
    }

    public TelemetryGraphViewModel? Graph { get; set; }

    [ObservableProperty]
    public partial RecordingManager RecordingManager { get; private set; }

    [ObservableProperty]
    public partial PlaybackEngine PlaybackEngine { get; private set; }

    [ObservableProperty]
    private RecordingItem? _selectedRecording;

    private void SetupSource(string sourceName)
    {
        // Only the exact name "Live" enables live mode; every other name is treated as a recorded
        // source and reloads RecordedFrames.
        if (sourceName == "Live")
        {
            PlaybackEngine.SetLiveMode(true);
        }
        else
        {
            PlaybackEngine.SetLiveMode(false);
            LoadRecordingForPlayback();
        }
    }

    [RelayCommand]
    public async Task StartRecordingAsync()
        => await RecordingManager.StartRecordingAsync();

    [RelayCommand]
    public async Task StopRecordingAsync()
        => await RecordingManager.StopRecordingAsync();

    public async Task SetSourceAsync(string sourceName)
    {
        await RecordingManager.SetSourceAsync(sourceName);
        // Playback is reconfigured only after the manager has finished switching, so the frames it
        // loads belong to the new source.
        SetupSource(sourceName);
    }

    [RelayCommand]
    public void Play() => PlaybackEngine.Play();

    [RelayCommand]
    public void Pause() => PlaybackEngine.Pause();

    [RelayCommand]
    public void Stop() => PlaybackEngine.Stop();

    public void Seek(TimeSpan position) => PlaybackEngine.Seek(position);

    public void LoadRecordingForPlayback() => PlaybackEngine.LoadFrames(RecordingManager.RecordedFrames);

    // ---- Recording library ----

    /// <summary>
    /// Scans <see cref="RecordingManager.RecordingsRoot"/> for recordings and repopulates
    /// <see cref="AvailableRecordings"/>.
    /// </summary>
    [RelayCommand]
    public void RefreshRecordings()
        => RefreshRecordingsFrom(RecordingManager.RecordingsRoot);

    public void RefreshRecordingsFrom(string root)
    {
        // Clearing first keeps repeated refreshes from duplicating entries; each item's display
        // name is the last segment of its folder path.
        AvailableRecordings.Clear();

        foreach (var folder in RecordingManager.ListRecordingFolders(root))
            AvailableRecordings.Add(new RecordingItem(Path.GetFileName(folder), folder));
    }

    [RelayCommand]
    public async Task LoadSelectedRecordingAsync()
    {
        if (SelectedRecording is null)
            return;

        await LoadDiskRecordingAsync(SelectedRecording.FolderPath);
    }

    /// <summary>
    /// Prompts for an .ibt file and, on confirmation, runs the import.
    /// </summary>
    [RelayCommand]
    public async Task ImportIbtAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = DevToolsStrings.TelemetryTester_ImportIbt_DialogFilter,
            Title = DevToolsStrings.TelemetryTester_ImportIbt_DialogTitle
        };

        if (dialog.ShowDialog() != true)
            return;

        await ImportIbtFileAsync(dialog.FileName, RecordingManager.RecordingsRoot);
    }

    public async Task<string?> ImportIbtFileAsync(string ibtPath, string recordingsRoot)
    {
        var folder = IbtPlaybackImporter.ResolveDestinationFolder(recordingsRoot, ibtPath);

        var frames = await _ibtImporter.ImportAsync(ibtPath, folder);

        // The library is refreshed before the frame count is checked, so the list reflects the
        // recordings root after every import, including empty ones.
        RefreshRecordingsFrom(recordingsRoot);

        // An import that yields no frames returns null and leaves the current playback untouched.
        if (frames == 0)
            return null;

        // The fresh disk recording is loaded in as the active source so the timeline
        // becomes interactive immediately.
        await LoadDiskRecordingAsync(folder);

        return folder;
    }

    /// <summary>
    /// Loads a disk-backed recording into the <see cref="PlaybackEngine"/> so its timeline
    /// becomes scrubbable.
    /// </summary>
    public async Task LoadDiskRecordingAsync(string folder)
    {
        var frames = await RecordingSpool.ReadAllFramesAsync(folder);

        // Order matters: live mode is left first, then the current playback is stopped, then the
        // new frames replace the old ones.
        PlaybackEngine.SetLiveMode(false);
        PlaybackEngine.Stop();
        PlaybackEngine.LoadFrames(frames);
    }

    public void SetPlaybackRate(double rate)
        => PlaybackEngine.SetPlaybackRate(rate);

    private void OnSourceChanged(string newSourceName)
    {
        SetupSource(newSourceName);
    }

    [RelayCommand]
    public void JumpToLive()
    {
        Graph?.JumpToLive();
        // With a zero duration there is nothing to seek to; otherwise the position moves to the
        // end, so a 90 s recording lands at 90.
        if (PlaybackEngine.Duration > TimeSpan.Zero)
        {
            PlaybackEngine.PlaybackPositionSeconds = PlaybackEngine.Duration.TotalSeconds;
        }
    }

    private void OnPlaybackEnginePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PlaybackEngine.PlaybackPositionSeconds)) return;
        if (Graph == null) return;

        // The window falls back to 120 seconds when the graph has no window length or a
        // non-positive one.
        double windowSec = Graph.WindowLength?.TotalSeconds > 0 ? Graph.WindowLength.Value.TotalSeconds : 120.0;
        double pos = PlaybackEngine.PlaybackPositionSeconds;

        // Center on position
        double center = pos + (windowSec / 2.0);
        // With a 120 s window at position 300 s, the viewport runs from 240 to 360, keeping the
        // position in the middle.
        double min = Math.Max(0, pos - (windowSec / 2.0));

        // Clamp to the start of the timeline if we are close to it
        if (center < windowSec)
        {
            // Because Math.Max(LatestFrameSeconds, windowSec) is at least windowSec, this always
            // yields windowSec, so near the start the viewport is pinned to 0 to windowSec.
            center = Math.Min(windowSec, Math.Max(Graph.LatestFrameSeconds, windowSec));
            min = Math.Max(0, center - windowSec);
        }

        Graph.SetViewport(min, center);
    }

    partial void OnRecordingManagerChanged(RecordingManager value)
    {
        // Whenever a manager is assigned, its source is forced to "Live" and the engine switches
        // to live mode.
        value.CurrentSourceName = "Live";
        SetupSource(value.CurrentSourceName);
    }

    partial void OnPlaybackEngineChanged(PlaybackEngine value)
    {
        // The live dispatcher is attached only when the service can be resolved; the playback rate
        // is reset to normal speed either way.
        var dispatcher = App.GetService<TelemetryDispatcher>();
        if (dispatcher != null)
            value.SetLiveDispatcher(dispatcher);

        value.SetPlaybackRate(1.0);
    }
}

/// <summary>
/// A recording in the library: the folder name shown as display name and the folder
/// it lives in (which is what <see cref="RecordingSpool.ReadAllFramesAsync"/> consumes).
/// </summary>
public sealed record RecordingItem(string Name, string FolderPath);

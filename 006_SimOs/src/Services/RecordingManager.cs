using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Core.GameTelemetry.Playback;
using SimOs.Models;

namespace SimOs.Services;

/// <summary>
/// Records the frames the telemetry dispatcher presents into a disk spool and holds the frames
/// of the active source for playback. The source is "Live", a game's API key, or the folder of a
/// recording on disk.
/// </summary>
public sealed partial class RecordingManager : ObservableObject
{
    public const string LiveSourceName = "Live";

    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private RecordingSpool? _spool;
    private string? _spoolFolder;
    private long _startTimestamp;
    private TimeSpan _lastElapsed;

    public RecordingManager()
        : this(TimeProvider.System)
    {
    }

    internal RecordingManager(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public event Action<string>? SourceChanged;

    /// <summary>
    /// Per-user documents folder holding one sub-folder per recording.
    /// </summary>
    public string RecordingsRoot { get; set; } = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "recordings");

    [ObservableProperty]
    public partial string CurrentSourceName { get; set; } = LiveSourceName;

    [ObservableProperty]
    public partial bool IsRecording { get; private set; }

    /// <summary>
    /// Frames of the last finished recording, or of the recording folder chosen as source.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<TelemetryData> RecordedFrames { get; private set; } = Array.Empty<TelemetryData>();

    public async Task StartRecordingAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_spool is not null)
                return;

            var name = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            _spoolFolder = Path.Combine(RecordingsRoot, name);
            _spool = new RecordingSpool(_spoolFolder);
            _startTimestamp = _timeProvider.GetTimestamp();
            _lastElapsed = TimeSpan.Zero;
            IsRecording = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopRecordingAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_spool is null)
                return;

            var spool = _spool;
            var folder = _spoolFolder!;
            _spool = null;
            _spoolFolder = null;
            IsRecording = false;
            await spool.DisposeAsync().ConfigureAwait(false);
            RecordedFrames = await RecordingSpool.ReadAllFramesAsync(folder).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Appends a copy of the frame while recording; its elapsed time is measured from the start of
    /// the recording, so a recording's timeline starts at zero.
    /// </summary>
    public async Task RecordFrameAsync(TelemetryData frame)
    {
        if (_spool is null)
            return;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_spool is null)
                return;

            var copy = frame.Snapshot();
            var elapsed = _timeProvider.GetElapsedTime(_startTimestamp);
            copy.ElapsedTime = elapsed;
            copy.ElapsedTimeDelta = elapsed - _lastElapsed;
            _lastElapsed = elapsed;
            await _spool.AppendFrameAsync(copy).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A recording folder becomes the source with its frames loaded; any other name (a game's API
    /// key) is the live feed.
    /// </summary>
    public async Task SetSourceAsync(string sourceName)
    {
        if (Path.IsPathRooted(sourceName) && Directory.Exists(sourceName))
        {
            RecordedFrames = await RecordingSpool.ReadAllFramesAsync(sourceName).ConfigureAwait(false);
        }
        else
        {
            sourceName = LiveSourceName;
        }

        CurrentSourceName = sourceName;
        SourceChanged?.Invoke(sourceName);
    }

    /// <summary>
    /// Sub-folders of the root that hold recorded segments, newest name first.
    /// </summary>
    public static IEnumerable<string> ListRecordingFolders(string root)
    {
        if (!Directory.Exists(root))
            return [];

        return Directory.EnumerateDirectories(root)
            .Where(folder => Directory.EnumerateFiles(folder, "segment_*.msgpack").Any())
            .OrderByDescending(folder => Path.GetFileName(folder), StringComparer.Ordinal);
    }
}

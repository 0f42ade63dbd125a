/*
 * Imports each .ibt telemetry file in the folder into a sibling directory named after it, then
 * lists every subdirectory that holds a manifest as a recording. The list starts empty, so
 * PrepareAsync must run before Pick or CreateSource can return anything but the fallback;
 * UseFolderAsync switches the folder and rescans. The recording list and the per-recording use
 * counts share one lock. CreateSource and CreateSourceFor raise a recording's count, and disposing
 * the TrackedPlaybackSource they return lowers it again, which is how Pick tells a busy clip from
 * a free one.
 */
using System.IO;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.GameTelemetry.Playback;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Expo;

// The Expo clip library: a directory of telemetry recordings, each imported once into a playback
// folder of its own, and handed out as playback sources to the wheels on the booth.
public sealed class ExpoRecordingLibrary : IExpoRecordingLibrary
{
    private const string TelemetryFilePattern = "*.ibt";
    private const string ManifestFileName = "manifest.msgpack";

    private readonly IbtPlaybackImporter _importer;
    private readonly ILoggerAdapter<ExpoRecordingLibrary> _logger;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
    private readonly Random _random;
    private readonly Lock _sync = new();
    private readonly List<string> _recordings = new();
    /// <summary>
    /// Counts the live tracked sources playing each recording, keyed without regard to case to
    /// match Pick's comparisons. A recording with no live source has no entry at all, so
    /// ContainsKey alone means the recording is in use.
    /// </summary>
    private readonly Dictionary<string, int> _activeCounts = new(StringComparer.OrdinalIgnoreCase);

    public ExpoRecordingLibrary(
        string folder,
        IbtPlaybackImporter importer,
        ILoggerAdapter<ExpoRecordingLibrary> logger,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        Random random)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
        _importer = importer ?? throw new ArgumentNullException(nameof(importer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _random = random ?? throw new ArgumentNullException(nameof(random));
    }

    public string Folder { get; private set; }

    public IReadOnlyList<string> Recordings
    {
        get
        {
            lock (_sync)
            {
                // Hands out a copy, so callers can enumerate it while PrepareAsync replaces the
                // list.
                return _recordings.ToArray();
            }
        }
    }

    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        // A missing folder empties the list rather than keeping clips from a folder set earlier
        // through UseFolderAsync.
        if (!Directory.Exists(Folder))
        {
            lock (_sync)
            {
                _recordings.Clear();
            }
            _logger.LogInformation("Expo found no clip folder at {Folder}", Folder);
            return;
        }

        // Importing comes first so that directories created in this pass are found by the scan
        // below. Cancellation is checked between files as well as passed into each import.
        foreach (var telemetryFile in Directory.EnumerateFiles(Folder, TelemetryFilePattern))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ImportAsync(telemetryFile, cancellationToken).ConfigureAwait(false);
        }

        var found = new List<string>();
        // Any subdirectory with a manifest counts, whether it was imported in this pass, in an
        // earlier one, or placed there some other way.
        foreach (var directory in Directory.EnumerateDirectories(Folder))
        {
            if (File.Exists(Path.Combine(directory, ManifestFileName)))
            {
                found.Add(directory);
            }
        }

        // Sorting gives a stable order. The list is built outside the lock and swapped in under
        // it, so readers never see it half filled.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            _recordings.Clear();
            _recordings.AddRange(found);
        }

        _logger.LogInformation("Expo holds {Count} clip(s) in {Folder}", found.Count, Folder);
    }

    public async Task UseFolderAsync(string folder, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
        await PrepareAsync(cancellationToken).ConfigureAwait(false);
    }

    // Picks a clip other than the excluded one where there is one, and a clip no other wheel is
    // using when one is free, so that wheels sharing a bus are not all showing the same lap.
    public string? Pick(string? exclude = null)
    {
        lock (_sync)
        {
            if (_recordings.Count == 0)
            {
                return null;
            }

            // With recordings A and B and exclude A, candidates is [B]. With only A, excluding
            // leaves nothing, so A is reused rather than returning null.
            var candidates = exclude is null
                ? _recordings
                : _recordings.FindAll(recording => !string.Equals(recording, exclude, StringComparison.OrdinalIgnoreCase));
            if (candidates.Count == 0)
            {
                candidates = _recordings;
            }

            // With A, B and C, A playing on one wheel and exclude C, candidates is [A, B] and
            // unused is [B], so B is returned. If every candidate is in use, any of them may be
            // picked, even one that several wheels already play.
            var unused = candidates.FindAll(recording => !_activeCounts.ContainsKey(recording));
            var pool = unused.Count > 0 ? unused : candidates;
            return pool[_random.Next(pool.Count)];
        }
    }

    public ITelemetryFeedSource CreateSource(
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        TimeProvider? timeProvider = null,
        string? exclude = null)
    {
        ArgumentNullException.ThrowIfNull(telemetryQueue);
        var clip = Pick(exclude);
        if (clip is null)
        {
            // No clips yet, nothing to track: a bare fallback that owns nothing.
            return new ExpoLapSource(telemetryQueue, _loggerFactory);
        }

        // The count rises before the source exists; the matching decrease comes only when the
        // returned source is disposed.
        MarkActive(clip);
        return new TrackedPlaybackSource(this, clip, new PlaybackSource(clip, telemetryQueue, timeProvider));
    }

    public ITelemetryFeedSource CreateSourceFor(
        string recording,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recording);
        ArgumentNullException.ThrowIfNull(telemetryQueue);
        // The recording is counted exactly as given; it need not be in the scanned list, and it
        // affects picking only if it matches a listed path, ignoring case.
        MarkActive(recording);
        return new TrackedPlaybackSource(this, recording, new PlaybackSource(recording, telemetryQueue, timeProvider));
    }

    private void MarkActive(string recording)
    {
        lock (_sync)
        {
            _activeCounts[recording] = _activeCounts.GetValueOrDefault(recording) + 1;
        }
    }

    private void MarkInactive(string recording)
    {
        lock (_sync)
        {
            // A recording with no entry is ignored, so an extra release cannot push a count below
            // zero.
            if (!_activeCounts.TryGetValue(recording, out var count))
            {
                return;
            }

            if (count <= 1)
            {
                _activeCounts.Remove(recording);
            }
            else
            {
                _activeCounts[recording] = count - 1;
            }
        }
    }

    private async Task ImportAsync(string telemetryFile, CancellationToken cancellationToken)
    {
        // Imported under its own name, once: telemetry that never changes is never re-imported at
        // startup, and an imported folder is never touched again.
        var folder = Path.Combine(Folder, Path.GetFileNameWithoutExtension(telemetryFile));
        // An existing folder of that name counts as done even if it has no manifest; the file is
        // imported again only once that folder is gone.
        if (Directory.Exists(folder))
        {
            return;
        }

        try
        {
            var frames = await _importer.ImportAsync(telemetryFile, folder, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Expo imported {Frames} frame(s) from {File}", frames, Path.GetFileName(telemetryFile));
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through so that PrepareAsync stops. Only IO and access errors
            // are logged and skipped, letting the remaining files import; any other exception
            // propagates.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Expo could not import {File}: {Message}", telemetryFile, ex.Message);
        }
    }

    // A playback source that remembers which recording it is playing, so the library knows a clip
    // is in use when it picks for another wheel, and stops counting it when the wheel stops.
    internal sealed class TrackedPlaybackSource : IExpoClipSource
    {
        private readonly ExpoRecordingLibrary _owner;
        private readonly PlaybackSource _inner;
        /// <summary>
        /// Ensures MarkInactive runs once, so disposing twice lowers the count only once, although
        /// the inner source is disposed on every call.
        /// </summary>
        private bool _released;

        public TrackedPlaybackSource(ExpoRecordingLibrary owner, string recording, PlaybackSource inner)
        {
            _owner = owner;
            _inner = inner;
            RecordingFolder = recording;
        }

        public event EventHandler Looped
        {
            add => _inner.Looped += value;
            remove => _inner.Looped -= value;
        }

        public string RecordingFolder { get; }

        public bool IsRunning => _inner.IsRunning;

        public TimeSpan Position => _inner.Position;

        public TimeSpan Duration => _inner.Duration;

        public Task StartAsync(TimeSpan startOffset, CancellationToken cancellationToken)
        {
            return _inner.StartAsync(startOffset, cancellationToken);
        }

        public void Pause()
        {
            _inner.Pause();
        }

        public void Resume()
        {
            _inner.Resume();
        }

        public void Seek(TimeSpan position)
        {
            _inner.Seek(position);
        }

        public async ValueTask DisposeAsync()
        {
            // The inner source is disposed before the release, so the clip is counted as free only
            // after its playback has been disposed.
            await _inner.DisposeAsync();
            if (_released)
            {
                return;
            }

            _released = true;
            _owner.MarkInactive(RecordingFolder);
        }
    }
}

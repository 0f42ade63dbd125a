/*
 * Spools recorded telemetry frames into time-bounded segment files and reads them back through a
 * small in-memory cache. Frames pass through AppendFrameAsync into an active list. When a frame
 * arrives 30 seconds or more after the segment's first frame, the list is serialized with LZ4
 * compression to a numbered file, cached, and the manifest is rewritten. For playback, Open
 * restores counts, duration and segment start times from the manifest. LoadSegmentAsync then
 * serves the active segment first, then the cache, then the file on disk. The cache keeps
 * least-recently-used order under _cacheLock, while the append state is held in plain fields.
 */
using MessagePack;
using SimOs.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.GameTelemetry.Playback;

public sealed class RecordingSpool : IAsyncDisposable
{


    public const double SegmentDurationSeconds = 30.0;

    public const int MaxInMemorySegments = 4;

    public const int MaxSegmentsWhilePlaying = 2;

    /// <summary>
    /// Both option sets put the custom frame formatter ahead of the contractless resolver, so
    /// frames use that formatter and every other type falls back to contractless serialization.
    /// </summary>
    private static readonly MessagePackSerializerOptions SerializerOptions =
        MessagePack.Resolvers.ContractlessStandardResolver.Options
            .WithResolver(MessagePack.Resolvers.CompositeResolver.Create(
                [RecordedTelemetryFrameFormatter.Instance],
                [MessagePack.Resolvers.ContractlessStandardResolver.Instance]));

    /// <summary>
    /// Only segment files are LZ4-compressed; the manifest is written and read with the
    /// uncompressed options, so each file must be read back with the options it was written with.
    /// </summary>
    private static readonly MessagePackSerializerOptions SegmentSerializerOptions =
        SerializerOptions.WithCompression(MessagePackCompression.Lz4BlockArray);

    private const string ManifestFileName = "manifest.msgpack";

    private const string SegmentFilePrefix = "segment_";

    private const string SegmentFileExtension = ".msgpack";

    private List<TelemetryData>? _activeSegment;

    private int _activeSegmentIndex;

    private double _activeSegmentStartSeconds;

    /// <summary>
    /// Maps a segment index to its frames; _lru holds the same indices ordered from least to most
    /// recently used, each index appearing once.
    /// </summary>
    private readonly Dictionary<int, List<TelemetryData>> _cache = new();

    private readonly List<double> _segmentStarts = new();

    private readonly LinkedList<int> _lru = new();

    private readonly object _cacheLock = new();

    /// <summary>
    /// Appending keeps up to four segments resident, and Open lowers this to two for playback.
    /// </summary>
    private int _maxResidentSegments = MaxInMemorySegments;

    public RecordingSpool(string rootDir)
    {
        RootDir = rootDir ?? throw new ArgumentNullException(nameof(rootDir));
        Directory.CreateDirectory(rootDir);
    }

    public string RootDir { get; }


    public int SegmentCount { get; private set; }

    public int TotalFramesWritten { get; private set; }

    public TimeSpan Duration { get; private set; }


    public int ResidentSegmentCount
    {
        get { lock (_cacheLock) { return _cache.Count; } }
    }

    public async Task AppendFrameAsync(TelemetryData frame, CancellationToken cancellationToken = default)
    {
        // Boundaries compare elapsed seconds: a segment opened at 12.0 keeps a frame at 41.9, but
        // a frame at 42.0 closes it and opens the next segment at 42.0.
        var t = frame.ElapsedTime.TotalSeconds;

        // Start a new segment when none is active or the current one has spanned its
        // budget. The boundary is anchored at the time of the frame that opens it.
        if (_activeSegment is null || (t - _activeSegmentStartSeconds) >= SegmentDurationSeconds)
        {
            if (_activeSegment is not null)
                await FlushActiveAsync(cancellationToken).ConfigureAwait(false);

            _activeSegment = new List<TelemetryData>();
            // The new index equals the count before the increment, so segments are numbered 0, 1,
            // 2 in order, matching their file names.
            _activeSegmentIndex = SegmentCount;
            _activeSegmentStartSeconds = t;
            // _segmentStarts grows in step with SegmentCount, which lets SegmentIndexFor search
            // start times instead of dividing.
            _segmentStarts.Add(t);
            SegmentCount++;
        }

        // Plugin-owned frames pool their Competitors arrays; copy so the recorded
        // frame stays valid when the plugin recycles the pool on its next frame.
        frame.Competitors = frame.Competitors.ToOwned();
        _activeSegment.Add(frame);
        TotalFramesWritten++;
        Duration = frame.ElapsedTime;
    }

    /// <summary>
    /// A missing segment file yields an empty list that is not cached, so a later call checks the
    /// disk again.
    /// </summary>
    public async Task<IReadOnlyList<TelemetryData>> LoadSegmentAsync(int index, CancellationToken cancellationToken = default)
    {
        // The segment currently being appended is still memory-only.
        if (_activeSegment is not null && index == _activeSegmentIndex)
            return _activeSegment;

        if (TryGetCached(index, out var cached))
            return cached!;

        var path = SegmentPath(index);
        if (!File.Exists(path))
            return Array.Empty<TelemetryData>();

        List<TelemetryData> frames;
        await using (var fs = File.OpenRead(path))
            frames = await MessagePackSerializer.DeserializeAsync<List<TelemetryData>>(fs, SegmentSerializerOptions, cancellationToken).ConfigureAwait(false);

        // A segment read from disk is cached, which can evict the least recently used one.
        CacheSegment(index, frames);
        return frames;
    }


    /// <summary>
    /// Loads segments from 0 up to the number of matching files, so it returns every file only when
    /// their numbers run from zero without gaps.
    /// </summary>
    public static async Task<IReadOnlyList<TelemetryData>> ReadAllFramesAsync(string recordingFolder, CancellationToken cancellationToken = default)
    {
        await using var spool = new RecordingSpool(recordingFolder);
        var segmentCount = CountSegmentFiles(recordingFolder);
        var frames = new List<TelemetryData>();

        for (var segment = 0; segment < segmentCount; segment++)
        {
            var segmentFrames = await spool.LoadSegmentAsync(segment, cancellationToken).ConfigureAwait(false);
            frames.AddRange(segmentFrames);
        }

        return frames;
    }

    public static RecordingSpool Open(string recordingFolder)
    {
        var spool = new RecordingSpool(recordingFolder);
        var manifest = ReadManifest(recordingFolder);
        spool._maxResidentSegments = MaxSegmentsWhilePlaying;
        // A manifest with a positive count wins; otherwise the count comes from the files present.
        spool.SegmentCount = manifest is { SegmentCount: > 0 } ? manifest.SegmentCount : CountSegmentFiles(recordingFolder);
        spool.TotalFramesWritten = manifest?.TotalFrames ?? 0;
        spool.Duration = TimeSpan.FromSeconds(manifest?.DurationSeconds ?? 0.0);
        if (manifest is not null)
            spool._segmentStarts.AddRange(manifest.SegmentStartSeconds);
        return spool;
    }

    public int SegmentIndexFor(TimeSpan position)
    {
        if (SegmentCount <= 0)
            return 0;

        var t = Math.Max(0.0, position.TotalSeconds);
        // Fixed-slot fallback: at 75 seconds, 75 / 30 truncates to slot 2, clamped to the last
        // segment.
        if (_segmentStarts.Count != SegmentCount)
            return Math.Clamp((int)(t / SegmentDurationSeconds), 0, SegmentCount - 1);

        var index = 0;
        // Picks the last segment whose start is at or before t; with starts 0, 30.5 and 61, a time
        // of 45 gives index 1, and times before the first start give 0.
        for (var i = 1; i < _segmentStarts.Count; i++)
        {
            if (_segmentStarts[i] > t)
                break;
            index = i;
        }

        return index;
    }

    /// <summary>
    /// A corrupt or unreadable manifest is treated like a missing one, and exceptions of other
    /// types propagate.
    /// </summary>
    private static RecordingManifest? ReadManifest(string recordingFolder)
    {
        var path = Path.Combine(recordingFolder, ManifestFileName);
        if (!File.Exists(path))
            return null;
        try
        {
            return MessagePackSerializer.Deserialize<RecordingManifest>(File.ReadAllBytes(path), SerializerOptions);
        }
        catch (MessagePackSerializationException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static int CountSegmentFiles(string recordingFolder)
    {
        if (!Directory.Exists(recordingFolder))
            return 0;
        return Directory.EnumerateFiles(recordingFolder, SegmentFilePrefix + "*" + SegmentFileExtension).Count();
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
        => _activeSegment is not null ? FlushActiveAsync(cancellationToken) : Task.CompletedTask;

    private async Task FlushActiveAsync(CancellationToken cancellationToken)
    {
        // A null or empty active segment is simply cleared, with no file written and no manifest
        // update.
        if (_activeSegment is null || _activeSegment.Count == 0)
        {
            _activeSegment = null;
            return;
        }

        var frames = _activeSegment;
        var index = _activeSegmentIndex;
        var path = SegmentPath(index);

        // File.Create replaces any existing file for this index.
        await using (var fs = File.Create(path))
            await MessagePackSerializer.SerializeAsync(fs, frames, SegmentSerializerOptions, cancellationToken).ConfigureAwait(false);

        CacheSegment(index, frames);
        _activeSegment = null;
        // The manifest is rewritten after each flush, so Open on this folder sees every segment
        // flushed so far.
        await WriteManifestAsync(cancellationToken).ConfigureAwait(false);
    }

    private bool TryGetCached(int index, out List<TelemetryData>? frames)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(index, out var cached))
            {
                // Moving the index to the end marks it most recently used.
                _lru.Remove(index);
                _lru.AddLast(index);
                frames = cached;
                return true;
            }
        }
        frames = null;
        return false;
    }

    private void CacheSegment(int index, List<TelemetryData> frames)
    {
        lock (_cacheLock)
        {
            if (_cache.ContainsKey(index))
                _lru.Remove(index);

            _cache[index] = frames;
            _lru.AddLast(index);

            // The guard caps the loop at one pass over the list, so it ends even when the only
            // remaining candidate is the pinned active segment.
            var guard = _lru.Count;
            while (_cache.Count > _maxResidentSegments && guard-- > 0)
            {
                var oldest = _lru.First!.Value;
                _lru.RemoveFirst();
                // The segment being flushed still matches _activeSegmentIndex here, so it is
                // rotated to the back instead of evicted.
                if (_activeSegment is not null && oldest == _activeSegmentIndex)
                {
                    _lru.AddLast(oldest);
                    continue;
                }

                _cache.Remove(oldest);
            }
        }
    }

    private async Task WriteManifestAsync(CancellationToken cancellationToken)
    {
        var manifest = new RecordingManifest
        {
            SegmentCount = SegmentCount,
            TotalFrames = TotalFramesWritten,
            DurationSeconds = Duration.TotalSeconds,
            SegmentStartSeconds = _segmentStarts.ToList()
        };

        var path = Path.Combine(RootDir, ManifestFileName);
        await using (var fs = File.Create(path))
            await MessagePackSerializer.SerializeAsync(fs, manifest, SerializerOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Index 7 maps to segment_0007.msgpack inside RootDir.
    /// </summary>
    private string SegmentPath(int index) => Path.Combine(RootDir, $"{SegmentFilePrefix}{index:D4}{SegmentFileExtension}");

    /// <summary>
    /// Disposing flushes any active segment, so its frames and an updated manifest reach disk.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await FlushAsync().ConfigureAwait(false);
    }
}

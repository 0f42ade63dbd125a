using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The running-marker contents: the session start, the last heartbeat taken
/// from the same clock, and the owning process. The started timestamp survives
/// restarts of one run while every process takes its own heartbeats.
/// </summary>
/// <param name="StartedAt">When the run this marker belongs to began.</param>
/// <param name="LastHeartbeat">When the owning process last confirmed it was alive.</param>
/// <param name="ProcessId">The owning process id; 0 for a hand-off marker no process has claimed yet.</param>
public sealed record RunMarkerState(DateTimeOffset StartedAt, DateTimeOffset LastHeartbeat, int ProcessId);

/// <summary>
/// The running-marker file the directory creates at start and the startup check
/// reads the next time. It exists while, and only while, an instance is running;
/// its last write time is the heartbeat an unexplained absence is stamped with
/// when the process died without running its cleanup.
/// </summary>
public sealed class RunMarkerFile
{
    /// <summary>
    /// The marker lives only while an instance runs, so finding this file at startup means the
    /// previous run ended without deleting it.
    /// </summary>
    public const string DefaultFileName = "running.marker";

    /// <summary>
    /// Never is set so the owning process id is serialized even when it is 0, the hand-off value.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    private DateTimeOffset _startedAt;
    private int _processId;

    /// <param name="path">The marker file path.</param>
    /// <param name="timeProvider">Alternate clock for deterministic tests.</param>
    public RunMarkerFile(string path, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        Path = path;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Fully qualified marker path.</summary>
    public string Path { get; }

    /// <summary>
    /// The marker contents: null when no marker exists, a record stamped with
    /// the file's last write time and no owning process when the file has no
    /// valid contents.
    /// </summary>
    public RunMarkerState? TryRead()
    {
        using (_gate.EnterScope())
        {
            // No file means the last run deleted its marker, which callers read as a clean stop.
            if (!File.Exists(Path)) return null;

            try
            {
                var state = JsonSerializer.Deserialize<RunMarkerState>(File.ReadAllText(Path), SerializerOptions);
                // A JSON literal null deserializes to null and falls through to the last-write
                // stamp below.
                if (state is not null) return state;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
            }

            // Contents that fail to parse still prove a run was alive; the file time is the best
            // heartbeat left, and MinValue when even that cannot be read.
            var legacyAt = ReadLastWrite(Path);
            return new RunMarkerState(legacyAt, legacyAt, ProcessId: 0);
        }
    }

    /// <summary>Takes the marker over: start time from this clock, heartbeat at once.</summary>
    public void Write(int processId)
    {
        using (_gate.EnterScope())
        {
            // The start time is taken once here; every later Refresh keeps it and moves only the
            // heartbeat.
            _startedAt = _timeProvider.GetUtcNow();
            _processId = processId;
            Save(_startedAt);
        }
    }

    public void Refresh()
    {
        using (_gate.EnterScope())
        {
            // Without this check a heartbeat would write a marker owned by process 0, which reads
            // as an unclaimed hand-off.
            if (_processId == 0) return; // never taken over, nothing of this process's to stamp
            Save(_timeProvider.GetUtcNow());
        }
    }

    public void Delete()
    {
        using (_gate.EnterScope())
        {
            // A marker that cannot be deleted stays behind, so the next start counts this run as
            // unclean.
            try { File.Delete(Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static DateTimeOffset ReadLastWrite(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTimeOffset.MinValue; }
    }

    /// <summary>
    /// Rewrites the whole contents with the heartbeat set to <paramref name="heartbeat"/>.
    /// A disk failure is ignored: a missed heartbeat only leaves an older one,
    /// the same record a crash leaves.
    /// </summary>
    private void Save(DateTimeOffset heartbeat)
    {
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The whole file is rewritten each time, so a torn write can leave contents that
            // TryRead treats as unreadable.
            File.WriteAllText(Path, JsonSerializer.Serialize(new RunMarkerState(_startedAt, heartbeat, _processId), SerializerOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }
}

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Answers whether this simulator is still running, for a process launched while another of its own is still in flight.
/// </summary>
/// <remarks>
/// The marker carries the owner's process id, so a survivor can tell whether that process is still alive; file age alone cannot.
/// The owner deletes the marker itself on the shutdown path that unwinds.
/// </remarks>
public sealed class RunMarkerFile
{
    public const string DefaultFileName = "running.marker";

    /// <summary>
    /// Camel-case names on both read and write keep the marker readable by this class. Never-ignore
    /// makes every field get written, including a zero ProcessId.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly System.TimeProvider _timeProvider;
    private readonly System.Threading.Lock _gate = new();

    // The owner's own start and process id, kept so the periodic refresh only moves the heartbeat and never rewrites them.
    private DateTimeOffset _startedAt;
    private int _processId;

    public RunMarkerFile(string path, System.TimeProvider? timeProvider = null)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        _timeProvider = timeProvider ?? System.TimeProvider.System;
    }

    public string Path { get; }

    /// <summary>
    /// Reads the marker, or returns null when there is none.
    /// </summary>
    /// <remarks>
    /// A marker that cannot be parsed still counts as a live process: answering "cold start" from a torn write - the marker is written
    /// straight to its path with no rename, so an interrupted write leaves a short file - would let two copies through. The file's last
    /// write time is used for both timestamps instead, with no owner process id, and the minimum time is used when that reading is
    /// unavailable.
    /// </remarks>
    public RunMarkerState? TryRead()
    {
        using (_gate.EnterScope())
        {
            // A missing file is the only case that answers "no marker". Every file that exists
            // yields a state, even an unreadable one.
            if (!File.Exists(Path))
            {
                return null;
            }

            try
            {
                // Deserializing a JSON null literal returns null rather than throwing, so that
                // case also falls through to the age-based recovery.
                RunMarkerState? state = JsonSerializer.Deserialize<RunMarkerState>(File.ReadAllText(Path), SerializerOptions);
                if (state is not null)
                {
                    return state;
                }
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
                // Recover below, from the file's age.
            }

            DateTimeOffset lastWrite = ReadLastWrite(Path);
            // ProcessId 0 tells the caller there is no owner process to wait on. Only the file's
            // age is left to judge by.
            return new RunMarkerState(StartedAt: lastWrite, LastHeartbeat: lastWrite, ProcessId: 0);
        }
    }

    /// <summary>Writes a fresh marker owned by <paramref name="processId"/>, resetting when it was first created.</summary>
    public void Write(int processId)
    {
        using (_gate.EnterScope())
        {
            // Write resets the start time. Refresh keeps this value and only advances the
            // heartbeat.
            _startedAt = _timeProvider.GetUtcNow();
            _processId = processId;
            Save(_startedAt);
        }
    }

    /// <summary>
    /// Moves the heartbeat forward without changing the owner's start time or process id.
    /// </summary>
    /// <remarks>
    /// A no-op until <see cref="Write"/> has established an owner, so calling it is always safe and never creates a marker for a process
    /// that does not own one. The write happens under the same gate as <see cref="Write"/>, so the two can never interleave.
    /// </remarks>
    public void Refresh()
    {
        using (_gate.EnterScope())
        {
            // Zero until Write sets an owner. Write(0) also leaves Refresh doing nothing.
            if (_processId == 0)
            {
                return;
            }

            Save(_timeProvider.GetUtcNow());
        }
    }

    /// <summary>Removes the marker.</summary>
    public void Delete()
    {
        using (_gate.EnterScope())
        {
            try
            {
                File.Delete(Path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Left behind; the next launch reads it from its contents or its age.
            }
        }
    }

    private static DateTimeOffset ReadLastWrite(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // MinValue makes the marker look as old as it can.
            return DateTimeOffset.MinValue;
        }
    }

    private void Save(DateTimeOffset heartbeat)
    {
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(Path);
            // GetDirectoryName gives an empty string for a bare file name and null for a root
            // path. Neither has a directory to create.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writes straight to the final path. TryRead has to cope with the short file an
            // interrupted write leaves behind.
            File.WriteAllText(Path, JsonSerializer.Serialize(new RunMarkerState(_startedAt, heartbeat, _processId), SerializerOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A marker that cannot be written must never take the simulator down with it.
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Models;

namespace SimOs.Core.Display.Preview;

/// <summary>
/// The dash sample bundled with every package: a recorded race played back through
/// <see cref="RecordedRacePreview"/>, loaded once on first use.
/// </summary>
public static class SampleTelemetryGenerator
{
    /// <summary>
    /// Using ExecutionAndPublication means concurrent first callers share one load, so the
    /// recording is read only once.
    /// </summary>
    private static readonly Lazy<RecordedRacePreview> Race = new(
        RecordedRacePreview.LoadBundled, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// This holds the single load task, so repeated LoadAsync calls return the same task.
    /// </summary>
    private static Task _loading;

    /// <summary>Whether the bundled recording has been loaded yet, without blocking.</summary>
    public static bool IsLoaded => Race.IsValueCreated;

    /// <summary>How long the bundled recording runs before it repeats.</summary>
    public static TimeSpan LoopDuration => Race.Value.LoopDuration;

    /// <summary>Starts loading the bundled recording early, off the calling thread.</summary>
    public static Task LoadAsync() => LazyInitializer.EnsureInitialized(ref _loading,
        () => Task.Run(() => Race.Value));

    /// <summary>The sample race at a point in time — see
    /// <see cref="RecordedRacePreview.At(TimeSpan)"/>.</summary>
    public static TelemetryData At(TimeSpan elapsed) => Race.Value.At(elapsed);
}

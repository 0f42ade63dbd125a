using System.IO;
using System.Text.Json;
using SimOs.Core.IO;
using Microsoft.Extensions.Logging;

namespace SimOs.Core.Devices.State;

/// <summary>
/// File-backed <see cref="IDeliberateRecoveryTrips"/>: trips still under way and
/// trips left over from an earlier run, with a <see cref="Changed"/> event for
/// anyone showing them.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IDeliberateRecoveryTrips))]
public sealed class DeliberateRecoveryTrips : IDeliberateRecoveryTrips
{
    private readonly string _path;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    private readonly List<DeliberateRecoveryTrip> _active = [];
    private readonly List<DeliberateRecoveryTrip> _leftOver;

    public DeliberateRecoveryTrips()
        : this(Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "recovery-trips.json"), TimeProvider.System)
    {
    }

    /// <summary>
    /// Test seam; hand in a fake clock and a file path made up for the test.
    /// </summary>
    internal DeliberateRecoveryTrips(string path, TimeProvider timeProvider)
    {
        _path = path;
        _timeProvider = timeProvider;
        // Expired trips are dropped at load, so a restart more than an hour after a trip began
        // never acts on it.
        _leftOver = Load(path).Where(trip => !IsExpired(trip)).ToList();
    }

    public event EventHandler Changed;

    public DeliberateRecoveryTrip Begin(Guid? persistentId, string serial)
    {
        var trip = new DeliberateRecoveryTrip(persistentId, serial, _timeProvider.GetUtcNow());
        lock (_gate)
        {
            // A new trip replaces any left-over one for the same wheel, so one wheel never has
            // both an active and a left-over trip from this call.
            _leftOver.RemoveAll(existing => existing.Matches(persistentId, serial));
            _active.Add(trip);
            // Saving inside the lock keeps the file in the same order as the in-memory changes.
            Save();
        }

        // Changed is raised outside the lock so that handlers calling back into this class cannot
        // deadlock on _gate.
        Changed?.Invoke(this, EventArgs.Empty);
        return trip;
    }

    public void End(DeliberateRecoveryTrip trip)
    {
        ArgumentNullException.ThrowIfNull(trip);
        lock (_gate)
        {
            // The trip is removed from both lists because the caller may hold either an active or
            // a left-over trip.
            _active.Remove(trip);
            _leftOver.Remove(trip);
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsDeliberate(Guid? persistentId, string serial)
    {
        lock (_gate)
        {
            return _active.Any(trip => trip.Matches(persistentId, serial))
                || _leftOver.Any(trip => trip.Matches(persistentId, serial) && !IsExpired(trip));
        }
    }

    public DeliberateRecoveryTrip FindLeftOver(Guid? persistentId, string serial)
    {
        lock (_gate)
        {
            // A wheel with an active trip is on a trip this run started, so it is never returned
            // as left over.
            if (_active.Any(trip => trip.Matches(persistentId, serial)))
            {
                return null;
            }

            // Expiry is checked again here because left-over trips are only pruned at load and can
            // age past the hour while the app runs.
            return _leftOver.FirstOrDefault(trip => trip.Matches(persistentId, serial) && !IsExpired(trip));
        }
    }

    private static List<DeliberateRecoveryTrip> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<DeliberateRecoveryTrip>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt file starts with no trips rather than failing construction.
            return [];
        }
    }

    private bool IsExpired(DeliberateRecoveryTrip trip) =>
        _timeProvider.GetUtcNow() - trip.StartedUtc > ExpiresAfter;

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Active and left-over trips are written together, so trips still under way when the
            // app stops are loaded as left over on the next start.
            SafeFile.WriteAllTextAtomic(_path, JsonSerializer.Serialize(_active.Concat(_leftOver).ToList()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The trips stay in memory even when the disk refuses a write;
            // losing them across restarts beats failing the caller.
        }
    }

    /// <summary>
    /// Correlation is only ever a guess: the wheel may have been replaced
    /// while the trip stayed on disk. An hour outlasts any clean recovery
    /// while keeping old intent away from hardware plugged in another day.
    /// </summary>
    public static readonly TimeSpan ExpiresAfter = TimeSpan.FromHours(1);
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.GameTelemetry.AccBroadcasting;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// The Assetto Corsa Competizione connector. Shared memory carries the player's car; the competitor field comes from
/// the UDP broadcasting interface, which runs while the ACC process is active.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IGameTelemetryApi), Key = "acc")]
public class AccTelemetryApi : AccTelemetryApiBase
{
    private readonly ILoggerAdapter<AccTelemetryApi> _logger;
    private readonly AccBroadcastingClientFactory _broadcastingClients;
    private readonly Lock _broadcastingGate = new();
    private AccBroadcastingClient? _broadcasting;
    private Task _broadcastingTransition = Task.CompletedTask;
    private bool _broadcastingEnabled;
    private bool _broadcastingWanted;
    private int _broadcastingGeneration;
    private bool _competitorsFed;

    public AccTelemetryApi(
        ILoggerAdapter<AccTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        IFfbFrameQueue? ffbQueue = null)
        : this(logger, telemetryQueue, ffbQueue, AccBroadcastingClientFactory.Default) { }

    // Internal so unit tests reach the queue-race and transition paths without building the whole telemetry DI graph.
    internal AccTelemetryApi(
        ILoggerAdapter<AccTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        IFfbFrameQueue? ffbQueue,
        AccBroadcastingClientFactory broadcastingClients)
        : base(logger, telemetryQueue, "acc", ffbQueue)
    {
        _logger = logger;
        _broadcastingClients = broadcastingClients;
    }

    internal Task BroadcastingTransition
    {
        get
        {
            using (_broadcastingGate.EnterScope())
            {
                // Read under the gate so a caller awaits the latest transition in the chain, not
                // one already replaced.
                return _broadcastingTransition;
            }
        }
    }

    public override string GetDisplayName() => "Assetto Corsa Competizione";

    public override Task InitializeAsync()
    {
        // Any client left from an earlier run is withdrawn before the base re-initialises.
        // Broadcasting stays off until StartListing enables it again.
        DisableBroadcasting();
        _competitorsFed = false;
        return base.InitializeAsync();
    }

    public override Task StartListing()
    {
        using (_broadcastingGate.EnterScope())
        {
            // This only permits broadcasting; the client itself starts when OnGameActive reports
            // the game running.
            _broadcastingEnabled = true;
        }
        return base.StartListing();
    }

    protected override bool HasExtendedGraphicsPage => true;

    protected override bool PhysicsAidsReportIntervention => true;

    protected override int ResolvePlayerCarId(AssettoCorsaSharedMemory.Graphics graphics) => graphics.PlayerCarID;

    protected override void FillCompetitors(TelemetryData data, FuelStrategyCalculator fuelStrategy)
    {
        // Read without the gate because this runs on the telemetry queue thread. It pairs with the
        // volatile writes in the transitions, and falls back to the empty field while no client is
        // published.
        var field = Volatile.Read(ref _broadcasting)?.Field ?? AccBroadcastingField.Empty;
        // An empty field, whether no client exists or no cars have arrived yet, reports
        // competitors as unavailable.
        data.CompetitorsUnavailable = field.Cars.Count == 0;

        if (field.Cars.Count == 0)
        {
            // A field that went away must not keep feeding gap and strategy math with old positions.
            if (_competitorsFed)
            {
                // The reset happens once per loss of the field, not on every empty frame.
                _competitorsFed = false;
                fuelStrategy.CompetitorTracker.Reset();
                // The player car id is set again after the tracker reset so strategy math still
                // knows which car is the player's.
                fuelStrategy.SetPlayerCarId(data.PlayerCarId);
            }
            return;
        }

        // The broadcasting field sets the track length whenever it knows one.
        if (field.TrackMeters > 0)
        {
            // For example, 5793 metres becomes 5.793 km. A zero or negative value leaves the
            // shared-memory length in place.
            data.TrackLengthKm = field.TrackMeters / 1000f;
        }

        foreach (var car in field.Cars)
        {
            fuelStrategy.UpdateCompetitor(BuildCompetitorSample(car));
        }

        _competitorsFed = true;
    }

    // The broadcasting port opens with ACC, not with the telemetry loop.
    protected override void OnGameActive() => StartBroadcasting();

    protected override void OnGameClosed() => StopBroadcasting();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only managed disposal withdraws the client; the finaliser path leaves the transition
            // chain untouched.
            DisableBroadcasting();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Maps one broadcasting car onto the game-agnostic competitor sample. Times arrive as positive milliseconds when the
    /// game has one, and the driver name comes from the entry that belongs to this car rather than from the player's seat.
    /// </summary>
    internal static CompetitorSample BuildCompetitorSample(AccBroadcastCar car)
    {
        // CurrentLap below is counted as completed laps plus one, so a car with 0 laps is on lap
        // 1.
        var update = car.Update;
        var identity = car.Identity;
        var splits = update.CurrentLap.SplitsMs;
        return new CompetitorSample
        {
            CarId = update.CarIndex,
            Position = update.Position,
            LapsCompleted = update.Laps,
            CurrentLap = update.Laps + 1,
            LapDistancePercent = update.SplinePosition,
            LastLapTime = Seconds(update.LastLap.LapTimeMs) ?? 0f,
            BestLapTime = Seconds(update.BestSessionLap.LapTimeMs) ?? 0f,
            Speed = (float)update.Kmh,
            PitState = update.CarLocation switch
            {
                AccCarLocation.Track => CompetitorPitState.OnTrack,
                AccCarLocation.Pitlane => CompetitorPitState.InPitLane,
                AccCarLocation.PitEntry => CompetitorPitState.EnteringPits,
                AccCarLocation.PitExit => CompetitorPitState.ExitingPits,
                _ => CompetitorPitState.Unknown,
            },
            DriverName = DriverName(identity, update.DriverIndex),
            TeamName = string.IsNullOrWhiteSpace(identity.TeamName) ? null : identity.TeamName,
            CarNumber = identity.RaceNumber.ToString(CultureInfo.InvariantCulture),
            SectorTime1 = splits.Count > 0 ? Seconds(splits[0]) : null,
            SectorTime2 = splits.Count > 1 ? Seconds(splits[1]) : null,
            SectorTime3 = splits.Count > 2 ? Seconds(splits[2]) : null,
        };
    }

    /// <summary>
    /// For example, 92345 ms becomes 92.345 s. Null, zero and negative values mean the game has no
    /// time and map to null.
    /// </summary>
    private static float? Seconds(int? milliseconds) =>
        milliseconds is > 0 and var ms ? ms / 1000f : null;

    /// <summary>
    /// The driver index from the live update is used when it points at a known driver; otherwise the identity's
    /// `CurrentDriverIndex` is used. An index past the known drivers, or an empty name, reads as unknown, not blank.
    /// </summary>
    private static string? DriverName(AccEntryListCar identity, int driverIndex)
    {
        IReadOnlyList<AccDriverInfo> drivers = identity.Drivers;
        // For example, with two drivers and a live index of 3, the entry's CurrentDriverIndex is
        // used instead.
        int index = driverIndex < drivers.Count ? driverIndex : identity.CurrentDriverIndex;
        if (index >= drivers.Count)
        {
            return null;
        }

        // Trim removes the separating space when a first or last name is empty, so a name with
        // both parts empty comes out empty and maps to null.
        string name = (drivers[index].FirstName + " " + drivers[index].LastName).Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>Withdraws the broadcasting client and disposes it once the in-flight transition has settled.</summary>
    private void DisableBroadcasting()
    {
        using (_broadcastingGate.EnterScope())
        {
            _broadcastingEnabled = false;
        }
        StopBroadcasting();
    }

    /// <summary>
    /// Asynchronous: the client is created off the calling thread. Transitions chain so a rapid stop/start can never
    /// leave two clients bound to the same UDP port, and a client is published only while its generation is current.
    /// </summary>
    private void StartBroadcasting()
    {
        Task previous;
        int generation;
        using (_broadcastingGate.EnterScope())
        {
            // Repeated game-active signals start nothing new while a start is already wanted.
            if (!_broadcastingEnabled || _broadcastingWanted)
            {
                return;
            }
            _broadcastingWanted = true;
            // Each start gets a fresh generation; a later stop bumps it so this start can tell it
            // was superseded.
            generation = ++_broadcastingGeneration;
            previous = _broadcastingTransition;
            // The new transition waits on the previous one, so a client is created only after any
            // earlier one has been disposed.
            _broadcastingTransition = Task.Run(() => StartBroadcastingAfterAsync(previous, generation));
        }
    }

    private void StopBroadcasting()
    {
        using (_broadcastingGate.EnterScope())
        {
            // Stopping when no start was requested does nothing, so repeated closes are harmless.
            if (!_broadcastingWanted)
            {
                return;
            }
            _broadcastingWanted = false;
            // The bump makes a start still in flight dispose its client instead of publishing it.
            _broadcastingGeneration++;
            var client = _broadcasting;
            // The published client is cleared before disposal so FillCompetitors stops reading a
            // client being torn down.
            Volatile.Write(ref _broadcasting, null);
            var previous = _broadcastingTransition;
            // No Task.Run here: the method awaits the previous transition first, so it returns to
            // the caller at once.
            _broadcastingTransition = StopBroadcastingAfterAsync(previous, client);
        }
    }

    private async Task StartBroadcastingAfterAsync(Task previous, int generation)
    {
        // Every failure is contained: this task runs off the queue thread with nothing observing it, so an exception here
        // would otherwise vanish into the task and leave competitors silently unavailable all session.
        await previous;
        try
        {
            var client = _broadcastingClients.TryCreate(_logger, out var reason);
            if (client is null)
            {
                _logger.LogInformation($"ACC broadcasting is not configured; the competitor field stays unavailable: {reason}");
                return;
            }

            bool stillWanted;
            using (_broadcastingGate.EnterScope())
            {
                // A stop or restart since this start was queued changes the generation, and the
                // client is then stale.
                stillWanted = generation == _broadcastingGeneration;
                if (stillWanted)
                {
                    Volatile.Write(ref _broadcasting, client);
                }
            }
            if (!stillWanted)
            {
                // A stale client is never published; it is disposed here so it releases the UDP
                // port.
                await client.DisposeAsync();
                return;
            }

            // The client is published before it starts. Until data arrives its field is empty and
            // competitors read as unavailable.
            await client.StartAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning($"ACC broadcasting could not start: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async Task StopBroadcastingAfterAsync(Task previous, AccBroadcastingClient? client)
    {
        // Same containment for shutdown: a disposal fault must not become an unobserved task exception.
        await previous;
        if (client is null)
        {
            return;
        }
        try
        {
            await client.DisposeAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning($"ACC broadcasting did not stop cleanly: {exception.GetType().Name}: {exception.Message}");
        }
    }
}

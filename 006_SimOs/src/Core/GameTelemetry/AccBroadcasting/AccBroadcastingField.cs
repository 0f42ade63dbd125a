/*
 * Pairs each car's realtime update with its entry-list identity; `Empty` holds no cars and zero
 * track meters.
 */
namespace SimOs.Core.GameTelemetry.AccBroadcasting;

internal sealed record AccBroadcastCar(AccRealtimeCarUpdate Update, AccEntryListCar Identity);

internal sealed record AccBroadcastingField(IReadOnlyList<AccBroadcastCar> Cars, int TrackMeters)
{
    public static AccBroadcastingField Empty { get; } = new AccBroadcastingField([], 0);
}

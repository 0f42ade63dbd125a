using SimOs.Core.Dashboard.Data;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Slot side. Resolution needs SimHub's property engine and can never be re-run here, so the host resolves
/// and the slot only answers from what is held.
///
/// A request for a sim or car other than the one the held snapshot was resolved for answers with no profile.
/// </summary>
public sealed class SnapshotCarProfileResolver : ICarProfileResolver
{
    private CarProfileSnapshot? _snapshot;

    public void Apply(CarProfileSnapshot? snapshot)
    {
        _snapshot = snapshot;
    }

    public LovelyCarDataLedProfile? ResolveProfile(string? simId, string? carId, string? fallbackCarId)
    {
        CarProfileSnapshot? snapshot = _snapshot;

        // Only sim and car are compared, ignoring case; the fallback car id is not part of the
        // match, since the profile already carries any fallback the host applied.
        if (snapshot == null
            || !string.Equals(snapshot.SimId, simId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(snapshot.CarId, carId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Can still be null when the held snapshot is for this car but the car has no profile.
        return snapshot.Profile;
    }
}

// Stands in for the per-layout LED role balance table: no such table is in the repository, so For
// returns no balance for any layout and every role keeps balance 1 unless the device is calibrated.
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led;

internal static class LedRoleBalance
{
  private static readonly IReadOnlyDictionary<LedGroupRole, double> None = new Dictionary<LedGroupRole, double>();

  public static IReadOnlyDictionary<LedGroupRole, double> For(string? ledMapKey) => None;
}

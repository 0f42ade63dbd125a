using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led;

// No per-layout balance table is in the repo: every role keeps balance 1 unless calibrated.
internal static class LedRoleBalance
{
  private static readonly IReadOnlyDictionary<LedGroupRole, double> None = new Dictionary<LedGroupRole, double>();

  public static IReadOnlyDictionary<LedGroupRole, double> For(string? ledMapKey) => None;
}

/*
 * Holds a named, optionally identified set of LED groups, rejecting a null group array, and
 * derives its LED total and text listing from them.
 */
using SimOs.Core.Led.Profiles.Defaults;
 
namespace SimOs.Core.Led;
 
/// <summary>
/// A cluster contains named groups of LEDs.
/// </summary>
public readonly struct LedCluster(string name, LedGroup[] groups, string? id = null) {
    public string Name { get; } = name;
    public string? Id { get; } = id;
    public LedGroup[] Groups { get; } = groups ?? throw new ArgumentNullException(nameof(groups));
    /// <summary>
    /// Summed on every read from each group's index count, so an empty group array gives zero.
    /// </summary>
    public int ClusterLedCount => Groups.Sum(group => group.GroupLedCount);
    private static LedCluster _ledCluster = new LedCluster("Empty", Array.Empty<LedGroup>());
 
    public override string ToString() {
        return $"{Name}:\n  {String.Join("\n  ", Groups.Select(group => group.ToString()))}";
    }
}

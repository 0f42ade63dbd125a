/*
 * Names the three kinds of content a share package can carry.
 */
namespace SimOs.Content.Sharing;

public enum SharePackageKind
{
    /// <summary>
    /// The explicit values keep each kind's number fixed if members are reordered.
    /// </summary>
    LedProfile = 0,
    LedRules = 1,
    Dashboard = 2,
}

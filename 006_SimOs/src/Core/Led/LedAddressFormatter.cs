using System.Globalization;
using SimOs.Resources.Strings;

namespace SimOs.Core.Led;

public static class LedAddressFormatter
{
  /// <summary>
  /// Both format strings are applied with the current culture.
  /// </summary>
  public static string FormatGroup(string clusterName, string groupName) =>
    string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.LedAddress_Group_Format, clusterName, groupName);

  /// <summary>
  /// Formats a stable group id for human display: <c>"pedals.brake"</c> becomes
  /// <c>"Pedals · Brake"</c>. An id without a dot is returned unchanged.
  /// </summary>
  public static string FormatGroup(string groupId)
  {
    ArgumentNullException.ThrowIfNull(groupId);
    // Only the first dot splits: "a.b.c" gives cluster "a" and group "b.c". A leading dot gives an
    // empty cluster name.
    var separator = groupId.IndexOf('.', StringComparison.Ordinal);
    // A trailing dot, as in "pedals.", also returns the id unchanged.
    return separator < 0 || separator == groupId.Length - 1
      ? groupId
      : FormatGroup(groupId[..separator], groupId[(separator + 1)..]);
  }

  /// <summary>
  /// The position is inserted as given; callers pass it already one-based.
  /// </summary>
  public static string FormatLed(string clusterName, string groupName, int oneBasedPosition) =>
    string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.LedAddress_IndividualLed_Format, FormatGroup(clusterName, groupName), oneBasedPosition);
}

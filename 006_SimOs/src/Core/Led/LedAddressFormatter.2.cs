using System.Globalization;
using SimOs.Resources.Strings;

namespace SimOs.Core.Led;

/// <summary>
/// Localized, human-readable names for the LEDs of a wheel map. A group is <c>Cluster</c> ›
/// <c>Group</c> and an individual LED is that group plus its one-based position within it.
/// </summary>
public static class LedAddressFormatter
{
    /// <summary>Names a group as <paramref name="clusterName"/> › <paramref name="groupName"/>.</summary>
    /// <param name="clusterName">The containing cluster.</param>
    /// <param name="groupName">The group's display name.</param>
    public static string FormatGroup(string? clusterName, string? groupName)
    {
        // Cluster and group may be null; string.Format renders a null argument as empty text.
        return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.LedAddress_Group_Format, clusterName, groupName);
    }

    /// <summary>
    /// Names a group given only its full <c>cluster.group</c> id: the cluster is the id prefix.
    /// An id without a usable separator is returned unchanged.
    /// </summary>
    public static string FormatGroup(string groupId)
    {
        ArgumentNullException.ThrowIfNull(groupId);
        // Only the first dot splits the id, so "a.b.c" gives cluster "a" and group "b.c".
        var separator = groupId.IndexOf('.');
        // A leading dot yields an empty cluster name, while a trailing dot leaves the id
        // unchanged.
        if (separator < 0 || separator == groupId.Length - 1)
        {
            return groupId;
        }

        return FormatGroup(groupId[..separator], groupId[(separator + 1)..]);
    }

    /// <summary>
    /// Names one LED: its group plus its <paramref name="oneBasedPosition"/> within the group.
    /// </summary>
    public static string FormatLed(string? clusterName, string? groupName, int oneBasedPosition)
    {
        // The position is inserted as given; callers supply the one-based value.
        return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.LedAddress_IndividualLed_Format, FormatGroup(clusterName, groupName), oneBasedPosition);
    }
}

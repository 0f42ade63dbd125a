using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SimOs.Core.Led.Profiles.Importing;

/// <summary>
/// One LED profile in a preview candidate list: the profile itself plus the metadata
/// the import dialog shows beside it.
/// </summary>
public sealed record SimHubShdeviceImportCandidate(
    LedProfile Profile,
    int ContainerCount,
    bool IsCompanionReady)
{
    /// <summary>The profile's name.</summary>
    public string Name => Profile.Name;
}

/// <summary>
/// The import dialog's preview of a SimHub .shdevice profile backup: every LED profile
/// of the device configuration with per-profile metadata, or the problem that keeps them
/// from being importable.
/// </summary>
public sealed record SimHubShdeviceImportPreview(
    string DeviceTypeName,
    IReadOnlyList<SimHubShdeviceImportCandidate> Candidates,
    SimHubShdeviceImportProblem Problem);

/// <summary>
/// The two calls the LED-profile import needs beyond <see cref="SimHubShdeviceLedProfileReader"/>:
/// <see cref="Preview"/> feeds the import dialog, <see cref="ResolveUniqueName"/>
/// feeds its name field.
/// </summary>
public static class SimHubShdeviceLedProfileImport
{
    /// <summary>The text in a profile name that marks it companion-ready.</summary>
    private const string CompanionReadyMarker = "Companion Ready";

    /// <summary>
    /// Reads <paramref name="json"/> through <see cref="SimHubShdeviceLedProfileReader.Read"/>
    /// and matches the device name against the calling app's wheels
    /// (<see cref="BundledLedProfileLoader.LedMapKeysFor"/>): a match yields a ready preview,
    /// anything else a typed problem. Every malformed-file failure point of the reader funnels
    /// into <see cref="SimHubShdeviceImportProblem.Unreadable"/>.
    /// </summary>
    /// <param name="ledMapKey">The calling app's own key (<see cref="LedProfile.LedMapKey"/>).</param>
    public static SimHubShdeviceImportPreview Preview(string json, string ledMapKey)
    {
        // The key is checked up front, so a blank key throws instead of being reported as an
        // unreadable file.
        ArgumentException.ThrowIfNullOrWhiteSpace(ledMapKey);

        SimHubShdeviceLedProfileReadResult read;
        try
        {
            read = SimHubShdeviceLedProfileReader.Read(json, ledMapKey);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // Reader failures become a typed problem, while other exception types still propagate.
            return new(string.Empty, [], SimHubShdeviceImportProblem.Unreadable);
        }
        // A file read without error but with no device name is still treated as unreadable.
        if (read.DeviceTypeName.Length == 0)
            return new(string.Empty, [], SimHubShdeviceImportProblem.Unreadable);

        // The comparison is ordinal and case-sensitive, so a key that differs only in case counts
        // as a wrong wheel.
        if (!BundledLedProfileLoader.LedMapKeysFor(read.DeviceTypeName)
                .Contains(ledMapKey, StringComparer.Ordinal))
            return new(read.DeviceTypeName, [], SimHubShdeviceImportProblem.WrongWheel);

        // TryAdd keeps the first summary for a duplicated profile id instead of throwing.
        var summariesById = new Dictionary<Guid, SimHubShdeviceProfileSummary>();
        foreach (var summary in read.ProfileSummaries)
            summariesById.TryAdd(summary.ProfileId, summary);
        var candidates = read.Profiles
            .Select(profile =>
            {
                // A profile with no matching summary shows 0 containers. Companion-ready is a
                // case-insensitive substring match on the name.
                return new SimHubShdeviceImportCandidate(
                    profile,
                    summariesById.TryGetValue(profile.Id, out var summary) ? summary.ContainerCount : 0,
                    profile.Name.Contains(CompanionReadyMarker, StringComparison.OrdinalIgnoreCase));
            })
            .ToArray();
        // A matching wheel with no profiles is reported separately from a wrong or unreadable
        // file.
        return candidates.Length == 0
            ? new(read.DeviceTypeName, [], SimHubShdeviceImportProblem.NoProfiles)
            : new(read.DeviceTypeName, candidates, SimHubShdeviceImportProblem.None);
    }

    /// <summary>
    /// Appends " (2)" — or the first free higher counter — to a name that collides with one
    /// already taken, matched OrdinalIgnoreCase.
    /// </summary>
    public static string ResolveUniqueName(string name, IEnumerable<string> takenNames)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(takenNames);

        // Duplicates in takenNames collapse here, and matching ignores case, so "Rain" collides
        // with "rain".
        var taken = new HashSet<string>(takenNames, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
            return name;
        // This ends once a free counter is found. Only a finite set of names is taken, so some
        // counter is always free. For example, with "A" and "A (2)" taken, the result is "A (3)".
        for (var counter = 2; ; counter++)
        {
            // Invariant culture keeps the digits stable whatever the current culture is.
            var candidate = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, counter);
            if (!taken.Contains(candidate))
                return candidate;
        }
    }
}

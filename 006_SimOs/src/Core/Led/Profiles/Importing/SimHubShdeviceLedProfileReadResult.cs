/*
 * Immutable records hold the outcome of reading a device profile: the converted LED profiles, plus
 * per-profile summaries and lists of source features that were mapped or dropped, each tagged with
 * profile name and surface.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Core.Led.Profiles.Importing;

public sealed record SimHubShdeviceLedProfileReadResult(
    string DeviceTypeName,
    IReadOnlyList<LedProfile> Profiles,
    IReadOnlyList<SimHubShdeviceProfileSummary> ProfileSummaries,
    IReadOnlyList<SimHubShdeviceMappedFeature> MappedFeatures,
    IReadOnlyList<SimHubShdeviceDroppedFeature> DroppedFeatures);

public sealed record SimHubShdeviceProfileSummary(
    Guid ProfileId,
    string Name,
    string Surface,
    int ContainerCount);

public sealed record SimHubShdeviceMappedFeature(
    string ProfileName,
    string Surface,
    string Feature,
    string Value);

/// <summary>
/// Same fields as a mapped feature, with an added Reason string for why the feature was not carried
/// over.
/// </summary>
public sealed record SimHubShdeviceDroppedFeature(
    string ProfileName,
    string Surface,
    string Feature,
    string Value,
    string Reason);

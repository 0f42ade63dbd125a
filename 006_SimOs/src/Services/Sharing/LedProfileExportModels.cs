/*
 * Immutable records holding the data for choosing which LED profile to export.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Services.Sharing;

public sealed record LedProfileExportCandidate(
    Guid ProfileId,
    string Name);

/// <summary>
/// Bundles the candidate profiles with a default profile id.
/// </summary>
public sealed record LedProfileExportRequest(
    string Title,
    string ProfileLabel,
    IReadOnlyList<LedProfileExportCandidate> Profiles,
    Guid DefaultProfileId);

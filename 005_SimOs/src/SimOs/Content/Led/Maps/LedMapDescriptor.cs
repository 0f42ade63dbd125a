using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Content.Led.Maps;

/// <summary>
/// An LED map's metadata - the identity and group layout a profile or saved profile resolves against.
/// Value semantics: two descriptors with the same id, version, key, and groups are equal.
/// </summary>
public sealed record LedMapDescriptor(Guid Id, int Version, string? Key, IReadOnlyDictionary<string, LedGroupDescriptor> Groups);

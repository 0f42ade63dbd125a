using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Content.Led.Maps;

/// <summary>A group within an LED map: its qualified name, LED count, and role, if any.</summary>
public sealed record LedGroupDescriptor(string QualifiedName, int LedCount, LedGroupRole? Role);

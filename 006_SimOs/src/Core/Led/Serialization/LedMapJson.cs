namespace SimOs.Core.Led.Serialization;

/// <summary>Stored form of a <see cref="LedMap"/>, keyed by the LED map key it is equipped to.</summary>
public sealed class LedMapJson
{
    public string? Id { get; init; }
    public int Version { get; init; } = 1;
    public string Key { get; init; } = "";
    public string? DisplayName { get; init; }
    public LedClusterJson[] Clusters { get; init; } = [];
}

public sealed class LedClusterJson
{
    public string? Id { get; init; }
    public string Name { get; init; } = "";
    public LedGroupJson[] Groups { get; init; } = [];
}

public sealed class LedGroupJson
{
    public string? Id { get; init; }
    public string Name { get; init; } = "";
    public int[] Indices { get; init; } = [];
    public string?[]? LedIds { get; init; }
    public LedPositionJson[]? Positions { get; init; }
    public string? Role { get; init; }
    public string? Direction { get; init; }
}

public sealed class LedPositionJson
{
    public double X { get; init; }
    public double Y { get; init; }
}

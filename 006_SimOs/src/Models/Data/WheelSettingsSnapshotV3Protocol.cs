// Stands in for the vNext (schema 3) wheel settings snapshot decoder: its payload layout is the
// wheel firmware's contract and is not in the repository, so no payload is decoded.
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Models.Data;

public static class WheelSettingsSnapshotV3Protocol
{
    /// <summary>Decodes a schema-3 snapshot payload; false for every payload here.</summary>
    public static bool TryParse(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out WheelSettingsSnapshotV3? parsed)
    {
        parsed = null;
        return false;
    }
}

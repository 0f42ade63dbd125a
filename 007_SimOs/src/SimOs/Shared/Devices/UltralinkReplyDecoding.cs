// Stands in for the decoders of the wheel's UltraLink configuration (0x96) and status (0x94)
// replies: their layouts are the wheel firmware's contract and are not in the repository, so no
// reply is decoded.
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

public static class UltralinkProtocol
{
    /// <summary>Decodes a configuration reply; false for every reply here.</summary>
    public static bool TryParseConfigResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out UltralinkConfig? config)
    {
        config = null;
        return false;
    }

    /// <summary>Decodes a status reply; false for every reply here.</summary>
    public static bool TryParseStatusResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out UltralinkStatus? status)
    {
        status = null;
        return false;
    }
}

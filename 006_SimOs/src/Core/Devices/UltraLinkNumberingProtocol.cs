using System.Diagnostics.CodeAnalysis;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices;

/// <summary>
/// The UltraLink numbering setting (get 0x9C, set 0x9D): allocation policy, slot count, then per
/// slot the enabled flag, the requested mode count and one pair base per requested mode.
/// </summary>
public static class UltraLinkNumberingProtocol
{
    public const byte GetCommand = 0x9C;
    public const byte SetCommand = 0x9D;

    public static byte[] BuildRequestPayload(UltraLinkNumbering numbering)
    {
        ArgumentNullException.ThrowIfNull(numbering);
        var payload = new List<byte> { numbering.AllocationPolicy, (byte)numbering.Slots.Count };
        foreach (var slot in numbering.Slots)
        {
            payload.Add(slot.Enabled ? (byte)1 : (byte)0);
            payload.Add(slot.RequestedModes);
            payload.AddRange(slot.PairBases.Take(slot.RequestedModes));
            payload.AddRange(Enumerable.Repeat((byte)0, Math.Max(0, slot.RequestedModes - slot.PairBases.Count)));
        }
        return [.. payload];
    }

    public static bool TryParse(ReadOnlySpan<byte> payload, [NotNullWhen(true)] out UltraLinkNumbering? numbering)
    {
        numbering = null;
        if (payload.Length < 2)
            return false;
        var slots = new List<UltraLinkNumberingSlot>(payload[1]);
        var position = 2;
        for (var i = 0; i < payload[1]; i++)
        {
            if (payload.Length < position + 2 || payload.Length < position + 2 + payload[position + 1])
                return false;
            var requested = payload[position + 1];
            slots.Add(new UltraLinkNumberingSlot(payload[position] != 0, requested,
                payload.Slice(position + 2, requested).ToArray()));
            position += 2 + requested;
        }
        numbering = new UltraLinkNumbering(payload[0], slots);
        return true;
    }
}

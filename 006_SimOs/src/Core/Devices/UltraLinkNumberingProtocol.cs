// The header of this setting stands in for the wheel firmware's: the order and width of the
// allocation-policy and slot-count bytes and of each slot's enabled flag and mode count are not in
// the repository. The commands (0x9C, 0x9D) and the twelve pair bases per slot are the callers'.
using System.Diagnostics.CodeAnalysis;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices;

/// <summary>
/// The UltraLink numbering setting (get 0x9C, set 0x9D): allocation policy, slot count, then per
/// slot the enabled flag, the requested mode count and twelve pair bases.
/// </summary>
public static class UltraLinkNumberingProtocol
{
    public const byte GetCommand = 0x9C;
    public const byte SetCommand = 0x9D;
    private const int PairBasesPerSlot = 12;

    public static byte[] BuildRequestPayload(UltraLinkNumbering numbering)
    {
        ArgumentNullException.ThrowIfNull(numbering);
        var payload = new List<byte> { numbering.AllocationPolicy, (byte)numbering.Slots.Count };
        foreach (var slot in numbering.Slots)
        {
            payload.Add(slot.Enabled ? (byte)1 : (byte)0);
            payload.Add(slot.RequestedModes);
            payload.AddRange(slot.PairBases.Take(PairBasesPerSlot));
            payload.AddRange(Enumerable.Repeat((byte)0, Math.Max(0, PairBasesPerSlot - slot.PairBases.Count)));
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
            if (payload.Length < position + 2 + PairBasesPerSlot)
                return false;
            slots.Add(new UltraLinkNumberingSlot(payload[position] != 0, payload[position + 1],
                payload.Slice(position + 2, PairBasesPerSlot).ToArray()));
            position += 2 + PairBasesPerSlot;
        }
        numbering = new UltraLinkNumbering(payload[0], slots);
        return true;
    }
}

namespace SimOs.Shared.Devices;

/// <summary>
/// The firmware's button numbering: allocation policy (1 = stable) and per-slot pair bases,
/// offsets from the main buttons.
/// </summary>
public sealed class UltraLinkNumbering
{
    public UltraLinkNumbering(byte allocationPolicy, IReadOnlyList<UltraLinkNumberingSlot> slots)
    {
        AllocationPolicy = allocationPolicy;
        Slots = slots;
    }

    public byte AllocationPolicy { get; }
    public IReadOnlyList<UltraLinkNumberingSlot> Slots { get; }

    public UltraLinkNumbering Clone() =>
        new(AllocationPolicy, [.. Slots.Select(slot => slot with { PairBases = [.. slot.PairBases] })]);
}

public sealed record UltraLinkNumberingSlot(
    bool Enabled,
    byte RequestedModes,
    IReadOnlyList<byte> PairBases);

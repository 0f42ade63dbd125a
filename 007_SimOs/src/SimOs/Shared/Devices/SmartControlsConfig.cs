namespace SimOs.Shared.Devices;

/// <summary>
/// Acceleration bit n is rotary source n; bite-mode mask n holds one bit per mode of push encoder n.
/// </summary>
public sealed record SmartControlsConfig(
    ushort AccelerationMask,
    bool LocalFeedbackEnabled,
    ushort[] BiteModeMasks)
{
    public static SmartControlsConfig Empty { get; } =
        new(0, false, new ushort[SmartControlsProtocol.PushEncoderSlots]);

    public bool HasBiteAssignment => BiteModeMasks.Any(mask => mask != 0);

    public bool IsAccelerationEnabled(int encoder) =>
        encoder >= 0 && encoder < 16 && (AccelerationMask & (1 << encoder)) != 0;

    public bool IsBiteModeEnabled(int slot, int mode) =>
        slot >= 0 && slot < BiteModeMasks.Length && mode >= 0 && mode < 16
        && (BiteModeMasks[slot] & (1 << mode)) != 0;

    public SmartControlsConfig WithAcceleration(int encoder, bool enabled) =>
        this with { AccelerationMask = SetBit(AccelerationMask, encoder, enabled) };

    public SmartControlsConfig WithLocalFeedback(bool enabled) =>
        this with { LocalFeedbackEnabled = enabled };

    public SmartControlsConfig WithBiteMode(int slot, int mode, bool enabled)
    {
        var masks = (ushort[])BiteModeMasks.Clone();
        masks[slot] = SetBit(masks[slot], mode, enabled);
        return this with { BiteModeMasks = masks };
    }

    private static ushort SetBit(ushort mask, int bit, bool on) =>
        (ushort)(on ? mask | (1 << bit) : mask & ~(1 << bit));
}

public sealed record SmartControlsCapabilities(
    byte PushEncoderCount,
    byte ThumbEncoderCount,
    byte FunkySwitchCount,
    bool SupportsClutchModes,
    bool HasLeds)
{
    /// <summary>Rotary sources present on this device: push 0-4, thumb from 5, funky from 11.</summary>
    public ushort AllowedAccelerationMask => (ushort)(
        Bits(PushEncoderCount, SmartControlsProtocol.PushEncoderSlots, 0)
        | Bits(ThumbEncoderCount, SmartControlsProtocol.ThumbEncoderSlots, SmartControlsProtocol.ThumbEncoderRotaryBase)
        | Bits(FunkySwitchCount, SmartControlsProtocol.FunkySwitchSlots, SmartControlsProtocol.FunkySwitchRotaryBase));

    private static int Bits(int count, int slots, int rotaryBase) =>
        ((1 << Math.Min(count, slots)) - 1) << rotaryBase;
}

public sealed record SmartControlsSnapshot(
    SmartControlsCapabilities Capabilities,
    SmartControlsConfig Config);

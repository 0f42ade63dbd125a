/*
 * Assigns HID button numbers to Ultralink encoder modes and maps pressed buttons back to an
 * encoder and turn direction. The compact allocator gives each mode two consecutive buttons after
 * the main buttons, walking enabled encoders in index order until the budget or the 128-button
 * limit runs out. GetPairBaseButton rebuilds that allocation from config and status on each call
 * and may take a firmware pair base instead. TryFindHeldAdjust uses it to turn pressed buttons
 * into an encoder and a direction.
 */
using SimOs.Shared.Devices;

namespace SimOs.Core.Dashboard.Data;

public readonly record struct UltraLinkCompactSlot(bool Enabled, int RequestedModes);

public static class UltraLinkCompactAllocator
{
    public const int MaxSlots = 5;
    public const int MaxModes = 12;
    public const int DefaultModes = 8;

    private const int ButtonsPerMode = 2;
    private const int HidButtonLimit = 128;

    public static int[][] Allocate(int mainButtonCount, int buttonBudget, IReadOnlyList<UltraLinkCompactSlot> slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        // Every slot gets a MaxModes-long row of zeros, including disabled slots and slots past
        // MaxSlots, so callers can index any encoder and any mode below MaxModes; zero means no
        // pair.
        var result = new int[slots.Count][];
        for (var encoder = 0; encoder < slots.Count; encoder++)
        {
            result[encoder] = new int[MaxModes];
        }

        // A main button count outside 0 to 127 leaves no room above it, so every row stays zero.
        if (mainButtonCount is < 0 or >= HidButtonLimit)
        {
            return result;
        }

        // The budget is capped so that allocated buttons never go past button 128. For example,
        // 100 main buttons with a budget of 40 leaves only 28 buttons, which is 14 modes.
        var budget = Math.Min(buttonBudget, HidButtonLimit - mainButtonCount);
        var used = 0;
        // Only the first MaxSlots encoders receive modes; rows for later encoders stay zero.
        var encodersWithModes = Math.Min(slots.Count, MaxSlots);
        for (var encoder = 0; encoder < encodersWithModes; encoder++)
        {
            if (!slots[encoder].Enabled)
            {
                continue;
            }

            // This counts the whole pairs left after earlier encoders, so an odd leftover button
            // is never used: a remaining budget of 5 yields 2 modes.
            var availableModes = (budget - used) / ButtonsPerMode;
            if (availableModes <= 0)
            {
                continue;
            }

            // A request of zero or less takes DefaultModes, and a larger request is capped at
            // MaxModes before the remaining budget limits it.
            var requestedModes = slots[encoder].RequestedModes;
            var modes = Math.Min(
                requestedModes <= 0 ? DefaultModes : Math.Min(requestedModes, MaxModes),
                availableModes);
            for (var mode = 0; mode < modes; mode++)
            {
                // Button numbers are 1-based and each pair is base and base+1. With 10 main
                // buttons and nothing used yet, mode 0 gets base 11 and mode 1 gets base 13.
                result[encoder][mode] = mainButtonCount + used + 1 + (mode * ButtonsPerMode);
            }

            // The next encoder starts after these buttons. If the first encoder took 8 modes over
            // 10 main buttons, the next one starts at base 27.
            used += modes * ButtonsPerMode;
        }

        return result;
    }
}

/// <summary>
/// Maps Ultralink encoder modes to HID button pairs. Enabled encoders own slots in
/// ascending order; `0` means no exposed pair in that mode.
/// </summary>
public static class UltraLinkButtonPairs
{
    private const int ButtonsPerMode = 2;
    private const byte StablePolicy = 1;

    /// <summary>
    /// Resolves the pair base button through the compact allocator. A firmware numbering
    /// with the stable policy, when supplied, overrides it with its own nonzero pair base.
    /// </summary>
    public static int GetPairBaseButton(
        UltralinkConfig? config, UltralinkStatus? status,
        UltraLinkNumbering? numbering, int encoderIndex, int modeIndex)
    {
        // The compact number is always computed first. When it is zero (encoder out of range,
        // disabled, modeless or out of budget), zero is returned even if a stable numbering is
        // supplied.
        var expected = GetCompactPairBaseButton(config, status, encoderIndex, modeIndex);
        if (expected <= 0 ||
            numbering is not { AllocationPolicy: StablePolicy } ||
            (uint)encoderIndex >= (uint)numbering.Slots.Count)
        {
            return expected;
        }

        var slot = numbering.Slots[encoderIndex];
        // A missing mode entry or a zero firmware base falls back to the compact number. A nonzero
        // base is offset by the main button count, so 10 main buttons and firmware base 3 give
        // button 13. A positive compact result implies config is non-null.
        var encoderBase = (uint)modeIndex < (uint)slot.PairBases.Count ? slot.PairBases[modeIndex] : (byte)0;
        return encoderBase > 0 ? config!.MainButtonCount + encoderBase : expected;
    }

    private static int GetCompactPairBaseButton(
        UltralinkConfig? config, UltralinkStatus? status, int encoderIndex, int modeIndex)
    {
        if (config is null || status?.Encoders is not { } encoders ||
            (uint)encoderIndex >= (uint)encoders.Count)
        {
            return 0;
        }

        // The allocation is rebuilt from every encoder's status on each call, so an encoder's pair
        // base depends on the enabled state and mode counts of all encoders before it.
        var slots = new UltraLinkCompactSlot[encoders.Count];
        for (var encoder = 0; encoder < encoders.Count; encoder++)
        {
            slots[encoder] = new UltraLinkCompactSlot(
                IsEnabled(config, encoder) && encoders[encoder].ModeCount > 0,
                encoders[encoder].ModeCount);
        }

        var allocation = UltraLinkCompactAllocator.Allocate(
            config.MainButtonCount, config.ButtonBudget, slots);
        var pairBases = allocation[encoderIndex];
        return (uint)modeIndex < (uint)pairBases.Length ? pairBases[modeIndex] : 0;
    }

    /// <summary>
    /// Finds the first enabled encoder whose current mode's button pair has a pressed
    /// button, and the turn direction that button stands for.
    /// </summary>
    /// <param name="clockwiseIsUpperButton">
    /// When true, the upper button of a pair turns clockwise; otherwise the base button does.
    /// </param>
    public static bool TryFindHeldAdjust(
        UltralinkConfig? config, UltralinkStatus? status, UltraLinkNumbering? numbering,
        IReadOnlySet<int> pressedButtons,
        out int encoderIndex, out int direction,
        bool clockwiseIsUpperButton = false)
    {
        // By default, pressing the base button reports +1 and the upper button reports -1;
        // clockwiseIsUpperButton flips both signs.
        var clockwiseSign = clockwiseIsUpperButton ? -1 : 1;
        encoderIndex = -1;
        direction = 0;
        if (config is null || status?.Encoders is not { } encoders || pressedButtons.Count == 0)
        {
            return false;
        }

        // Encoders are scanned in index order and the first hit wins; within an encoder, the base
        // button is checked before base+1.
        for (var encoder = 0; encoder < encoders.Count; encoder++)
        {
            if (!IsEnabled(config, encoder) ||
                !UltraLinkModeTracker.TryGetModeIndex(encoders[encoder], out var mode))
            {
                continue;
            }

            var pairBase = GetPairBaseButton(config, status, numbering, encoder, mode);
            if (pairBase <= 0)
            {
                continue;
            }

            if (pressedButtons.Contains(pairBase))
            {
                encoderIndex = encoder;
                direction = clockwiseSign;
                return true;
            }

            if (pressedButtons.Contains(pairBase + 1))
            {
                encoderIndex = encoder;
                direction = -clockwiseSign;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Encoder i is enabled only when it is below PhysicalEncoderCount and bit i of EnabledMask is
    /// set; mask 0b101 enables encoders 0 and 2.
    /// </summary>
    private static bool IsEnabled(UltralinkConfig config, int encoderIndex) =>
        encoderIndex < config.PhysicalEncoderCount &&
        (config.EnabledMask & (1 << encoderIndex)) != 0;
}

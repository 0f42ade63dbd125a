/*
 * Maps button numbers to wheel buttons or to encoder turn directions. Numbers 1..MainButtonCount
 * are wheel buttons. Above them, the constructor gives each allocated encoder mode two consecutive
 * numbers, drawing on a shared button budget in slot order, so early slots can use up the budget
 * and starve later ones. Resolve looks a number up in that table and can swap the turn direction.
 */
namespace SimOs.Shared.Devices;

public sealed class UltralinkButtonMap
{
    private readonly Dictionary<int, UltralinkButtonAssignment> _assignments = new();

    public UltralinkButtonMap(
        UltralinkConfig config,
        IReadOnlyList<int> modeCounts)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(modeCounts);

        MainButtonCount = config.MainButtonCount;
        // A config that is not merged gets a budget of zero, so no encoder buttons are assigned
        // and every enabled slot is starved.
        var budget = config.Merged ? config.ButtonBudget : 0;
        // The number of usable slots is the smallest of five, the physical encoder count and the
        // slot count.
        var slotCount = Math.Min(
            SmartControlsProtocol.PushEncoderSlots,
            Math.Min((int)config.PhysicalEncoderCount, (int)config.SlotCount));
        var slots = new List<UltralinkButtonSlot>(SmartControlsProtocol.PushEncoderSlots);
        var next = MainButtonCount + 1;
        for (var slot = 0; slot < SmartControlsProtocol.PushEncoderSlots; slot++)
        {
            var enabled = slot < slotCount &&
                (config.EnabledMask & (1 << slot)) != 0;
            var requested = enabled && slot < modeCounts.Count
                ? Math.Clamp(modeCounts[slot], 0, SmartControlsProtocol.MaxModesPerEncoder)
                : 0;
            // Each mode costs two buttons, so budget/2 caps the modes. Example: with a budget of
            // 10, slot 0 asks for 4 and gets 4, leaving 2; slot 1 asks for 3 and gets 1.
            var allocated = Math.Min(requested, budget / 2);
            slots.Add(new UltralinkButtonSlot(
                slot,
                enabled,
                requested,
                allocated));

            for (var mode = 0; mode < allocated; mode++)
            {
                // With 20 main buttons, slot 0 mode 0 gets 21 for right and 22 for left, and mode
                // 1 gets 23 and 24.
                _assignments.Add(next++, UltralinkButtonAssignment.Encoder(
                    slot,
                    mode,
                    isTurnRight: true));
                _assignments.Add(next++, UltralinkButtonAssignment.Encoder(
                    slot,
                    mode,
                    isTurnRight: false));
            }

            budget -= allocated * 2;
        }

        Slots = Array.AsReadOnly(slots.ToArray());
    }

    public int MainButtonCount { get; }
    public bool ClockwiseIsUpperButton { get; init; }
    public IReadOnlyList<UltralinkButtonSlot> Slots { get; }

    public UltralinkButtonAssignment Resolve(int buttonIndex)
    {
        // Zero and negative numbers fall through to the lookup and come back Unassigned.
        if (buttonIndex > 0 && buttonIndex <= MainButtonCount)
        {
            return UltralinkButtonAssignment.Wheel();
        }

        if (!_assignments.TryGetValue(buttonIndex, out var assignment))
        {
            return UltralinkButtonAssignment.Unassigned();
        }

        // Stored pairs put the right turn on the lower number, and this flag swaps that for every
        // encoder button.
        return ClockwiseIsUpperButton
            ? assignment with { IsTurnRight = !assignment.IsTurnRight }
            : assignment;
    }
}

public sealed class UltralinkButtonSlot
{
    internal UltralinkButtonSlot(
        int slotIndex,
        bool isEnabled,
        int requestedModeCount,
        int allocatedModeCount)
    {
        SlotIndex = slotIndex;
        IsEnabled = isEnabled;
        RequestedModeCount = requestedModeCount;
        AllocatedModeCount = allocatedModeCount;
    }

    public int SlotIndex { get; }
    public bool IsEnabled { get; }
    public int RequestedModeCount { get; }
    public int AllocatedModeCount { get; }
    /// <summary>
    /// True when a slot is enabled but got no modes, because the budget ran out, zero modes were
    /// requested or modeCounts had no entry for it.
    /// </summary>
    public bool IsStarved => IsEnabled && AllocatedModeCount == 0;
}

public readonly record struct UltralinkButtonAssignment(
    bool IsWheelButton,
    int EncoderSlot,
    int ModeIndex,
    bool IsTurnRight)
{
    /// <summary>
    /// Relies on Wheel and Unassigned using slot -1.
    /// </summary>
    public bool IsEncoderButton => EncoderSlot >= 0;

    public static UltralinkButtonAssignment Wheel()
    {
        return new UltralinkButtonAssignment(true, -1, -1, false);
    }

    public static UltralinkButtonAssignment Encoder(
        int encoderSlot,
        int modeIndex,
        bool isTurnRight)
    {
        return new UltralinkButtonAssignment(
            false,
            encoderSlot,
            modeIndex,
            isTurnRight);
    }

    public static UltralinkButtonAssignment Unassigned()
    {
        return new UltralinkButtonAssignment(false, -1, -1, false);
    }
}

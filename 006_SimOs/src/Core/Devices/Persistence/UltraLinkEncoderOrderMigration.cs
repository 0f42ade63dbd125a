/*
 * Remaps per-ring data from physical slot order to the device's label order. GetSlotMoves builds a
 * slot-to-target table from the wheel and yields null when nothing moves. MigrateAsync applies
 * that table in one persistence update, where MoveSettings rewrites mode names, lighting
 * appearances, the inverted-ring mask and desktop input label keys. It then hands the same table
 * to the mode-name store, and the UltraLinkSlotsInLabelOrder flag stops the settings step from
 * repeating.
 */
using SimOs.Models;

namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// Converts migration-3 UltraLink rows from stable physical slots to stable label-top rows.
/// </summary>
public static class UltraLinkEncoderOrderMigration
{
    /// <summary>
    /// Desktop sources from 76 upward form five consecutive blocks of 24, one block per ring slot.
    /// </summary>
    private const int FirstUltraLinkSource = 76;
    private const int SourcesPerSlot = 24;

    /// <summary>
    /// Use the device's current Settings V2 label-top permutation as the exact move transaction.
    /// </summary>
    public static IReadOnlyList<int>? GetSlotMoves(Wheel wheel)
    {
        IReadOnlyList<int> display = wheel.EncoderDisplayOrder;
        if (display is null || display.Count <= 0)
        {
            return null;
        }

        // Entry i is the zero-based target of slot i, taken from the one-based display number;
        // display numbers 2,1,3 give [1,0,2], so rows 0 and 1 swap and row 2 stays.
        int[] toSlot = Enumerable.Range(0, display.Count)
            .Select(slot => wheel.EncoderDisplayNumber(slot) - 1)
            .ToArray();
        // An identity table such as [0,1,2] returns null, which makes MigrateAsync skip all work.
        return toSlot.Select((target, slot) => target == slot).All(same => same) ? null : toSlot;
    }

    /// <summary>
    /// Move the local layout and device-scoped semantic rows as one post-connect transaction.
    /// Returns the newly persisted missing layout, if this caller won the create race.
    /// </summary>
    public static async Task<DeviceSettings?> MigrateAsync(IDevicePersistence persistence,
        UltraLinkModeNameStore? modeNameStore, Guid deviceId, string? serial, Wheel wheel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(persistence);
        IReadOnlyList<int>? moves = GetSlotMoves(wheel);
        if (moves is null)
        {
            return null;
        }

        DeviceSettings? moved = null;
        DeviceSettings? settings = await persistence.LoadDeviceSettingsAsync(deviceId, cancellationToken)
            .ConfigureAwait(false);
        // The flag is checked here to avoid the write and again inside MoveSettings, so the
        // callback leaves already converted settings unchanged.
        if (settings is null || !settings.UltraLinkSlotsInLabelOrder)
        {
            moved = await persistence.UpdateDeviceSettingsAsync(deviceId, item =>
                MoveSettings(item, moves), cancellationToken).ConfigureAwait(false);
        }

        // The store step runs even when the settings were already converted, but only when the
        // serial normalizes to a non-null key.
        string? normalized = UltraLinkModeNameFile.NormalizeSerial(serial);
        if (modeNameStore is not null && normalized is not null)
        {
            await modeNameStore.MoveToLabelOrderAsync(normalized, moves, cancellationToken)
                .ConfigureAwait(false);
        }

        return moved;
    }

    private static void MoveSettings(DeviceSettings settings, IReadOnlyList<int> moves)
    {
        if (settings.UltraLinkSlotsInLabelOrder)
        {
            return;
        }

        // Row names are moved here only when they are not shared.
        if (!settings.UltraLinkModeNamesShared)
        {
            settings.UltraLinkModeNames = MoveRows(settings.UltraLinkModeNames, moves);
        }

        UltraLinkLightingSettings? lighting = settings.UltraLinkLighting;
        if (lighting?.Appearances is { Count: > 0 })
        {
            // Each appearance gets its new ring index, the list is re-sorted by ring then mode
            // position, and AppearanceRevision is bumped to mark the change.
            lighting.Appearances = lighting.Appearances
                .Select(appearance => appearance with { EncoderIndex = Move(appearance.EncoderIndex, moves) })
                .OrderBy(appearance => appearance.EncoderIndex)
                .ThenBy(appearance => appearance.ModePosition)
                .ToList();
            lighting.AppearanceRevision++;
        }

        // With moves [1,0], a mask of 0b01 becomes 0b10; slots outside the table keep their bit.
        if (settings.UltraLinkInvertedMask is byte mask)
        {
            settings.UltraLinkInvertedMask = MoveBits(mask, moves);
        }

        // A null dictionary becomes empty; ToDictionary throws if two keys end up equal, so
        // distinct slots must map to distinct targets.
        settings.DesktopInputLabels = settings.DesktopInputLabels?
            .ToDictionary(pair => MoveDesktopSource(pair.Key, moves), pair => pair.Value)
            ?? new Dictionary<int, string>();
        settings.UltraLinkSlotsInLabelOrder = true;
    }

    internal static List<List<string>> MoveRows(IReadOnlyList<IReadOnlyList<string>>? rows,
        IReadOnlyList<int> moves)
    {
        List<List<string>> shaped = UltraLinkModeNameFile.Shape(rows);
        // The copy sizes the list for indexed assignment; with moves [1,0], row 0 lands at 1, row
        // 1 at 0 and rows 2..4 stay.
        var moved = new List<List<string>>(shaped);
        for (int slot = 0; slot < shaped.Count; slot++)
        {
            moved[Move(slot, moves)] = shaped[slot];
        }

        return moved;
    }

    private static int Move(int slot, IReadOnlyList<int> moves)
    {
        // Slots outside the table, negative ones included, keep their own index.
        return slot >= 0 && slot < moves.Count ? moves[slot] : slot;
    }

    private static byte MoveBits(byte mask, IReadOnlyList<int> moves)
    {
        int moved = 0;
        for (int slot = 0; slot < 8; slot++)
        {
            if ((mask & (1 << slot)) != 0)
            {
                moved |= 1 << Move(slot, moves);
            }
        }

        return (byte)moved;
    }

    private static int MoveDesktopSource(int source, IReadOnlyList<int> moves)
    {
        // The span ends at 76 + 5 * 24 = 196, so only sources 76..195 are remapped.
        const int spanSize = FirstUltraLinkSource + 5 * SourcesPerSlot;
        if (source < FirstUltraLinkSource || source >= spanSize)
        {
            return source;
        }

        // Source 101 gives offset 25, slot 1 and position 1; with moves[1] = 0 the result is 76 +
        // 0 + 1 = 77.
        int offset = source - FirstUltraLinkSource;
        return FirstUltraLinkSource + Move(offset / SourcesPerSlot, moves) * SourcesPerSlot +
            offset % SourcesPerSlot;
    }
}

/*
 * Checks a desktop configuration and reports the first problem found, with the binding slot where
 * it occurred or -1 for config-wide problems. Format checks on the funky index and each binding
 * run first. Only when an inventory is given are the mouse funky switch and every bound source
 * checked against the hardware.
 */
using System;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.DesktopInput;

public readonly record struct DesktopConfigCheck(DesktopConfigProblem Problem, int Slot)
{
    public bool IsValid => Problem == DesktopConfigProblem.None;
    public static DesktopConfigCheck Valid { get; } = new(DesktopConfigProblem.None, -1);
}

/// <summary>
/// Checks independently here, because a saved file may not have passed through the editor.
/// With an inventory, it also checks whether every source is supported by the attached outfit.
/// </summary>
public static class DesktopConfigValidator
{
    private const int NoSlot = -1;

    public static DesktopConfigCheck Check(DesktopConfig config, DesktopInputInventory? inventory)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Indexes 0-2 pass; any higher value fails before the bindings are examined.
        if (config.FunkyIndex >= 3)
            return new DesktopConfigCheck(DesktopConfigProblem.FunkyIndexOutOfRange, NoSlot);

        // The sources flags persist across bindings to catch a source bound twice; the keys flags
        // are cleared for each binding, since a key may repeat across bindings but not within one.
        var sources = new bool[196];
        var keys = new bool[224];
        for (int i = 0; i < config.Bindings.Count; i++)
        {
            var problem = CheckBinding(config.Bindings[i], sources, keys);
            if (problem != DesktopConfigProblem.None)
                return new DesktopConfigCheck(problem, i);
        }

        if (inventory is null)
            return DesktopConfigCheck.Valid;
        // Mouse control needs the selected funky switch to exist on the hardware: with two
        // switches, index 2 fails.
        if (config.MouseEnabled && config.FunkyIndex >= inventory.FunkySwitchCount)
            return new DesktopConfigCheck(DesktopConfigProblem.MouseFunkyMissing, NoSlot);
        for (int i = 0; i < config.Bindings.Count; i++)
        {
            var binding = config.Bindings[i];
            if (!binding.IsEmpty && !inventory.IsAvailable(binding.Source))
                return new DesktopConfigCheck(DesktopConfigProblem.SourceUnavailable, i);
        }

        return DesktopConfigCheck.Valid;
    }

    private static DesktopConfigProblem CheckBinding(DesktopBinding binding, bool[] sources, bool[] keys)
    {
        if (binding.IsEmpty)
        {
            // An empty slot must be entirely zeroed, modifiers and keys alike.
            if (binding.Modifiers != 0)
                return DesktopConfigProblem.UnboundSlotNotClear;
            foreach (byte usage in binding.Keys)
                if (usage != 0)
                    return DesktopConfigProblem.UnboundSlotNotClear;
            return DesktopConfigProblem.None;
        }

        if (binding.Source >= 196)
            return DesktopConfigProblem.SourceOutOfRange;
        if (sources[binding.Source])
            return DesktopConfigProblem.DuplicateSource;
        sources[binding.Source] = true;

        Array.Clear(keys);
        bool sends = binding.Modifiers != 0;
        foreach (byte usage in binding.Keys)
        {
            if (usage == 0)
                continue;
            // Zero marks an unused key field and is skipped; other usages must lie in 4-223, so
            // 1-3 and 224 or above are rejected.
            if (usage < 4 || usage >= 224)
                return DesktopConfigProblem.KeyUsageOutOfRange;
            if (keys[usage])
                return DesktopConfigProblem.DuplicateKeyUsage;
            keys[usage] = true;
            sends = true;
        }

        // A binding with only modifiers is valid; one with neither modifiers nor keys fails with
        // NoKeys.
        return sends ? DesktopConfigProblem.None : DesktopConfigProblem.NoKeys;
    }
}

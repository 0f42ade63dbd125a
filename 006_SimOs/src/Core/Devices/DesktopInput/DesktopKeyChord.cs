using System;
using System.Collections.Generic;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.DesktopInput;

/// <summary>
/// Incrementally accumulates a physical key chord while the user edits one slot.
/// Modifier keys are OR'd into the eight-bit modifier byte; ordinary keys are stored in
/// Keys[0..5] in the order captured. Zero means "no key in this field".
/// </summary>
public sealed class DesktopKeyChord
{
    private readonly List<byte> _usages = new();

    public byte Modifiers { get; private set; }
    public IReadOnlyList<byte> Usages => _usages;
    public bool IsEmpty => Modifiers == 0 && _usages.Count == 0;

    public static DesktopKeyChord FromBinding(DesktopBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var chord = new DesktopKeyChord { Modifiers = binding.Modifiers };
        foreach (byte usage in binding.Keys)
        {
            // Drops zeros and duplicates and keeps at most six usages, matching what Add would
            // allow.
            if (usage != 0 && !chord._usages.Contains(usage)
                && chord._usages.Count < DesktopKeyUsages.MaxKeyUsages)
                chord._usages.Add(usage);
        }
        return chord;
    }

    public DesktopKeyChordResult Add(System.Windows.Input.Key key)
    {
        if (DesktopKeyUsages.TryGetModifierBit(key, out byte modifierBit))
        {
            // Modifiers are a bit set, so pressing one twice has no further effect and never fills
            // the chord.
            Modifiers |= modifierBit;
            return DesktopKeyChordResult.Added;
        }
        if (!DesktopKeyUsages.TryGetUsage(key, out byte usage))
            return DesktopKeyChordResult.Unsupported;
        if (_usages.Contains(usage))
            return DesktopKeyChordResult.AlreadyPresent;
        // Duplicates are reported before fullness, so re-pressing a held key on a full chord gives
        // AlreadyPresent.
        if (_usages.Count >= DesktopKeyUsages.MaxKeyUsages)
            return DesktopKeyChordResult.Full;
        _usages.Add(usage);
        return DesktopKeyChordResult.Added;
    }

    public void Clear()
    {
        Modifiers = 0;
        _usages.Clear();
    }

    public DesktopBinding ToBinding(byte source) => new(source, Modifiers, _usages);
}

/*
 * Holds an editable copy of a desktop configuration as 64 fixed binding slots plus the keyboard,
 * mouse and funky-switch settings. Reset loads everything from a saved config. Add, Replace and
 * Remove edit slots and report the outcome as a DesktopDraftEdit instead of throwing, and ToConfig
 * builds a new config from the current values. HasChanges and RestartsWheel compare against Saved,
 * which changes only through the constructor and Reset, so they keep measuring against that config
 * until Reset is called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.DesktopInput;

/// <summary>
/// Editable copy of the saved desktop configuration.
/// It knows nothing about WPF.
/// </summary>
public sealed class DesktopConfigDraft
{
    /// <summary>
    /// Source values stay unique among non-empty slots; Add and Replace enforce this before
    /// writing.
    /// </summary>
    private readonly DesktopBinding[] _slots = new DesktopBinding[64];

    public DesktopConfigDraft(DesktopConfig saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        Reset(saved);
    }

    public DesktopConfig Saved { get; private set; } = DesktopConfig.Empty;
    public bool KeyboardEnabled { get; set; }
    public bool MouseEnabled { get; set; }
    public byte FunkyIndex { get; set; }

    /// <summary>Non-empty bindings, in slot order.</summary>
    public IReadOnlyList<DesktopBinding> Bindings =>
        [.. _slots.Where(binding => !binding.IsEmpty)];

    public int BindingCount => _slots.Count(binding => !binding.IsEmpty);

    /// <summary>True when the values differ from the last successfully saved configuration.</summary>
    public bool HasChanges => !SameSettings(ToConfig(), Saved);

    /// <summary>
    /// True when the keyboard or mouse enable bit differs from the saved configuration.
    /// </summary>
    public bool RestartsWheel => KeyboardEnabled != Saved.KeyboardEnabled
        || MouseEnabled != Saved.MouseEnabled;

    public DesktopDraftEdit Add(DesktopBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.IsEmpty)
            return DesktopDraftEdit.EmptyBinding;
        if (IndexOf(binding.Source) >= 0)
            return DesktopDraftEdit.SourceInUse;

        // The first empty slot is taken, so a position freed by Remove is reused by the next Add.
        int free = Array.FindIndex(_slots, slot => slot.IsEmpty);
        if (free < 0)
            return DesktopDraftEdit.Full;

        _slots[free] = binding;
        return DesktopDraftEdit.Applied;
    }

    public DesktopDraftEdit Replace(byte source, DesktopBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.IsEmpty)
            return DesktopDraftEdit.EmptyBinding;

        int index = IndexOf(source);
        if (index < 0)
            return DesktopDraftEdit.NotFound;
        int conflict = IndexOf(binding.Source);
        // A binding may keep its own source or move to one no other slot uses. Example: replacing
        // source 5 with a binding for source 9 fails with SourceInUse when another slot already
        // holds 9.
        if (conflict >= 0 && conflict != index)
            return DesktopDraftEdit.SourceInUse;

        _slots[index] = binding;
        return DesktopDraftEdit.Applied;
    }

    public DesktopDraftEdit Remove(byte source)
    {
        int index = IndexOf(source);
        if (index < 0)
            return DesktopDraftEdit.NotFound;

        // The slot is cleared rather than compacted, so the other bindings keep their positions.
        _slots[index] = DesktopBinding.Empty;
        return DesktopDraftEdit.Applied;
    }

    /// <summary>Discard every change made since the draft was created or last saved.</summary>
    public void Revert() => Reset(Saved);

    /// <summary>Reinitialize this instance from a saved configuration.</summary>
    public void Reset(DesktopConfig saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        Saved = saved;
        KeyboardEnabled = saved.KeyboardEnabled;
        MouseEnabled = saved.MouseEnabled;
        FunkyIndex = saved.FunkyIndex;
        // Reads the first 64 entries of saved.Bindings, so the saved config must supply at least
        // that many.
        for (int i = 0; i < _slots.Length; i++)
            _slots[i] = saved.Bindings[i];
    }

    /// <summary>
    /// MouseStationaryOnly is not editable in the draft and is carried over from Saved.
    /// </summary>
    public DesktopConfig ToConfig() => new(
        KeyboardEnabled,
        MouseEnabled,
        Saved.MouseStationaryOnly,
        FunkyIndex,
        _slots);

    /// <summary>
    /// Backs HasChanges: the four flags must match first, then the bound entries are compared by
    /// source, modifiers and key sequence.
    /// </summary>
    private static bool SameSettings(DesktopConfig left, DesktopConfig right)
    {
        if (left.KeyboardEnabled != right.KeyboardEnabled
            || left.MouseEnabled != right.MouseEnabled
            || left.MouseStationaryOnly != right.MouseStationaryOnly
            || left.FunkyIndex != right.FunkyIndex)
            return false;

        // Empty slots are dropped and the rest sorted by source, so slot positions are ignored:
        // the same two bindings in swapped slots count as unchanged.
        var a = BoundBySource(left);
        var b = BoundBySource(right);
        if (a.Count != b.Count)
            return false;

        for (int i = 0; i < a.Count; i++)
        {
            var l = a[i];
            var r = b[i];
            if (l.Source != r.Source || l.Modifiers != r.Modifiers
                || !l.Keys.SequenceEqual(r.Keys))
                return false;
        }
        return true;
    }

    private static List<DesktopBinding> BoundBySource(DesktopConfig config) =>
        config.Bindings.Where(binding => !binding.IsEmpty).OrderBy(binding => binding.Source).ToList();

    private int IndexOf(byte source)
    {
        // Source 255 never matches a slot, so Replace and Remove report NotFound for it and Add
        // never treats it as in use.
        if (source == 255)
            return -1;
        return Array.FindIndex(_slots, slot => slot.Source == source);
    }
}

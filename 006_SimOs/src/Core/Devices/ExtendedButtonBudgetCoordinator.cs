/*
 * Keeps, per adapter id, each level's pending view of the ultralink slots and the front button
 * modes, and builds the view the firmware currently holds. ExtendedButtonBudgetCheck.For joins an
 * adapter's budget and front button count with such a view and passes the request to
 * ExtendedButtonBudget.Evaluate. AppliedUltraLink reads the firmware numbering first, then the
 * wheel settings snapshot, then the per-encoder status, and passes every slot through WithLink.
 * The publish methods update the shared dictionaries under one lock, return early when nothing
 * changed, and raise Changed only after the lock is released.
 */
using System.Globalization;
using System.Linq;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Models.Data;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices;

/// <summary>The ultralink slots as one level sees them.</summary>
public sealed record ExtendedButtonBudgetUltraLink(
    bool Stable,
    IReadOnlyList<ExtendedButtonBudgetSlot> Slots)
{
    /// <summary>True when both views hold the same slots, compared field by field.</summary>
    public bool Matches(ExtendedButtonBudgetUltraLink? other) =>
        other is not null
        && other.Stable == Stable
        && other.Slots.Count == Slots.Count
        && Slots.Zip(other.Slots).All(pair =>
            pair.First.EncoderIndex == pair.Second.EncoderIndex
            && pair.First.Enabled == pair.Second.Enabled
            && pair.First.RequestedModes == pair.Second.RequestedModes
            && pair.First.LinksButtons == pair.Second.LinksButtons
            && pair.First.LinkA == pair.Second.LinkA
            && pair.First.LinkB == pair.Second.LinkB
            && pair.First.PairBases.SequenceEqual(pair.Second.PairBases));
}

/// <summary>What a level reports for one decision.</summary>
public sealed record ExtendedButtonBudgetCheck(
    ExtendedButtonBudgetRequest Request,
    ExtendedButtonBudgetVerdict Verdict)
{
    /// <summary>No budget or no front button settings means nothing to report.</summary>
    public static ExtendedButtonBudgetCheck? For(
        SimOsUsbDeviceAdapter adapter,
        ExtendedButtonBudgetUltraLink ultraLink,
        IReadOnlyList<ButtonMode> frontModes)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(ultraLink);
        var budget = adapter.UltralinkConfig;
        var settings = adapter.ButtonModeSettings;
        // A missing config, a budget of zero or less, or missing button mode settings yields null
        // instead of a check, so a budget of 0 produces nothing to report.
        if (budget is null || budget.ButtonBudget <= 0 || settings is null)
        {
            return null;
        }

        // The front button count comes from the adapter's settings, not from frontModes, so the
        // two counts can differ.
        var request = new ExtendedButtonBudgetRequest(
            (int)budget.ButtonBudget,
            ultraLink.Stable,
            ultraLink.Slots,
            frontModes,
            settings.Count);
        // Evaluate runs once here, and the verdict is kept beside the exact request that produced
        // it.
        return new ExtendedButtonBudgetCheck(request, ExtendedButtonBudget.Evaluate(request));
    }

    /// <summary>
    /// Builds a one-line dump with invariant culture. For example, slot 2, enabled, with 3
    /// requested modes, pair bases 0 and 4, and a button link to 1 and 5 is written as "2:on/3@0,4
    /// link 1,5".
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"budget={Request.Budget} stable={Request.Stable} slots=[{string.Join(" ", Request.Slots.Select(slot => string.Create(CultureInfo.InvariantCulture, $"{slot.EncoderIndex}:{(slot.Enabled ? "on" : "off")}/{slot.RequestedModes}{(slot.PairBases.Count > 0 ? "@" + string.Join(",", slot.PairBases) : string.Empty)}{(slot.LinksButtons ? $" link {slot.LinkA},{slot.LinkB}" : string.Empty)}")))}] front=[{string.Join(",", Request.ButtonModes)}] of {Request.FrontButtonCount} -> {Verdict.Problem} ultralink={Verdict.UltraLinkReach} front={Verdict.FrontButtons} needed={Verdict.Needed}");
}

/// <summary>Identifies the adapter whose recorded view changed.</summary>
public sealed class ExtendedButtonBudgetChangedEventArgs : EventArgs
{
    public ExtendedButtonBudgetChangedEventArgs(Guid adapterId)
    {
        AdapterId = adapterId;
    }

    public Guid AdapterId { get; }
}

/// <summary>
/// Supplies each level's view of the extended buttons.
/// </summary>
[ServiceRegistration]
public sealed class ExtendedButtonBudgetCoordinator
{
    /// <summary>
    /// Guards both dictionaries; every read and write of them takes this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// An adapter with no entry has no pending ultralink view.
    /// </summary>
    private readonly Dictionary<Guid, ExtendedButtonBudgetUltraLink> _ultraLink = new();
    /// <summary>
    /// Values are private copies made in PublishFrontButtons, so later changes to a caller's list
    /// do not alter the record.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<ButtonMode>> _frontButtons = new();

    /// <summary>Raised when one level's view differs from the recorded one.</summary>
    public event EventHandler<ExtendedButtonBudgetChangedEventArgs>? Changed;

    /// <summary>The ultralink as the firmware holds it.</summary>
    public static ExtendedButtonBudgetUltraLink AppliedUltraLink(SimOsUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // With no capture, the list is empty and WithLink leaves every slot unlinked.
        var links = adapter.UltraLinkCapture?.Slots ?? Array.Empty<UltraLinkCaptureSlot>();
        if (adapter.UltraLinkNumbering is { } firmware)
        {
            // Pair bases are kept only under the stable allocation policy; otherwise each slot
            // gets an empty list.
            var stable = firmware.AllocationPolicy == (byte)UltraLinkAllocationPolicy.Stable;
            return new ExtendedButtonBudgetUltraLink(
                stable,
                firmware.Slots.Select((slot, index) => WithLink(
                    new ExtendedButtonBudgetSlot(
                        index,
                        slot.Enabled,
                        slot.RequestedModes,
                        stable ? slot.PairBases.Select(pairBase => (int)pairBase).ToArray() : Array.Empty<int>()),
                    links)).ToArray());
        }
        // The snapshot is used only when it has at least one slot. Its slots keep their
        // PhysicalIndex as the encoder index rather than their list position.
        if (adapter.WheelSettingsSnapshot is
            {
                UltraLinkSlots: { Count: > 0 } uncorroborated
            })
        {
            // Not corroborated by the firmware's numbering, so no stable bases are claimed.
            return new ExtendedButtonBudgetUltraLink(
                false,
                uncorroborated.Select(slot => WithLink(
                    new ExtendedButtonBudgetSlot(
                        slot.PhysicalIndex,
                        slot.IsEnabled,
                        slot.RequestedModes,
                        Array.Empty<int>()),
                    links)).ToArray());
        }

        // In the last fallback there is one slot per reported encoder, enabled when its bit in
        // EnabledMask is set. For example, a mask of 0b101 enables slots 0 and 2. A missing config
        // counts as mask 0, and a missing status gives no slots.
        var config = adapter.UltralinkConfig;
        var encoders = adapter.UltralinkStatus?.Encoders
            ?? Array.Empty<UltralinkEncoderStatus>();
        return new ExtendedButtonBudgetUltraLink(
            false,
            encoders.Select((encoder, index) => WithLink(
                new ExtendedButtonBudgetSlot(
                    index,
                    ((config?.EnabledMask ?? 0) & (1 << index)) != 0,
                    encoder.ModeCount,
                    Array.Empty<int>()),
                links)).ToArray());
    }

    /// <summary>
    /// Attaches the captured button link to a slot whose capture entry is a linked ultralink source.
    /// </summary>
    public static ExtendedButtonBudgetSlot WithLink(
        ExtendedButtonBudgetSlot slot,
        IReadOnlyList<UltraLinkCaptureSlot> links)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(links);
        // The bounds check comes before indexing. A negative index, or one past the end of the
        // capture, returns the slot unchanged, as does any entry that is not a linked buttons
        // source.
        if (slot.EncoderIndex >= 0 && slot.EncoderIndex < links.Count is true
            && links[slot.EncoderIndex] is { IsLinked: true, Kind: UltraLinkSourceKind.Buttons } link)
        {
            // The with expression makes a copy, so the incoming slot is left as it was.
            return slot with { LinksButtons = true, LinkA = link.LinkA, LinkB = link.LinkB };
        }

        return slot;
    }

    /// <summary>The ultralink view recorded for an adapter.</summary>
    public ExtendedButtonBudgetUltraLink? PendingUltraLink(Guid adapterId)
    {
        lock (_sync)
        {
            return _ultraLink.GetValueOrDefault(adapterId);
        }
    }

    /// <summary>The front button modes recorded for an adapter.</summary>
    public IReadOnlyList<ButtonMode>? PendingFrontButtons(Guid adapterId)
    {
        lock (_sync)
        {
            return _frontButtons.GetValueOrDefault(adapterId);
        }
    }

    /// <summary>
    /// Records one level's ultralink view; a null view clears it. A changed view raises <see cref="Changed"/>.
    /// </summary>
    public void PublishUltraLink(
        object? source,
        Guid adapterId,
        ExtendedButtonBudgetUltraLink? edit)
    {
        lock (_sync)
        {
            var previous = _ultraLink.GetValueOrDefault(adapterId);
            // A null edit counts as unchanged only when nothing is recorded. Matches returns false
            // against a null previous view, so the first non-null publish is always stored.
            if (edit is null ? previous is null : edit.Matches(previous))
            {
                return;
            }

            if (edit is null)
            {
                _ultraLink.Remove(adapterId);
            }
            else
            {
                _ultraLink[adapterId] = edit;
            }
        }

        // Raised after the lock is released, with the caller's source as sender. An unchanged view
        // returned above, so it raises no event.
        Changed?.Invoke(source, new ExtendedButtonBudgetChangedEventArgs(adapterId));
    }

    /// <summary>Records one level's front button modes; a changed set raises <see cref="Changed"/>.</summary>
    public void PublishFrontButtons(
        object? source,
        Guid adapterId,
        IReadOnlyList<ButtonMode>? modes)
    {
        lock (_sync)
        {
            var previous = _frontButtons.GetValueOrDefault(adapterId);
            // SequenceEqual compares in order, so the same modes in a different order count as a
            // change.
            if (modes is null ? previous is null : previous is not null && modes.SequenceEqual(previous))
            {
                return;
            }

            if (modes is null)
            {
                _frontButtons.Remove(adapterId);
            }
            else
            {
                // Copies the list so the stored value cannot be changed through the caller's
                // reference.
                _frontButtons[adapterId] = modes.ToArray();
            }
        }

        Changed?.Invoke(source, new ExtendedButtonBudgetChangedEventArgs(adapterId));
    }
}

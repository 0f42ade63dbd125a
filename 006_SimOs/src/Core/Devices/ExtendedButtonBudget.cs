namespace SimOs.Core.Devices;

using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Models.Data;

/// <summary>
/// One encoder's extended-button allocation inside the budget simulation (<see cref="ExtendedButtonBudget.Evaluate" />).
/// </summary>
/// <param name="EncoderIndex">The encoder this slot belongs to; reported in <see cref="ExtendedButtonBudgetVerdict.ModesToRemoveEncoder" />.</param>
/// <param name="Enabled">False for encoders claiming no extended buttons; disabled slots are skipped entirely.</param>
/// <param name="RequestedModes">How many modes the encoder asks for (capped at <see cref="ExtendedButtonBudget.MaxModes" />).</param>
/// <param name="PairBases">Stable-firmware pair base per requested mode, 0 when unassigned.</param>
public sealed record ExtendedButtonBudgetSlot(
    int EncoderIndex,
    bool Enabled,
    int RequestedModes,
    IReadOnlyList<int> PairBases)
{
    /// <summary>True when the encoder is linked to the buttons <see cref="LinkA" /> and <see cref="LinkB" />; a mode on either of them is a problem.</summary>
    public bool LinksButtons { get; init; }

    /// <summary>First linked button (0-based index into the button modes), checked when <see cref="LinksButtons" /> is true.</summary>
    public int LinkA { get; init; }

    /// <summary>Second linked button (0-based index into the button modes), checked when <see cref="LinksButtons" /> is true.</summary>
    public int LinkB { get; init; }
}

/// <summary>
/// Inputs to <see cref="ExtendedButtonBudget.Evaluate" />.
/// </summary>
/// <param name="Budget">Highest assignable extended button number.</param>
/// <param name="Stable">True for firmware with pair bases: allocation is fixed per mode.</param>
/// <param name="Slots">Per-encoder allocations, one entry per slot of the dashboard.</param>
/// <param name="ButtonModes">Button modes, indexed by 0-based button number.</param>
/// <param name="FrontButtonCount">How many of <paramref name="ButtonModes" /> are front buttons; a mode beyond these is a problem.</param>
public sealed record ExtendedButtonBudgetRequest(
    int Budget,
    bool Stable,
    IReadOnlyList<ExtendedButtonBudgetSlot> Slots,
    IReadOnlyList<ButtonMode> ButtonModes,
    int FrontButtonCount);

/// <summary>
/// Result of <see cref="ExtendedButtonBudget.Evaluate" />.
/// <c>Problem</c> is checked in priority order (mode on a non-front button, mode on a linked
/// button, budget overflow).
/// </summary>
public sealed record ExtendedButtonBudgetVerdict
{
    /// <summary>Highest assignable extended button number.</summary>
    public int Budget { get; init; }

    /// <summary>True when evaluated with the stable firmware (pair bases).</summary>
    public bool Stable { get; init; }

    /// <summary>Extended buttons taken by the encoders' modes.</summary>
    public int UltraLinkButtons { get; init; }

    /// <summary>Reach demand: flat counts buttons and equals <c>UltraLinkButtons</c>; stable takes the highest fitting pair endpoint, or the budget plus two per unassigned pair.</summary>
    public int UltraLinkReach { get; init; }

    /// <summary>Buttons whose mode takes an extended button.</summary>
    public int FrontButtons { get; init; }

    /// <summary>Total demand: the reach plus the buttons whose mode takes an extended button.</summary>
    public int Needed => UltraLinkReach + FrontButtons;

    /// <summary>Unassigned button numbers left inside the budget.</summary>
    public int Free => Math.Max(0, Budget - Needed);

    /// <summary>How far <see cref="Needed" /> exceeds <see cref="Budget" />.</summary>
    public int Over => Math.Max(0, Needed - Budget);

    /// <summary>Modes to remove so the encoders' demand fits the budget left beside the front buttons.</summary>
    public int ModesToRemove { get; init; }

    /// <summary>Encoder all removals fall on when it is a single one; -1 otherwise.</summary>
    public int ModesToRemoveEncoder { get; init; } = -1;

    /// <summary>Front buttons to return to normal mode; 0 while the reach alone exceeds the budget.</summary>
    public int FrontButtonsToNormal => UltraLinkReach > Budget ? 0 : Math.Min(Over, FrontButtons);

    /// <summary>Encoder holding the highest fitting pair (stable) or the last encoder given buttons (flat); -1 when none.</summary>
    public int CompetingEncoder { get; init; } = -1;

    /// <summary>Contention problem to report, or <see cref="ExtendedButtonBudgetProblem.None" />.</summary>
    public ExtendedButtonBudgetProblem Problem { get; init; }

    /// <summary>0-based index of the button the <see cref="Problem"/> is on; -1 when none.</summary>
    public int ProblemButton { get; init; } = -1;

    /// <summary>Encoder index when <see cref="Problem"/> is <see cref="ExtendedButtonBudgetProblem.ModeOnLinkedButton"/>; -1 otherwise.</summary>
    public int ProblemEncoder { get; init; } = -1;

    /// <summary>True when there is no problem to report.</summary>
    public bool IsValid => Problem == ExtendedButtonBudgetProblem.None;
}

/// <summary>
/// Extended-button math shared by firmware probes and capacity estimates.
/// Each mode takes two extended buttons.
/// </summary>
public static class ExtendedButtonBudget
{
    /// <summary>Most modes an encoder may request; wider requests are clamped.</summary>
    public const int MaxModes = 12;

    /// <summary>Modes used when a slot has no request of its own.</summary>
    public const int DefaultModes = 8;

    /// <summary>Extended buttons each mode takes.</summary>
    private const int ButtonsPerMode = 2;

    /// <summary>Whether a mode reaches the extended buttons at all; only these take one.</summary>
    public static bool TakesButton(ButtonMode mode) => mode is ButtonMode.Secondary or ButtonMode.LayeredHold;

    /// <summary>
    /// Determines the allocation state and reports the first problem in priority order:
    /// a mode on a button past the front buttons, a mode on an encoder's linked button,
    /// then a demand exceeding the budget.
    /// </summary>
    public static ExtendedButtonBudgetVerdict Evaluate(ExtendedButtonBudgetRequest request)
    {
        // A null request throws before anything is read; a negative budget is treated as zero
        // below.
        ArgumentNullException.ThrowIfNull(request);
        var budget = Math.Max(0, request.Budget);

        // Buttons whose mode takes an extended button.
        var invalidButtons = request.ButtonModes.Count(TakesButton);

        // First button past the front buttons that has a mode.
        var problemButton = -1;
        for (var index = 0; index < request.ButtonModes.Count; index++)
        {
            // Front buttons may carry any mode. Past them, any mode other than Normal is a
            // problem, and only the lowest such index is kept.
            if (index < request.FrontButtonCount || request.ButtonModes[index] == ButtonMode.Normal)
            {
                continue;
            }

            problemButton = index;
            break;
        }

        // --- Allocation: what the controller will actually occupy ---
        var slots = request.Slots.Where(slot => slot.Enabled).ToArray();
        var parkedCount = 0;
        // Only AllocateStable sets these flags. In flat mode they stay false and every slot gets
        // an empty base array, so the pair loop further down does nothing.
        var parked = new bool[slots.Length];
        var bases = request.Stable
            ? AllocateStable(slots, budget, parked, out parkedCount)
            : slots.Select(_ => Array.Empty<int>()).ToArray();

        var usedTotal = 0;
        var requestedTotal = 0;
        var linkedProblemEncoder = -1;
        var competingEncoder = -1;
        var fittedReach = 0;
        var pairCompetitor = -1;
        var linkedProblemButton = -1;
        for (var i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            var requested = RequestedModes(slot);
            requestedTotal += requested * ButtonsPerMode;

            if (request.Stable)
            {
                // Stable firmware counts every requested mode, fitting or not. Whether the pairs
                // fit shows up in the reach instead.
                usedTotal += requested * ButtonsPerMode;
            }
            else
            {
                // Without pair bases each mode still needs its own pair, assigned in encoder
                // order up to the remaining budget.
                var used = Math.Min(requested, (budget - Math.Min(budget, usedTotal)) / ButtonsPerMode);
                usedTotal += used * ButtonsPerMode;
                if (used > 0)
                {
                    competingEncoder = slot.EncoderIndex;
                }
            }

            // Zero marks an unassigned pair. It adds nothing to the fitted reach.
            foreach (var pairBase in bases[i].Where(pairBase => pairBase != 0))
            {
                var second = pairBase + 1;
                // Only pairs whose upper button is inside the budget count. The strict comparison
                // means that on a tie, the earlier encoder stays the competitor.
                if (second <= budget && second > fittedReach)
                {
                    fittedReach = second;
                    pairCompetitor = slot.EncoderIndex;
                }
            }

            if (linkedProblemEncoder < 0 && slot.LinksButtons)
            {
                // LinkA is checked before LinkB. Only the first encoder with a claimed linked
                // button is reported. A link index outside the list counts as Normal.
                var linkedButton = ModeOf(request.ButtonModes, slot.LinkA) != ButtonMode.Normal
                    ? slot.LinkA
                    : ModeOf(request.ButtonModes, slot.LinkB) != ButtonMode.Normal
                        ? slot.LinkB
                        : -1;
                if (linkedButton >= 0)
                {
                    linkedProblemEncoder = slot.EncoderIndex;
                    linkedProblemButton = linkedButton;
                }
            }
        }

        // Any unassigned pair puts the reach past the budget. For example, budget 20 with 3
        // unassigned pairs gives a reach of 26.
        var reach = !request.Stable
            ? usedTotal
            : parkedCount > 0
                ? budget + parkedCount * ButtonsPerMode
                : fittedReach;

        // --- What has to change: remove modes ---
        var spare = Math.Max(0, budget - invalidButtons);
        (int modesToRemove, int modesToRemoveEncoder) removal;
        if (!request.Stable)
        {
            // Each removed mode frees two buttons, so round up.
            var overflow = Math.Max(0, requestedTotal - spare);
            // Ceiling division: an overflow of 5 buttons needs 3 removed modes.
            var modesToRemove = (overflow + ButtonsPerMode - 1) / ButtonsPerMode;
            removal = (modesToRemove, -1);
        }
        else
        {
            // In stable mode, removals depend on where the pairs sit, not just on how many buttons
            // they need, so the flat count does not apply.
            removal = StableRemoval(slots, bases, parked, budget, spare);
        }

        var verdict = new ExtendedButtonBudgetVerdict
        {
            Budget = budget,
            Stable = request.Stable,
            UltraLinkButtons = usedTotal,
            UltraLinkReach = reach,
            FrontButtons = invalidButtons,
            ModesToRemove = removal.modesToRemove,
            ModesToRemoveEncoder = removal.modesToRemoveEncoder,
            CompetingEncoder = request.Stable ? pairCompetitor : competingEncoder,
        };

        // This order sets the priority. A problem on a non-front button hides a linked-button
        // problem, and either one hides an over-budget result.
        if (problemButton >= 0)
        {
            return verdict with
            {
                Problem = ExtendedButtonBudgetProblem.ModeOnNonFrontButton,
                ProblemButton = problemButton,
            };
        }

        if (linkedProblemButton >= 0)
        {
            return verdict with
            {
                Problem = ExtendedButtonBudgetProblem.ModeOnLinkedButton,
                ProblemButton = linkedProblemButton,
                ProblemEncoder = linkedProblemEncoder,
            };
        }

        if (reach + invalidButtons > budget)
        {
            return verdict with { Problem = ExtendedButtonBudgetProblem.OverBudget };
        }

        return verdict;
    }

    /// <summary>Mode on a button, or Normal past the list's end (no claim).</summary>
    private static ButtonMode ModeOf(IReadOnlyList<ButtonMode> modes, int index) =>
        index >= 0 && index < modes.Count ? modes[index] : ButtonMode.Normal;

    /// <summary>
    /// Removals needed to fit stable firmware: repeatedly drops the pair with the highest
    /// endpoint (an unassigned pair of a slot that is not parked counts highest) together with
    /// every later pair of its slot, until the highest endpoint fits the allowed range.
    /// Returns the modes removed and the encoder they fall on when only one is affected.
    /// </summary>
    private static (int modesToRemove, int modesToRemoveEncoder) StableRemoval(
        ExtendedButtonBudgetSlot[] slots,
        int[][] pairBases,
        bool[] parked,
        int budget,
        int allowed)
    {
        // Each slot's pairs are trimmed from the end. remaining[i] is how many leading pairs are
        // still kept.
        var remaining = pairBases.Select(bases => bases.Length).ToArray();

        var targets = new HashSet<int>();
        var pairsDropped = 0;
        while (true)
        {
            var release = 0;
            var slot = -1;
            var droppedPairs = -1;
            for (var i = 0; i < slots.Length; i++)
            {
                for (var pair = 0; pair < remaining[i]; pair++)
                {
                    var pairBase = pairBases[i][pair];
                    // An unassigned pair of a slot that is not parked gets int.MaxValue, so it is
                    // dropped before any placed pair. A parked slot's unassigned pair, or a pair
                    // ending past the budget, scores 0 and is never chosen.
                    var relief = pairBase == 0
                        ? (parked[i] ? 0 : int.MaxValue)
                        : pairBase + 1 <= budget ? pairBase + 1 : 0;
                    // The strict comparison means the first slot and pair found wins a tie.
                    if (relief > release)
                    {
                        release = relief;
                        slot = i;
                        droppedPairs = pair;
                    }
                }
            }

            // Stops when nothing is left to drop, or when the highest remaining endpoint fits
            // inside the allowed range.
            if (slot < 0 || release <= allowed)
            {
                // Removals are tied to an encoder only when they all fall on one encoder.
                var removalEncoder = targets.Count == 1 ? targets.Single() : -1;
                return (pairsDropped, removalEncoder);
            }

            // Drops the chosen pair and every later pair of its slot. For example, with 5
            // remaining pairs and the chosen pair at index 2, 3 modes go.
            pairsDropped += remaining[slot] - droppedPairs;
            remaining[slot] = droppedPairs;
            targets.Add(slots[slot].EncoderIndex);
        }
    }

    /// <summary>Modes a slot asks for, clamped to <see cref="MaxModes" />, or <see cref="DefaultModes" /> without a request.</summary>
    private static int RequestedModes(ExtendedButtonBudgetSlot slot) =>
        slot.RequestedModes > 0 ? Math.Min(slot.RequestedModes, MaxModes) : DefaultModes;

    /// <summary>
    /// Stable-firmware allocation: pair bases given by the slots are kept; a base that does not
    /// fit the budget or whose buttons are already claimed parks the whole slot. Unset bases of
    /// slots that are not parked get the lowest free pair; when none is left the pair stays
    /// unassigned and is counted in <paramref name="unassigned" />.
    /// </summary>
    private static int[][] AllocateStable(
        IReadOnlyList<ExtendedButtonBudgetSlot> slots,
        int budget,
        bool[] parked,
        out int unassigned)
    {
        // Index 0 is never a pair base. The size budget + 2 leaves room for base + 1 at the top.
        var claimed = new bool[budget + 2];
        var bases = new int[slots.Count][];
        for (var i = 0; i < slots.Count; i++)
        {
            var requested = RequestedModes(slots[i]);
            bases[i] = new int[requested];
            // Given bases beyond the requested count are ignored. Missing ones stay 0, meaning
            // unassigned.
            for (var pair = 0; pair < requested && pair < slots[i].PairBases.Count; pair++)
            {
                bases[i][pair] = slots[i].PairBases[pair];
            }

            foreach (var pairBase in bases[i].Where(pairBase => pairBase != 0))
            {
                var fits = pairBase + 1 <= budget;
                // A conflicting base parks this slot, but its buttons are still claimed if they
                // fit. Because of that, a later slot reusing them parks too, while the first
                // holder keeps its pair.
                if (!fits || claimed[pairBase] || claimed[pairBase + 1])
                {
                    parked[i] = true;
                }

                if (fits)
                {
                    claimed[pairBase] = true;
                    claimed[pairBase + 1] = true;
                }
            }
        }

        unassigned = 0;
        for (var i = 0; i < slots.Count; i++)
        {
            // A parked slot gets no new pairs, so its unset bases stay 0.
            if (parked[i])
            {
                continue;
            }

            for (var pair = 0; pair < bases[i].Length; pair++)
            {
                if (bases[i][pair] != 0)
                {
                    // Given pair bases are kept as they are.
                    continue;
                }

                // The lowest free pair wins.
                var assigned = Enumerable.Range(1, Math.Max(0, budget - 1))
                    .FirstOrDefault(candidate => !claimed[candidate] && !claimed[candidate + 1]);
                // Each pair that finds no room adds one to the count, which the reach then charges
                // as two buttons beyond the budget.
                if (assigned == 0)
                {
                    // No free pair left: the pair stays unassigned.
                    unassigned++;
                }
                else
                {
                    bases[i][pair] = assigned;
                    claimed[assigned] = true;
                    claimed[assigned + 1] = true;
                }
            }
        }

        return bases;
    }
}

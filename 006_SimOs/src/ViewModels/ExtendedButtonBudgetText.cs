using System.Globalization;
using SimOs.Core.Devices;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// Words for the one Front/UltraLink <see cref="ExtendedButtonBudget"/> verdict. Two
/// panels ask it and used to write their own sentence, so the same breach read as "Over
/// the limit" in one panel and "Needs N mappings" in the other, and the repair order could
/// quietly disagree. The budget lives in one place; so does the way it is said.
/// </summary>
internal static class ExtendedButtonBudgetText
{
    /// <summary>The notice that names the breach, or null when the verdict is null</summary>
    public static string? Reason(ExtendedButtonBudgetVerdict? verdict, SimOs.Models.Wheel? wheel)
    {
        // ProblemButton is zero-based and shown one-based, so button index 0 reads as button 1.
        // Any other problem value, or a null verdict, gives no notice.
        return verdict?.Problem switch
        {
            ExtendedButtonBudgetProblem.ModeOnNonFrontButton
                => Format(DeviceUltraLinkStrings.SharedBudget_NonFrontFormat, verdict.ProblemButton + 1),

            ExtendedButtonBudgetProblem.ModeOnLinkedButton
                => Format(
                    DeviceUltraLinkStrings.SharedBudget_LinkedFormat,
                    verdict.ProblemButton + 1,
                    Wheel.EncoderDisplayNumberOf(wheel, verdict.ProblemEncoder)),

            ExtendedButtonBudgetProblem.OverBudget => OverBudgetReason(verdict, wheel),
            _ => null
        };
    }

    /// <summary>
    /// The notice for this snapshot: say what is wrong, then what answers it.
    /// </summary>
    /// <remarks>
    /// A press names the control that just broke the budget. Leaving every other visible
    /// value untouched is otherwise a silent rejection, while naming the changed value
    /// turns protection into haggling until the numbers agree.
    /// </remarks>
    public static string? Notice(
        ExtendedButtonBudgetVerdict? verdict,
        bool ultraLinkEdited,
        bool frontEdited,
        SimOs.Models.Wheel? wheel)
    {
        // The reason decides whether anything is said at all; the edit-collision prefix is only
        // ever added in front of it.
        var reason = Reason(verdict, wheel);
        if (reason == null)
        {
            return null;
        }

        // A collision is only named when Front buttons must give up their mode, because then the
        // user's own edit is part of what no longer fits. When disabling encoder modes alone
        // balances the budget, the plain reason is enough. With no edit on either panel the prefix
        // stays null.
        var conflict = verdict!.Problem == ExtendedButtonBudgetProblem.OverBudget
                       && verdict.FrontButtonsToNormal != 0
            ? ultraLinkEdited && frontEdited
                ? DeviceUltraLinkStrings.SharedBudget_BothEditsCollide
                : ultraLinkEdited
                    ? DeviceUltraLinkStrings.SharedBudget_UltraLinkEditCollides
                    : frontEdited
                        ? verdict.CompetingEncoder < 0
                            ? DeviceUltraLinkStrings.SharedBudget_FrontEditCollides
                            : Format(
                                DeviceUltraLinkStrings.SharedBudget_FrontEditCollidesFormat,
                                Wheel.EncoderDisplayNumberOf(wheel, verdict.CompetingEncoder))
                        : null
            : null;

        // The conflict comes first so the notice says what the press broke before the count and
        // the repair.
        return conflict == null ? reason : conflict + " " + reason;
    }

    /// <summary>One button's row: a free Front button carries its spare count</summary>
    public static (string Text, bool Emphasised) Row(
        ExtendedButtonBudgetVerdict? verdict,
        int index,
        ButtonMode mode,
        bool edited,
        SimOs.Models.Wheel? wheel)
    {
        // Without a verdict every row is blank and nothing is emphasised.
        if (verdict == null)
        {
            return (string.Empty, false);
        }

        // The offending control names its own problem
        if (verdict.ProblemButton == index)
        {
            // Any problem other than a non-Front button is worded as a linked-encoder clash here,
            // so this branch assumes ProblemButton is only set for those two problems.
            return verdict.Problem == ExtendedButtonBudgetProblem.ModeOnNonFrontButton
                ? (DeviceUltraLinkStrings.SharedBudget_RowNonFront, true)
                : (
                    Format(
                        DeviceUltraLinkStrings.SharedBudget_RowLinkedFormat,
                        Wheel.EncoderDisplayNumberOf(wheel, verdict.ProblemEncoder)),
                    true);
        }

        // Buttons whose mode draws nothing from the budget get no cost text.
        if (!ExtendedButtonBudget.TakesButton(mode))
        {
            return (string.Empty, false);
        }

        // This button's own edit is what no longer fits: its offer to disable cannot be
        // accepted until a control the user did not change gives up a mapping, and that
        // other control may live on another panel entirely. Naming the one just typed
        // would steer the repair onto the wrong panel.
        if (edited && verdict.Problem == ExtendedButtonBudgetProblem.OverBudget)
        {
            return verdict.CompetingEncoder < 0
                ? (DeviceUltraLinkStrings.SharedBudget_RowConflict, true)
                : (
                    Format(
                        DeviceUltraLinkStrings.SharedBudget_RowConflictFormat,
                        Wheel.EncoderDisplayNumberOf(wheel, verdict.CompetingEncoder)),
                    true);
        }

        // A button that fits shows the verdict's shared Free count, the same on every taking row.
        return (Format(DeviceUltraLinkStrings.SharedBudget_RowCostFormat, verdict.Free), false);
    }

    private static string OverBudgetReason(
        ExtendedButtonBudgetVerdict verdict,
        SimOs.Models.Wheel? wheel)
    {
        var needs = Format(
            DeviceUltraLinkStrings.SharedBudget_NeedsFormat,
            verdict.Needed,
            verdict.Budget,
            verdict.UltraLinkReach,
            verdict.FrontButtons);

        // A non-negative ModesToRemoveEncoder lets the hint name the encoder; otherwise only the
        // count is given. A count of exactly 1 picks the singular string.
        var fromEncoder = verdict.ModesToRemoveEncoder >= 0
            ? Format(
                verdict.ModesToRemove == 1
                    ? DeviceUltraLinkStrings.SharedBudget_ModesFromEncoderOne
                    : DeviceUltraLinkStrings.SharedBudget_ModesFromEncoderOther,
                verdict.ModesToRemove,
                Wheel.EncoderDisplayNumberOf(wheel, verdict.ModesToRemoveEncoder))
            : Format(
                verdict.ModesToRemove == 1
                    ? DeviceUltraLinkStrings.SharedBudget_ModesOne
                    : DeviceUltraLinkStrings.SharedBudget_ModesOther,
                verdict.ModesToRemove);

        // Disabling the removable modes balances the budget on its own; Front buttons are
        // only the fallback when those encoders cannot be disabled at all.
        if (verdict.FrontButtonsToNormal == 0)
        {
            return needs + " " + Format(DeviceUltraLinkStrings.SharedBudget_FixModesFormat, fromEncoder);
        }

        // The singular string is chosen only for exactly one Front button.
        var setFrontButtons = Format(
            verdict.FrontButtonsToNormal == 1
                ? DeviceUltraLinkStrings.SharedBudget_FrontButtonsOne
                : DeviceUltraLinkStrings.SharedBudget_FrontButtonsOther,
            verdict.FrontButtonsToNormal);

        return needs + " " + Format(DeviceUltraLinkStrings.SharedBudget_FixFormat, fromEncoder, setFrontButtons);
    }

    private static string Format(string format, params object[] values)
    {
        // Numbers follow the user's current culture, matching the localised resource strings.
        return string.Format(CultureInfo.CurrentCulture, format, values);
    }
}

using SimOs.Models.Enums;

namespace SimOs.Services;

/// <summary>
/// Offers the LED setup check after an answerer switch, where the switch raises no setup flags and
/// would otherwise reproduce the empty-wheel same-name diagnosis with no way to reach the check.
/// </summary>
public interface ILedSourceSetupCheckPrompt
{
    /// <summary>True only for the SimOS answerer on a wheel whose time-out is already recorded.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Runs the offer for the device just named by an answerer switch, on its firmware roles, once
    /// the poll has had time to act on the switch.
    /// </summary>
    Task CheckAfterSwitchAsync(Guid adapterId, LedSourceMode mode);
}


namespace SimOs.Services;

/// <summary>
/// The grounded moments of one-time Legacy LED settings adoption: restart, firmware recovery,
/// nothing to import, and the import itself. Keeps the Settings page free of any dialog-service
/// reference.
/// </summary>
public interface ILegacySettingsImportPrompts
{
    /// <summary>
    /// Ready to reboot the unit, so the goals it can reach next time are adopted: the unit comes
    /// back and configures itself. Accepted restarts the app; declined leaves the receipt.
    /// </summary>
    Task<bool> ConfirmRestartAsync();

    /// <summary>
    /// The unit is in recovery mode: update and reboot in one step, because once the update is
    /// applied the device self-goes idle and the restart timer has gone unstarted, so reboots
    /// are not a reliable path forward.
    /// </summary>
    Task<bool> OfferFirmwareUpdateAsync();

    /// <summary>
    /// The unit's configuration could not be read, and there are no leftovers to adopt - import
    /// what has no goal set and reboot so the unit can configure itself.
    /// </summary>
    Task ShowNothingToImportAsync(string message);

    /// <summary>
    /// The final deliberate gate inside the guarded import: ready to copy every offered setting
    /// off the unit into SimOS. Declined leaves the unit untouched.
    /// </summary>
    Task<bool> ConfirmImportAsync(IReadOnlyList<LegacySettingRow> rows);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// One slice of a wheel's EEPROM, captured while the wheel holds the bootloader.
/// </summary>
/// <param name="Address">The byte offset of the region's first byte.</param>
/// <param name="Hex">The region contents, as hex (two characters per byte).</param>
public sealed record EepromRegionDump(ushort Address, string Hex);

/// <summary>
/// A report of what can be learned about a wheel that no longer responds on its
/// application interface.
///
/// <para>
/// Every field beyond the always-present lists is nullable: missing means not measured,
/// never a default invented here.
/// </para>
/// </summary>
/// <param name="FirmwareVersion">The running firmware version.</param>
/// <param name="ReleaseType">The firmware stage, held as the raw byte the wheel reported.</param>
/// <param name="BuildId">The firmware build identity, when reported.</param>
/// <param name="CompanionProfileId">The identifier of the wheel variant.</param>
/// <param name="McuSerial">The microcontroller serial number.</param>
/// <param name="BootReason">Why the current execution was started.</param>
/// <param name="ResetReason">Why the chip last reset.</param>
/// <param name="FailedBoots">The count of consecutive failed boots reported by the wheel.</param>
/// <param name="WatchdogDegraded">Whether the wheel reports watchdog degradation.</param>
/// <param name="SettingsMigrationPending">Whether a settings migration is still pending.</param>
/// <param name="Crash">The most recent firmware crash record. Null means none held.</param>
/// <param name="Watchdog">The most recent watchdog-reset record. Null means none held.</param>
/// <param name="Eeprom">The EEPROM regions read, or empty when none were read.</param>
/// <param name="Unanswered">The names of the fields the wheel reported it could not answer.</param>
public sealed record RecoveryWheelReport(
    Version? FirmwareVersion,
    byte? ReleaseType,
    string? BuildId,
    byte? CompanionProfileId,
    string? McuSerial,
    [property: JsonConverter(typeof(JsonStringEnumConverter<WheelBootReason>))]
    WheelBootReason? BootReason,
    [property: JsonConverter(typeof(JsonStringEnumConverter<McuResetReason>))]
    McuResetReason? ResetReason,
    byte? FailedBoots,
    bool? WatchdogDegraded,
    bool? SettingsMigrationPending,
    CrashDiagnostics? Crash,
    WatchdogDiagnostics? Watchdog,
    IReadOnlyList<EepromRegionDump> Eeprom,
    IReadOnlyList<string> Unanswered)
{
    /// <summary>
    /// The EEPROM regions to read, as (address, byte count) pairs.
    /// </summary>
    public static readonly IReadOnlyList<(ushort Address, int Length)> LegacyEepromRegions =
    [
        (0x0000, 80),
        (0x0080, 61),
        (0x0100, 101),
    ];

    /// <summary>
    /// A shared report that carries no fact at all.
    /// </summary>
    public static RecoveryWheelReport Empty { get; } = new(
        FirmwareVersion: null,
        ReleaseType: null,
        BuildId: null,
        CompanionProfileId: null,
        McuSerial: null,
        BootReason: null,
        ResetReason: null,
        FailedBoots: null,
        WatchdogDegraded: null,
        SettingsMigrationPending: null,
        Crash: null,
        Watchdog: null,
        Eeprom: [],
        Unanswered: []);

    /// <summary>
    /// Whether the wheel is blank: it booted fresh after a wipe and every EEPROM region read
    /// back as erased (all 'F').
    /// </summary>
    public bool IsBlankChip =>
        BootReason == WheelBootReason.InvalidProfileRecord &&
        Eeprom.Count > 0 &&
        Eeprom.All(static region => region.Hex is { Length: > 0 } hex && hex.All(static c => c == 'F'));
}

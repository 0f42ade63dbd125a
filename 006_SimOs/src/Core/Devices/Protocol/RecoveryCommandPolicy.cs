using System.Collections.Frozen;

namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// The recovery boundary as a wire contract: the commands the host may still send while the
/// device is in recovery mode. Any other SimOS command is withheld while the console shows
/// the device needs recovery.
/// </summary>
public static class RecoveryCommandPolicy
{
    /// <summary>
    /// Frozen once at startup; membership is the only check, so adding a command here is enough to
    /// let it through during recovery.
    /// </summary>
    public static FrozenSet<byte> AllowedCommands { get; } =
        new byte[]
        {
            112, 113, 116, 128, 129, 158,
            160, 161, 162, 163, 164,
            192, 193,
            208, 209, 210, 211, 212, 213, 214, 215, 216,
            224, 225,
        }.ToFrozenSet();

    /// <summary>True when the command may be sent while the device is in recovery mode.</summary>
    public static bool IsAllowed(byte command) => AllowedCommands.Contains(command);
}

/*
 * Desktop input configuration problems; None comes first, so it is the enum's default value 0.
 */
namespace SimOs.Core.Devices.DesktopInput;

public enum DesktopConfigProblem
{
    None,
    FunkyIndexOutOfRange,
    UnboundSlotNotClear,
    SourceOutOfRange,
    DuplicateSource,
    KeyUsageOutOfRange,
    DuplicateKeyUsage,
    NoKeys,
    MouseFunkyMissing,
    SourceUnavailable
}

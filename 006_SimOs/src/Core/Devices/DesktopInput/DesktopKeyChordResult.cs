/*
 * Results of a desktop key chord edit; Added is the zero default.
 */
namespace SimOs.Core.Devices.DesktopInput;

public enum DesktopKeyChordResult
{
    Added,
    AlreadyPresent,
    Full,
    Unsupported
}

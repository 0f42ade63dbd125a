/*
 * An immutable snapshot of one button: its number and expander, port and pin wiring, its raw,
 * debounced and HID pressed states, and two self-test flags.
 */
namespace SimOs.Shared.Devices;

public sealed record ButtonDebugRecord(
    byte Index,
    byte ButtonNumber,
    byte Expander,
    byte Port,
    byte Pin,
    byte RawPort,
    bool RawPressed,
    bool PreviousRawPressed,
    bool DebouncedPressed,
    bool HidPressed,
    byte ScanButtonCount,
    bool StageSample,
    bool SingleSetSelfTestPassed,
    bool FullPassSelfTestPassed)
{
    /// <summary>
    /// A button number of zero marks a slot with no button.
    /// </summary>
    public bool HasButton => ButtonNumber != 0;
    public bool SelfTestPassed => SingleSetSelfTestPassed && FullPassSelfTestPassed;
}

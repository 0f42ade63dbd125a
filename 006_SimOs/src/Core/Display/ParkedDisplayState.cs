using SimOs.Core.Devices.Adapters;

namespace SimOs.Core.Display;

/// <summary>
/// Everything needed to resume the dashboard ON the device when VoCore 2's
/// video driver stops owning its own screen (SimHub takes the display over via
/// <c>MproScreenStatus == 1</c>) and the app parks the dashboard off-screen.
/// Lives in <see cref="DisplayServiceBundle.StateData"/>, whose own lifecycle
/// already matches the parked episode: created when the service drops to the
/// device, cleared when it returns or the device moves.
/// </summary>
public sealed record ParkedDisplayState(
    DisplayServiceBundle Bundle,
    SharedFrameConfiguration FrameConfig,
    UsbTreeWalker.DisplayType? DisplayType);

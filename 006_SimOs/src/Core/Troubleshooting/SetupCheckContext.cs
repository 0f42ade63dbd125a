using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// What a check runs against.
/// </summary>
/// <param name="Target">
/// Which LED the LED check tests.
/// </param>
public sealed record SetupCheckContext(
    ISetupWheel Wheel,
    DeviceSettings Settings,
    LedOwner Target);

/*
 * Carries one device's wheel-check ingredients: LED map, display, input, touch, walled firmware
 * and LED reachability.
 */
using SimOs.Core.Led;

namespace SimOs.Core.WheelCheck;

public sealed record WheelCheckParts(
    LedMap? Map,
    bool HasDisplay,
    bool HasInput,
    bool FirmwareWalled,
    WheelCheckLedAccess LedAccess = WheelCheckLedAccess.Available,
    bool HasTouch = true);

using System.Collections.Generic;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// The input-mode state a device reports: button modes, encoder push activation, wheel settings,
/// Ultra-Link capture, smart controls and clutch state.
/// </summary>
public interface IInputModeStateSource
{
    /// <summary>
    /// One entry per button mode setting, as the device last reported them.
    /// </summary>
    IReadOnlyList<ButtonModeSetting> ButtonModeSettings { get; }
    byte EncoderPushButtonActivationMode { get; }
    WheelSettingsSnapshot WheelSettingsSnapshot { get; }
    UltraLinkCaptureSnapshot UltraLinkCapture { get; }
    SmartControlsSnapshot SmartControls { get; }
    /// <summary>
    /// Clutch mode, master clutch and bite point are null until the device reports them.
    /// </summary>
    ClutchMode? CurrentClutchMode { get; }
    Clutch? MasterClutch { get; }
    double? BitePoint { get; }
}

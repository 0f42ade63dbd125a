/*
 * Names the device diagnostic vocabulary: subsystems, the individual check ids, a check's result
 * status, and how certain a finding is.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Devices.State;
using SimOs.Core.Expo;
using SimOs.Models.Enums;

namespace SimOs.Core.Diagnostics.Devices;

public enum DiagnosticSubsystem
{
    /// <summary>
    /// Inputs is the first member, so it is the value of an unset DiagnosticSubsystem.
    /// </summary>
    Inputs,
    ConnectionAndFirmware,
    Clutch,
    LightsAndScreen,
    UltraLink,
}

public enum DiagnosticCheckId
{
    AnalogPaddles,
    Encoders,
    WheelWindowsAgreement,
    ExpandersAndAcquisition,
    IoHealth,
    I2cBus,
    ButtonPinsSelfTest,
    PaddleNeutralAndTravel,
    UsbConnection,
    WheelUsbTransport,
    Firmware,
    WheelRuntime,
    ClutchPaddles,
    LearnedEndStops,
    LedFrames,
    Screen,
    UltraLink,
}

public enum DiagnosticCheckStatus
{
    /// <summary>
    /// NotRun is the first member, so it is the default value of any DiagnosticCheckStatus field.
    /// </summary>
    NotRun,
    Healthy,
    Warning,
    Problem,
    NeedsFirmware,
}

public enum DiagnosticCertainty
{
    /// <summary>
    /// Certain is the default value of a DiagnosticCertainty.
    /// </summary>
    Certain,
    Likely,
}

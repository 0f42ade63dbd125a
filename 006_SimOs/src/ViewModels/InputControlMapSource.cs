using System.Collections.Generic;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>Every piece of model state the control map view needs, passed in explicitly.</summary>
public sealed record InputControlMapSource(
    Wheel? Wheel,
    int ButtonCount,
    int HatCount,
    IReadOnlyList<ButtonModeSetting> ButtonModes,
    byte EncoderPushMask,
    UltralinkConfig UltraLinkConfig,
    UltralinkButtonMap UltraLinkMap,
    UltralinkStatus UltraLinkStatus,
    UltraLinkCaptureSnapshot UltraLinkCapture,
    SmartControlsSnapshot SmartControls,
    ClutchMode? ClutchMode,
    SimOs.Models.Enums.Clutch? MasterClutch,
    double? BitePoint,
    IReadOnlyList<IReadOnlyList<string>> ModeLabels,
    string LeftAxisName,
    string LeftAxisCode,
    string RightAxisName,
    string RightAxisCode,
    bool HasRightAxis,
    WheelSettingsSnapshot? WheelSettings = null);

/*
 * Holds a fixed registry of features that an article's applicability can name, each carrying tests
 * over a USB device adapter for hardware, support and whether it is switched on, plus the texts
 * and minimum firmware used in notices. The list is built once, and Find is the only lookup: it
 * trims the name, ignores case, and returns null for blank or unknown names.
 * ContextualHelpEvaluator calls Find, then uses the record's HardwareDescription, DisplayName,
 * MinimumFirmware and Setting to build its notices. Of the entries shown, only UltraLink sets
 * IsConfigured and a Setting; the others leave both null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// A feature a consumer article can require, and how to tell from a connected device whether it has
/// the hardware for it, whether it supports it, and whether it is switched on. The names are the
/// values the article schema accepts for <c>applicability.feature</c>.
/// </summary>
internal sealed record ContextualHelpFeature(
    string Name,
    string DisplayName,
    string HardwareDescription,
    Func<IUsbDeviceAdapter, bool> HasHardware,
    Func<IUsbDeviceAdapter, bool> IsSupported,
    Version? MinimumFirmware,
    Func<IUsbDeviceAdapter, bool>? IsConfigured = null,
    ContextualHelpSetting? Setting = null)
{
    /// <summary>
    /// These constants are the names Find matches against, so an article value of " ultralink "
    /// resolves to the UltraLink entry because it is trimmed and compared without case.
    /// </summary>
    internal const string UltraLink = "UltraLink";
    internal const string SmartControls = "SmartControls";
    internal const string ButtonModes = "ButtonModes";
    internal const string Led = "Led";
    internal const string LedSource = "LedSource";
    internal const string Display = "Display";
    internal const string DualClutch = "DualClutch";
    internal const string Encoder = "Encoder";

    /// <summary>
    /// Find takes the first match, so if two entries ever shared a name (ignoring case), the
    /// earlier one would win. UltraLink and SmartControls check encoder hardware but test support
    /// through other conditions, so a device can have the hardware yet lack support. For Led,
    /// Display and Encoder, both tests read the same capability and always agree.
    /// </summary>
    private static readonly IReadOnlyList<ContextualHelpFeature> Registered =
    [
        new(
            UltraLink,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_UltraLink,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_PushEncoders,
            HasHardware: adapter => adapter.HasCapability<EncoderCapability>(),
            IsSupported: adapter => adapter.HasCapability<UltraLinkCapability>(),
            MinimumFirmware: SimOsUsbDeviceAdapter.UltraLinkMinimumFirmware,
            // Configured unless the master switch reads as off; with no reading yet it counts as configured.
            IsConfigured: adapter => adapter is not SimOsUsbDeviceAdapter worker || worker.UltralinkConfig?.MasterEnabled != false,
            Setting: new ContextualHelpSetting(
                "/device/{deviceId}/ultralink",
                Resources.Strings.SupportStrings.ContextualHelp_Setting_UltraLink_Body,
                Resources.Strings.SupportStrings.ContextualHelp_Setting_UltraLink_Action)),

        new(
            SmartControls,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_SmartControls,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_PushEncoders,
            HasHardware: adapter => adapter.HasCapability<EncoderCapability>(),
            IsSupported: adapter => adapter is SimOsUsbDeviceAdapter worker && worker.SupportsSmartControls,
            MinimumFirmware: SimOsUsbDeviceAdapter.SmartControlsMinimumFirmware),

        new(
            ButtonModes,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_ButtonModes,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_AnyWheel,
            HasHardware: _ => true,
            IsSupported: adapter => adapter is SimOsUsbDeviceAdapter worker && worker.SupportsButtonModes,
            MinimumFirmware: SimOsUsbDeviceAdapter.ButtonModesMinimumFirmware),

        new(
            Led,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_Led,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_Leds,
            HasHardware: adapter => adapter.HasCapability<LedCapability>(),
            IsSupported: adapter => adapter.HasCapability<LedCapability>(),
            MinimumFirmware: null),

        new(
            LedSource,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_LedSource,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_Leds,
            HasHardware: adapter => adapter.HasCapability<LedCapability>(),
            IsSupported: adapter => adapter.HasCapability<LedSourceCapability>(),
            MinimumFirmware: null),

        new(
            Display,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_Display,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_Screen,
            HasHardware: adapter => adapter.HasCapability<DisplayCapability>(),
            IsSupported: adapter => adapter.HasCapability<DisplayCapability>(),
            MinimumFirmware: null),

        new(
            DualClutch,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_DualClutch,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_DualClutch,
            HasHardware: adapter =>
            {
                // Dual clutch counts as present only when the device exposes a clutch capability
                // and that capability reports dual support, so a single-clutch device yields
                // false.
                var clutch = adapter.GetCapability<ClutchCapability>();
                return clutch is not null && clutch.SupportsDualClutch;
            },
            IsSupported: adapter =>
            {
                // This is the same test as the hardware check, so for dual clutch, hardware and
                // support always agree.
                var clutch = adapter.GetCapability<ClutchCapability>();
                return clutch is not null && clutch.SupportsDualClutch;
            },
            MinimumFirmware: null),

        new(
            Encoder,
            Resources.Strings.SupportStrings.ContextualHelp_Feature_Encoder,
            Resources.Strings.SupportStrings.ContextualHelp_Hardware_PushEncoders,
            HasHardware: adapter => adapter.HasCapability<EncoderCapability>(),
            IsSupported: adapter => adapter.HasCapability<EncoderCapability>(),
            MinimumFirmware: null),
    ];

    /// <summary>
    /// Returns the registry list itself, not a copy, through a read-only interface.
    /// </summary>
    internal static IReadOnlyList<ContextualHelpFeature> All => Registered;

    /// <summary>
    /// For example, null, "" or "   " give null, and so does "Leds" because it matches no name
    /// exactly, while "LED" gives the Led entry. A null result makes Evaluate report that the
    /// article applies, once any wheel check has passed.
    /// </summary>
    internal static ContextualHelpFeature? Find(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Registered.FirstOrDefault(feature => string.Equals(feature.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Where the operator can settle a configurable feature: the route and the wording of the control
/// that does it.
/// </summary>
internal sealed record ContextualHelpSetting(string Target, string Body, string ActionLabel);

/*
 * Maps each auxiliary feed kind to a freshly built list of property descriptions for the binding
 * picker, with no state kept between calls. Every entry carries a name, label, short label and
 * category, and some add a unit or format string, while string-valued properties set IsNumeric to
 * false. Short labels repeat across and within feeds, for example "MODE" labels
 * Controller.ClutchMode, Device.ClutchMode, UltraLink.ModeIndex and UltraLink.StagedClutchMode, so
 * only the full name identifies a property. The Connected names and the UltraLink names must match
 * the strings AbsentDevicePropertyFeed resolves, or those properties keep no absent-device value.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Property descriptions of the auxiliary device feeds (controller, device configuration,
    /// UltraLink).
    /// </summary>
    public static class DashboardPropertyCatalog
    {
        /// <summary>
        /// Throws for a kind outside the three feeds, the same as
        /// AbsentDevicePropertyFeed.CreateProvider.
        /// </summary>
        public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions(DashboardPropertyFeedKind kind)
        {
            // Each arm calls a builder that returns a new list: Controller gives 8 entries, Device
            // 10 and UltraLink 11. A new feed kind needs an arm both here and in
            // AbsentDevicePropertyFeed.CreateProvider, or each of them throws. The same applies to
            // an integer cast to the enum that matches no named value, which falls to the discard
            // arm.
            return kind switch
            {
                DashboardPropertyFeedKind.Controller => ControllerDefinitions(),
                DashboardPropertyFeedKind.Device => DeviceDefinitions(),
                DashboardPropertyFeedKind.UltraLink => UltraLinkDefinitions(),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            };
        }

        /// <summary>
        /// Each call builds new lists and new metadata objects, so callers may change what they
        /// receive without affecting others.
        /// </summary>
        private static IReadOnlyList<PropertyMetadata> ControllerDefinitions() =>
        [
            new PropertyMetadata { Name = "Controller.Clutch1", Label = "Left Clutch", ShortLabel = "CLT1", Unit = "%", FormatString = "0.0", Category = "Controller" },
            new PropertyMetadata { Name = "Controller.Clutch2", Label = "Right Clutch", ShortLabel = "CLT2", Unit = "%", FormatString = "0.0", Category = "Controller" },
            new PropertyMetadata { Name = "Controller.ZAxis", Label = "Z Axis", ShortLabel = "Z", Unit = "%", FormatString = "0.0", Category = "Controller" },
            new PropertyMetadata { Name = "Controller.RotZAxis", Label = "Rotation Z", ShortLabel = "ROTZ", Unit = "%", FormatString = "0.0", Category = "Controller" },
            new PropertyMetadata { Name = "Controller.ClutchMode", Label = "Clutch Mode", ShortLabel = "MODE", Category = "Controller", IsNumeric = false },
            new PropertyMetadata { Name = "Controller.MasterClutch", Label = "Master Clutch", ShortLabel = "MSTR", Category = "Controller", IsNumeric = false },
            new PropertyMetadata { Name = "Controller.Connected", Label = "Controller Connected", ShortLabel = "CONN", Category = "Controller" },
            new PropertyMetadata { Name = "Controller.ButtonCount", Label = "Button Count", ShortLabel = "BTNS", Category = "Controller", FormatString = "0" }
        ];

        /// <summary>
        /// Device.Connected here is the only Device property that AbsentDevicePropertyFeed pins;
        /// the string properties of this feed are not cleared by it.
        /// </summary>
        private static IReadOnlyList<PropertyMetadata> DeviceDefinitions() =>
        [
            new PropertyMetadata { Name = "Device.Connected", Label = "Device Connected", ShortLabel = "CONN", Category = "Device" },
            new PropertyMetadata { Name = "Device.Name", Label = "Device Name", ShortLabel = "NAME", Category = "Device", IsNumeric = false },
            new PropertyMetadata { Name = "Device.WheelName", Label = "Wheel Name", ShortLabel = "WHEEL", Category = "Device", IsNumeric = false },
            new PropertyMetadata { Name = "Device.BitePoint", Label = "Bite Point", ShortLabel = "BP", Unit = "%", FormatString = "0.0", Category = "Device" },
            new PropertyMetadata { Name = "Device.ClutchMode", Label = "Clutch Mode", ShortLabel = "MODE", Category = "Device", IsNumeric = false },
            new PropertyMetadata { Name = "Device.DisplayBrightness", Label = "Display Brightness", ShortLabel = "BRT", FormatString = "0", Category = "Device" },
            new PropertyMetadata { Name = "Device.DisplayEnabled", Label = "Display Enabled", ShortLabel = "DISP", Category = "Device" },
            new PropertyMetadata { Name = "Device.TouchEnabled", Label = "Touch Enabled", ShortLabel = "TCH", Category = "Device" },
            new PropertyMetadata { Name = "Device.LedBrightness", Label = "LED Brightness", ShortLabel = "LED", FormatString = "0", Category = "Device" },
            new PropertyMetadata { Name = "Device.DashboardProfile", Label = "Dashboard Profile", ShortLabel = "DASH", Category = "Device", IsNumeric = false }
        ];

        /// <summary>
        /// Absent-device values for these names come from AbsentDevicePropertyFeed; a name renamed
        /// here must also be renamed there or it is no longer pinned or cleared.
        /// </summary>
        private static IReadOnlyList<PropertyMetadata> UltraLinkDefinitions() =>
        [
            new PropertyMetadata { Name = "UltraLink.Encoder", Label = "UltraLink Encoder", ShortLabel = "ENC", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.ModeIndex", Label = "UltraLink Mode Index", ShortLabel = "MODE", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.ModeCount", Label = "UltraLink Mode Count", ShortLabel = "MODES", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.ModeName", Label = "UltraLink Mode Name", ShortLabel = "NAME", Category = "UltraLink", IsNumeric = false },
            new PropertyMetadata { Name = "UltraLink.ModeValue", Label = "UltraLink Mode Value", ShortLabel = "VALUE", FormatString = "0.0", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.HasModeValue", Label = "UltraLink Has Mode Value", ShortLabel = "HAS", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.ModeValueSource", Label = "UltraLink Mode Value Source", ShortLabel = "SRC", Category = "UltraLink", IsNumeric = false },
            new PropertyMetadata { Name = "UltraLink.ConfigMode", Label = "Wheel Config Mode", ShortLabel = "CFG", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.ConfigEditPending", Label = "Config Edit Pending", ShortLabel = "EDIT", Category = "UltraLink" },
            new PropertyMetadata { Name = "UltraLink.StagedClutchMode", Label = "Staged Clutch Mode", ShortLabel = "MODE", Category = "UltraLink", IsNumeric = false },
            new PropertyMetadata { Name = "UltraLink.StagedBitePoint", Label = "Staged Bite Point", ShortLabel = "BP", Unit = "%", FormatString = "0.0", Category = "UltraLink" }
        ];
    }
}

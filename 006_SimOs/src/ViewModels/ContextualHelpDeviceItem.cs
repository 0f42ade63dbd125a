using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Content.ContextualHelp;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Eine Zeile in der Hersteller-Picker-Liste des Kontexthilfe-Geräteauswahlfensters: der
    /// Gerätename plus die Firmware-Description der Kontexthilfe, sofern sie eine trägt.
    /// </summary>
    public sealed partial class ContextualHelpDeviceItem : ObservableObject
    {
        public ContextualHelpDeviceItem(ContextualHelpDevice device)
        {
            // The device must not be null, because its Name and FirmwareVersion are read at once.
            Device = device;
            Name = device.Name;
            FirmwareText = FirmwareTextOf(device);
        }

        /// <summary>Die zugrundeliegende Kontexthilfe.</summary>
        public ContextualHelpDevice Device { get; private set; }

        /// <summary>Der Gerätename.</summary>
        [ObservableProperty]
        public partial string Name { get; set; }

        /// <summary>Die Firmware-Description der Kontexthilfe oder der Text für eine unbekannte Firmware.</summary>
        [ObservableProperty]
        public partial string FirmwareText { get; set; }

        /// <summary>Ob die Zeile ausgewählt ist.</summary>
        [ObservableProperty]
        public partial bool IsSelected { get; set; }

        /// <summary>
        /// Setzt Kontexthilfe und Anzeige neu und belässt die Zeile.
        /// </summary>
        internal void Update(ContextualHelpDevice device)
        {
            // Device raises no change notification, unlike Name and FirmwareText, so bindings to
            // Device itself are not refreshed here. IsSelected is left untouched, so the row keeps
            // its selection across updates.
            Device = device;
            Name = device.Name;
            FirmwareText = FirmwareTextOf(device);
        }

        /// <summary>
        /// A null FirmwareVersion yields the localized unknown text; otherwise the version fills
        /// the format resource under the current culture, so it follows the UI language.
        /// </summary>
        private static string FirmwareTextOf(ContextualHelpDevice device) =>
            device.FirmwareVersion is { } firmware
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    SupportStrings.ContextualHelp_Selector_Firmware,
                    firmware)
                : SupportStrings.ContextualHelp_Selector_FirmwareUnknown;
    }
}

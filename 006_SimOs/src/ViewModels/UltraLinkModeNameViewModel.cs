/*
 * View model for one encoder mode row. It holds the mode's name, its value link and a two-button
 * assignment (ButtonNumber and ButtonNumber + 1), and turns press reports for those buttons into
 * IsFiring. Presses count only while Availability is Active. Changing the button number or leaving
 * Active clears both press flags and IsFiring, so a press seen earlier cannot keep the row firing.
 * Every instance shares one static property registry for value-link picking.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using SimOs.Controls;
using static SimOs.Controls.UltraLinkModeRowControl;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Data;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels
{
    public partial class UltraLinkModeNameViewModel : ObservableObject
    {
        /// <summary>
        /// Press flags for the right (ButtonNumber) and left (ButtonNumber + 1) buttons, OR-ed into
        /// IsFiring by UpdateButtonState.
        /// </summary>
        private bool _turnRightButtonPressed;
        private bool _turnLeftButtonPressed;
        public UltraLinkModeNameViewModel(int modeIndex)
        {
            // ModeNumber is 1-based: index 0 becomes mode 1.
            ModeNumber = modeIndex + 1;
        }

        /// <summary>
        /// Marker value kept in ValueLink for automatic linking; StoredValueLink turns it into
        /// null.
        /// </summary>
        public const string AutoValueLink = "Auto";

        /// <summary>
        /// Static, so the registry is built once and shared by every instance.
        /// </summary>
        private static readonly PropertyRegistry LinkRegistry =
            PropertyRegistry.Build(TelemetryPropertyProvider.Create().Item2);

        /// <summary>
        /// OnNameChanged rewrites this entry's Label, and the cached leading-entry list holds this
        /// same instance.
        /// </summary>
        private readonly PropertyPickerEntry _autoValueLinkOption = new(AutoValueLink, DeviceUltraLinkStrings.ValueLink_AutoNone);
        private IReadOnlyList<PropertyPickerEntry>? _valueLinkLeadingEntries;
        public int ModeNumber { get; }
        public string Label => string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.ModeName_LabelFormat, ModeNumber);
        public string DragGripAutomationName => string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.ModeName_DragGripAutomationFormat, ModeNumber);
        public string DropTargetAutomationName => string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.ModeName_DropTargetAutomationFormat, ModeNumber);

        [ObservableProperty]
        private string _name = string.Empty;

        /// <summary>
        /// The label becomes the auto format filled with ValueLinkLabel's text only when the name
        /// resolves to a telemetry property; otherwise it falls back to the plain auto/none text.
        /// </summary>
        partial void OnNameChanged(string value) =>
            _autoValueLinkOption.Label = UltraLinkModeValueLink.TryGetTelemetryProperty(value, out string telemetryName)
                ? string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.ValueLink_AutoFormat, ValueLinkLabel(telemetryName))
                : DeviceUltraLinkStrings.ValueLink_AutoNone;

        [ObservableProperty] private bool _isVisible;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private bool _isSelected;

        /// <summary>
        /// First button of the pair; 0 means unassigned.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ButtonPairText))]
        [NotifyPropertyChangedFor(nameof(TurnLeftButtonNumber))]
        [NotifyPropertyChangedFor(nameof(HasButtonSlot))]
        [NotifyPropertyChangedFor(nameof(HasProjectedButtonChange))]
        private int _buttonNumber;

        /// <summary>
        /// The pair currently in effect; HasProjectedButtonChange is true while it differs from
        /// ButtonNumber.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AppliedButtonPairText))]
        [NotifyPropertyChangedFor(nameof(HasProjectedButtonChange))]
        private int _appliedButtonNumber;
        public bool HasProjectedButtonChange => ButtonNumber != AppliedButtonNumber;

        [ObservableProperty] private bool _canMoveToPreviousPosition;
        [ObservableProperty] private bool _canMoveToNextPosition;
        /// <summary>
        /// For example, ButtonNumber 5 gives 6, and 0 stays 0, so an unassigned row has no left
        /// button.
        /// </summary>
        public int TurnLeftButtonNumber => ButtonNumber > 0 ? ButtonNumber + 1 : 0;
        public bool HasButtonSlot => ButtonNumber > 0;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModeRowAutomationName))]
        private UltraLinkModeRowAvailability _availability;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ModeRowAutomationName))]
        private bool _isFiring;
        public string ButtonPairText => ButtonNumber > 0
            ? string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Numbering_PairFormat, ButtonNumber, ButtonNumber + 1)
            : DeviceUltraLinkStrings.Numbering_Unassigned;

        public string AppliedButtonPairText => AppliedButtonNumber > 0
            ? string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Numbering_AppliedPairFormat, AppliedButtonNumber, AppliedButtonNumber + 1)
            : DeviceUltraLinkStrings.Numbering_AppliedUnassigned;
        /// <summary>
        /// Firing takes precedence over any availability reason.
        /// </summary>
        public string ModeRowAutomationName =>
            IsFiring
                ? DeviceUltraLinkStrings.ModeRow_Firing
                : Availability switch
                {
                    UltraLinkModeRowAvailability.SwitchedOff => DeviceUltraLinkStrings.ModeRow_SwitchedOff,
                    UltraLinkModeRowAvailability.Starved => DeviceUltraLinkStrings.ModeRow_Starved,
                    UltraLinkModeRowAvailability.NotOnThisWheel => DeviceUltraLinkStrings.ModeRow_NotOnThisWheel,
                    _ => DeviceUltraLinkStrings.ModeRow_IdleReason
                };

        partial void OnButtonNumberChanged(int value)
        {
            _turnRightButtonPressed = false;
            _turnLeftButtonPressed = false;
            IsFiring = false;
        }

        [ObservableProperty] private bool _trimsBitePoint;
        [ObservableProperty] private bool _canTrimBitePoint;
        [ObservableProperty] private Brush? _swatch;
        [ObservableProperty] private bool _isDialFocus;

        /// <summary>
        /// A press for any other button returns before IsFiring is recomputed. Example with
        /// ButtonNumber 5: pressing 6 sets the left flag and IsFiring, and releasing 6 clears it
        /// unless 5 is still held. With ButtonNumber 0, a report for button 0 matches the first
        /// branch.
        /// </summary>
        public void UpdateButtonState(int buttonNumber, bool isPressed)
        {
            if (Availability != UltraLinkModeRowAvailability.Active)
                return;

            if (buttonNumber == ButtonNumber)
                _turnRightButtonPressed = isPressed;
            else if (buttonNumber == TurnLeftButtonNumber)
                _turnLeftButtonPressed = isPressed;
            else
                return;

            IsFiring = _turnRightButtonPressed || _turnLeftButtonPressed;
        }

        /// <summary>
        /// Only transitions away from Active reset the press state; becoming Active keeps the
        /// already cleared flags.
        /// </summary>
        partial void OnAvailabilityChanged(UltraLinkModeRowAvailability value)
        {
            if (value == UltraLinkModeRowAvailability.Active)
                return;

            _turnRightButtonPressed = false;
            _turnLeftButtonPressed = false;
            IsFiring = false;
        }

        public PropertyRegistry ValueLinkRegistry => LinkRegistry;

        public IReadOnlyCollection<string> LinkableValueProperties => UltraLinkModeValueLink.LinkableProperties;

        /// <summary>
        /// Built on first access and cached for the instance's lifetime.
        /// </summary>
        public IReadOnlyList<PropertyPickerEntry> ValueLinkLeadingEntries =>
            _valueLinkLeadingEntries ??= CreateValueLinkLeadingEntries();

        [ObservableProperty] private string _valueLink = AutoValueLink;

        /// <summary>
        /// Maps the Auto marker to null for storage. The setter maps null, empty or whitespace back
        /// to Auto, so "  " loads as Auto and reads back as null.
        /// </summary>
        internal string? StoredValueLink
        {
            get => ValueLink == AutoValueLink ? null : ValueLink;
            set => ValueLink = string.IsNullOrWhiteSpace(value) ? AutoValueLink : value;
        }

        /// <summary>
        /// Known telemetry names map to localized labels, and any other name is returned unchanged.
        /// </summary>
        internal static string ValueLinkLabel(string propertyName) => propertyName switch
        {
            "Telemetry.BrakeBias" => DeviceUltraLinkStrings.ValueLink_BrakeBias,
            "Telemetry.TractionControlLevel" => DeviceUltraLinkStrings.ValueLink_TractionControl,
            "Telemetry.TractionControlLevel2" => DeviceUltraLinkStrings.ValueLink_TractionControl2,
            "Telemetry.TractionControlLevel3" => DeviceUltraLinkStrings.ValueLink_TractionControl3,
            "Telemetry.AbsLevel" => DeviceUltraLinkStrings.ValueLink_Abs,
            "Telemetry.EngineMap" => DeviceUltraLinkStrings.ValueLink_EngineMap,
            _ => propertyName
        };

        /// <summary>
        /// Auto comes first, followed by an explicit "None" entry.
        /// </summary>
        private List<PropertyPickerEntry> CreateValueLinkLeadingEntries() =>
            [_autoValueLinkOption, new("None", DeviceUltraLinkStrings.ValueLink_None)];
    }
}

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Models.Data;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// One interpreted row of the per-button mode editor. Deliberately a plain
/// model with its own tiny INotifyPropertyChanged surface, not a
/// <see cref="ViewModelBase"/>.
/// </summary>
public sealed partial class ButtonModeSettingViewModel : ObservableObject
{
    /// <summary>
    /// The setting last read back; HasPendingChanges and StateText compare against it, not against
    /// the edited values.
    /// </summary>
    private readonly ButtonModeSetting _applied;

    /// <summary>
    /// Initializes the row for one indexed button.
    /// </summary>
    /// <param name="buttonNumber">Indexed button number.</param>
    /// <param name="setting">The stored setting.</param>
    /// <param name="isRear">Whether this is the extra rear button.</param>
    public ButtonModeSettingViewModel(int buttonNumber, ButtonModeSetting setting, bool isRear = false)
    {
        ButtonNumber = buttonNumber;
        IsRear = isRear;
        _applied = setting;

        // Edits start equal to the applied setting, so a new row has no pending changes.
        Mode = setting.Mode;
        HoldSteps = setting.HoldSteps;
    }

    /// <summary>
    /// Creates the row, reading the rear-button flag from the wheel's
    /// captured LCD layout.
    /// </summary>
    /// <param name="buttonNumber">Indexed button number.</param>
    /// <param name="setting">The stored setting.</param>
    /// <param name="layout">The wheel's captured LCD layout; null is ordinary.</param>
    /// <returns>The row.</returns>
    public static ButtonModeSettingViewModel Create(int buttonNumber, ButtonModeSetting setting, WheelControlLayout? layout)
    {
        // The layout indexes from zero while button numbers start at one, so button 1 is checked
        // as index 0; a null layout means a front button.
        return new ButtonModeSettingViewModel(buttonNumber, setting, layout?.IsRearButton(buttonNumber - 1) == true);
    }

    /// <summary>
    /// Indexed button number.
    /// </summary>
    public int ButtonNumber { get; }

    /// <summary>
    /// Whether this row is the extra rear button.
    /// </summary>
    public bool IsRear { get; }

    /// <summary>
    /// Display title, indexed front or rear.
    /// </summary>
    public string Title => string.Format(
        CultureInfo.CurrentCulture,
        IsRear ? DeviceGeneralStrings.SmartControls_FrontButtons_CaptionRearFormat : DeviceGeneralStrings.SmartControls_FrontButtons_CaptionFrontFormat,
        ButtonNumber);

    /// <summary>
    /// Current LED state (press, or the held secondary layer).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLit))]
    [NotifyPropertyChangedFor(nameof(StateText))]
    public partial bool IsPressed { get; set; }

    /// <summary>
    /// Whether the Hold mode's secondary function is currently asserted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLit))]
    [NotifyPropertyChangedFor(nameof(StateText))]
    public partial bool IsSecondaryActive { get; set; }

    /// <summary>
    /// Whether the button's LED is on.
    /// </summary>
    public bool IsLit => IsPressed || IsSecondaryActive;

    /// <summary>
    /// Plain-language current state (shared by keyboard and controller).
    /// </summary>
    public string StateText
    {
        get
        {
            // The held secondary layer takes precedence over a plain press in the shown text.
            if (IsSecondaryActive)
                return DeviceGeneralStrings.SmartControls_FrontButtons_StateHold;

            // Uses the applied mode, not the edited one, because the LED reflects what the wheel
            // is actually running; other modes show no text while pressed.
            var layered = IsPressed && _applied.Mode is ButtonMode.Secondary or ButtonMode.LayeredHold;
            return layered ? DeviceGeneralStrings.SmartControls_FrontButtons_StatePress : string.Empty;
        }
    }

    /// <summary>
    /// Physical button index the wheel actually drives under the current
    /// mode's map, from the latest captured button-map frame.
    /// </summary>
    public int PhysicalButton { get; private set; }

    /// <summary>
    /// Secondary-fader physical index, only meaningful for the Hold
    /// mode; null otherwise.
    /// </summary>
    public int? SecondaryButton { get; private set; }

    /// <summary>
    /// Set from outside without change notification, so a view bound to these values won't refresh
    /// on its own.
    /// </summary>
    internal void MapOutputs(int physical, int? secondary)
    {
        PhysicalButton = physical;
        SecondaryButton = secondary;
    }

    /// <summary>
    /// Mode selection; later tier ordering applies (see
    /// <see cref="ButtonMode"/>).
    /// </summary>
    [ObservableProperty]
    public partial ButtonMode Mode { get; set; }

    /// <summary>
    /// Hold threshold in 0.5s steps.
    /// </summary>
    [ObservableProperty]
    public partial byte HoldSteps { get; set; }

    /// <summary>
    /// Hold threshold in seconds.
    /// </summary>
    public double HoldThresholdSeconds => HoldSteps * 0.5;

    /// <summary>
    /// Text form of <see cref="HoldThresholdSeconds"/>.
    /// </summary>
    public string HoldThresholdText => string.Format(
        CultureInfo.CurrentCulture,
        DeviceUltraLinkStrings.ButtonModes_SecondsFormat,
        HoldThresholdSeconds);

    /// <summary>
    /// The device's own budget line for this button, as reported by the
    /// wheel; empty while unknown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBudgetText))]
    public partial string BudgetText { get; private set; } = string.Empty;

    /// <summary>
    /// Whether the wheel flagged <see cref="BudgetText"/> as exceeding the
    /// supported value.
    /// </summary>
    [ObservableProperty]
    public partial bool IsOverBudget { get; private set; }

    /// <summary>
    /// Whether there is a wheel-computed budget line to show.
    /// </summary>
    public bool HasBudgetText => BudgetText.Length > 0;

    /// <summary>
    /// Whether the row differs from the last configuration read back.
    /// </summary>
    public bool HasPendingChanges => Mode != _applied.Mode || HoldSteps != _applied.HoldSteps;

    /// <summary>
    /// The setting currently represented by this row.
    /// </summary>
    public ButtonModeSetting ToSetting() => new(Mode, HoldSteps);

    /// <summary>
    /// Applies a wheel-computed budget line for this button.
    /// </summary>
    /// <param name="line">The text and over-budget flag.</param>
    internal void ApplyBudget((string Text, bool OverBudget) line)
    {
        // Empty text hides the line through HasBudgetText; IsOverBudget is stored as given, even
        // alongside empty text.
        BudgetText = line.Text;
        IsOverBudget = line.OverBudget;
    }

    partial void OnModeChanged(ButtonMode value)
    {
        // HasPendingChanges is computed, so it must be raised by hand whenever either edited field
        // changes.
        OnPropertyChanged(nameof(HasPendingChanges));
    }

    partial void OnHoldStepsChanged(byte value)
    {
        // Both derived values depend on HoldSteps, so bindings need explicit notice; for example 3
        // steps gives 1.5 s.
        OnPropertyChanged(nameof(HoldThresholdSeconds));
        OnPropertyChanged(nameof(HoldThresholdText));
        OnPropertyChanged(nameof(HasPendingChanges));
    }
}

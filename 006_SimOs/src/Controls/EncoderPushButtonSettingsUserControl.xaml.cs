/*
 * Builds one activation-mode child control per encoder and keeps their selected indexes in step
 * with EncoderMode, a byte whose bit n holds encoder n's mode. Changing Wheel or EncoderCount
 * rebuilds the children in display-number order, with _encoderSlots mapping each child's position
 * back to its encoder index. Changing EncoderMode rewrites the children's indexes, and a child's
 * ValueChanged sets or clears its own bit in EncoderMode. The _encodersUpdating flag breaks the
 * loop in which writing a child's index raises ValueChanged, which would write EncoderMode again.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.Controls;

/// <summary>
/// Interaction logic for EncoderPushButtonSettingsUserControl.xaml
/// </summary>
public partial class EncoderPushButtonSettingsUserControl : UserControl
{
    public static readonly DependencyProperty UserControlsProperty = DependencyProperty.Register(nameof(UserControls), typeof(ObservableCollection<EncoderPushButtonActivationModeUserControl>), typeof(EncoderPushButtonSettingsUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty EncoderCountProperty = DependencyProperty.Register(nameof(EncoderCount), typeof(int?), typeof(EncoderPushButtonSettingsUserControl), new PropertyMetadata(null, OnEncoderCountChanged));

    public static readonly DependencyProperty EncoderModeProperty = DependencyProperty.Register(nameof(EncoderMode), typeof(byte), typeof(EncoderPushButtonSettingsUserControl), new PropertyMetadata((byte)0, OnEncoderModeChanged));

    public static readonly DependencyProperty WheelProperty = DependencyProperty.Register(nameof(Wheel), typeof(Wheel?), typeof(EncoderPushButtonSettingsUserControl), new PropertyMetadata(null, OnWheelChanged));

    /// <summary>
    /// Set while children or their indexes are being rewritten; every entry point returns early
    /// while it is set, so the callbacks those writes trigger do not re-enter.
    /// </summary>
    private bool _encodersUpdating = false;
    private readonly object _encoderLock = false;
    /// <summary>
    /// _encoderSlots[i] is the encoder index behind UserControls[i]; both lists are cleared and
    /// filled together so their positions line up.
    /// </summary>
    private readonly List<int> _encoderSlots = new();

    public EncoderPushButtonSettingsUserControl()
    {
        InitializeComponent();
        UserControls = new ObservableCollection<EncoderPushButtonActivationModeUserControl>();
    }

    public ObservableCollection<EncoderPushButtonActivationModeUserControl> UserControls
    {
        get => (ObservableCollection<EncoderPushButtonActivationModeUserControl>)GetValue(UserControlsProperty);
        set => SetValue(UserControlsProperty, value);
    }

    public int? EncoderCount
    {
        get => (int?)GetValue(EncoderCountProperty);
        set => SetValue(EncoderCountProperty, value);
    }

    public byte EncoderMode
    {
        get => (byte)GetValue(EncoderModeProperty);
        set => SetValue(EncoderModeProperty, value);
    }

    public Wheel? Wheel
    {
        get => (SimOs.Models.Wheel?)GetValue(WheelProperty);
        set => SetValue(WheelProperty, value);
    }

    private static void OnWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EncoderPushButtonSettingsUserControl control)
        {
            return;
        }

        // Wheel affects only display numbering and order, so the children are rebuilt with the
        // current count.
        control.UpdateEncoderControls(control.EncoderCount);
    }

    private static void OnEncoderCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EncoderPushButtonSettingsUserControl control)
        {
            return;
        }

        control.UpdateEncoderControls((int?)e.NewValue);
    }

    private static void OnEncoderModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EncoderPushButtonSettingsUserControl control)
        {
            return;
        }

        control.UpdateEncoderValues();
    }

    private void UpdateEncoderControls(int? encoderCount)
    {
        if (_encodersUpdating)
        {
            return;
        }

        _encodersUpdating = true;

        try
        {
            lock (_encoderLock)
            {
                UnRegisterListeners();
                UserControls.Clear();
                _encoderSlots.Clear();
                // A null or zero count leaves no children; the finally still clears the flag, but
                // UpdateEncoderValues below is skipped.
                if (encoderCount is null or 0)
                {
                    return;
                }

                // Indexes 0 to count-1 are sorted by display number, so screen order can differ
                // from bit order; if encoder 2 had display number 1, it would come first and
                // _encoderSlots would start with 2.
                foreach (int encoderIndex in Enumerable.Range(0, encoderCount.Value).OrderBy(candidate => Models.Wheel.EncoderDisplayNumberOf(Wheel, candidate)))
                {
                    EncoderPushButtonActivationModeUserControl control = new()
                    {
                        EncoderName = string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.Encoder_PushButton_NameFormat, Models.Wheel.EncoderDisplayNumberOf(Wheel, encoderIndex)),
                        Margin = new Thickness(5)
                    };
                    UserControls.Add(control);
                    _encoderSlots.Add(encoderIndex);
                }

                // Listeners go on only once every child exists; UnRegisterListeners above detaches
                // the old children before the list is cleared.
                RegisterListeners();
            }
        }
        finally
        {
            _encodersUpdating = false;
        }

        // Runs after the flag is cleared, since it would otherwise return at once; it gives the
        // new children their bits from EncoderMode.
        UpdateEncoderValues();
    }

    private void UpdateEncoderValues()
    {
        if (_encodersUpdating)
        {
            return;
        }

        _encodersUpdating = true;

        try
        {
            lock (_encoderLock)
            {
                for (int controlIndex = 0; controlIndex < UserControls.Count; controlIndex++)
                {
                    int encoderIndex = _encoderSlots[controlIndex];
                    // The child's index becomes bit encoderIndex of EncoderMode; EncoderMode
                    // 0b0101 gives encoders 0 and 2 index 1 and encoder 1 index 0. The
                    // ValueChanged each write raises is ignored because the flag is set.
                    UserControls[controlIndex].SetCurrentValue(EncoderPushButtonActivationModeUserControl.SelectedIndexProperty, (EncoderMode >> encoderIndex) & 1);
                }
            }
        }
        finally
        {
            _encodersUpdating = false;
        }
    }

    private void UnRegisterListeners()
    {
        foreach (EncoderPushButtonActivationModeUserControl control in UserControls)
        {
            control.ValueChanged -= EncoderPushButtonActivationModeUserControlOnValueChanged;
        }
    }

    private void RegisterListeners()
    {
        foreach (EncoderPushButtonActivationModeUserControl control in UserControls)
        {
            control.ValueChanged += EncoderPushButtonActivationModeUserControlOnValueChanged;
        }
    }

    private void EncoderPushButtonActivationModeUserControlOnValueChanged(object sender, RoutedEventArgs e)
    {
        if (_encodersUpdating)
        {
            return;
        }

        if (sender is not EncoderPushButtonActivationModeUserControl control)
        {
            return;
        }

        lock (_encoderLock)
        {
            int controlIndex = UserControls.IndexOf(control);
            int activationMode = control.SelectedIndex;

            // Minus one means no selection or a child no longer in the list, and EncoderMode is
            // then left unchanged.
            if (activationMode == -1 || controlIndex == -1)
            {
                return;
            }

            int encoderIndex = _encoderSlots[controlIndex];

            // A non-zero index sets the encoder's bit and zero clears it, so EncoderMode 0b0001
            // with encoder 2 set to 1 becomes 0b0101; the write then triggers UpdateEncoderValues,
            // which rewrites every child from the new value.
            SetCurrentValue(EncoderModeProperty, (byte)(activationMode != 0
                ? EncoderMode | (1 << encoderIndex)
                : EncoderMode & ~(1 << encoderIndex)));
        }
    }
}

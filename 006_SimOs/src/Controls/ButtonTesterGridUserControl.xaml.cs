/*
 * Builds and drives a grid of button tiles for the selected wheel's joystick, with one tile per
 * reported button. Tiles are split into a main band and, when an UltraLink button map is set, an
 * UltraLink band for buttons at or past the map's main button count. Setting DeviceListViewModel
 * removes the old button handler, rebuilds every tile and subscribes to the new joystick, while
 * changing the map or the mode labels only rebuilds. Joystick button events pass through a pulse
 * latch whose callback queues the tile update on the UI thread, where the matching tile is found
 * by its offset. After each rebuild the band flags and the unassigned summary are recomputed from
 * the collection counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SimOs.Core.Devices.Core;
using SimOs.ViewModels;
using SimOs.Shared.Devices;
using SimOs.Resources.Strings;
using Vortice.DirectInput;

namespace SimOs.Controls;

/// <summary>
/// ButtonTesterGridUserControl.xaml
/// </summary>
public partial class ButtonTesterGridUserControl : UserControl
{
    public static readonly DependencyProperty UserControlsProperty = DependencyProperty.Register(nameof(UserControls), typeof(ObservableCollection<ButtonTesterGridButtonUserControl>), typeof(ButtonTesterGridUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty DeviceListViewModelProperty = DependencyProperty.Register(
        nameof(DeviceListViewModel),
        typeof(WheelTesterDeviceListViewModel),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null, OnDeviceListViewModelChanged));

    public static readonly DependencyProperty JoystickProperty = DependencyProperty.Register(
        nameof(Joystick),
        typeof(IJoystickDevice),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ShowBandHeadersProperty = DependencyProperty.Register(
        nameof(ShowBandHeaders),
        typeof(bool),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(false));

    public static readonly DependencyProperty UltralinkButtonMapProperty = DependencyProperty.Register(
        nameof(UltralinkButtonMap),
        typeof(UltralinkButtonMap),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null, OnUltralinkButtonMapChanged));

    public static readonly DependencyProperty UltraLinkModeLabelsProperty = DependencyProperty.Register(
        nameof(UltraLinkModeLabels),
        typeof(IReadOnlyList<IReadOnlyList<string>>),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null, OnUltraLinkModeLabelsChanged));

    /// <summary>
    /// Holds every tile in the UltraLink band, encoder-assigned or not.
    /// </summary>
    public static readonly DependencyProperty UltraLinkButtonsProperty = DependencyProperty.Register(
        nameof(UltraLinkButtons),
        typeof(ObservableCollection<ButtonTesterGridButtonUserControl>),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Holds only the encoder-assigned UltraLink tiles, as the same instances that are already in
    /// UltraLinkButtons.
    /// </summary>
    public static readonly DependencyProperty UltraLinkAllocatedButtonsProperty = DependencyProperty.Register(
        nameof(UltraLinkAllocatedButtons),
        typeof(ObservableCollection<ButtonTesterGridButtonUserControl>),
        typeof(ButtonTesterGridUserControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Set only at the end of UpdateButtonControls; true when the UltraLink band has at least one
    /// tile.
    /// </summary>
    private static readonly DependencyPropertyKey HasUltraLinkBandPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasUltraLinkBand),
            typeof(bool),
            typeof(ButtonTesterGridUserControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasUltraLinkBandProperty =
        HasUltraLinkBandPropertyKey.DependencyProperty;

    /// <summary>
    /// True when at least one UltraLink tile has no encoder assignment.
    /// </summary>
    private static readonly DependencyPropertyKey HasUltraLinkHeadroomPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasUltraLinkHeadroom),
            typeof(bool),
            typeof(ButtonTesterGridUserControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasUltraLinkHeadroomProperty =
        HasUltraLinkHeadroomPropertyKey.DependencyProperty;

    /// <summary>
    /// Empty until the first rebuild, after which it holds the formatted count of UltraLink tiles
    /// without an encoder assignment.
    /// </summary>
    private static readonly DependencyPropertyKey UltraLinkUnassignedSummaryPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(UltraLinkUnassignedSummary),
            typeof(string),
            typeof(ButtonTesterGridUserControl),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty UltraLinkUnassignedSummaryProperty =
        UltraLinkUnassignedSummaryPropertyKey.DependencyProperty;

    /// <summary>
    /// Sits between raw joystick button events and the tile updates they trigger.
    /// </summary>
    private readonly PulseVisibilityLatch _pulseLatch;
    /// <summary>
    /// Taken around each rebuild of the three tile collections.
    /// </summary>
    private readonly object _encoderLock = new object();

    /// <summary>
    /// True while UpdateButtonControls runs, so a nested call returns at once instead of clearing
    /// the collections again part-way through a rebuild.
    /// </summary>
    private bool _buttonUpdating;

    public ButtonTesterGridUserControl()
    {
        InitializeComponent();

        // UpdateButtonControls and ApplyButtonState use these collections without null checks, so
        // they must exist before any rebuild can run.
        UserControls = new ObservableCollection<ButtonTesterGridButtonUserControl>();
        UltraLinkButtons = new ObservableCollection<ButtonTesterGridButtonUserControl>();
        UltraLinkAllocatedButtons = new ObservableCollection<ButtonTesterGridButtonUserControl>();

        // The latch passes offsets as ints, so the callback casts them back and queues
        // ApplyButtonState on the dispatcher, which puts tile updates on the UI thread whichever
        // thread raised the event.
        _pulseLatch = new PulseVisibilityLatch(
            TimeSpan.FromMilliseconds(250),
            (offset, isPressed) => Dispatcher.InvokeAsync(() => ApplyButtonState((JoystickOffset)offset, isPressed)));
    }

    public ObservableCollection<ButtonTesterGridButtonUserControl> UserControls
    {
        get => (ObservableCollection<ButtonTesterGridButtonUserControl>)GetValue(UserControlsProperty);
        init => SetValue(UserControlsProperty, value);
    }

    public WheelTesterDeviceListViewModel DeviceListViewModel
    {
        get => (WheelTesterDeviceListViewModel)GetValue(DeviceListViewModelProperty);
        set => SetValue(DeviceListViewModelProperty, value);
    }

    public IJoystickDevice Joystick
    {
        get => (IJoystickDevice)GetValue(JoystickProperty);
        set => SetValue(JoystickProperty, value);
    }

    public bool ShowBandHeaders
    {
        get => (bool)GetValue(ShowBandHeadersProperty);
        set => SetValue(ShowBandHeadersProperty, value);
    }

    public UltralinkButtonMap UltralinkButtonMap
    {
        get => (UltralinkButtonMap)GetValue(UltralinkButtonMapProperty);
        set => SetValue(UltralinkButtonMapProperty, value);
    }

    public IReadOnlyList<IReadOnlyList<string>> UltraLinkModeLabels
    {
        get => (IReadOnlyList<IReadOnlyList<string>>)GetValue(UltraLinkModeLabelsProperty);
        set => SetValue(UltraLinkModeLabelsProperty, value);
    }

    public ObservableCollection<ButtonTesterGridButtonUserControl> UltraLinkButtons
    {
        get => (ObservableCollection<ButtonTesterGridButtonUserControl>)GetValue(UltraLinkButtonsProperty);
        init => SetValue(UltraLinkButtonsProperty, value);
    }

    public ObservableCollection<ButtonTesterGridButtonUserControl> UltraLinkAllocatedButtons
    {
        get => (ObservableCollection<ButtonTesterGridButtonUserControl>)GetValue(UltraLinkAllocatedButtonsProperty);
        init => SetValue(UltraLinkAllocatedButtonsProperty, value);
    }

    public bool HasUltraLinkBand
    {
        get => (bool)GetValue(HasUltraLinkBandProperty);
        private set => SetValue(HasUltraLinkBandPropertyKey, value);
    }

    public bool HasUltraLinkHeadroom
    {
        get => (bool)GetValue(HasUltraLinkHeadroomProperty);
        private set => SetValue(HasUltraLinkHeadroomPropertyKey, value);
    }

    public string UltraLinkUnassignedSummary
    {
        get => (string)GetValue(UltraLinkUnassignedSummaryProperty);
        private set => SetValue(UltraLinkUnassignedSummaryPropertyKey, value);
    }

    public string WheelBandTitle => DeviceInputTestStrings.WheelBand_Title;
    public string UltraLinkBandTitle => DeviceInputTestStrings.UltraLinkBand_Title;

    /// <summary>
    /// Runs on every DeviceListViewModel change, including a change to null, which clears all tiles
    /// and subscribes nothing.
    /// </summary>
    private static void OnDeviceListViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonTesterGridUserControl control)
        {
            return;
        }

        control.SetupDeviceAndEvents((WheelTesterDeviceListViewModel)e.NewValue);
    }

    /// <summary>
    /// Rebuilds against the current view model and leaves the joystick subscription alone, because
    /// the handler looks tiles up by offset at event time.
    /// </summary>
    private static void OnUltralinkButtonMapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (ButtonTesterGridUserControl)d;
        grid.UpdateButtonControls(grid.DeviceListViewModel);
    }

    private static void OnUltraLinkModeLabelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var grid = (ButtonTesterGridUserControl)d;
        grid.UpdateButtonControls(grid.DeviceListViewModel);
    }

    /// <summary>
    /// The old handler is removed first, while Joystick still refers to the previous device,
    /// because only SetupEvents replaces Joystick.
    /// </summary>
    private void SetupDeviceAndEvents(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        TearDownEvents();
        UpdateButtonControls(deviceListViewModel);

        if (deviceListViewModel != null)
        {
            SetupEvents(deviceListViewModel);
        }
    }

    private void SetupEvents(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        // SetCurrentValue changes the value without discarding a binding that may be set on
        // Joystick.
        this.SetCurrentValue(JoystickProperty, deviceListViewModel.DeviceAdapter?.Joystick);
        if (Joystick == null)
        {
            return;
        }

        Joystick.ButtonStateChanged += JoystickOnButtonStateChanged;
    }

    private Task JoystickOnButtonStateChanged(JoystickOffset joystickOffset, int value)
    {
        // Only a value of exactly 128 counts as pressed; any other value, including 0, is
        // signalled as released.
        _pulseLatch.Signal((int)joystickOffset, value == 128);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Searches the main and UltraLink tiles only, since allocated tiles are already in
    /// UltraLinkButtons. When no tile has the offset, for example an event that arrives after a
    /// rebuild to fewer buttons, nothing happens.
    /// </summary>
    private void ApplyButtonState(JoystickOffset joystickOffset, bool isPressed)
    {
        var control = UserControls
            .Concat(UltraLinkButtons)
            .FirstOrDefault(x => x.UpdateTarget == joystickOffset);
        control?.UpdateButtonState(isPressed);
    }

    /// <summary>
    /// Does nothing when Joystick is null.
    /// </summary>
    public void TearDownEvents()
    {
        if (Joystick != null)
        {
            Joystick.ButtonStateChanged -= JoystickOnButtonStateChanged;
        }
    }

    /// <summary>
    /// Rebuilds all three collections from scratch, so existing tiles and their shown states are
    /// discarded on each call.
    /// </summary>
    private void UpdateButtonControls(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        if (_buttonUpdating)
        {
            return;
        }

        _buttonUpdating = true;
        try
        {
            lock (_encoderLock)
            {
                UserControls.Clear();
                UltraLinkButtons.Clear();
                UltraLinkAllocatedButtons.Clear();

                var mainWheelControls = new List<ButtonTesterGridButtonUserControl>();

                // A missing view model, adapter or joystick gives a count of zero, so every
                // collection ends up empty and both band flags end up false.
                var buttonCount = deviceListViewModel?.DeviceAdapter?.Joystick?.ButtonCount ?? 0;
                for (var i = 0; i < buttonCount; i++)
                {
                    // Tile i listens on offset Buttons0 + i.
                    var control = new ButtonTesterGridButtonUserControl((JoystickOffset)(JoystickOffset.Buttons0 + i));
                    // Without a map every button stays in the main band. Example: with
                    // MainButtonCount 32 and 40 buttons, indices 0 to 31 go to the main band and
                    // 32 to 39 go to the UltraLink band.
                    if (UltralinkButtonMap is { } map && i >= map.MainButtonCount)
                    {
                        // Resolve takes a one-based button number, so index 32 is resolved as
                        // button 33.
                        var assignment = map.Resolve(i + 1);
                        control.SetUltraLinkAssignment(
                            assignment,
                            ResolveModeLabel(assignment),
                            deviceListViewModel?.DeviceAdapter?.Wheel);
                        UltraLinkButtons.Add(control);
                        // Encoder tiles are added to both UltraLink collections, which is what
                        // makes the allocated count a subset of the band count.
                        if (assignment.IsEncoderButton)
                        {
                            UltraLinkAllocatedButtons.Add(control);
                        }
                    }
                    else
                    {
                        mainWheelControls.Add(control);
                    }
                }

                // Main tiles are added after the loop, in index order.
                foreach (var control in mainWheelControls)
                {
                    UserControls.Add(control);
                }
            }
        }
        finally
        {
            // Kept in finally so the flags and summary match the collections even if the rebuild
            // throws. Example: 8 UltraLink tiles of which 5 are encoder buttons give headroom true
            // and a summary formatted with 3.
            HasUltraLinkBand = UltraLinkButtons.Count > 0;
            HasUltraLinkHeadroom = UltraLinkButtons.Count > UltraLinkAllocatedButtons.Count;
            UltraLinkUnassignedSummary = string.Format(
                DeviceInputTestStrings.UltraLink_UnassignedFormat,
                UltraLinkButtons.Count - UltraLinkAllocatedButtons.Count);
            _buttonUpdating = false;
        }
    }

    /// <summary>
    /// Reads UltraLinkModeLabels[EncoderSlot][ModeIndex], so slot 1 and mode 2 give the third label
    /// of the second list. Returns null for non-encoder buttons, when no labels are set, or when
    /// either index is past the end of its list.
    /// </summary>
    private string? ResolveModeLabel(UltralinkButtonAssignment assignment)
    {
        if (!assignment.IsEncoderButton || UltraLinkModeLabels == null || assignment.EncoderSlot >= UltraLinkModeLabels.Count)
        {
            return null;
        }

        var slotLabels = UltraLinkModeLabels[assignment.EncoderSlot];
        if (assignment.ModeIndex >= slotLabels.Count)
        {
            return null;
        }

        return slotLabels[assignment.ModeIndex];
    }
}

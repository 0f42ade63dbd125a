/*
 * Builds one POV indicator tile for each point-of-view controller the selected joystick reports,
 * and forwards POV change events to the matching tile on the UI thread. Setting
 * DeviceListViewModel unsubscribes the previous handler, rebuilds the tiles, then subscribes a new
 * handler tagged with the current subscription generation. TearDownEvents raises the generation,
 * so updates already queued on the dispatcher from an earlier subscription are dropped instead of
 * being applied to rebuilt tiles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SimOs.Core.Devices.Core;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using Vortice.DirectInput;

namespace SimOs.Controls;

/// <summary>
/// ButtonTesterPovButtonGridUserControl.xaml
/// </summary>
public partial class ButtonTesterPovButtonGridUserControl : UserControl
{
    public static readonly DependencyProperty UserControlsProperty = DependencyProperty.Register(nameof(UserControls), typeof(ObservableCollection<ButtonTesterPovUserControl>), typeof(ButtonTesterPovButtonGridUserControl), new PropertyMetadata(null));

    public static readonly DependencyProperty DeviceListViewModelProperty = DependencyProperty.Register(nameof(DeviceListViewModel), typeof(WheelTesterDeviceListViewModel), typeof(ButtonTesterPovButtonGridUserControl), new PropertyMetadata(null, OnDeviceListViewModelChanged));

    public static readonly DependencyProperty PovCountProperty = DependencyProperty.Register(nameof(PovCount), typeof(int), typeof(ButtonTesterPovButtonGridUserControl), new PropertyMetadata(0));

    public static readonly DependencyProperty JoystickProperty = DependencyProperty.Register(nameof(Joystick), typeof(IJoystickDevice), typeof(ButtonTesterPovButtonGridUserControl), new PropertyMetadata(null));

    /// <summary>
    /// Holds the integer values defined by PovDirection; any reported value outside this set is
    /// passed on as -1.
    /// </summary>
    private static readonly HashSet<int> validPovValues =
        new HashSet<int>(Enum.GetValues(typeof(PovDirection)).Cast<int>());

    private readonly object _povLock = new object();

    private bool _povsUpdating;
    /// <summary>
    /// The joystick and the exact delegate are stored because the handler is a lambda, and only the
    /// same delegate instance can be removed later.
    /// </summary>
    private IJoystickDevice? _subscribedJoystick;
    private Func<JoystickOffset, int, Task>? _povHandler;
    /// <summary>
    /// Raised by each TearDownEvents; every handler captures the value that is current when it
    /// subscribes.
    /// </summary>
    private int _subscriptionGeneration;

    public ButtonTesterPovButtonGridUserControl()
    {
        InitializeComponent();

        UserControls = new ObservableCollection<ButtonTesterPovUserControl>();
    }

    public ObservableCollection<ButtonTesterPovUserControl> UserControls
    {
        get => (ObservableCollection<ButtonTesterPovUserControl>)GetValue(UserControlsProperty);
        init => SetValue(UserControlsProperty, value);
    }

    public WheelTesterDeviceListViewModel DeviceListViewModel
    {
        get => (WheelTesterDeviceListViewModel)GetValue(DeviceListViewModelProperty);
        set => SetValue(DeviceListViewModelProperty, value);
    }

    public int PovCount
    {
        get => (int)GetValue(PovCountProperty);
        set => SetValue(PovCountProperty, value);
    }

    public IJoystickDevice Joystick
    {
        get => (IJoystickDevice)GetValue(JoystickProperty);
        set => SetValue(JoystickProperty, value);
    }

    private static void OnDeviceListViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonTesterPovButtonGridUserControl control)
        {
            return;
        }

        control.SetupDeviceAndEvents((WheelTesterDeviceListViewModel)e.NewValue);
    }

    private void SetupDeviceAndEvents(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        TearDownEvents();
        UpdatePovControls(deviceListViewModel);

        if (deviceListViewModel != null)
        {
            SetupEvents(deviceListViewModel);
        }
    }

    private void SetupEvents(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        this.SetCurrentValue(JoystickProperty, deviceListViewModel.DeviceAdapter?.Joystick);

        var joystick = Joystick;
        if (joystick == null)
        {
            return;
        }

        var generation = _subscriptionGeneration;
        // The lambda captures the generation, so each later event can be compared with the current
        // generation once it reaches the dispatcher.
        Func<JoystickOffset, int, Task> handler = (offset, value) =>
            JoystickOnPovStateChanged(generation, offset, value);
        joystick.PovStateChanged += handler;
        _subscribedJoystick = joystick;
        _povHandler = handler;
    }

    private Task JoystickOnPovStateChanged(int generation, JoystickOffset joystickOffset, int value)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Handlers queued before a teardown must not land on the rebuilt tiles.
            if (generation != _subscriptionGeneration)
            {
                return;
            }

            var povControl = UserControls.FirstOrDefault(x => x.UpdateTarget == joystickOffset);
            if (povControl == null)
            {
                return;
            }

            // A value that PovDirection defines is passed through as that direction; any other
            // value becomes (PovDirection)-1.
            povControl.ViewModel.UpdateDirectionPressed((PovDirection)(validPovValues.Contains(value) ? value : -1));
        });
        return Task.CompletedTask;
    }

    public void TearDownEvents()
    {
        // Raised before unsubscribing, so work already queued by the old handler fails its
        // generation check.
        _subscriptionGeneration++;
        if (_subscribedJoystick != null && _povHandler != null)
        {
            _subscribedJoystick.PovStateChanged -= _povHandler;
        }

        _subscribedJoystick = null;
        _povHandler = null;
    }

    private void UpdatePovControls(WheelTesterDeviceListViewModel deviceListViewModel)
    {
        // Makes a nested call during a rebuild return without touching the tiles.
        if (_povsUpdating)
        {
            return;
        }

        _povsUpdating = true;
        lock (_povLock)
        {
            UserControls.Clear();

            // The count is 0 when the view model, adapter or joystick is missing; the value stored
            // here bounds the loop below.
            SetCurrentValue(PovCountProperty, deviceListViewModel?.DeviceAdapter?.Joystick?.PovCount ?? 0);

            var controls = new List<ButtonTesterPovUserControl>();
            for (var i = 0; i < PovCount; i++)
            {
                // POV offsets are four apart, so POV 2 is at PointOfViewControllers0 + 8.
                var offset = (JoystickOffset)((int)JoystickOffset.PointOfViewControllers0 + (i * 4));
                var povControl = new ButtonTesterPovUserControl(offset);
                controls.Add(povControl);
            }

            // Tiles are added sorted by offset.
            controls = controls.OrderBy(x => x.UpdateTarget).ToList();

            foreach (var control in controls)
            {
                UserControls.Add(control);
            }
            
        }
        _povsUpdating = false;
    }
}

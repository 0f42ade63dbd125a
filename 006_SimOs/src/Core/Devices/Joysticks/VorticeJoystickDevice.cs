using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using Vortice.DirectInput;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// The wheel's game-controller side, read through DirectInput: the device whose product GUID
/// carries the wheel's vendor and product id is opened non-exclusively, and its buffered updates
/// move the axes, buttons and hats and publish an input snapshot per batch.
/// </summary>
public sealed class VorticeJoystickDevice : ObservableObject, IJoystickDevice, IJoystickInputSource
{
    private const int AxisMaximum = 65535;
    private const int BufferSize = 128;

    private readonly ILoggerAdapter<VorticeJoystickDevice> _logger;
    private readonly object _stateGate = new();
    private IDirectInput8? _directInput;
    private IDirectInputDevice8? _joystick;
    private AutoResetEvent? _signal;
    private IJoystickReadSource? _source;
    private CancellationTokenSource? _readCancellation;
    private Task? _readLoop;
    private System.UInt128 _buttons;
    private readonly int[] _povs = [-1, -1, -1, -1];
    private long _sequence;
    private bool _connected;
    private int _clutch1, _clutch1Percent, _clutch2, _clutch2Percent, _rotZ, _rotZPercent, _z, _zPercent;
    private int _buttonCount, _axeCount, _povCount;
    private ClutchMode _clutchMode;
    private Clutch _masterClutch;
    private DeviceOsType _osType;

    public VorticeJoystickDevice(ILoggerAdapter<VorticeJoystickDevice> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public event Func<JoystickOffset, int, Task>? ButtonStateChanged;
    public event Func<JoystickOffset, int, Task>? PovStateChanged;
    public event Action? InputPublished;

    public bool Connected { get => _connected; private set => SetProperty(ref _connected, value); }
    public int Clutch1 { get => _clutch1; private set => SetProperty(ref _clutch1, value); }
    public int Clutch1Percent { get => _clutch1Percent; private set => SetProperty(ref _clutch1Percent, value); }
    public int Clutch2 { get => _clutch2; private set => SetProperty(ref _clutch2, value); }
    public int Clutch2Percent { get => _clutch2Percent; private set => SetProperty(ref _clutch2Percent, value); }
    public int RotZ { get => _rotZ; private set => SetProperty(ref _rotZ, value); }
    public int RotZPercent { get => _rotZPercent; private set => SetProperty(ref _rotZPercent, value); }
    public int Z { get => _z; private set => SetProperty(ref _z, value); }
    public int ZPercent { get => _zPercent; private set => SetProperty(ref _zPercent, value); }
    public int ButtonCount { get => _buttonCount; private set => SetProperty(ref _buttonCount, value); }
    public int AxeCount { get => _axeCount; private set => SetProperty(ref _axeCount, value); }
    public int PovCount { get => _povCount; private set => SetProperty(ref _povCount, value); }
    public ClutchMode ClutchMode { get => _clutchMode; set => SetProperty(ref _clutchMode, value); }
    public Clutch MasterClutch { get => _masterClutch; set => SetProperty(ref _masterClutch, value); }
    public DeviceOsType OsType { get => _osType; set => SetProperty(ref _osType, value); }
    public LiveJoystickInput Live => LiveJoystickInput.For(this);
    public JoystickInputSnapshot? Input { get; private set; }

    public Task InitializeAsync(IntPtr windowHandle, int productId, int vendorId)
    {
        try
        {
            _directInput ??= DInput.DirectInput8Create();
            var instance = _directInput
                .GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedDevices)
                .FirstOrDefault(device => IsProduct(device.ProductGuid, vendorId, productId));
            if (instance is null)
            {
                _logger.LogWarning("No DirectInput game controller for VID 0x{0:X4} PID 0x{1:X4}.", vendorId, productId);
                return Task.CompletedTask;
            }

            var joystick = _directInput.CreateDevice(instance.InstanceGuid);
            joystick.SetCooperativeLevel(windowHandle, CooperativeLevel.NonExclusive | CooperativeLevel.Background);
            joystick.SetDataFormat<RawJoystickState>();
            joystick.Properties.BufferSize = BufferSize;
            ButtonCount = joystick.Capabilities.ButtonCount;
            AxeCount = joystick.Capabilities.AxeCount;
            PovCount = joystick.Capabilities.PovCount;
            _joystick = joystick;
            _signal = new AutoResetEvent(false);
            _source = new DirectInputReadSource(_directInput, joystick, _signal);
            return ConnectAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Opening the DirectInput game controller failed.");
            return Task.CompletedTask;
        }
    }

    public Task ConnectAsync()
    {
        if (_source is null || _joystick is null || _readLoop is { IsCompleted: false })
            return Task.CompletedTask;

        Connected = _joystick.Acquire().Success;
        _readCancellation = new CancellationTokenSource();
        var source = _source;
        var token = _readCancellation.Token;
        _readLoop = Task.Factory.StartNew(() => ReadLoopAsync(source, token), token,
            TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        return Task.CompletedTask;
    }

    public async Task DisconnectAsync()
    {
        _readCancellation?.Cancel();
        if (_readLoop is not null)
        {
            try
            {
                await _readLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _readLoop = null;
        _joystick?.Unacquire();
        Connected = false;
    }

    public void Dispose()
    {
        _readCancellation?.Cancel();
        _joystick?.Unacquire();
        _joystick?.Dispose();
        _directInput?.Dispose();
        _signal?.Dispose();
        _readCancellation?.Dispose();
        _joystick = null;
        _directInput = null;
        _source = null;
        Connected = false;
    }

    /// <summary>DirectInput's product GUID holds PID in the high and VID in the low word of Data1.</summary>
    private static bool IsProduct(Guid productGuid, int vendorId, int productId)
    {
        var data1 = BitConverter.ToUInt32(productGuid.ToByteArray(), 0);
        return (data1 & 0xFFFF) == (uint)vendorId && (data1 >> 16) == (uint)productId;
    }

    private async Task ReadLoopAsync(IJoystickReadSource source, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            source.UpdateSignal.WaitOne(TimeSpan.FromMilliseconds(100));
            if (!source.IsAttached())
            {
                Connected = false;
                continue;
            }

            if (!source.TryReadUpdates(out var updates) || updates.Count == 0)
                continue;

            Connected = true;
            foreach (var update in updates)
                await ApplyAsync(update).ConfigureAwait(false);
            Publish();
        }
    }

    private async Task ApplyAsync(JoystickUpdate update)
    {
        var offset = update.Offset;
        var value = update.Value;
        var (leftClutchAxis, rightClutchAxis) = ClutchAxes();
        if (offset == leftClutchAxis)
        {
            Clutch1 = value;
            Clutch1Percent = Percent(value);
        }
        if (offset == rightClutchAxis)
        {
            Clutch2 = value;
            Clutch2Percent = Percent(value);
        }
        switch (offset)
        {
            case JoystickOffset.Z:
                Z = value;
                ZPercent = Percent(value);
                return;
            case JoystickOffset.RotationZ:
                RotZ = value;
                RotZPercent = Percent(value);
                return;
        }

        if (offset is >= JoystickOffset.PointOfViewControllers0 and <= JoystickOffset.PointOfViewControllers3)
        {
            var pov = ((int)offset - (int)JoystickOffset.PointOfViewControllers0) / 4;
            lock (_stateGate)
                _povs[pov] = value;
            if (PovStateChanged is { } povHandler)
                await povHandler(offset, value).ConfigureAwait(false);
            return;
        }

        var button = (int)offset - (int)JoystickOffset.Buttons0;
        if (button is >= 0 and < JoystickInputSnapshot.ButtonCapacity)
        {
            var bit = System.UInt128.One << button;
            lock (_stateGate)
                _buttons = (value & 0x80) != 0 ? _buttons | bit : _buttons & ~bit;
            if (ButtonStateChanged is { } buttonHandler)
                await buttonHandler(offset, value).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The axes of the left and right clutch: legacy wheels Rz and Z, unified controller Gen2 X and
    /// Y; simOS wheels in separate-clutch mode the slider and Rz, in every other mode Z for both.
    /// </summary>
    private (JoystickOffset Left, JoystickOffset Right) ClutchAxes() => OsType switch
    {
        DeviceOsType.Legacy => (JoystickOffset.RotationZ, JoystickOffset.Z),
        DeviceOsType.UnifiedControllerGen2 => (JoystickOffset.X, JoystickOffset.Y),
        _ when ClutchMode == ClutchMode.Separate => (JoystickOffset.Sliders0, JoystickOffset.RotationZ),
        _ => (JoystickOffset.Z, JoystickOffset.Z),
    };

    private void Publish()
    {
        lock (_stateGate)
        {
            Input = new JoystickInputSnapshot(
                ++_sequence, System.Diagnostics.Stopwatch.GetTimestamp(),
                Clutch1, Clutch1Percent, Clutch2, Clutch2Percent, RotZ, RotZPercent, Z, ZPercent,
                _buttons, _povs[0], _povs[1], _povs[2], _povs[3]);
        }

        InputPublished?.Invoke();
    }

    private static int Percent(int raw) => (int)Math.Round(Math.Clamp(raw, 0, AxisMaximum) * 100.0 / AxisMaximum);
}

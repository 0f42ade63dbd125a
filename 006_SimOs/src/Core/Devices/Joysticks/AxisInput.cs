using System.ComponentModel;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// A single joystick axis with its raw and percentage value.
/// </summary>
public sealed class AxisInput : INotifyPropertyChanged
{
    private static readonly PropertyChangedEventArgs RawChanged = new(nameof(Raw));
    private static readonly PropertyChangedEventArgs PercentChanged = new(nameof(Percent));
    private readonly LiveJoystickInput _owner;
    private PropertyChangedEventHandler _propertyChanged;

    internal AxisInput(LiveJoystickInput owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
        // Subscription goes through the owner, which controls how handlers are added and removed.
        add => _owner.Listen(ref _propertyChanged, value, subscribe: true);
        remove => _owner.Listen(ref _propertyChanged, value, subscribe: false);
    }

    /// <summary>
    /// Gets the raw axis value.
    /// </summary>
    public int Raw { get; private set; }

    /// <summary>
    /// Gets the axis value as a percentage.
    /// </summary>
    public int Percent { get; private set; }

    internal void Update(int raw, int percent)
    {
        // Each property raises its event only when its value changes, so an unchanged raw value
        // with a new percent raises only PercentChanged.
        if (Raw != raw)
        {
            Raw = raw;
            _propertyChanged?.Invoke(this, RawChanged);
        }

        if (Percent != percent)
        {
            Percent = percent;
            _propertyChanged?.Invoke(this, PercentChanged);
        }
    }
}

/// <summary>
/// A single joystick button with its pressed state.
/// </summary>
public sealed class ButtonInput : INotifyPropertyChanged
{
    /// <summary>
    /// The cached event args avoid an allocation on every notification.
    /// </summary>
    private static readonly PropertyChangedEventArgs IsPressedChanged = new(nameof(IsPressed));
    private readonly LiveJoystickInput _owner;
    private PropertyChangedEventHandler _propertyChanged;

    internal ButtonInput(LiveJoystickInput owner, int index)
    {
        _owner = owner;
        Index = index;
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
        add => _owner.Listen(ref _propertyChanged, value, subscribe: true);
        remove => _owner.Listen(ref _propertyChanged, value, subscribe: false);
    }

    /// <summary>
    /// Gets the button index.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Gets whether the button is pressed.
    /// </summary>
    public bool IsPressed { get; private set; }

    internal void Update(bool isPressed)
    {
        // Repeated reports of the same state raise nothing.
        if (IsPressed != isPressed)
        {
            IsPressed = isPressed;
            _propertyChanged?.Invoke(this, IsPressedChanged);
        }
    }
}

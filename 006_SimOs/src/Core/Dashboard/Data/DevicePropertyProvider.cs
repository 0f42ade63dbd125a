/*
 * Publishes the attached device's state into a PropertyBag on each update, using slot numbers
 * looked up once from the registry by property name. SetDevice swaps the adapter and settings.
 * Update writes the connection flag and names, and then, if settings exist, each setting that has
 * a value. A negative slot is skipped, so properties the registry lacks are ignored.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Dashboard.Data;

public sealed class DevicePropertyProvider : IPropertyProvider
{
    private IUsbDeviceAdapter? _adapter;
    private DeviceSettings? _settings;
    /// <summary>
    /// Resolved at construction; a negative value means the registry has no such property and its
    /// write is skipped.
    /// </summary>
    private readonly int _connectedSlot;
    private readonly int _deviceNameSlot;
    private readonly int _wheelNameSlot;
    private readonly int _bitePointSlot;
    private readonly int _clutchModeSlot;
    private readonly int _displayBrightnessSlot;
    private readonly int _displayEnabledSlot;
    private readonly int _touchEnabledSlot;
    private readonly int _ledBrightnessSlot;
    private readonly int _dashboardProfileSlot;

    private DevicePropertyProvider(PropertyRegistry registry)
    {
        _connectedSlot = registry.GetSlot("Device.Connected");
        _deviceNameSlot = registry.GetSlot("Device.Name");
        _wheelNameSlot = registry.GetSlot("Device.WheelName");
        _bitePointSlot = registry.GetSlot("Device.BitePoint");
        _clutchModeSlot = registry.GetSlot("Device.ClutchMode");
        _displayBrightnessSlot = registry.GetSlot("Device.DisplayBrightness");
        _displayEnabledSlot = registry.GetSlot("Device.DisplayEnabled");
        _touchEnabledSlot = registry.GetSlot("Device.TouchEnabled");
        _ledBrightnessSlot = registry.GetSlot("Device.LedBrightness");
        _dashboardProfileSlot = registry.GetSlot("Device.DashboardProfile");
    }

    public void Update(PropertyBag bag)
    {
        // Read once so a concurrent SetDevice cannot change them during this update.
        var adapter = _adapter;
        var settings = _settings;
        // With no adapter, only Connected is written, as 0; name and setting slots are left
        // untouched.
        if (adapter == null)
        {
            if (_connectedSlot >= 0)
            {
                bag.SetNumeric(_connectedSlot, 0);
            }
            return;
        }

        if (_connectedSlot >= 0)
        {
            bag.SetNumeric(_connectedSlot, adapter.IsConnected ? 1 : 0);
        }

        if (_deviceNameSlot >= 0)
        {
            bag.SetString(_deviceNameSlot, adapter.ConnectionStatus?.ConnectionString);
        }

        if (_wheelNameSlot >= 0)
        {
            bag.SetString(_wheelNameSlot, adapter.Wheel?.Name);
        }

        // Without settings, every setting slot keeps whatever the bag already held.
        if (settings == null)
        {
            return;
        }

        // A setting with no value leaves its slot untouched rather than writing 0.
        if (_bitePointSlot >= 0 && settings.BitePoint.HasValue)
        {
            bag.SetNumeric(_bitePointSlot, settings.BitePoint.Value);
        }
        if (_clutchModeSlot >= 0 && settings.ClutchMode.HasValue)
        {
            // The enum is published by its member name.
            bag.SetString(_clutchModeSlot, settings.ClutchMode.Value.ToString());
        }

        if (_displayBrightnessSlot >= 0 && settings.DisplayBrightness.HasValue)
        {
            bag.SetNumeric(_displayBrightnessSlot, settings.DisplayBrightness.Value);
        }
        if (_displayEnabledSlot >= 0 && settings.DisplayEnabled.HasValue)
        {
            bag.SetNumeric(_displayEnabledSlot, settings.DisplayEnabled.Value ? 1 : 0);
        }

        if (_touchEnabledSlot >= 0 && settings.TouchEnabled.HasValue)
        {
            bag.SetNumeric(_touchEnabledSlot, settings.TouchEnabled.Value ? 1 : 0);
        }

        if (_ledBrightnessSlot >= 0 && settings.LedBrightness.HasValue)
        {
            bag.SetNumeric(_ledBrightnessSlot, (byte)settings.LedBrightness.Value);
        }

        // Unlike the nullable settings above, this is written whenever settings exist, even when
        // the profile name is null.
        if (_dashboardProfileSlot >= 0)
        {
            bag.SetString(_dashboardProfileSlot, settings.SelectedDashboardProfile);
        }
    }

    public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions()
        => DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Device);

    /// <summary>
    /// Passing a null adapter detaches the device; the next Update reports Connected as 0.
    /// </summary>
    public void SetDevice(IUsbDeviceAdapter? adapter, DeviceSettings? settings = null)
    {
        _adapter = adapter;
        _settings = settings;
    }

    /// <summary>
    /// The only way to construct one, so slots are always resolved from a registry.
    /// </summary>
    public static DevicePropertyProvider Create(PropertyRegistry registry)
    {
        return new DevicePropertyProvider(registry);
    }
}

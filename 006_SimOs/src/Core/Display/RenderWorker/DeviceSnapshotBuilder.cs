/*
 * Assembles one registry of dashboard properties from the telemetry, controller, device, car and
 * UltraLink definitions, then keeps a reusable bag and three feed-backed providers for it. Each
 * Capture call clears the bag for a new frame, lets every provider write into it and copies the
 * result into an immutable snapshot together with the feed's joystick and device version counters.
 */
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Isolation;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Builds device snapshots from the current dashboard properties.
/// </summary>
public sealed class DeviceSnapshotBuilder
{
    private readonly DeviceDashboardPropertyFeed? _feed;
    private readonly PropertyRegistry _registry;
    private readonly PropertyBag _bag;
    private readonly IPropertyProvider[] _providers;

    // The feed may be null; the absent feed then supplies the providers.
    public DeviceSnapshotBuilder(DeviceDashboardPropertyFeed? feed)
    {
        // Kept only to read the version counters in Capture; the providers below are created from
        // this feed or from the absent feed.
        _feed = feed;
        IReadOnlyList<PropertyMetadata> telemetry = TelemetryPropertyProvider.Create().Registrations;
        IReadOnlyList<PropertyMetadata> joystick = DashboardPropertyCatalog.GetPropertyDefinitions(
            DashboardPropertyFeedKind.Controller);
        IReadOnlyList<PropertyMetadata> device = DashboardPropertyCatalog.GetPropertyDefinitions(
            DashboardPropertyFeedKind.Device);
        IReadOnlyList<PropertyMetadata> car = CarPropertyProvider.GetPropertyDefinitions();
        IReadOnlyList<PropertyMetadata> configuration = DashboardPropertyCatalog.GetPropertyDefinitions(
            DashboardPropertyFeedKind.UltraLink);
        // The capacity is the sum of the five lists, so the combined catalog is filled without
        // regrowing.
        var catalog = new List<PropertyMetadata>(
            telemetry.Count + joystick.Count + device.Count + car.Count + configuration.Count);
        catalog.AddRange(telemetry);
        catalog.AddRange(joystick);
        catalog.AddRange(device);
        catalog.AddRange(car);
        catalog.AddRange(configuration);

        // Bag and providers all use this one registry, so values written by providers land in
        // slots the snapshot can read back.
        _registry = PropertyRegistry.Build(catalog);
        _bag = _registry.CreateBag();
        IDashboardPropertyFeed actualFeed = (IDashboardPropertyFeed?)feed ?? AbsentDevicePropertyFeed.Instance;
        // Three providers cover controller, device and UltraLink; telemetry and car definitions
        // are registered but get no provider here.
        _providers =
        [
            actualFeed.CreateProvider(DashboardPropertyFeedKind.Controller, _registry, applyCurrentContext: true),
            actualFeed.CreateProvider(DashboardPropertyFeedKind.Device, _registry, applyCurrentContext: true),
            actualFeed.CreateProvider(DashboardPropertyFeedKind.UltraLink, _registry, applyCurrentContext: true)
        ];
    }

    /// <summary>Updates the bag and captures one immutable device snapshot.</summary>
    public DeviceSnapshot Capture()
    {
        // The versions are read before any provider updates the bag; without a feed both are 0.
        int joystickVersion = _feed?.JoystickVersion ?? 0;
        int deviceVersion = _feed?.DeviceVersion ?? 0;
        _bag.BeginFrame();
        foreach (IPropertyProvider provider in _providers)
        {
            provider.Update(_bag);
        }

        return DeviceSnapshot.FromBag(_registry, _bag, joystickVersion, deviceVersion);
    }
}

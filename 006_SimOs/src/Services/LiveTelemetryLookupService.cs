using SimOs.Core.Dashboard.Data;
using SimOs.Core.GameTelemetry;
using SimOs.Models;

namespace SimOs.Services;

/// <summary>
/// Looks up property values in the <see cref="TelemetryDispatcher"/>'s most recently published telemetry.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class LiveTelemetryLookupService
{
    /// <summary>
    /// The dispatcher's frame event is subscribed in the constructor and never unsubscribed, so
    /// this singleton lives as long as the dispatcher.
    /// </summary>
    private readonly TelemetryDispatcher _dispatcher;

    private PropertyBag? _bag;
    private PropertyRegistry? _registry;

    public LiveTelemetryLookupService(TelemetryDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
        _dispatcher.FrameEmitted += OnFrameEmitted;
    }

    /// <summary>Numeric value of <paramref name="propertyName"/> in the most recent telemetry, if any.</summary>
    public double? GetNumeric(string propertyName)
    {
        // Until the first frame arrives both fields are null and every lookup returns null rather
        // than throwing.
        if (_bag is null || _registry is null || string.IsNullOrEmpty(propertyName))
        {
            return null;
        }
        // A name the registry does not know, or one mapped to a negative slot, yields null instead
        // of reading the bag.
        return _registry.TryGetSlot(propertyName, out var slot) && slot >= 0 ? _bag.GetNumeric(slot) : null;
    }

    /// <summary>String value of <paramref name="propertyName"/> in the most recent telemetry, if any.</summary>
    public string? GetString(string propertyName)
    {
        if (_bag is null || _registry is null || string.IsNullOrEmpty(propertyName))
        {
            return null;
        }
        return _registry.TryGetSlot(propertyName, out var slot) && slot >= 0 ? _bag.GetString(slot) : null;
    }

    private void OnFrameEmitted(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        // The bag and the registry are swapped as two separate writes, so a reader on another
        // thread may briefly pair a new bag with the old registry.
        _bag = bag;
        _registry = registry;
    }
}

using SimOs.Models;

namespace SimOs.Core.Dashboard.Data;

public enum DashboardPropertyFeedKind
{
    Controller,
    Device,
    UltraLink,
}

/// <summary>
/// Resolves the car profile for a simulator and car, with a fallback car id.
/// </summary>
public interface ICarProfileResolver
{
    /// <summary>
    /// Null means no profile could be found, even after the fallback car id.
    /// </summary>
    LovelyCarDataLedProfile? ResolveProfile(string? simId, string? carId, string? fallbackCarId);
}

public interface IDashboardPropertyFeed
{
    /// <summary>
    /// applyCurrentContext is passed through to the feed implementation unchanged.
    /// </summary>
    IPropertyProvider CreateProvider(
        DashboardPropertyFeedKind kind, PropertyRegistry registry, bool applyCurrentContext);
}

/// <summary>
/// Updates a property bag with current values.
/// </summary>
public interface IPropertyProvider
{
    void Update(PropertyBag bag);
}

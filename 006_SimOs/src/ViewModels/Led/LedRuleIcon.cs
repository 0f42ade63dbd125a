namespace SimOs.ViewModels.Led;

/// <summary>The icon shown beside a rule in the rules list.</summary>
public enum LedRuleIcon
{
    Circle,
    Spark,
    Flag,
    Bars,
    Gear,
    Pulse,
    Wing,
    Car,
    Gauge,
    Fuel,
    Thermometer,
    Brush,
}

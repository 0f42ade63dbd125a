/*
 * Defines dashboard layout and binding enums: grid sizing, resize behaviour, overlay anchors,
 * triggers, guides, pod types, binding categories, dismiss behaviour and content alignment.
 * Several members are aliases that share a value with another member.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Models;

public enum GridSizeMode
{
    Star,
    Fixed,
    /// <summary>
    /// Auto aliases Star, so a grid size set to Auto reads back as equal to Star.
    /// </summary>
    Auto = Star,
}

public enum DashboardResizeMode
{
    Fixed,
    Fit,
    Stretch,
    Clip,
}

public enum OverlayAnchor
{
    Center,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum TriggerType
{
    TelemetryCondition,
    NamedEvent,
    Manual,
}

public enum GuideOrientation
{
    Horizontal,
    Vertical,
}

public enum PodType
{
    SingleValue,
    MultiValueGrid,
    GearIndicator,
    GearWithSpeed,
    LapTimesStack,
    RpmBar,
    VerticalBars,
    DeltaDisplay,
    SpeedDisplay,
    FuelGauge,
    TireTemps,
    FlagDisplay,
    PositionDisplay,
    LapCounter,
    SessionTimer,
    IncidentCounter,

    // Driving helper pods
    BrakeBiasDisplay,
    TractionControlDisplay,
    AbsDisplay,
    EngineMapDisplay,
    GapDisplay,
    DualValue,
    /// <summary>
    /// Empty is the last member, so adding a pod type before it changes Empty's number.
    /// </summary>
    Empty,
}

public enum DataBindingCategory
{
    Core,
    LapTimes,
    Session,
    Fuel,
    Temperatures,
    CarSettings,
    Tires,
    Flags,
}

public enum DismissBehavior
{
    AutoTimer,
    ConditionCleared,
    Manual,
    Never,
}

public enum HorizontalContentAlignment
{
    Stretch,
    Start,
    Center,
    End,
    /// <summary>
    /// Left and Right share values with Start and End, so Left == Start is true.
    /// </summary>
    Left = Start,
    Right = End,
}

public enum VerticalContentAlignment
{
    Stretch,
    Start,
    Center,
    End,
    /// <summary>
    /// Top, Middle and Bottom alias Start, Center and End, matching the horizontal names value for
    /// value.
    /// </summary>
    Top = Start,
    Middle = Center,
    Bottom = End,
}

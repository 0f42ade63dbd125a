/*
 * Defines the enums that set a dashboard component's type, units, font handling, animation,
 * template target and zone marker placement.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Components;

public enum ComponentType
{
    Text,
    Bar,
    Trace,
    Icon,
    Separator,
    Button,
    Slider,
    Gauge,
    RadialBar,
    Shape,
    Image,
    ProgressRing,
    StackedText,
    Container,
    /// <summary>
    /// Each alias shares the value of the member it names, so Chart, TraceHistory and Trace are all
    /// equal.
    /// </summary>
    Pixel = Icon,
    TraceHistory = Trace,
    Chart = Trace,
    LinearLevelBar = Bar,
    CycleContainer = Container,
}

public enum ComponentLengthUnit
{
    Pixels,
    Percentage,
}

public enum FontRenderMode
{
    System,
    SvgGlyph,
}

public enum FontSizeMode
{
    Fixed,
    FillCell,
}

public enum AnimationType
{
    Flash,
    Pulse,
    ColorTransition,
    ScaleBounce,
    FadeInOut,
}

public enum EasingType
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}

public enum TemplateTarget
{
    Pod,
    Overlay,
    Popup,
}

public enum ZoneMarkerEdge
{
    Top,
    Right,
    Bottom,
    Left,
}

public enum ZoneMarkerPlacement
{
    Start,
    Center,
    End,
}

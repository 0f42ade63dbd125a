/*
 * Lists the overlay types a dashboard can show.
 */
namespace SimOs.Core.Dashboard.Overlays;

public enum OverlayType
{
    None,
    BitePoint,
    ClutchMode,
    LedBrightness,
    TractionControl,
    Abs,
    EngineMap,
    BrakeBias,
    UltraLinkMode,
    Custom,
}

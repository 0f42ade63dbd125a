/*
 * Builds the built-in overlay definitions used as defaults. Five simple-value overlay types share
 * one factory, which takes its grid and components from a system template and adds a centered
 * 800×270 surface with an opaque black, square-cornered, borderless background that auto-dismisses
 * after 2000 ms. Bite point and clutch mode each have their own factory with a fixed id, a smaller
 * size and their own timer. CreateDefinition sends a caller's id, name and type through these same
 * factories. No state is kept between calls, and every call builds new definition objects.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Provides default overlay definitions for built-in overlay types.
/// </summary>
public static class BuiltInOverlayDefinitions
{
    /// <summary>
    /// Returns seven definitions in a fixed order: the five simple-value types first, then bite
    /// point and clutch mode, each with a "builtin-" id.
    /// </summary>
    public static IReadOnlyList<OverlayDefinition> GetDefaults()
    {
        return
        [
            CreateSimpleValueOverlay("builtin-brake-bias", "Brake Bias", OverlayType.BrakeBias),
            CreateSimpleValueOverlay("builtin-traction-control", "Traction Control", OverlayType.TractionControl),
            CreateSimpleValueOverlay("builtin-abs", "ABS", OverlayType.Abs),
            CreateSimpleValueOverlay("builtin-engine-map", "Engine Map", OverlayType.EngineMap),
            CreateSimpleValueOverlay("builtin-led-brightness", "LED Brightness", OverlayType.LedBrightness),
            CreateBitePointOverlay(),
            CreateClutchModeOverlay()
        ];
    }

    /// <summary>
    /// For BitePoint and ClutchMode, the `with` expression copies the fixed built-in definition and
    /// replaces only Id and Name, so size and timer stay as built in. Every other type falls
    /// through to the simple-value factory, so CreateDefinition("x", "ABS", OverlayType.Abs) gives
    /// an 800×270 overlay with id "x".
    /// </summary>
    public static OverlayDefinition CreateDefinition(string id, string name, OverlayType type)
    {
        return type switch
        {
            OverlayType.BitePoint => CreateBitePointOverlay() with { Id = id, Name = name },
            OverlayType.ClutchMode => CreateClutchModeOverlay() with { Id = id, Name = name },
            _ => CreateSimpleValueOverlay(id, name, type)
        };
    }

    /// <summary>
    /// Only this factory sets StyleOverrides. The bite point and clutch mode definitions leave it
    /// unset.
    /// </summary>
    private static OverlayDefinition CreateSimpleValueOverlay(string id, string name, OverlayType type)
    {
        var template = SystemOverlayTemplates.SimpleValue();

        return new OverlayDefinition
        {
            Id = id,
            Name = name,
            OverlayType = type,
            Width = 800,
            Height = 270,
            PositionMode = OverlayPositionMode.Center,
            Grid = template.Grid,
            Components = template.Components,
            StyleOverrides = new SurfaceStyleOverrides
            {
                BackgroundColor = ArgbColor.FromRgb(0, 0, 0),
                BackgroundOpacity = 1.0,
                CornerRadius = 0,
                BorderThickness = 0
            },
            DismissBehavior = new DismissConfig
            {
                Behavior = DismissBehavior.AutoTimer,
                AutoDismissMs = 2000
            }
        };
    }

    /// <summary>
    /// Stays up for 3000 ms, longer than the 2000 ms used by the other built-ins.
    /// </summary>
    private static OverlayDefinition CreateBitePointOverlay()
    {
        var template = SystemOverlayTemplates.BitePoint();

        return new OverlayDefinition
        {
            Id = "builtin-bite-point",
            Name = "Bite Point",
            OverlayType = OverlayType.BitePoint,
            Width = 220,
            Height = 120,
            PositionMode = OverlayPositionMode.Center,
            Grid = template.Grid,
            Components = template.Components,
            DismissBehavior = new DismissConfig
            {
                Behavior = DismissBehavior.AutoTimer,
                AutoDismissMs = 3000
            }
        };
    }

    private static OverlayDefinition CreateClutchModeOverlay()
    {
        var template = SystemOverlayTemplates.ClutchMode();

        return new OverlayDefinition
        {
            Id = "builtin-clutch-mode",
            Name = "Clutch Mode",
            OverlayType = OverlayType.ClutchMode,
            Width = 200,
            Height = 100,
            PositionMode = OverlayPositionMode.Center,
            Grid = template.Grid,
            Components = template.Components,
            DismissBehavior = new DismissConfig
            {
                Behavior = DismissBehavior.AutoTimer,
                AutoDismissMs = 2000
            }
        };
    }
}

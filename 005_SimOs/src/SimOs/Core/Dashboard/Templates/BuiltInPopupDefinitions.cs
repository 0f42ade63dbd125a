/*
 * Builds the dashboard's default popup definitions. GetDefaults assembles twelve definitions from
 * three builders: CreateCardPopup for centered cards and CreateAlertBanner for wide top banners,
 * both taking their grid and components from SystemPopupTemplates layouts, and
 * CreateUltraLinkPopup, which defines its own layout inline. The card and banner builders turn a
 * nullable dismiss time into either a timed or a manual DismissConfig. CreateDefinition reuses the
 * card and banner builders at Normal priority for popup types that lack a dedicated entry.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Default PopupDefinitions for the built-in popup types.
/// </summary>
public static class BuiltInPopupDefinitions
{
    /// <summary>Returns fresh copies of every built-in popup. Safe to call repeatedly; each call builds new instances.</summary>
    public static IReadOnlyList<PopupDefinition> GetDefaults()
    {
        // Every id here starts with "builtin-". Entries that pass dismissMs: null stay up until
        // dismissed manually. The two repair cards share the center position and are pushed apart
        // by offsets of -44 and +44, which puts them 88 apart vertically, more than the 80 height
        // of one card.
        var result = new List<PopupDefinition>
        {
            CreateCardPopup("builtin-fastest-lap", "Fastest Lap", PopupType.FastestLap, PopupPriority.Normal),
            CreateCardPopup("builtin-personal-best", "Personal Best", PopupType.PersonalBest, PopupPriority.Normal),
            CreateCardPopup("builtin-low-fuel", "Low Fuel", PopupType.LowFuel, PopupPriority.High),
            CreateCardPopup("builtin-position-gained", "Position Gained", PopupType.PositionGained, PopupPriority.Low),
            CreateCardPopup("builtin-position-lost", "Position Lost", PopupType.PositionLost, PopupPriority.Low),
            CreateCardPopup("builtin-penalty", "Penalty", PopupType.Penalty, PopupPriority.Critical, dismissMs: null),
            CreateCardPopup("builtin-flag", "Flag", PopupType.Flag, PopupPriority.Critical, dismissMs: null),
            CreateAlertBanner("builtin-pit-limiter", "Pit Limiter", PopupType.PitLimiter, PopupPriority.High, dismissMs: null),
            CreateCardPopup("builtin-required-repair", "Required Repair", PopupType.RequiredRepair, PopupPriority.High, dismissMs: null, offsetY: -44),
            CreateCardPopup("builtin-optional-repair", "Optional Repair", PopupType.OptionalRepair, PopupPriority.Normal, dismissMs: null, offsetY: 44),
            CreateAlertBanner("builtin-tow", "Tow", PopupType.Tow, PopupPriority.High, dismissMs: null),
            CreateUltraLinkPopup("builtin-ultralink-mode", "UltraLink Mode"),
        };

        return result;
    }

    /// <summary>
    /// Builds the UltraLink mode popup: a 260 by 64 dark card anchored bottom center at vertical
    /// offset -30, with a cyan border, that auto-dismisses after 2600 ms. Its type and Normal
    /// priority are fixed, and only the id and name come from the caller.
    /// </summary>
    public static PopupDefinition CreateUltraLinkPopup(string id, string name)
    {
        return new PopupDefinition
        {
            Id = id,
            Name = name,
            PopupType = PopupType.UltraLinkMode,
            Priority = PopupPriority.Normal,
            Width = 260,
            Height = 64,
            IsAlertBanner = false,
            PositionMode = OverlayPositionMode.Anchor,
            AnchorPoint = OverlayAnchor.BottomCenter,
            OffsetY = -30,
            StyleOverrides = new SurfaceStyleOverrides
            {
                BackgroundColor = SimOs.Core.Led.Gradient.ArgbColor.FromRgb(20, 24, 30),
                BackgroundOpacity = 1.0,
                CornerRadius = 8,
                BorderThickness = 2,
                BorderColor = SimOs.Core.Led.Gradient.ArgbColor.FromRgb(0, 191, 219),
            },
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                Padding = 8,
                CellGap = 0,
                RowHeights = new List<double> { 0.38, 0.62 },
            },
            Components = new List<ComponentDefinition>
            {
                new()
                {
                    // The three text components form two layouts that exclude each other, switched
                    // on Popup.HasSubtitle. When it is false, this component spans both rows and
                    // shows the title alone at size 26. When it is true, the label-styled name in
                    // row 0 and the tabular value at size 30 in row 1 show instead. The 0.38 and
                    // 0.62 row weights give the value row the larger share.
                    Id = "ultralink-mode-solo",
                    Type = ComponentType.Text,
                    Column = 0, Row = 0,
                    RowSpan = 2,
                    DataBinding = "Popup.Title",
                    VisibilityCondition = new SimOs.Core.Conditions.SimpleCondition
                    {
                        Property = "Popup.HasSubtitle",
                        Operator = SimOs.Core.Conditions.ComparisonOp.IsFalse,
                    },
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 26,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                    },
                },
                new()
                {
                    Id = "ultralink-mode-name",
                    Type = ComponentType.Text,
                    Column = 0, Row = 0,
                    DataBinding = "Popup.Title",
                    VisibilityBinding = "Popup.HasSubtitle",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 16,
                        FontWeight = 600,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                    },
                },
                new()
                {
                    Id = "ultralink-mode-value",
                    Type = ComponentType.Text,
                    Column = 0, Row = 1,
                    DataBinding = "Popup.Subtitle",
                    VisibilityBinding = "Popup.HasSubtitle",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 30,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                    },
                },
            },
            DismissBehavior = new DismissConfig
            {
                Behavior = DismissBehavior.AutoTimer,
                AutoDismissMs = 2600,
            },
        };
    }

    /// <summary>Fallback for a PopupType that has no dedicated builder - defaults to the safest shape based on IsAlertBanner.</summary>
    public static PopupDefinition CreateDefinition(string id, string name, PopupType type, bool isAlertBanner)
        => isAlertBanner
            ? CreateAlertBanner(id, name, type, PopupPriority.Normal)
            : CreateCardPopup(id, name, type, PopupPriority.Normal);

    /// <summary>
    /// Builds a 280 by 80 centered card from the PopupCard layout. dismissMs defaults to 4000, so a
    /// caller that omits it gets an AutoTimer of 4000 ms, while an explicit null gives manual
    /// dismissal. offsetY shifts the card vertically.
    /// </summary>
    private static PopupDefinition CreateCardPopup(
        string id, string name, PopupType type, PopupPriority priority, int? dismissMs = 4000, double offsetY = 0)
    {
        var layout = SystemPopupTemplates.PopupCard();
        var definition = new PopupDefinition
        {
            Id = id,
            Name = name,
            PopupType = type,
            Priority = priority,
            Width = 280,
            Height = 80,
            IsAlertBanner = false,
            PositionMode = OverlayPositionMode.Center,
            OffsetY = offsetY,
            Grid = layout.Grid,
            Components = layout.Components,
        };
        // For example, Fastest Lap passes no time and gets AutoTimer 4000, while Penalty passes
        // null and gets Manual.
        definition.DismissBehavior = dismissMs is null
            ? new DismissConfig { Behavior = DismissBehavior.Manual }
            : new DismissConfig { Behavior = DismissBehavior.AutoTimer, AutoDismissMs = dismissMs.Value };
        return definition;
    }

    /// <summary>
    /// Builds a 774 by 92 banner anchored top center at vertical offset 13, using the AlertBanner
    /// layout. It has a solid red background, corner radius 14, no border, and white foreground and
    /// accent. Unlike the card builder, dismissMs defaults to null, so banners are manual unless a
    /// time is given, which is also what CreateDefinition produces for banners.
    /// </summary>
    private static PopupDefinition CreateAlertBanner(string id, string name, PopupType type, PopupPriority priority, int? dismissMs = null)
    {
        var layout = SystemPopupTemplates.AlertBanner();
        var definition = new PopupDefinition
        {
            Id = id,
            Name = name,
            PopupType = type,
            Priority = priority,
            Width = 774,
            Height = 92,
            IsAlertBanner = true,
            PositionMode = OverlayPositionMode.Anchor,
            AnchorPoint = OverlayAnchor.TopCenter,
            OffsetY = 13,
            Grid = layout.Grid,
            Components = layout.Components,
            StyleOverrides = new SurfaceStyleOverrides
            {
                // Default to the red accent color; user can change it.
                BackgroundColor = SimOs.Core.Led.Gradient.ArgbColor.FromRgb(0xF0, 0x23, 0x3F),
                BackgroundOpacity = 1.0,
                CornerRadius = 14,
                BorderThickness = 0,
                ForegroundColor = SimOs.Core.Led.Gradient.ArgbColors.White,
                AccentColor = SimOs.Core.Led.Gradient.ArgbColors.White,
            },
        };
        // Any non-null dismissMs, zero included, becomes an AutoTimer with that value; only null
        // selects Manual.
        definition.DismissBehavior = dismissMs is null
            ? new DismissConfig { Behavior = DismissBehavior.Manual }
            : new DismissConfig { Behavior = DismissBehavior.AutoTimer, AutoDismissMs = dismissMs.Value };
        return definition;
    }
}

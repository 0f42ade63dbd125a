/*
 * These records are the entries a dashboard designer lists: popup and overlay triggers, templates
 * and labelled layout snapshots. DesignerPreviewSamples turns a trigger into a filled-in sample
 * popup or overlay state for previewing. ForPopup picks a sample by popup type, then stamps the
 * trigger's identity and priority onto it. ForOverlay builds a sample state for each overlay type
 * and uses Value for the simple numeric kinds.
 */
using System;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;

namespace SimOs.Core.Dashboard.Editor;

public sealed record DashboardDesignerSnapshot(string Label, DashboardLayout Layout);

/// <summary>
/// Flag is only read when PopupType is Flag; every other popup type ignores it.
/// </summary>
public sealed record PopupTriggerItem(
    string DisplayName,
    string DefinitionId,
    PopupType PopupType,
    PopupPriority Priority,
    bool IsAlertBanner,
    FlagType Flag = FlagType.Green);

public sealed record OverlayTriggerItem(
    string DisplayName,
    string DefinitionId,
    OverlayType OverlayType);

public sealed record PopupTemplateItem(
    string DisplayName,
    PopupDefinition Definition,
    PopupType PopupType);

public sealed record OverlayTemplateItem(
    string DisplayName,
    OverlayDefinition Definition,
    OverlayType OverlayType);

public static class DesignerPreviewSamples
{
    /// <summary>
    /// The preview is built in two stages: a type-specific sample supplies the content, and the
    /// trigger then overrides the identifying fields.
    /// </summary>
    public static ActivePopup ForPopup(PopupTriggerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Sample lap times are minutes as fractions, so 1.234567 minutes is about 74.07 seconds
        // (1:14.074). Types with no case fall back to a card titled with the upper-cased display
        // name.
        ActivePopup popup = item.PopupType switch
        {
            PopupType.FastestLap => ActivePopup.CreateFastestLap(TimeSpan.FromMinutes(1.234567)),
            PopupType.PersonalBest => ActivePopup.CreatePersonalBest(TimeSpan.FromMinutes(1.345678)),
            PopupType.LowFuel => ActivePopup.CreateLowFuel(2.3),
            PopupType.PitLimiter => ActivePopup.CreatePitLimiter(),
            PopupType.PositionGained => ActivePopup.CreatePositionChange(3, gained: true),
            PopupType.PositionLost => ActivePopup.CreatePositionChange(5, gained: false),
            PopupType.Penalty => ActivePopup.CreatePenalty("DRIVE THROUGH", "Serve within 3 laps"),
            PopupType.Flag => ForFlag(item.Flag),
            PopupType.Tow => ActivePopup.CreateTow(),
            PopupType.RequiredRepair => ActivePopup.CreateRequiredRepair(45f),
            PopupType.OptionalRepair => ActivePopup.CreateOptionalRepair(30f),
            PopupType.RepairTime => Card("REPAIR TIME", "0:20"),
            PopupType.PitEntry => Card("PIT ENTRY", "Pit lane"),
            PopupType.PitExit => Card("PIT EXIT", "Track"),
            PopupType.DrsAvailable => Card("DRS AVAILABLE", null),
            PopupType.DrsActive => Card("DRS ACTIVE", null),
            PopupType.SessionStatus => Card("SESSION START", "Green flag"),
            PopupType.UltraLinkMode => ActivePopup.CreateUltraLinkMode("BB", "56.5%", 2600),
            _ => Card(item.DisplayName.ToUpperInvariant(), "Sample"),
        };
        // The with expression replaces Id, DefinitionId, Type, Priority and IsAlertBanner on the
        // sample. This means Card's fixed "designer-sample" id and Custom type never reach the
        // caller. For example, DefinitionId "x" yields Id "designer-x".
        return popup with
        {
            Id = "designer-" + item.DefinitionId,
            DefinitionId = item.DefinitionId,
            Type = item.PopupType,
            Priority = item.Priority,
            IsAlertBanner = item.IsAlertBanner,
        };
    }

    public static IOverlayState ForOverlay(OverlayTriggerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Every branch sets AutoDismissMs to null. Unlisted overlay types get a 0 to 100 slider at
        // 50, titled with the upper-cased display name.
        return item.OverlayType switch
        {
            OverlayType.BitePoint => new BitePointOverlayState
            {
                DefinitionId = item.DefinitionId,
                ClutchMode = SimOs.Models.Enums.ClutchMode.Combined,
                BitePoint = 62.5,
                CurrentClutchPosition = 45d,
                AutoDismissMs = null,
            },
            OverlayType.ClutchMode => new ClutchModeOverlayState
            {
                DefinitionId = item.DefinitionId,
                ClutchMode = SimOs.Models.Enums.ClutchMode.Combined,
                AutoDismissMs = null,
            },
            OverlayType.LedBrightness => Value(item, "LED BRIGHTNESS", "75", "%", 0, 100, 75),
            OverlayType.BrakeBias => Value(item, "BRAKE BIAS", "54.5", "%", 50, 60, 54.5),
            OverlayType.TractionControl => Value(item, "TRACTION CONTROL", "4", null, 0, 11, 4),
            OverlayType.Abs => Value(item, "ABS", "3", null, 0, 11, 3),
            OverlayType.EngineMap => Value(item, "ENGINE MAP", "6", null, 1, 12, 6),
            OverlayType.UltraLinkMode => Value(item, "BB", "56.5", null, 50, 60, 56.5),
            _ => Value(item, item.DisplayName.ToUpperInvariant(), "50", null, 0, 100, 50),
        };
    }

    private static ActivePopup ForFlag(FlagType flag)
    {
        // Green is the record's default flag, so a trigger with no flag set is previewed with the
        // Furled flag's name and colour instead.
        FlagVisualConfig visual = FlagVisualCatalog.Get(flag == FlagType.Green ? FlagType.Furled : flag);
        // Only the R, G and B channels of the primary colour are carried over. The title is the
        // upper-cased flag name followed by " FLAG".
        return ActivePopup.CreateFlag(
            visual.Name.ToUpperInvariant() + " FLAG",
            Led.Gradient.ArgbColor.FromRgb(
                visual.PrimaryColor.R,
                visual.PrimaryColor.G,
                visual.PrimaryColor.B));
    }

    /// <summary>
    /// The Id and Type set here are placeholders that ForPopup overwrites from the trigger.
    /// </summary>
    private static ActivePopup Card(string title, string? subtitle) => new()
    {
        Id = "designer-sample",
        Type = PopupType.Custom,
        Title = title,
        Subtitle = subtitle,
    };

    /// <summary>
    /// The displayed text (value and unit) and the numeric range are passed separately, so they can
    /// disagree. For brake bias, "54.5" is shown with 54.5 inside the range 50 to 60. DefinitionId
    /// and Type always come from the trigger.
    /// </summary>
    private static SimpleValueOverlayState Value(
        OverlayTriggerItem item,
        string title,
        string value,
        string? unit,
        double min,
        double max,
        double current) => new()
        {
            DefinitionId = item.DefinitionId,
            Type = item.OverlayType,
            Title = title,
            Value = value,
            Unit = unit,
            MinValue = min,
            MaxValue = max,
            CurrentValue = current,
            AutoDismissMs = null,
        };
}

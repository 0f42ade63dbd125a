using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Data.Commands.Led;
using static SimOs.Tests.Content.SharePackageTests;

namespace SimOs.Tests.Content;

public class LedProfileTests
{
    private static readonly RgbColor Yellow = new(255, 255, 0);

    [Fact]
    public void Profile_is_migrated()
    {
        var profile = new LedProfile
        {
            Name = "Old", WheelKey = "All",
            Rules =
            [
                Rule("blink", new FlashEffect { OnColor = Yellow, OffColor = default, PeriodMs = 5 }),
                Rule("driving-alert-abs-left", new SolidColorEffect { Color = Yellow }) with { Source = RuleSource.DrivingAlert, Target = RuleTarget.Group("SLI.Flags Left") },
                Rule("driving-alert-abs-right", new SolidColorEffect { Color = Yellow }) with { Source = RuleSource.DrivingAlert, Target = RuleTarget.Group("SLI.Flags Right") },
                Rule(EssentialDrivingAlertRules.FlagsId, new FlagColorMapEffect { FlagColors = new Dictionary<string, RgbColor> { ["Red"] = new(1, 2, 3) } }) with { Source = RuleSource.DrivingAlert },
            ],
        };

        var result = LedProfileMigrations.Apply(profile);

        Assert.True(result.Changed);
        Assert.Equal(10, Assert.IsType<FlashEffect>(result.Profile.Rules[0].Then).PeriodMs);
        var abs = Assert.Single(result.Profile.Rules, rule => rule.Id == EssentialDrivingAlertRules.AbsId);
        Assert.Equal(["SLI.Flags Left", "SLI.Flags Right"], abs.Target.Ids);
        var flags = Assert.IsType<FlagColorMapEffect>(result.Profile.Rules.Single(rule => rule.Id == EssentialDrivingAlertRules.FlagsId).Then);
        Assert.Equal(new RgbColor(1, 2, 3), flags.FlagColors["Red"]);
        Assert.Equal(Yellow, flags.FlagColors["Yellow"]);
        // A profile that never set its sections gets the two shipped ones; an empty list that was set stays.
        Assert.Equal([ShippedLedRuleSections.OnTrackEffectsId, ShippedLedRuleSections.DisplayLightingId], result.Profile.Sections!.Select(section => section.Id));
        Assert.Equal(ShippedLedRuleSections.OnTrackEffectsId, abs.SectionId);
        Assert.Empty(LedProfileMigrations.Apply(profile with { Sections = [] }).Profile.Sections!);
    }

    [Fact]
    public void Alert_defaults_light_the_warning_symbols_or_fall_back_to_both_sides()
    {
        static LedMap Map(params string[] groups) => new(new LedCluster("SLI",
            groups.Select((name, i) => new LedGroup(name, [3 * i, 3 * i + 1, 3 * i + 2])).ToArray()));

        var rules = EssentialDrivingAlertRules.Build(AlertTargetResolver.Resolve(Map("Flags Left", "Warning", "Flags Right")));
        var pit = Assert.IsType<PerLedColorsEffect>(rules.Single(rule => rule.Id == EssentialDrivingAlertRules.PitLimiterId).Then);
        Assert.Equal((Yellow, LedAnchor.Start), (Assert.Single(pit.Colors), pit.Anchor));
        var abs = rules.Single(rule => rule.Id == EssentialDrivingAlertRules.AbsId);
        Assert.Equal(["SLI.Flags Left", "SLI.Flags Right", "SLI.Warning"], abs.Target.Ids);
        Assert.Equal(PlacementLight.SecondLed, abs.Target.Lights!["SLI.Warning"]);

        var fallback = EssentialDrivingAlertRules.Build(AlertTargetResolver.Resolve(Map("Flags Left", "Flags Right")));
        var lowFuel = fallback.Single(rule => rule.Id == EssentialDrivingAlertRules.LowFuelId);
        Assert.Equal(["SLI.Flags Left", "SLI.Flags Right"], lowFuel.Target.Ids);
        var pair = Assert.IsType<AlternatingPairEffect>(lowFuel.Then);
        Assert.Equal((new RgbColor(255, 0, 0), Yellow), (pair.ColorA, pair.ColorB));
    }

    [Fact]
    public void Gradient_keeps_its_stop_colours_and_spreads_leds_over_the_axis()
    {
        ILedEffect effect = new GradientEffect
        {
            Direction = GradientDirection.LeftToRight,
            Stops = GradientDefinition.FromTwoColors(ArgbColors.Red, ArgbColors.DodgerBlue).Stops,
        };

        var json = JsonSerializer.Serialize(effect, LedProfileSerializerOptions.Default);
        var back = Assert.IsType<GradientEffect>(JsonSerializer.Deserialize<ILedEffect>(json, LedProfileSerializerOptions.Default));

        Assert.StartsWith("""{"$effect":"Gradient",""", json);
        Assert.Equal([ArgbColors.Red, ArgbColors.DodgerBlue], back.Stops.Select(stop => stop.Color));
        Assert.Equal([0, 0.25, 1], GradientProjector.ProjectRegions([(0, 0.5), (0, 0.625), (0, 1)], GradientDirection.TopToBottom));
    }

    [Fact]
    public void Dwell_spread_over_an_even_histogram_ends_at_redline()
    {
        var thresholds = SimOs.Core.Led.Profiles.Authoring.ThresholdSuggestionService.Suggest(
            8000, 4000, 4, SimOs.Core.Led.Profiles.Authoring.SpreadMode.DwellBased, [1, 1, 1, 1]);

        Assert.Equal([5000, 6000, 7000, 8000], thresholds);
    }
}

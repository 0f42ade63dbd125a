using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Validation;
using SimOs.Core.Led.Gradient;

namespace SimOs.Tests.Content;

public class DashboardDocumentTests
{
    [Fact]
    public void Layout_goes_to_json_and_back_unchanged()
    {
        var empty = DashboardLayout.CreateEmpty("Endurance");
        var screen = empty.Screens[0];
        var layout = empty with
        {
            Screens = [screen with { SwitchRules = [new ScreenSwitchRule { TargetScreenId = screen.Id, Priority = 2,
                Condition = new SimpleCondition { Property = "Telemetry.Rpm", Operator = ComparisonOp.GreaterThan, NumericThreshold = 7000 } }] }],
            FreeformComponents = [new ComponentDefinition { Id = "gear", Type = ComponentType.Text,
                ZoneMarkers = [new ZoneMarkerDefinition { Edge = ZoneMarkerEdge.Left, Color = ArgbColors.Red, Thickness = 2 }],
                Triggers = [new EventTrigger { EventName = "GearChanged", Animation = new AnimationDefinition { Type = AnimationType.Pulse, DurationMs = 300 } }] }],
        };
        var json = DashboardLayoutJson.Serialize(layout);

        var back = DashboardLayoutJson.Deserialize(json)!;

        Assert.Equal(json, DashboardLayoutJson.Serialize(back));
        Assert.Equal(layout.Screens[0].Layers[0].Id, back.Screens[0].Layers[0].Id);
        Assert.Equal(2, back.Screens[0].SwitchRules[0].Priority);
        var gear = back.FreeformComponents[0];
        Assert.Equal((ZoneMarkerEdge.Left, ArgbColors.Red, 2.0), (gear.ZoneMarkers![0].Edge, gear.ZoneMarkers[0].Color, gear.ZoneMarkers[0].Thickness));
        Assert.Equal((AnimationType.Pulse, 300), (gear.Triggers![0].Animation.Type, gear.Triggers[0].Animation.DurationMs));
    }

    [Fact]
    public void Linter_reports_what_is_wrong_in_a_layout()
    {
        const string document = """
            {"freeformComponents":[{"id":"trace1","type":"Trace","historySamples":10,"historySeconds":5,
              "style":{"glowy":1,"barFillColor":"#FF0000"}}]}
            """;

        var issues = DashboardDocumentLinter.Lint(document);

        Assert.Equal(
            [("historySamples,historySeconds", DashboardDocumentLintIssueKind.InvalidComponentConfiguration),
             ("glowy", DashboardDocumentLintIssueKind.UnknownStyleKey),
             ("barFillColor", DashboardDocumentLintIssueKind.UnsupportedStyleKey)],
            issues.Select(issue => (issue.Key, issue.Kind)));
        Assert.All(issues, issue => Assert.Equal("trace1", issue.ComponentId));
    }

    [Fact]
    public void Migrated_multi_value_grid_keeps_its_own_rules()
    {
        var rule = new ConditionalRule { Property = "Telemetry.Rpm", Operator = ComparisonOp.GreaterThan, NumericThreshold = 7000,
            TargetStyleProperty = "TextColor", TargetValue = "#FF0000" };
        var pod = new PodPlacement { PodId = "grid", Column = 0, Row = 0, Rules = [rule],
            Configuration = new PodConfiguration { Type = PodType.MultiValueGrid, DataBinding = "Rpm" } };

        var migrated = LegacyPodMigration.MigratePod(pod);

        Assert.Contains(rule, migrated.Rules!);
    }
}

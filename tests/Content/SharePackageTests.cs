using System.IO.Compression;
using System.Text;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Tests.Content;

public class SharePackageTests
{
    private static readonly DateTimeOffset At = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    internal static ConditionalRule<ILedEffect> Rule(string id, ILedEffect effect) => new()
    {
        Id = id, Name = id, Then = effect, Target = RuleTarget.WholeDevice(),
        When = new SimpleCondition { Property = "Telemetry.Rpm", Operator = ComparisonOp.GreaterThan, NumericThreshold = 7000 },
    };

    [Fact]
    public void Dashboard_exports_with_its_image_and_reads_back()
    {
        byte[] gif = [.. "GIF89a"u8, 1, 0, 1, 0];
        var layout = DashboardLayout.CreateEmpty("Track day") with
        {
            FreeformComponents = [new ComponentDefinition { Id = "logo", Type = ComponentType.Image, ImageKey = "logo.gif" }],
        };
        var export = DashboardShare.Export(layout, reference => reference.Key == "logo.gif" ? gif : null, "ana", At);
        Assert.Null(export.Refusal);

        var read = SharePackageReader.Read(export.Package, SharePackageKind.Dashboard);
        Assert.Equal("ana", read.Package!.Manifest!.ExportedBy);
        Assert.Equal(gif, Assert.Single(read.Package.Assets).Bytes);

        var evaluation = DashboardShare.Evaluate(export.Package, new DashboardImportTarget(_ => null, _ => false));
        Assert.Null(evaluation.Refusal);
        Assert.Equal("Track day", evaluation.Layout!.Name);
        Assert.Equal(DashboardAssetKeys.For(evaluation.Assets[0].Id), evaluation.Layout.FreeformComponents[0].ImageKey);
    }

    [Fact]
    public void Led_profile_exports_and_reads_back()
    {
        var profile = new LedProfile
        {
            Name = "Night", WheelKey = "All",
            Rules = [Rule("shift", new SolidColorEffect { Color = new RgbColor(255, 0, 0) })],
        };
        var bytes = LedProfileShare.Export(profile, null, "ana", At);

        var evaluation = LedProfileShare.Evaluate(bytes, new LedImportTarget(_ => null, _ => false, _ => null));
        Assert.Null(evaluation.Refusal);
        Assert.Equal("ana", evaluation.ExportedBy);
        Assert.Equal(profile.Id, evaluation.Profile!.Id);
        var solid = Assert.IsType<SolidColorEffect>(Assert.Single(evaluation.Profile.Rules).Then);
        Assert.Equal((255, 0, 0), (solid.Color.R, solid.Color.G, solid.Color.B));
    }

    [Fact]
    public void Led_rule_set_exports_and_reads_back()
    {
        var set = new LedRuleSet
        {
            Name = "Shift lights", WheelKey = "All",
            Rules = [Rule("flash", new FlashEffect { OnColor = new RgbColor(0, 0, 255), OffColor = default, PeriodMs = 250 })],
        };
        var read = LedRuleSetShare.Read(LedRuleSetShare.Export(set, "ana", At), _ => null);

        Assert.Null(read.Refusal);
        Assert.Equal("Shift lights", read.RuleSet.Name);
        Assert.Equal(250, Assert.IsType<FlashEffect>(Assert.Single(read.RuleSet.Rules).Then).PeriodMs);
    }

    [Fact]
    public void Bad_manifest_missing_payload_and_wrong_kind_are_refused()
    {
        static byte[] Zip(params (string Name, string Text)[] entries)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var (name, text) in entries)
                    using (var entry = archive.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes(text));
            return stream.ToArray();
        }

        var badManifest = Zip(("manifest.json", """{"format":"other","kind":"Dashboard"}"""), ("dashboard.json", "{}"));
        Assert.Equal(SharePackageRefusal.NotAPackage, SharePackageReader.Read(badManifest, SharePackageKind.Dashboard).Refusal);

        var noPayload = Zip(("manifest.json", """{"format":"simos-share","formatVersion":1,"kind":"LedProfile"}"""));
        Assert.Equal(SharePackageRefusal.Malformed, SharePackageReader.Read(noPayload, SharePackageKind.LedProfile).Refusal);

        var dashboard = DashboardShare.Export(DashboardLayout.CreateEmpty("X"), _ => null, "ana", At).Package;
        var wrongKind = SharePackageReader.Read(dashboard, SharePackageKind.LedProfile);
        Assert.Equal(SharePackageRefusal.WrongKind, wrongKind.Refusal);
        Assert.Equal(SharePackageKind.Dashboard, wrongKind.FoundKind);
    }
}

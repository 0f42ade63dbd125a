using System.Globalization;
using System.Text.Json;
using MessagePack;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Tests.Dashboard;

public sealed class DashboardJobsTests : IDisposable
{
    // On 100x50: a bar bound to Telemetry.Rpm over (0,0)-(50,25), red above 7000 rpm, and an
    // Increment button over (50,25)-(100,50).
    private const string Layout = """
        {"schemaVersion":2,"id":"t","name":"T","theme":{"backgroundColor":"#102030"},
         "freeformComponents":[
          {"id":"bar","type":"Bar","valueBinding":"Telemetry.Rpm","minBinding":"0","maxBinding":"10000",
           "freeformX":0.25,"freeformY":0.25,"freeformWidth":0.5,"freeformHeight":0.5,
           "rules":[{"property":"Telemetry.Rpm","operator":"GreaterThan","numericThreshold":7000,
                     "targetStyleProperty":"BarFillColor","targetValue":"#FF0000"}]},
          {"id":"up","type":"Button","buttonAction":"Increment","targetBinding":"Telemetry.Gear","staticText":"+",
           "freeformX":0.75,"freeformY":0.75,"freeformWidth":0.5,"freeformHeight":0.5}]}
        """;

    private readonly IsolatedFrameRenderer _renderer = new(new SkiaPodRendererRegistry());
    private readonly byte[] _pixels;

    public DashboardJobsTests()
    {
        Assert.True(_renderer.Initialize(100, 50, SharedFramePixelFormat.Bgra32));
        Assert.Null(_renderer.ApplyLayout(1, Layout));
        _pixels = new byte[_renderer.FrameBytes];
    }

    public void Dispose() => _renderer.Dispose();

    // The request crosses the request area as the host writes it and the worker reads it.
    private IsolatedFrameResult Render(float rpm)
    {
        var area = new byte[RenderProtocol.MaxRequestBytes];
        var request = new FrameRequest { LayoutVersion = 1, Telemetry = new TelemetryData { Rpm = rpm }, Scene = new() { Device = DeviceSnapshot.CreateAbsent() } };
        return _renderer.Render(FrameRequestCodec.Read(area.AsSpan(0, FrameRequestCodec.Write(request, area))), _pixels);
    }

    private uint Rgb(int x, int y) => BitConverter.ToUInt32(_pixels, (y * 100 + x) * 4) & 0xFFFFFF;

    [Fact]
    public void Layout_renders_bound_telemetry_to_pixels_and_reports_the_dirty_region()
    {
        Assert.True(Render(6000).FullFrame);
        Assert.Equal(0x00FF80u, Rgb(5, 12));
        Assert.Equal(0x282828u, Rgb(45, 12));
        Assert.Equal(0x102030u, Rgb(75, 5));

        Assert.False(Render(2000).FullFrame);
        Assert.Equal(0x282828u, Rgb(25, 12));
        Assert.Contains(new DirtyRegion(0, 0, 50, 25), _renderer.DirtyRegions);
    }

    [Theory]
    [InlineData(-1, "R")]
    [InlineData(0, "N")]
    [InlineData(3, "3")]
    public void Gear_text_shows_the_gear_letter_or_number(int gear, string expected)
    {
        var (provider, metadata) = TelemetryPropertyProvider.Create();
        var registry = PropertyRegistry.Build(metadata);
        var bag = registry.CreateBag();
        var telemetry = new TelemetryData { Gear = gear };
        bag.BeginFrame();
        provider.SetTelemetry(telemetry);
        provider.Update(bag);
        var walker = new ComponentTreeWalker(ComponentRendererRegistry.CreateDefault(), new ComponentRenderTree(), registry);
        walker.SetFrameTelemetry(telemetry);

        var bound = new ComponentDefinition { Id = "g", Type = ComponentType.Text, DataBinding = "Telemetry.Gear" };
        var templateCell = SystemPodTemplates.GearWithSpeed().Components.Single(component => component.Id == "gear");
        Assert.Equal(expected, walker.ResolveText(bound, bag));
        Assert.Equal(expected, walker.ResolveText(templateCell, bag));
    }

    [Fact]
    public void Single_value_pod_draws_its_unit_only_while_show_unit_is_on()
    {
        byte[] Draw(bool showUnit)
        {
            using var bitmap = new SkiaSharp.SKBitmap(120, 80);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            new SimOs.Core.Dashboard.Rendering.Skia.Pods.SkiaSingleValuePodRenderer().Render(canvas, new SkiaSharp.SKRect(0, 0, 120, 80),
                new SimOs.Core.Dashboard.Models.PodConfiguration { Type = SimOs.Core.Dashboard.Models.PodType.SingleValue, DataBinding = "FuelLevel",
                    StyleOverrides = new SimOs.Core.Dashboard.Models.PodStyleOverrides { ShowUnit = showUnit } },
                new TelemetryData { FuelLevel = 42 }, new SkiaDashboardRenderContext { Theme = new SimOs.Core.Dashboard.Models.DashboardTheme { Id = "t", Name = "T" } });
            return bitmap.Bytes;
        }
        Assert.NotEqual(Draw(false), Draw(true));
    }

    [Fact]
    public void Conditional_rule_restyles_the_bar_and_condition_logic_holds()
    {
        Render(8000);
        Assert.Equal(0xFF0000u, Rgb(5, 12));
        Render(6000);
        Assert.Equal(0x00FF80u, Rgb(5, 12));

        var condition = JsonSerializer.Deserialize<ConditionExpression>("""
            {"$condition":"Compound","logic":"Any","conditions":[
              {"$condition":"Compound","logic":"All","conditions":[
                {"$condition":"Simple","property":"Telemetry.Rpm","operator":"GreaterOrEqual","numericThreshold":7000},
                {"$condition":"Simple","property":"Telemetry.SimId","operator":"Equals","stringThreshold":"acc"}]},
              {"$condition":"Not","inner":{"$condition":"Simple","property":"Telemetry.Gear","operator":"Between","numericThreshold":1,"numericThresholdEnd":6}}]}
            """, LedProfileSerializerOptions.Default)!;
        bool Holds(double rpm, string sim, double gear) => ConditionEvaluator.Evaluate(condition,
            p => p switch { "Telemetry.Rpm" => rpm, "Telemetry.Gear" => gear, _ => null },
            p => p == "Telemetry.SimId" ? sim : null);
        Assert.True(Holds(7000, "acc", 3));
        Assert.False(Holds(6999, "acc", 3));
        Assert.False(Holds(8000, "ams2", 6));
        Assert.True(Holds(0, "", 7));
    }

    [Fact]
    public void Flag_shows_when_its_telemetry_arrives_and_goes_when_cleared_or_its_window_ends()
    {
        var presence = new FlagPresence();
        var telemetry = new TelemetryData { FlagGreen = true };
        var t0 = DateTimeOffset.UnixEpoch;
        Assert.Equal(FlagType.Green, presence.Resolve(telemetry, t0));
        telemetry.FlagYellow = true;
        Assert.Equal(FlagType.Yellow, presence.Resolve(telemetry, t0.AddSeconds(1)));
        telemetry.FlagYellow = false;
        Assert.Equal(FlagType.Green, presence.Resolve(telemetry, t0.AddSeconds(2)));
        Assert.Equal(FlagType.None, presence.Resolve(telemetry, t0 + FlagPresence.DefaultStateFlagDisplay));
    }

    [Fact]
    public void Touch_on_the_button_maps_to_its_hit_region_across_the_slot()
    {
        Render(0);
        var area = new byte[RenderProtocol.MaxHitRegionBytes];
        var regions = HitRegionCodec.Read(area.AsSpan(0, HitRegionCodec.Write(_renderer.HitRegions, area)));
        var hit = Assert.Single(regions, r => r.Bounds.Contains(80, 40));
        Assert.Equal(("up", ButtonAction.Increment, "Telemetry.Gear"), (hit.ComponentId, hit.Action, hit.TargetBinding));
        Assert.DoesNotContain(regions, r => r.Bounds.Contains(20, 10));
    }

    [Fact]
    public void Led_profile_reads_named_colours_and_rpm_gears_given_as_arrays()
    {
        var profile = Newtonsoft.Json.JsonConvert.DeserializeObject<LovelyCarDataLedProfile>("""
            {"ledNumber":1,"ledColor":{"redline":"orange","led1color":"lavender"},"ledRpm":{"1":[7000,5000]}}
            """)!;
        Assert.Equal((255, 165, 0), (profile.RedlineColor.R, profile.RedlineColor.G, profile.RedlineColor.B));
        Assert.Equal((230, 230, 250), (profile.StripColors[0].R, profile.StripColors[0].G, profile.StripColors[0].B));
        Assert.Equal(5000, profile.LedRpm["1"]["led1rpm"]);
    }

    [Fact]
    public void Grid_tracks_past_the_width_list_take_weight_one_within_the_bounds()
    {
        var cells = OverlayGridCalculator.ComputeCellBounds(new SkiaSharp.SKRect(0, 0, 400, 100),
            new SimOs.Core.Dashboard.Models.DashboardGridDefinition { Columns = 3, Rows = 1, CellGap = 0, ColumnWidths = [2] });
        Assert.Equal([200f, 100f, 100f], [cells[0, 0].Width, cells[0, 1].Width, cells[0, 2].Width]);
    }

    [Fact]
    public void Component_events_report_a_telemetry_drop_and_its_return()
    {
        var detector = new ComponentEventDetector();
        detector.DetectEvents(new TelemetryData());
        Assert.Equal(["Disconnected"], detector.DetectEvents(new TelemetryData { IsNull = true }));
        Assert.Contains("Connected", detector.DetectEvents(new TelemetryData()));
    }

    [Fact]
    public void Every_control_message_round_trips_through_MessagePack()
    {
        ControlMessage[] messages =
        [
            new HelloMessage(RenderProtocol.Version, "de-DE", "en-US", ["a.ttf"], [[1, 2]], NumberFormatSnapshot.From(CultureInfo.InvariantCulture.NumberFormat)),
            new ReadyMessage(RenderProtocol.Version, 42, true, true),
            new OpenSlotMessage(1, "map", "req", "res", 800, 480, SharedFramePixelFormat.Rgb565),
            new SlotOpenedMessage(1, null!),
            new CloseSlotMessage(1),
            new SetLayoutMessage(1, 2, "{}", [new BrokeredImage(DashboardImageKind.BackgroundImage, "bg", [3])],
                [new BrokeredFontFile([4], [new BrokeredFontFace("F", [400], 400, 0, [1u], [1f])])], ["F"]),
            new LayoutAppliedMessage(1, 2, "bad"),
            new LogMessage(3, "text"),
            new ProbeMessage("file", "device"),
            new ProbeResultMessage(1, 2),
            new ShutdownMessage(),
        ];
        Assert.Equal(
            typeof(ControlMessage).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ControlMessage))).OrderBy(t => t.Name),
            messages.Select(m => m.GetType()).OrderBy(t => t.Name));
        foreach (var message in messages)
        {
            var bytes = MessagePackSerializer.Serialize(message, RenderProtocol.TrustedOptions);
            var back = MessagePackSerializer.Deserialize<ControlMessage>(bytes, RenderProtocol.UntrustedOptions);
            Assert.IsType(message.GetType(), back);
            Assert.Equal(bytes, MessagePackSerializer.Serialize(back, RenderProtocol.TrustedOptions));
        }
    }
}

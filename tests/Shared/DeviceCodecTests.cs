using SimOs.Shared.Devices;

namespace SimOs.Tests.Shared;

public class DeviceCodecTests
{
    static byte[] Reply(byte command, params byte[] body) => [0x03, command, .. body];

    [Fact]
    public void Eeprom_reads_are_framed_bounded_and_a_refusal_keeps_its_status()
    {
        var packet = SimOsCommandPacket.Build(EepromProtocol.ReadCommand, EepromProtocol.BuildReadPayload(0x0102, 4));
        Assert.Equal(65, packet.Length);
        Assert.Equal(new byte[] { 0, 0x02, 0xE1, 0x02, 0x01, 4, 0 }, packet[..7]);
        Assert.False(EepromProtocol.TryParseReadResponse(packet.AsSpan(1), out _, out _, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => EepromProtocol.BuildReadPayload(0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EepromProtocol.BuildReadPayload(0, 57));

        Assert.True(EepromProtocol.TryParseReadResponse(Reply(0xE1, 0, 0x10, 0x00, 2, 0xAA, 0xBB), out var address, out var data, out _));
        Assert.Equal(0x0010, address);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, data);
        Assert.False(EepromProtocol.TryParseReadResponse(Reply(0xE1, 3), out _, out _, out var status));
        Assert.Equal(3, status);
        Assert.False(EepromProtocol.TryParseReadResponse(Reply(0xE1, 0, 0, 0, 3, 0xAA, 0xBB), out _, out _, out _));
    }

    [Theory]
    [InlineData(0x01, 0, 500, PowerEstimateAvailability.Available)]
    [InlineData(0x01, 0, 0xFFFF, PowerEstimateAvailability.Unknown)]
    [InlineData(0x00, 0, 500, PowerEstimateAvailability.Unknown)]
    [InlineData(0x00, 1, 500, PowerEstimateAvailability.NotCalibrated)]
    [InlineData(0x00, 2, 500, PowerEstimateAvailability.CalibratedForOtherHardware)]
    public void Power_estimate_is_a_number_only_when_calibrated_and_reported(byte flags, byte reason, int milliamps, PowerEstimateAvailability expected)
    {
        var report = Reply(PowerProtocol.GetEstimateCommand, 1, flags, (byte)milliamps, (byte)(milliamps >> 8), 0, 0, 0, 0, 0, 0, 40, reason, 3, 12);
        Assert.True(PowerProtocol.TryParseEstimateResponse(report, out var snapshot));
        Assert.Equal(expected, snapshot.Estimate.Availability);
        Assert.Equal(expected == PowerEstimateAvailability.Available, snapshot.Estimate.TryGetMilliamps(out var value) && value == milliamps);
        Assert.Equal(new PowerCalibrationIdentity(3, 12), snapshot.Identity);

        report[2] = 2;
        Assert.False(PowerProtocol.TryParseEstimateResponse(report, out _));
    }

    [Fact]
    public void Power_calibration_round_trips_and_ceilings_stay_in_the_onboarding_window()
    {
        var calibration = new PowerCalibration(1, new(3, 12), true, 120, 900, 800, 700, 5000, 70000, 4, 2400);
        var packet = PowerProtocol.BuildSetCalibrationPacket(calibration);
        Assert.Equal((0x02, PowerProtocol.SetCalibrationCommand), (packet[1], packet[2]));

        Assert.True(PowerProtocol.TryParseCalibrationResponse(Reply(PowerProtocol.GetCalibrationCommand, packet[3..27]), out var parsed));
        Assert.Equal(new PowerCalibration(1, new(3, 12), true, 120, 900, 800, 700, 5000, 65535, 4, 2400), parsed);

        Assert.Equal(new byte[] { 5, 10, 25 }, new[] { 100, 1000, 9999 }.Select(PowerProtocol.ToCeilingHundredMilliamps));
        Assert.Equal(new[] { true, false, true, false }, new byte[] { 0, 4, 25, 26 }.Select(PowerProtocol.IsValidCeiling));
    }

    [Fact]
    public void Diagnostics_read_versions_a_clamped_build_id_and_optional_led_counters()
    {
        var build = Reply(DiagnosticsProtocol.GetBuildCommand, 3, 5, 1, 2, 0, 17, 0, 10, 11, 4, 1, 1, 0, 0, 0, 9, (byte)'a', (byte)'b', 0);
        Assert.True(DiagnosticsProtocol.TryParseBuildResponse(build, out var diagnostics));
        Assert.Equal((new Version(3, 5, 1), new Version(0, 17, 0), new Version(10, 11, 4), "ab"),
            (diagnostics.FirmwareVersion, diagnostics.TinyUsbVersion, diagnostics.FreeRtosVersion, diagnostics.BuildId));

        var led = Reply(DiagnosticsProtocol.GetLedCommand, new byte[24]);
        led[14] = 7;
        Assert.True(DiagnosticsProtocol.TryParseLedResponse(led, out var full));
        Assert.Equal(7u, full.ScreenSwitchOns);
        Assert.True(DiagnosticsProtocol.TryParseLedResponse(led[..25], out var older));
        Assert.Null(older.ScreenSwitchOns);

        led[0] = 0x02;
        Assert.False(DiagnosticsProtocol.TryParseLedResponse(led, out _));
    }

    static byte[] IoHealth(int length)
    {
        var report = Reply(IoHealthProtocol.GetIoHealthCommand, new byte[length - 2]);
        report[32] = 2; // ADC scale shift
        return report;
    }

    [Fact]
    public void Io_health_optional_blocks_decode_only_when_clean()
    {
        Assert.True(IoHealthProtocol.TryParseResponse(IoHealth(33), out var bare));
        Assert.Equal((0, 0), (bare.AnalogButtons.Count, bare.ClutchStops.Count));
        Assert.False(IoHealthProtocol.TryParseResponse(IoHealth(33)[..32], out _));

        var report = IoHealth(65);
        report[33] = 1;            // one analog button
        report[34] = 0x11;         // captured and pressed
        report[35] = 0x34; report[36] = 0x12; report[37] = 0xAB;
        report[48] = 0x01;         // clutch 0 learned
        report[49] = 5;            // clutch 0 on ADC 5
        report[51] = 0x10;
        Assert.True(IoHealthProtocol.TryParseResponse(report, out var health));
        Assert.Equal(new AnalogButtonHealth(0x234, 0xAB1, true, true), Assert.Single(health.AnalogButtons));
        Assert.Equal(new ClutchStopHealth(0x010, 0, 0, 0, 5, true, false), health.ClutchStops[0]);

        report[34] = 0x13;         // flag for a button that is not reported
        report[49] = 6;            // no such ADC channel
        Assert.True(IoHealthProtocol.TryParseResponse(report, out var rejected));
        Assert.Equal((0, 0), (rejected.AnalogButtons.Count, rejected.ClutchStops.Count));
    }

    static readonly SmartControlsCapabilities TwoPushNoThumbs = new(2, 0, 1, SupportsClutchModes: true, HasLeds: false);

    [Fact]
    public void Smart_controls_config_round_trips_and_is_checked_against_the_device()
    {
        var config = SmartControlsConfig.Empty.WithAcceleration(1, true).WithAcceleration(11, true).WithBiteMode(0, 2, true);
        Assert.True(SmartControlsProtocol.TryDecodeConfig(SmartControlsProtocol.BuildSetPayload(config), out var decoded));
        Assert.Equal(config.AccelerationMask, decoded.AccelerationMask);
        Assert.Equal(config.BiteModeMasks, decoded.BiteModeMasks);
        Assert.True(SmartControlsProtocol.IsValidFor(config, TwoPushNoThumbs));

        Assert.False(SmartControlsProtocol.IsValidFor(config.WithAcceleration(5, true), TwoPushNoThumbs));
        Assert.False(SmartControlsProtocol.IsValidFor(config.WithBiteMode(2, 0, true), TwoPushNoThumbs));
        Assert.False(SmartControlsProtocol.IsValidFor(config.WithLocalFeedback(true), TwoPushNoThumbs));
        Assert.False(SmartControlsProtocol.IsValidFor(config, TwoPushNoThumbs with { SupportsClutchModes = false }));
    }

    [Theory]
    [InlineData(0, 2)]    // other config version
    [InlineData(2, 0x40)] // reserved acceleration bit
    [InlineData(3, 2)]    // local feedback neither 0 nor 1
    [InlineData(5, 0x10)] // reserved bite-mode bit
    public void Smart_controls_reject_malformed_blobs(int offset, byte value)
    {
        var blob = SmartControlsProtocol.BuildSetPayload(SmartControlsConfig.Empty);
        blob[offset] = value;
        Assert.False(SmartControlsProtocol.TryDecodeConfig(blob, out _));

        var report = new byte[SmartControlsProtocol.ReportPayloadSize];
        report[0] = 1;
        SmartControlsProtocol.BuildSetPayload(SmartControlsConfig.Empty).CopyTo(report, 6);
        Assert.True(SmartControlsProtocol.TryParseReport(report, out _));
        blob.CopyTo(report, 6);
        Assert.False(SmartControlsProtocol.TryParseReport(report, out _));
    }

    [Fact]
    public void UltraLink_capture_sends_an_owner_only_where_needed_and_folds_unknown_states()
    {
        Assert.Equal(UltraLinkCaptureProtocol.NoOwner, UltraLinkCaptureProtocol.BuildCaptureReport(UltraLinkCaptureOperation.Query, 2)[4]);
        Assert.Equal(2, UltraLinkCaptureProtocol.BuildCaptureReport(UltraLinkCaptureOperation.Apply, 2)[4]);

        var report = Reply(UltraLinkCaptureProtocol.CaptureCommand, new byte[28]);
        report[2] = UltraLinkCaptureProtocol.CaptureSchema;
        report[3] = (byte)UltraLinkCaptureState.WaitingForSecondButton;
        report[14] = 0x05; report[15] = 2; // slot 1: physical, configured, push encoder
        Assert.True(UltraLinkCaptureProtocol.TryParseCaptureResponse(report, out var snapshot));
        Assert.True(snapshot.IsWaitingForInput);
        Assert.True(snapshot.Slots[1].IsLinked);
        Assert.False(snapshot.Slots[0].IsLinked);

        report[3] = 10;
        Assert.True(UltraLinkCaptureProtocol.TryParseCaptureResponse(report, out var unknown));
        Assert.Equal(UltraLinkCaptureState.Idle, unknown.State);
        Assert.False(UltraLinkCaptureProtocol.TryParseCaptureResponse(report[..29], out var shortReply));
        Assert.Same(UltraLinkCaptureSnapshot.Empty, shortReply);
    }

    static DesktopConfig Desktop(byte funky = 0, params DesktopBinding[] bindings) => new(true, false, false, funky, bindings);

    [Fact]
    public void Desktop_config_round_trips_and_inventory_reads_its_bitmap()
    {
        var config = Desktop(2, new DesktopBinding(10, 0x01, [4]), new DesktopBinding(195, 0, [0, 223]));
        Assert.True(DesktopInputProtocol.TryDecodeConfig(DesktopInputProtocol.BuildConfigBody(config), out var decoded));
        Assert.Equal(((byte)2, (byte)195, (byte)223), (decoded.FunkyIndex, decoded.Bindings[1].Source, decoded.Bindings[1].Keys[1]));

        var payload = new byte[32];
        payload[0] = 1;
        payload[3] = 11;      // eleven sources
        payload[5] = 0x0C;    // sources 10 and 11
        Assert.True(DesktopInputProtocol.TryParseInventory(payload, out var inventory));
        Assert.Equal(new[] { new DesktopSource(10) }, inventory.GetAvailableSources());
    }

    public static TheoryData<DesktopConfig> RefusedDesktopConfigs => new()
    {
        Desktop(3),
        Desktop(0, new DesktopBinding(1, 0, [4]), new DesktopBinding(1, 0, [5])),
        Desktop(0, new DesktopBinding(196, 0, [4])),
        Desktop(0, new DesktopBinding(1, 0, [3])),
        Desktop(0, new DesktopBinding(1, 0, [224])),
        Desktop(0, new DesktopBinding(1, 0, [4, 4])),
        Desktop(0, new DesktopBinding(1, 0, [])),
        Desktop(0, new DesktopBinding(DesktopInputProtocol.EmptySource, 1, [])),
    };

    [Theory]
    [MemberData(nameof(RefusedDesktopConfigs))]
    public void Desktop_config_the_wheel_would_reject_is_refused(DesktopConfig config)
    {
        Assert.False(DesktopInputProtocol.IsValid(config));
        Assert.Throws<ArgumentException>(() => DesktopInputProtocol.BuildConfigBody(config));
    }
}

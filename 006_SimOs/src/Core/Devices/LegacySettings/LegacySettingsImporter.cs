using System.Threading;
using SimOs.Core.Devices.State;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.LegacySettings;

public sealed record LegacySettingsRead(
    LegacySettingsReadFailure Failure,
    LegacySettingsDecoding? Decoding = null);

/// <summary>
/// Reads the legacy wheel settings: in App Mode directly when the wheel
/// allows it, otherwise through a restart into Recovery followed by a
/// return to App Mode. A wheel with no route is refused instead of read.
/// </summary>
public sealed class LegacySettingsImporter
{
    public static readonly TimeSpan ModeChangeTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// The legacy settings written to the wheel, in write order.
    /// </summary>
    public static readonly IReadOnlyList<LegacySetting> WrittenSettings =
    [
        LegacySetting.BitePoint,
        LegacySetting.MasterClutch,
        LegacySetting.ClutchMode,
        LegacySetting.RightClutchDeadzones,
        LegacySetting.LeftClutchDeadzones,
        LegacySetting.EncoderPressTiming,
        LegacySetting.EncoderPulseWidth,
        LegacySetting.LedBrightness,
        LegacySetting.StartAnimation
    ];

    /// <summary>
    /// Write every setting through the given writer. Returns the settings
    /// the writer did not confirm; empty means the whole set was written.
    /// </summary>
    public static async Task<IReadOnlyList<LegacySetting>> ApplyAsync(
        ILegacySettingsWriter writer,
        LegacyWheelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(settings);
        var refused = new List<LegacySetting>();
        foreach (var setting in WrittenSettings)
        {
            // Writing continues after a refusal, so a single refused setting does not stop the
            // others from being attempted.
            if (!await writer.WriteAsync(setting, settings).ConfigureAwait(false))
                refused.Add(setting);
        }
        return refused;
    }

    readonly IDeliberateRecoveryTrips _trips;

    public LegacySettingsImporter(IDeliberateRecoveryTrips trips)
    {
        ArgumentNullException.ThrowIfNull(trips);
        _trips = trips;
    }

    /// <summary>
    /// Chooses how the settings can be read for the wheel's current
    /// connection state.
    /// </summary>
    public static LegacySettingsReadRoute RouteFor(ILegacySettingsWheel wheel)
    {
        ArgumentNullException.ThrowIfNull(wheel);
        return wheel.ConnectionState switch
        {
            DeviceConnectionState.ConnectedAppMode =>
                wheel.AllowsAppModeEepromRead ? LegacySettingsReadRoute.AppMode
                    : wheel.SupportsRestartIntoRecovery ? LegacySettingsReadRoute.RestartIntoRecovery
                    : LegacySettingsReadRoute.NeedsFirmwareUpdate,
            DeviceConnectionState.ConnectedRecoveryMode => LegacySettingsReadRoute.AlreadyInRecovery,
            _ => LegacySettingsReadRoute.Unavailable,
        };
    }

    /// <param name="onStep">Progress callback; each route reports the
    /// steps it performs.</param>
    public async Task<LegacySettingsRead> ReadAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(wheel);
        return RouteFor(wheel) switch
        {
            LegacySettingsReadRoute.AppMode => await ReadInAppModeAsync(wheel, onStep, cancellationToken).ConfigureAwait(false),
            LegacySettingsReadRoute.RestartIntoRecovery => await ReadThroughRecoveryAsync(wheel, onStep, cancellationToken).ConfigureAwait(false),
            LegacySettingsReadRoute.AlreadyInRecovery => await ReadInRecoveryAsync(wheel, onStep, cancellationToken).ConfigureAwait(false),
            _ => new(LegacySettingsReadFailure.NoRoute),
        };
    }

    static async Task<LegacySettingsRead> ReadInAppModeAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep,
        CancellationToken cancellationToken)
    {
        onStep?.Invoke(LegacySettingsReadStep.Reading);
        try
        {
            var dump = await LegacyEepromReader.ReadAsync(wheel.Transport, cancellationToken).ConfigureAwait(false);
            return Finish(dump, returned: true, wheel.AppModeWheelType, cancelled: false);
        }
        catch (OperationCanceledException)
        {
            return new(LegacySettingsReadFailure.Cancelled);
        }
    }

    static async Task<bool> ReturnToAppModeAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep)
    {
        // When the wheel never left App Mode, this only waits for it to become ready again.
        if (wheel.ConnectionState == DeviceConnectionState.ConnectedAppMode)
            return await wheel.WaitUntilReadyAsync(DeviceConnectionState.ConnectedAppMode, ModeChangeTimeout, CancellationToken.None)
                .ConfigureAwait(false);
        onStep?.Invoke(LegacySettingsReadStep.ReturningToAppMode);
        // The return ignores the caller's token so that cancellation cannot leave the wheel in
        // Recovery.
        if (!await wheel.WaitUntilReadyAsync(null, ModeChangeTimeout, CancellationToken.None).ConfigureAwait(false))
            return false;
        // Still in Recovery: ask the wheel to restart into App Mode.
        if (wheel.ConnectionState == DeviceConnectionState.ConnectedRecoveryMode
            && !await wheel.RestartToAppModeAsync(CancellationToken.None).ConfigureAwait(false))
            return false;
        return await wheel.WaitUntilReadyAsync(DeviceConnectionState.ConnectedAppMode, ModeChangeTimeout, CancellationToken.None)
            .ConfigureAwait(false);
    }

    static async Task<LegacyEepromDump?> ReadOnceReadyInRecoveryAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep,
        CancellationToken cancellationToken)
    {
        // A timeout or a missing transport yields null, which Finish reports as
        // DidNotEnterRecovery.
        if (!await wheel.WaitUntilReadyAsync(DeviceConnectionState.ConnectedRecoveryMode, ModeChangeTimeout, cancellationToken)
            .ConfigureAwait(false)
            || wheel.Transport is not { } transport)
            return null;
        onStep?.Invoke(LegacySettingsReadStep.Reading);
        return await LegacyEepromReader.ReadAsync(transport, cancellationToken).ConfigureAwait(false);
    }

    static LegacySettingsRead Finish(
        LegacyEepromDump? dump,
        bool returned,
        WheelType? wheelType,
        bool cancelled)
    {
        // The checks run in this order: a failed return outranks cancellation, and cancellation
        // outranks a missing dump.
        if (!returned)
            return new(LegacySettingsReadFailure.DidNotReturnToAppMode);
        if (cancelled)
            return new(LegacySettingsReadFailure.Cancelled);
        if (dump is null)
            return new(LegacySettingsReadFailure.DidNotEnterRecovery);
        // Without a known App Mode wheel type, the dump is not decoded.
        var decoding = wheelType is null
            ? new LegacySettingsDecoding(LegacySettingsOutcome.Unreadable)
            : LegacySettingsDecoder.Decode(dump, wheelType);
        return new(LegacySettingsReadFailure.None, decoding);
    }

    /// <summary>
    /// Recovery entry, read, and return to App Mode, all inside one
    /// registered trip. The return runs in a finally block, so
    /// cancellation or a failed read still brings the wheel back to
    /// App Mode; the trip ends only once the return succeeded.
    /// </summary>
    async Task<LegacySettingsRead> ReadThroughRecoveryAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep,
        CancellationToken cancellationToken)
    {
        // The wheel type is captured before the restart because it may not be available while the
        // wheel is in Recovery.
        var wheelType = wheel.AppModeWheelType;
        // The trip is registered before the restart, so the Recovery visit counts as deliberate.
        var trip = _trips.Begin(wheel.PersistentId, wheel.Serial);
        LegacyEepromDump? dump = null;
        var cancelled = false;
        var returned = false;
        try
        {
            onStep?.Invoke(LegacySettingsReadStep.RestartingIntoRecovery);
            // If the wheel refuses to restart, the dump stays null and the return still runs.
            if (await wheel.RestartIntoRecoveryAsync(cancellationToken).ConfigureAwait(false))
                dump = await ReadOnceReadyInRecoveryAsync(wheel, onStep, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            returned = await ReturnToAppModeAsync(wheel, onStep).ConfigureAwait(false);
            // When the return fails, the trip is left open.
            if (returned)
                _trips.End(trip);
        }
        // The wheel type falls back to a fresh lookup after the return, for when it was unknown
        // before the restart.
        return Finish(dump, returned, wheelType ?? wheel.AppModeWheelType, cancelled);
    }

    /// <summary>
    /// The wheel is already in Recovery when the user asks: read and
    /// return to App Mode, no restart.
    /// </summary>
    static async Task<LegacySettingsRead> ReadInRecoveryAsync(
        ILegacySettingsWheel wheel,
        Action<LegacySettingsReadStep>? onStep,
        CancellationToken cancellationToken)
    {
        // A wheel already in Recovery has no trip registered, and it still gets the return to App
        // Mode.
        LegacyEepromDump? dump = null;
        var cancelled = false;
        bool returned;
        try
        {
            dump = await ReadOnceReadyInRecoveryAsync(wheel, onStep, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            returned = await ReturnToAppModeAsync(wheel, onStep).ConfigureAwait(false);
        }
        return Finish(dump, returned, wheel.AppModeWheelType, cancelled);
    }
}

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>The behavioural thresholds the diagnostics checks judge against; the checks
/// spell out the limits they enforce beside their own names.</summary>
public static class DiagnosticThresholds
{
    /// <summary>The largest movement, in counts, still counted as holding still.</summary>
    public const int HeldAtRestMaximumMovementCounts = 6;

    /// <summary>How long a control must hold still before its check closes.</summary>
    public static readonly TimeSpan HeldAtRestMinimumDuration = TimeSpan.FromSeconds(60);

    /// <summary>Encoder reversals inside the quick window: mechanical bounce.</summary>
    public const int EncoderBounceWarningCount = 1;

    /// <summary>How close a reversal must follow the previous turn for the bounce to count.</summary>
    public static readonly TimeSpan EncoderReversalWindow = TimeSpan.FromMilliseconds(15);

    /// <summary>How far apart two turns must be to count as two turns rather than one.</summary>
    public static readonly TimeSpan EncoderTurnGap = TimeSpan.FromSeconds(1);

    /// <summary>Connects beyond the power-on one: even one is a rough cable or a lost contact.</summary>
    public const int UsbReconnectWarningCount = 1;

    /// <summary>Polls the frame loss test spans.</summary>
    public const int FrameLossWindowPolls = 15;

    /// <summary>Polls among those that must disagree for the warning.</summary>
    public const int FrameLossWarningPolls = 12;

    /// <summary>Writes the endpoint refused since connect: any is a wedged endpoint or a lost
    /// device.</summary>
    public const long FailedWriteWarningCount = 1;

    /// <summary>Watchdog misses of transfers the stream never delivered: this many, together
    /// with at least the rate below, is the warning.</summary>
    public const uint UsbDropWarningCount = 3;

    /// <summary>Watchdog misses over transfers committed to: a tenth of a percent.</summary>
    public const double UsbDropWarningRate = 0.001;

    /// <summary>Misses that are never counted as a drop.</summary>
    public const uint WatchdogMissAllowance = 1;

    /// <summary>Free stack words below which the warning shows.</summary>
    public const int StackFreeWarningWords = 32;

    /// <summary>The clutch reads within this much of its rest position.</summary>
    public const int ClutchRestMaximumPercent = 5;

    /// <summary>The clutch counts as still under this much lever motion.</summary>
    public const int ClutchStuckMaximumMovementPercent = 1;

    /// <summary>How long the clutch must stay still before the check warns.</summary>
    public static readonly TimeSpan ClutchStuckMinimumDuration = TimeSpan.FromSeconds(30);

    /// <summary>A screen write that took this long held the bus for that long, so the
    /// controls stall behind it.</summary>
    public const double ScreenWriteWarningMilliseconds = 16;

    /// <summary>The longest the two switch banks may disagree before the check calls them stuck.</summary>
    public static readonly TimeSpan ButtonDisagreementMinimumDuration = TimeSpan.FromSeconds(1);
}

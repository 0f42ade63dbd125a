namespace SimOs.Shared.Devices;

[Flags]
public enum UltraLinkSlotFlags : byte
{
    None = 0,
    Physical = 0x01,
    Enabled = 0x02,
    Configured = 0x04,
    Inverted = 0x08,
    /// <summary>
    /// Reported by firmware, not set from a stored config.
    /// </summary>
    BudgetConflict = 0x10,
}

public enum UltraLinkSourceKind : byte
{
    None = 0,
    Buttons = 1,
    PushEncoder = 2,
    ThumbEncoder = 3,
    FunkyEncoder = 4,
}

public sealed class UltralinkStatus
{
    public UltralinkStatus(
        byte slotCount,
        IReadOnlyList<UltralinkEncoderStatus> encoders,
        UltralinkLedState? ledState = null,
        UltralinkConfigModeStatus configMode = default)
    {
        SlotCount = slotCount;
        Encoders = encoders;
        LedState = ledState;
        ConfigMode = configMode;
    }

    public byte SlotCount { get; }
    public IReadOnlyList<UltralinkEncoderStatus> Encoders { get; }

    /// <summary>
    /// The firmware's raw LED debug state. Null on firmware that predates this
    /// interface — absence is "not reported", never "all zero".
    /// </summary>
    public UltralinkLedState? LedState { get; }

    /// <summary>Firmware's raw ULED mode state at query time.</summary>
    public UltralinkConfigModeStatus ConfigMode { get; }

    /// <summary>
    /// Five null entries rather than an empty list, so code indexing encoders 0 to 4 gets null
    /// instead of an out-of-range error.
    /// </summary>
    public static UltralinkStatus Empty { get; } = new(0, Array.AsReadOnly(new UltralinkEncoderStatus[5]));
}

/// <summary>
/// Decoded stored UltraLink enablement plus live wiring/budget state. SlotCount,
/// Merged and MainButtonCount describe what enabling everything would wire; when
/// the button budget makes enabling everything impossible, ButtonBudget,
/// ButtonsUsed and ButtonsRemaining describe the actual topology — are they
/// consistent, or is some requested input excluded.
/// </summary>
public sealed class UltralinkConfig : IEquatable<UltralinkConfig>
{
    // Pure data with no UI-framework, filesystem, or logging dependencies, so it
    // can live here rather than only in the US.2 WPF app (ARCHITECTURE.md).
    public static UltralinkConfig Empty { get; } = new(false, 0, 0, 0, false, 0, 0, 0);

    public UltralinkConfig(
        bool masterEnabled,
        byte physicalEncoderCount,
        byte enabledMask,
        byte slotCount,
        bool merged,
        byte mainButtonCount,
        byte buttonBudget,
        byte buttonsUsed,
        bool rebootRequired = false,
        byte invertedMask = 0)
    {
        MasterEnabled = masterEnabled;
        PhysicalEncoderCount = physicalEncoderCount;
        EnabledMask = enabledMask;
        SlotCount = slotCount;
        Merged = merged;
        MainButtonCount = mainButtonCount;
        ButtonBudget = buttonBudget;
        ButtonsUsed = buttonsUsed;
        RebootRequired = rebootRequired;
        InvertedMask = invertedMask;
    }

    public bool MasterEnabled { get; }
    public byte PhysicalEncoderCount { get; }
    public byte EnabledMask { get; }
    public byte SlotCount { get; }
    public bool Merged { get; }
    public byte MainButtonCount { get; }
    public byte ButtonBudget { get; }
    public byte ButtonsUsed { get; }

    /// <summary>
    /// Tool-state flag: set once a config this session has been applied (via
    /// cp2112/simos-control), cleared when a fresh query/reopen re-reads persisted
    /// state. The runtime has no "changed since boot" signal — the wire payload
    /// is byte-identical before and after a config write — so a UI's Apply badge
    /// tracks this, well-defined across a reopen, rather than any runtime property.
    /// </summary>
    public bool RebootRequired { get; }
    /// <summary>
    /// Clamped to zero so an over-budget topology never reports a negative remainder; for example
    /// budget 8 with 10 used gives 0.
    /// </summary>
    public int ButtonsRemaining => Math.Max(0, ButtonBudget - ButtonsUsed);

    /// <summary>
    /// Invert this physical encoder's request direction beneath the firmware's
    /// gain/clamp/ballistics (bit set = inverted). Ignored (never rejected) for a
    /// button-number encoder or an unconfigured slot; pinned unset while merged,
    /// where the firmware folds both encoders into one signed contribution.
    /// </summary>
    public byte InvertedMask { get; }

    /// <summary>
    /// Armed if the master switch is on or any encoder is individually enabled, even with the
    /// master off.
    /// </summary>
    public bool IsArmed => MasterEnabled || EnabledMask != 0;

    /// <summary>
    /// Indices outside 0 to 7 return false rather than throwing, since the mask holds only eight
    /// bits.
    /// </summary>
    public bool IsInverted(int encoderIndex) =>
        encoderIndex >= 0 && encoderIndex < 8 && (InvertedMask & (1 << encoderIndex)) != 0;

    /// <summary>
    /// Every field, including the tool-state RebootRequired, takes part, so two configs with
    /// identical wire state differ if only that flag differs.
    /// </summary>
    public bool Equals(UltralinkConfig? other) =>
        other is not null &&
        (ReferenceEquals(this, other) ||
            (MasterEnabled == other.MasterEnabled &&
                PhysicalEncoderCount == other.PhysicalEncoderCount &&
                EnabledMask == other.EnabledMask &&
                SlotCount == other.SlotCount &&
                Merged == other.Merged &&
                MainButtonCount == other.MainButtonCount &&
                ButtonBudget == other.ButtonBudget &&
                ButtonsUsed == other.ButtonsUsed &&
                RebootRequired == other.RebootRequired &&
                InvertedMask == other.InvertedMask));

    public override bool Equals(object? obj) => Equals(obj as UltralinkConfig);

    /// <summary>
    /// Split into two nested Combine calls because one overload takes at most eight values and
    /// there are ten fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(MasterEnabled, PhysicalEncoderCount, EnabledMask, SlotCount, Merged),
        HashCode.Combine(MainButtonCount, ButtonBudget, ButtonsUsed, RebootRequired, InvertedMask));
}

/// <summary>
/// Sent as a byte; values must match the firmware's operation codes.
/// </summary>
public enum UltraLinkCaptureOperation : byte
{
    Query = 0,
    Start = 1,
    Cancel = 2,
    Clear = 3,
    Apply = 4,
}

/// <summary>
/// Numbers are shared with firmware; Captured was placed after Failed, so the numeric order is not
/// the state order.
/// </summary>
public enum UltraLinkCaptureState : byte
{
    Idle = 0,
    WaitingForSource = 1,
    WaitingForSecondButton = 2,
    Saving = 3,
    Complete = 4,
    Canceled = 5,
    TimedOut = 6,
    Blocked = 7,
    Failed = 8,
    Captured = 9,
}

/// <summary>
/// Status for a capture request, separate from the capture state; Pending means the request was
/// taken but has not finished.
/// </summary>
public enum UltraLinkCaptureStatus : byte
{
    Ok = 0,
    Invalid = 1,
    Denied = 2,
    Busy = 3,
    WriteFailed = 4,
    BadFragment = 5,
    TooLarge = 6,
    Unsupported = 7,
    Pending = 8,
}

/// <summary>
/// Not byte-backed, so it is not given a wire width here.
/// </summary>
public enum PowerEstimateAvailability
{
    Unknown,
    Available,
    NotCalibrated,
    CalibratedForOtherHardware,
}

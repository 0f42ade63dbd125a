/*
 * Builds a fixed catalogue of wheel diagnostic checks once, at construction, and exposes it two
 * ways: as a flat list and as per-subsystem summaries that share the same check instances. Apply
 * pushes a batch of results into the matching checks, refreshes every summary, then recounts
 * statuses across the whole catalogue and stamps the time. A check missing from a batch keeps its
 * earlier state, so the counts reflect everything applied so far. The observable fields become
 * change-notifying properties through the toolkit's source generator, so the class must stay
 * partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// Device-specific evidence grouped in the exact order a product owner should
/// investigate it. Every child check keeps its own raw values and conclusion.
/// </summary>
public sealed partial class DeviceDiagnosticsModel : ObservableObject
{
    /// <summary>
    /// Built from Checks by ToDictionary, which throws on a repeated id, so each DiagnosticCheckId
    /// may appear only once in the catalogue.
    /// </summary>
    private readonly Dictionary<DiagnosticCheckId, DiagnosticCheck> _byId;

    public DeviceDiagnosticsModel()
    {
        // List order matters: GroupBy below keeps each subsystem's first appearance and the source
        // order inside each group, so this order is the display order of both subsystems and their
        // checks.
        Checks =
        [
            Create(
                DiagnosticCheckId.AnalogPaddles,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_AnalogPaddles,
                Resources.Strings.DeviceDiagnosticsStrings.Source_AnalogPaddlesNone),
            Create(
                DiagnosticCheckId.Encoders,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_Encoders,
                Resources.Strings.DeviceDiagnosticsStrings.Source_Encoders),
            Create(
                DiagnosticCheckId.WheelWindowsAgreement,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_WheelWindowsAgreement,
                Resources.Strings.DeviceDiagnosticsStrings.Source_WheelWindowsAgreement),
            Create(
                DiagnosticCheckId.ExpandersAndAcquisition,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_ExpandersAndAcquisition,
                Resources.Strings.DeviceDiagnosticsStrings.Source_ExpandersAndAcquisition),
            Create(
                DiagnosticCheckId.IoHealth,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_IoHealth,
                Resources.Strings.DeviceDiagnosticsStrings.Source_IoHealth),
            Create(
                DiagnosticCheckId.I2cBus,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_I2cBus,
                Resources.Strings.DeviceDiagnosticsStrings.Source_I2cBus),
            Create(
                DiagnosticCheckId.ButtonPinsSelfTest,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_ButtonPinsSelfTest,
                Resources.Strings.DeviceDiagnosticsStrings.Source_ButtonPinsSelfTest),
            Create(
                DiagnosticCheckId.PaddleNeutralAndTravel,
                DiagnosticSubsystem.Inputs,
                Resources.Strings.DeviceDiagnosticsStrings.Title_PaddleNeutralAndTravel,
                Resources.Strings.DeviceDiagnosticsStrings.Source_NotReported),

            Create(
                DiagnosticCheckId.UsbConnection,
                DiagnosticSubsystem.ConnectionAndFirmware,
                Resources.Strings.DeviceDiagnosticsStrings.Title_UsbConnection,
                Resources.Strings.DeviceDiagnosticsStrings.Source_UsbConnection),
            Create(
                DiagnosticCheckId.WheelUsbTransport,
                DiagnosticSubsystem.ConnectionAndFirmware,
                Resources.Strings.DeviceDiagnosticsStrings.Title_WheelUsbTransport,
                Resources.Strings.DeviceDiagnosticsStrings.Source_WheelUsbTransport),
            Create(
                DiagnosticCheckId.Firmware,
                DiagnosticSubsystem.ConnectionAndFirmware,
                Resources.Strings.DeviceDiagnosticsStrings.Title_Firmware,
                Resources.Strings.DeviceDiagnosticsStrings.Source_FirmwareUnknown),
            Create(
                DiagnosticCheckId.WheelRuntime,
                DiagnosticSubsystem.ConnectionAndFirmware,
                Resources.Strings.DeviceDiagnosticsStrings.Title_WheelRuntime,
                Resources.Strings.DeviceDiagnosticsStrings.Source_WheelRuntime),

            Create(
                DiagnosticCheckId.ClutchPaddles,
                DiagnosticSubsystem.Clutch,
                Resources.Strings.DeviceDiagnosticsStrings.Title_ClutchPaddles,
                Resources.Strings.DeviceDiagnosticsStrings.Source_ClutchPaddles),
            Create(
                DiagnosticCheckId.LearnedEndStops,
                DiagnosticSubsystem.Clutch,
                Resources.Strings.DeviceDiagnosticsStrings.Title_LearnedEndStops,
                Resources.Strings.DeviceDiagnosticsStrings.Source_NotReported),

            Create(
                DiagnosticCheckId.LedFrames,
                DiagnosticSubsystem.LightsAndScreen,
                Resources.Strings.DeviceDiagnosticsStrings.Title_LedFrames,
                Resources.Strings.DeviceDiagnosticsStrings.Source_LedFrames),
            Create(
                DiagnosticCheckId.Screen,
                DiagnosticSubsystem.LightsAndScreen,
                Resources.Strings.DeviceDiagnosticsStrings.Title_Screen,
                Resources.Strings.DeviceDiagnosticsStrings.Source_Screen),

            Create(
                DiagnosticCheckId.UltraLink,
                DiagnosticSubsystem.UltraLink,
                Resources.Strings.DeviceDiagnosticsStrings.Title_UltraLink,
                Resources.Strings.DeviceDiagnosticsStrings.Source_UltraLink),
        ];

        _byId = Checks.ToDictionary(check => check.Id);
        // Summaries hold the same DiagnosticCheck objects as Checks, so a result applied through
        // the dictionary is seen in both views once Refresh runs.
        Subsystems = Checks
            .GroupBy(check => check.Subsystem)
            .Select(group => new DiagnosticSubsystemSummary(group.Key, [.. group]))
            .ToList();
    }

    public IReadOnlyList<DiagnosticCheck> Checks { get; }
    public IReadOnlyList<DiagnosticSubsystemSummary> Subsystems { get; }

    /// <summary>
    /// The generator turns each field into a public property (ProblemCount, WarningCount and so on)
    /// that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private int problemCount;
    [ObservableProperty] private int warningCount;
    [ObservableProperty] private int healthyCount;
    [ObservableProperty] private int needsFirmwareCount;
    [ObservableProperty] private DateTimeOffset? checkedAt;
    /// <summary>
    /// Nothing in this class sets IsLive or IsSelfTestRunning; they are set from outside.
    /// </summary>
    [ObservableProperty] private bool isLive;
    [ObservableProperty] private bool isSelfTestRunning;

    /// <summary>
    /// Throws KeyNotFoundException for an id that is not in the catalogue.
    /// </summary>
    public DiagnosticCheck this[DiagnosticCheckId id] => _byId[id];

    public void Apply(
        IReadOnlyDictionary<DiagnosticCheckId, DiagnosticCheckResult> results,
        DateTimeOffset checkedAt)
    {
        ArgumentNullException.ThrowIfNull(results);
        // Results may cover any subset of checks; an unknown id throws partway through, leaving
        // earlier checks updated but summaries, counts and CheckedAt unchanged.
        foreach (var (id, result) in results)
        {
            _byId[id].Apply(result);
        }
        // Summaries refresh only after the whole batch is applied, so each sees every new status
        // together.
        foreach (var summary in Subsystems)
        {
            summary.Refresh();
        }

        // Counts scan all checks, not just this batch; a status outside these four lands in no
        // count, so the four totals can sum to less than Checks.Count. Example: 3 Problem, 2
        // Healthy, 12 other gives 3, 0, 2, 0.
        ProblemCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.Problem);
        WarningCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.Warning);
        HealthyCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.Healthy);
        NeedsFirmwareCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.NeedsFirmware);
        // Set after the counts, so a handler reacting to CheckedAt already reads the new totals.
        CheckedAt = checkedAt;
    }

    /// <summary>
    /// Every check starts with the shared waiting-for-wheel reading, which stays until the first
    /// result for that id arrives.
    /// </summary>
    private static DiagnosticCheck Create(
        DiagnosticCheckId id,
        DiagnosticSubsystem subsystem,
        string title,
        string source) =>
        new(
            id,
            subsystem,
            title,
            source,
            Resources.Strings.DeviceDiagnosticsStrings.Reading_WaitingForWheel);
}

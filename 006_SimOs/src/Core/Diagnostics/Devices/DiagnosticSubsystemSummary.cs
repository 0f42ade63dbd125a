using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>One subsystem's group: the checks under its row and the counts its row badge
/// shows. The row itself is drawn in XAML - it reads Checks from here and styles its badge
/// from Status - so this type never names an XAML control type.</summary>
public sealed partial class DiagnosticSubsystemSummary(
    DiagnosticSubsystem subsystem,
    IReadOnlyList<DiagnosticCheck> checks) : ObservableObject
{
    /// <summary>The device this row belongs to.</summary>
    public DiagnosticSubsystem Subsystem { get; } = subsystem;

    /// <summary>The device's checks, in the order the list shows them.</summary>
    public IReadOnlyList<DiagnosticCheck> Checks { get; } = checks;

    /// <summary>The worst verdict among the checks.</summary>
    [ObservableProperty]
    public partial DiagnosticCheckStatus Status { get; set; }

    /// <summary>How many checks are Problem: the red badge with its count.</summary>
    [ObservableProperty]
    public partial int ProblemCount { get; set; }

    /// <summary>How many checks are Warning: the amber badge when nothing is in Problem.</summary>
    [ObservableProperty]
    public partial int WarningCount { get; set; }

    /// <summary>Recount this subsystem's verdicts, so the badge matches the checks under it.
    /// Status folds Problem over Warning, and Healthy only when at least one check is
    /// Healthy; otherwise the subsystem stays Idle.</summary>
    public void Refresh()
    {
        // Both counts are set before Status because Status reads them back; reordering would fold
        // the verdict from the previous refresh's counts.
        ProblemCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.Problem);
        WarningCount = Checks.Count(check => check.Status == DiagnosticCheckStatus.Warning);
        // Precedence is Problem, then Warning, then Healthy, then Idle. One Problem outweighs any
        // number of Warnings. An empty Checks list gives zero counts and no Healthy check, so the
        // subsystem reads Idle. For example, two Healthy and three Idle checks give Healthy with
        // both counts at zero.
        Status = ProblemCount > 0
            ? DiagnosticCheckStatus.Problem
            : WarningCount > 0
            ? DiagnosticCheckStatus.Warning
            : Checks.Any(check => check.Status == DiagnosticCheckStatus.Healthy)
                ? DiagnosticCheckStatus.Healthy
                : DiagnosticCheckStatus.NotRun;
    }
}

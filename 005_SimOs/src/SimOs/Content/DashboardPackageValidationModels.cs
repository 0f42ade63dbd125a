using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Content;

/// <summary>Kind of breaking mutation detected during an update diff.</summary>
public enum ImportBreakingMutationKind
{
    /// <summary>Pod identifier removed from the dashboard tree.</summary>
    PodIdRemoved,
    /// <summary>Popup identifier removed from the dashboard tree.</summary>
    PopupRemoved,
    /// <summary>Overlay identifier removed from the dashboard tree.</summary>
    OverlayRemoved,
    /// <summary>Binding kind changed on an existing pod.</summary>
    BindingKindChanged,
    /// <summary>Pod position or size rejected by the target layout policy.</summary>
    PodPositionRejected,
    /// <summary>Poll interval below the tenant minimum for this dashboard tier.</summary>
    PollIntervalRejected,
    /// <summary>Layout incompatibility in pods (e.g. grid too wide for layout columns).</summary>
    LayoutPodWidthRejected,
    /// <summary>Popup canvas bounds exceed dashboard canvas dimensions.</summary>
    PopupBoundsRejected,
    /// <summary>Host version does not meet minimum compatibility range.</summary>
    HostVersionRejected,
    /// <summary>Dashboard layout version does not meet compatibility range.</summary>
    DashboardVersionRejected,
    /// <summary>Package update would import a sample-data dashboard over live data.</summary>
    SampleDataOverLiveRejected,
    /// <summary>Package publisher trust check failed (signature or trust tier).</summary>
    PublisherTrustRejected
}

/// <summary>Structured blocker emitted when import validation rejects a package mutation.</summary>
public sealed class ImportBreakingMutation
{
    /// <summary>Stable machine-readable error code for logs and governance exports.</summary>
    public string ErrorCode { get; init; } = string.Empty;

    /// <summary>Classification of the breaking change.</summary>
    public required ImportBreakingMutationKind Kind { get; init; }

    /// <summary>Affected pod identifier when applicable.</summary>
    public string? PodId { get; init; }

    /// <summary>Affected popup internal identifier when applicable.</summary>
    public string? PopupId { get; init; }

    /// <summary>Affected overlay internal identifier when applicable.</summary>
    public string? OverlayId { get; init; }

    /// <summary>Pod row index when the mutation targets a specific pod.</summary>
    public int? PodRow { get; init; }

    /// <summary>Pod column index when the mutation targets a specific pod.</summary>
    public int? PodColumn { get; init; }

    /// <summary>Healing rule identifier that would normalize this mutation when enabled.</summary>
    public string? SuggestedHealingRuleId { get; init; }

    /// <summary>Human-readable explanation suitable for UI and support tickets.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Additional diagnostic context.</summary>
    public string? Detail { get; init; }

    /// <summary>Creates a standard breaking mutation error code string.</summary>
    public static string MakeErrorCode(string suffix) => $"IMPORT_{suffix}";
}

/// <summary>Aggregate outcome for enriched dashboard import validation.</summary>
public sealed class ImportValidationOutcome
{
    /// <summary>Whether all import constraints passed (including structured breaking mutations).</summary>
    public bool IsValid => ValidationResult.IsValid && BreakingMutations.Count == 0;

    /// <summary>Underlying constraint validation result from the host guardrail engine.</summary>
    public required OperationValidationResult ValidationResult { get; init; }

    /// <summary>Structured breaking mutations detected during import.</summary>
    public IReadOnlyList<ImportBreakingMutation> BreakingMutations { get; init; } = Array.Empty<ImportBreakingMutation>();

    /// <summary>Whether healing transforms were required.</summary>
    public bool UsedHealing { get; init; }

    /// <summary>Human-readable healing diagnostics when healing was attempted.</summary>
    public string? HealingDiagnostics { get; init; }

    /// <summary>Enriched error messages for import failures.</summary>
    public IReadOnlyList<string> DetailMessages =>
        ValidationResult.Messages.Cast<string>().Concat(BreakingMutations.Select(m => m.ErrorCode + ": " + m.Message)).ToArray();
}

/// <summary>Configuration for constructing a import validation pipeline.</summary>
public sealed class ImportValidationOptions
{
    /// <summary>Host version used for package compatibility checks.</summary>
    public required string HostVersion { get; init; }

    /// <summary>Dashboard layout version used for dashboard compatibility checks.</summary>
    public required string DashboardVersion { get; init; }

    /// <summary>Target layout columns for pod width and popup bounds validation.</summary>
    public int LayoutColumns { get; init; } = Core.Dashboard.Models.DashboardLayout.DefaultColumns;

    /// <summary>Target layout rows for pod height and popup bounds validation.</summary>
    public int LayoutRows { get; init; } = Core.Dashboard.Models.DashboardLayout.DefaultRows;

    /// <summary>Maximum allowed pod width for the fixed dashboard shell.</summary>
    public int MaxPodWidth { get; init; } = 6;

    /// <summary>Maximum allowed pod height for the fixed dashboard shell.</summary>
    public int MaxPodHeight { get; init; } = 5;

    /// <summary>Minimum allowed panel poll interval in milliseconds.</summary>
    public int MinPollIntervalMs { get; init; } = 1000;

    /// <summary>Whether existing pod handles must retain layout binding assumptions.</summary>
    public bool PreserveExistingPodHandles { get; init; } = true;

    /// <summary>Whether popup IDOs may reference pods outside the import package.</summary>
    public bool AllowCrossPackagePopupBindings { get; init; }

    /// <summary>Incoming package layout dimensions when provided by the manifest.</summary>
    public int? IncomingLayoutColumns { get; init; }

    /// <summary>Incoming package layout rows when provided by the manifest.</summary>
    public int? IncomingLayoutRows { get; init; }

    /// <summary>Declared dashboard package sample mode when known before import.</summary>
    public string? IncomingPackageSampleMode { get; init; }

    /// <summary>Active workspace dashboard sample mode before import.</summary>
    public string? TargetDashboardSampleMode { get; init; }

    /// <summary>Minimum tenant-approved package publisher trust tier.</summary>
    public Security.Packaging.SimTrustLevel MinimumPackagePublisherTrust { get; init; } = Security.Packaging.SimTrustLevel.Normal;

    /// <summary>Package declared publisher trust tier (null when unsigned or not yet resolved).</summary>
    public Security.Packaging.SimTrustLevel? IncomingPackageTrustLevel { get; init; }

    /// <summary>Report-only mode: compute breaking mutations without blocking import.</summary>
    public bool ReportOnly { get; init; }

    /// <summary>Emit a compat ledger entry for each non-pass-path import validation failure.</summary>
    public bool EmitCompatLedgerOnValidationFailure { get; init; } = true;

    /// <summary>Optional healing rule identifiers listed as available on validation failures.</summary>
    public IReadOnlyList<string>? AvailableHealingRuleIds { get; init; }
}

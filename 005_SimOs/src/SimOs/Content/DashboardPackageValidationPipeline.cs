/*
 * Builds the import constraint pipeline and runs an incoming dashboard tree through it.
 * ImportValidationPipeline.Create chains five auditors configured from ImportValidationOptions.
 * ImportValidator.Validate runs that pipeline, separately detects breaking mutations, derives used
 * and available healing rule ids from those results and packs everything into an
 * ImportValidationOutcome. ValidateAndRecord wraps Validate and then hands the outcome to the
 * compat ledger emitter.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Logging;
using SimOs.Kernel.SandboxBootstrap;
using SimOs.Security.Packaging;

namespace SimOs.Content;

/// <summary>Builds the standard host constraint pipeline for dashboard package import.</summary>
public static class ImportValidationPipeline
{
    /// <summary>Creates a pipeline with host version, dashboard version, layout, pod, and panel rate checks.</summary>
    public static OperationConstraintPipeline Create(ImportValidationOptions options)
    {
        // Auditors are added in this order: host version, dashboard version, layout size, pod
        // width and height limits, and minimum poll interval; rejections are logged under the
        // Content category.
        return new OperationConstraintPipelineBuilder()
            .AddAuditor(new DashboardPackageHostVersionAuditor(options.HostVersion))
            .AddAuditor(new DashboardPackageDashboardVersionAuditor(options.DashboardVersion))
            .AddAuditor(new DashboardPackageLayoutAuditor(options.LayoutColumns, options.LayoutRows))
            .AddAuditor(new DashboardPackagePodPolicyAuditor(options.MaxPodWidth, options.MaxPodHeight))
            .AddAuditor(new DashboardPackagePanelRateAuditor(options.MinPollIntervalMs))
            .OnRejectLog(LogCategories.Content)
            .Build();
    }
}

/// <summary>Static entry point for enriched dashboard import validation.</summary>
public static class ImportValidator
{
    /// <summary>Validates an incoming package tree against constraint auditors and returns enriched outcomes.</summary>
    public static ImportValidationOutcome Validate(
        ImportValidationOptions options,
        DashboardLayout layout,
        IReadOnlyDictionary<string, PodPlacement> pods,
        IReadOnlyCollection<PopupDefinition>? popups = null,
        IReadOnlyCollection<OverlayDefinition>? overlays = null)
    {
        // A new pipeline is built on each call, so every call sees the option values passed to it.
        var pipeline = ImportValidationPipeline.Create(options);
        // Null popup or overlay collections are replaced by empty arrays for the pipeline only;
        // the mutation detector below receives the original, possibly null, arguments.
        var validationResult = pipeline.ValidateLoadingProfile(
            layout,
            pods,
            popups ?? Array.Empty<PopupDefinition>(),
            overlays ?? Array.Empty<OverlayDefinition>());

        var breaking = ImportBreakingMutationDetector.Detect(options, layout, pods, popups, overlays);
        // Used rule ids depend only on the options and the breaking mutations, while available ids
        // also see the constraint result; both feed one diagnostics summary.
        var used = ImportHealingDiagnostics.CollectUsedRuleIds(options, breaking);
        var available = ImportHealingDiagnostics.CollectAvailableRuleIds(options, validationResult, breaking);
        var diagnostics = ImportHealingDiagnostics.FormatSummary(used, available);

        // UsedHealing is true as soon as a single used rule id was found.
        return new ImportValidationOutcome
        {
            ValidationResult = validationResult,
            BreakingMutations = breaking,
            UsedHealing = used.Count > 0,
            HealingDiagnostics = diagnostics
        };
    }

    /// <summary>Validates and emits a compat ledger entry when import blocks a package.</summary>
    public static ImportValidationOutcome ValidateAndRecord(
        ImportValidationOptions options,
        DashboardLayout layout,
        IReadOnlyDictionary<string, PodPlacement> pods,
        IReadOnlyCollection<PopupDefinition>? popups,
        IReadOnlyCollection<OverlayDefinition>? overlays,
        SimOsKernelV2? kernel,
        string? packageId,
        string? dashboardId)
    {
        var outcome = Validate(options, layout, pods, popups, overlays);
        // With no kernel supplied, a new SimOsKernelV2 is created for the emitter, and TryEmit is
        // called for every outcome, valid ones included.
        ImportCompatLedgerEmitter.TryEmit(kernel ?? new SimOsKernelV2(), options, outcome, packageId, dashboardId);
        return outcome;
    }
}

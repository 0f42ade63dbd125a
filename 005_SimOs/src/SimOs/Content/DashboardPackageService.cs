/*
 * Turns a loaded dashboard snapshot into a signed package file and reads one back. ExportAsync
 * builds a manifest from the layout, fills compatibility ranges from the layout's version fields,
 * gives each pod its default icon and hands everything to DashboardPackageContainer.SaveAsync.
 * ImportAsync loads through DashboardPackageContainer.LoadAsync, then runs either the full
 * ImportValidator, when validation options are passed, or only the manifest's host and dashboard
 * version ranges. Both paths derive the same 32-character signature string from the signing key
 * and pass the user id in "N" format, so export and import hand the container matching values for
 * the same key and user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Packaging;
using SimOs.Core.Identity;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Licensing;
using SimOs.Core.Logging;
using SimOs.Content.Sharing;

namespace SimOs.Content;

/// <summary>Service for exporting and importing dashboards as package bundles.</summary>
public sealed class DashboardPackageService
{
    /// <summary>Exports a dashboard to a package file at the specified path.</summary>
    public Task ExportAsync(DashboardLoadSnapshot snapshot, string outputPath, Guid userId, string signingKey, CancellationToken cancellationToken = default)
        => ExportAsync(snapshot, outputPath, userId, signingKey, creatorProfile: null, cancellationToken);

    /// <summary>Exports a dashboard package with a resolved creator profile and .sega creator container.</summary>
    public async Task ExportAsync(
        DashboardLoadSnapshot snapshot,
        string outputPath,
        Guid userId,
        string signingKey,
        CreatorProfile? creatorProfile,
        CancellationToken cancellationToken = default)
    {
        // A fresh PackageId is generated on every export, so exporting the same snapshot twice
        // yields two different package identifiers; a missing creator profile leaves the creator
        // as "Anonymous".
        var manifest = new DashboardPackageManifest
        {
            PackageId = Guid.NewGuid().ToString("N"),
            Title = snapshot.Layout.Name,
            Description = snapshot.Layout.Description,
            CreatorName = creatorProfile?.DisplayName ?? "Anonymous"
        };

        // A host range is written when either bound is set, and an absent bound becomes "0.0.0" or
        // "*": a layout with only MaximumHostVersion "3.0.0" yields the range ("0.0.0", "3.0.0").
        if (snapshot.Layout.MinimumHostVersion != null || snapshot.Layout.MaximumHostVersion != null)
        {
            manifest.CompatibleHostVersion = new SimOsVersionReq(
                snapshot.Layout.MinimumHostVersion ?? "0.0.0",
                snapshot.Layout.MaximumHostVersion ?? "*");
        }

        // The dashboard range needs a minimum, and its upper bound is the layout's own current
        // LayoutVersion; with minimum "1" and LayoutVersion 4 the range is ("1", "4").
        if (snapshot.Layout.MinimumDashboardVersion != null)
        {
            manifest.CompatibleDashboardVersion = new SimOsVersionReq(
                snapshot.Layout.MinimumDashboardVersion,
                snapshot.Layout.LayoutVersion.ToString());
        }

        // Pods are copied into a new dictionary so that applying default icons leaves the
        // snapshot's own pod map untouched; the loop walks an array copy of the entries because it
        // writes back into the dictionary it reads from.
        var pods = new Dictionary<string, PodPlacement>(snapshot.Pods);
        foreach (var kvp in pods.ToArray())
            pods[kvp.Key] = DefaultIconUtility.ApplyDefaultPodIcon(kvp.Value);

        // The signing key is cut or padded to exactly 32 characters: a 40-character key keeps its
        // first 32, and a 20-character key gets twelve '0' characters appended.
        var signature = signingKey.Length >= 32 ? signingKey.Substring(0, 32) : signingKey.PadRight(32, '0');

        var containerVersion = creatorProfile?.Encrypted == true ? "2" : "2";
        // The container receives the icon-adjusted pods but the snapshot's popups and overlays
        // unchanged, along with the manifest, the creator profile and the container version.
        await DashboardPackageContainer.SaveAsync(
            outputPath,
            manifest,
            snapshot.Layout,
            pods,
            snapshot.Popups,
            snapshot.Overlays,
            userId.ToString("N"),
            signature,
            creatorProfile,
            cancellationToken,
            containerVersion);
    }

    /// <summary>Imports a dashboard from a package file.</summary>
    public async Task<DashboardImportResult> ImportAsync(
        string packagePath,
        Guid userId,
        string signingKey,
        ImportValidationOptions? validationOptions = null,
        ISharePackageAccess? shareAccess = null,
        CancellationToken cancellationToken = default)
    {
        // Same derivation as in ExportAsync, so a key that was truncated or padded on export
        // yields the identical value here.
        var signature = signingKey.Length >= 32 ? signingKey.Substring(0, 32) : signingKey.PadRight(32, '0');
        var result = await DashboardPackageContainer.LoadAsync(packagePath, userId.ToString("N"), signature, shareAccess, cancellationToken);
        // A container failure returns its error with no manifest and skips all validation.
        if (!result.Success)
            return new DashboardImportResult(false, result.Error);

        var manifest = result.Manifest!;

        // With options, the full validator runs on the loaded layout, pods, popups and overlays,
        // and the manifest's declared ranges are not checked in this method; without options only
        // those manifest ranges are checked.
        if (validationOptions is not null)
        {
            var outcome = ImportValidator.Validate(
                validationOptions,
                result.Layout,
                result.Pods,
                result.Popups,
                result.Overlays);

            // IsValid is false on any constraint error or any breaking mutation, but the returned
            // message is built only from ValidationResult.Errors, joined with "; ".
            if (!outcome.IsValid)
            {
                var errors = string.Join("; ", outcome.ValidationResult.Errors.Select(e => e.Message));
                SimOsLogger.Warning($"[DashboardPackageService] Import validation failed: {errors}", LogCategories.Content);
                return new DashboardImportResult(false, $"Import validation failed: {errors}");
            }
        }
        else
        {
            // No options were given in this branch, so the host version comes from the kernel's
            // ExecutionHostVersion.
            var hostVersion = validationOptions?.HostVersion ?? SimOs.Kernel.SandboxBootstrap.KernelInfo.ExecutionHostVersion;
            // A manifest without a host range skips the host check entirely; the dashboard range
            // below is handled the same way.
            if (manifest.CompatibleHostVersion != null)
            {
                var report = SimOs.Core.DecisionIntelligence.PreRolloutCompatibilityChecker.CheckHost(
                    hostVersion,
                    manifest.CompatibleHostVersion.Min,
                    manifest.CompatibleHostVersion.Max,
                    manifest.PackageId);
                if (report.HasErrors)
                    return new DashboardImportResult(false, $"Import validation failed: {report.Message}");
            }

            if (manifest.CompatibleDashboardVersion != null)
            {
                // The version compared against the dashboard range is the imported layout's own
                // LayoutVersion.
                var dashboardVersion = validationOptions?.DashboardVersion ?? result.Layout.LayoutVersion.ToString();
                var report = SimOs.Core.DecisionIntelligence.PreRolloutCompatibilityChecker.CheckDashboard(
                    dashboardVersion,
                    manifest.CompatibleDashboardVersion.Min,
                    manifest.CompatibleDashboardVersion.Max,
                    manifest.PackageId);
                if (report.HasErrors)
                    return new DashboardImportResult(false, $"Import validation failed: {report.Message}");
            }
        }

        // Reached only when loading succeeded and every check that ran passed; the manifest is
        // returned so the caller can read the package metadata.
        SimOsLogger.Information($"[DashboardPackageService] Import succeeded: {manifest.PackageId}", LogCategories.Content);
        return new DashboardImportResult(true, null, manifest);
    }
}

/*
 * Runs the SimHub installer step. It asks SimHub to close, installs the bundled device packages,
 * then applies the device profiles for the wheels. SimHub is restarted when either stage throws,
 * when a package fails, and when the step completes normally. A package failure is raised as an
 * exception only after the profiles have been applied. When the user keeps SimHub open, the step
 * reports that it was skipped and returns without error.
 */
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Singleton)]
public class SimHubDeviceProfileInstallationStepService(
  ILoggerAdapter<SimHubDeviceProfileInstallationStepService> logger,
  ISimHubDeviceProfileService profileService,
  ISimHubProcessCoordinator simHubProcessCoordinator,
  ISimHubDevicePackageService packageService
) : InstallationStepServiceBase(logger)
{
  /// <summary>
  /// Profile outcomes that count as work: they make the step needed and are counted as updates in
  /// the summary.
  /// </summary>
  private static readonly HashSet<SimHubDeviceProfileOutcome> PendingOutcomes =
  [
    SimHubDeviceProfileOutcome.Applied,
    SimHubDeviceProfileOutcome.Upgraded
  ];

  /// <summary>
  /// Package states that make the step needed. SimHubNotInstalled and other failure states do not
  /// trigger it.
  /// </summary>
  private static readonly HashSet<SimHubDevicePackageState> PendingPackageStates =
  [
    SimHubDevicePackageState.Missing,
    SimHubDevicePackageState.Outdated
  ];

  /// <summary>
  /// States that make ExecuteAsync throw after profiles are applied. NotPackaged, Current and
  /// Installed are not failures.
  /// </summary>
  private static readonly HashSet<SimHubDevicePackageState> FailedPackageStates =
  [
    SimHubDevicePackageState.PackageUnreadable,
    SimHubDevicePackageState.SimHubNotInstalled,
    SimHubDevicePackageState.NotWritable,
    SimHubDevicePackageState.Failed
  ];

  public override InstallerComponentFlags Flag => InstallerComponentFlags.AtsrDeviceProfiles;

  /// <summary>
  /// Both previews run without writing anything. The step is needed if any profile would be applied
  /// or upgraded, or any package is missing or outdated.
  /// </summary>
  public override async Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
  {
    var preview = await profileService.PreviewAsync(cancellationToken).ConfigureAwait(false);
    var packagePreview = await packageService.PreviewAsync(cancellationToken).ConfigureAwait(false);
    return preview.Any(result => PendingOutcomes.Contains(result.Outcome))
           || packagePreview.Any(result => PendingPackageStates.Contains(result.State));
  }

  public override async Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
  {
    Logger.LogInformation("Starting SimHub device profile switch");
    progress.Report(new ProgressReport(0, 0, "SimHub Profile", "Checking connected wheels...",
      IsIndeterminate: true, MatchTotal: true));

    // SimHub must be closed before files under its folder are changed. A false result means the
    // user chose to leave it running.
    var closed = await simHubProcessCoordinator.RequestCloseAsync().ConfigureAwait(false);
    if (!closed)
    {
      Logger.LogInformation("SimHub was left running; device profile switch aborted by the user.");
      progress.Report(new ProgressReport(1, 1, "SimHub Profile", InstallerStrings.TaskDialog_SimHubSkippedStatus, IsIndeterminate: false, MatchTotal: true));
      return;
    }

    var packages = await RestartSimHubOnFailureAsync(() => packageService.InstallAsync(cancellationToken)).ConfigureAwait(false);
    foreach (var package in packages)
    {
      Logger.LogInformation("SimHub device package for {WheelType}: {State}", package.WheelType, package.State);
    }

    var results = await RestartSimHubOnFailureAsync(() => profileService.ApplyAsync(progress, cancellationToken)).ConfigureAwait(false);
    // The exception message lists the failing wheel types separated by commas, such as "A, B",
    // formatted into the localized Step_DevicePackage_Failed string.
    var failedPackages = packages.Where(package => FailedPackageStates.Contains(package.State)).Select(package => package.WheelType).ToList();
    if (failedPackages.Count > 0)
    {
      await simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);
      throw new InvalidOperationException(string.Format(
        CultureInfo.CurrentCulture,
        InstallerStrings.Step_DevicePackage_Failed,
        string.Join(", ", failedPackages)));
    }

    // With no profile results, the detail text depends on the package results: it shows a count
    // when any were installed, "No wheels connected" when there were no package results at all,
    // and "up to date" otherwise.
    if (results.Count == 0)
    {
      Logger.LogInformation("No connected IXTADOR wheels found for a SimHub device profile switch.");
      await simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);

      var installedPackages = packages.Count(package => package.State == SimHubDevicePackageState.Installed);
      var detail = installedPackages > 0
        ? $"Installed {installedPackages} device package(s)"
        : packages.Count == 0
          ? "No wheels connected"
          : "Device packages already up to date";
      progress.Report(new ProgressReport(1, 1, "SimHub Profile", detail, IsIndeterminate: false, MatchTotal: true));
      return;
    }

    foreach (var result in results)
    {
      Logger.LogInformation("SimHub device profile for {WheelType}: {Outcome} - {Message}",
        result.WheelType, result.Outcome, result.Message);
    }

    // Adds applied or upgraded profiles to installed packages. For example, one Applied profile
    // plus one Installed package with three results gives "Updated 2 of 3 device(s)".
    var updated = results.Count(result => PendingOutcomes.Contains(result.Outcome))
                  + packages.Count(package => package.State == SimHubDevicePackageState.Installed);
    var summary = updated > 0
      ? $"Updated {updated} of {results.Count} device(s)"
      : "All devices already up to date";
    await simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);
    progress.Report(new ProgressReport(results.Count, results.Count, "SimHub Profile", summary, IsIndeterminate: false, MatchTotal: true));
    Logger.LogInformation("SimHub device profile switch completed. {Summary}", summary);
  }

  /// <summary>
  /// Restarts SimHub on any exception and rethrows it with `throw;`, keeping the original stack
  /// trace, so a failed stage does not leave SimHub closed.
  /// </summary>
  private async Task<T> RestartSimHubOnFailureAsync<T>(Func<Task<T>> action)
  {
    try
    {
      return await action().ConfigureAwait(false);
    }
    catch
    {
      await simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);
      throw;
    }
  }
}

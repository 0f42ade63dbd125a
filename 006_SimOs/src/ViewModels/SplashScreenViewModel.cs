/*
 * Runs the splash screen's startup step. The constructor fills the version and build-type labels,
 * and PerformStartupAsync checks for an update, reports each stage through Progress, and offers
 * the update only when one is found. The public overload binds the check and the offer to
 * ApplicationCore, and the internal overload takes them as delegates. Progress must be set before
 * startup runs, because it is reported to without a null check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Services;
using System;
using System.Threading.Tasks;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.ViewModels
{
    public partial class SplashScreenViewModel : ViewModelBase
    {
        [ObservableProperty]
        public partial string AppVersion { get; set; }
        [ObservableProperty]
        public partial string BuildTypeString { get; set; }
        [ObservableProperty]
        public partial IProgress<ProgressReport> Progress { get; set; }
        [ObservableProperty]
        public partial IAppDialogService AppDialogService { get; set; }

        public SplashScreenViewModel()
        {
            AppVersion = ApplicationCore.CurrentBuildRevision(true);
            BuildTypeString = ApplicationCore.CurrentBuildTypeString(false);
        }


        public Task PerformStartupAsync(ApplicationCore applicationCore, ILoggerAdapter<SplashScreenViewModel> logger)
        {
            return PerformStartupAsync(
                () => applicationCore.GetIsUpdateAvailableAsync(),
                (dialogService, progress) => applicationCore.AppUpdateManager.OfferUpdateAsync(dialogService, progress),
                logger);
        }
        internal async Task PerformStartupAsync(
            Func<Task<bool>> isUpdateAvailable,
            Func<IAppDialogService, IProgress<ProgressReport>, Task> offerUpdate,
            ILoggerAdapter<SplashScreenViewModel> logger)
        {
            // Reported before the await, so the checking message is already shown while the update
            // check runs.
            Progress.Report(new ProgressReport(0, 0, "Checking for updates...", "", true, true));

            logger.LogInformation("Checking for application updates...");
            bool isUpdateAvailableResult = await isUpdateAvailable();
            string updateResultString = isUpdateAvailableResult ? "Update found!" : "Up to date!";

            Progress.Report(new ProgressReport(0, 0, updateResultString, "", false, true));
            logger.LogInformation($"Update check result: {updateResultString}");

            if (isUpdateAvailableResult)
            {
                // Reached only when the check returned true; the same Progress sink is handed on
                // for the update flow.
                await offerUpdate(AppDialogService, Progress);
            }
        }
    }
}

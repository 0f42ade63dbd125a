/*
 * After an LED source switch, runs the troubleshooter for that adapter against the forced owner.
 * If any findings are problems, it shows a dialog offering to open the troubleshooter page with
 * those findings. The dialog's checkbox can turn the check off in configuration, and IsEnabled
 * reads that setting on every call. Errors from the troubleshooter, the dialog or navigation are
 * logged as warnings and not rethrown.
 */
using SimOs.Core.Logging;
using SimOs.Core.Troubleshooting;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.Views.Pages;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services
{
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILedSourceSetupCheckPrompt))]
    public sealed class LedSourceSetupCheckPrompt : ILedSourceSetupCheckPrompt
    {
        private readonly ISetupTroubleshooter _troubleshooter;
        private readonly ISetupEnvironment _environment;
        private readonly IContentDialogService _contentDialogService;
        private readonly global::Wpf.Ui.INavigationService _navigationService;
        private readonly ILoggerAdapter<LedSourceSetupCheckPrompt>? _logger;

        public LedSourceSetupCheckPrompt(
            ISetupTroubleshooter troubleshooter,
            ISetupEnvironment environment,
            IContentDialogService contentDialogService,
            global::Wpf.Ui.INavigationService navigationService,
            ILoggerAdapter<LedSourceSetupCheckPrompt>? logger = null)
        {
            _troubleshooter = troubleshooter;
            _environment = environment;
            _contentDialogService = contentDialogService;
            _navigationService = navigationService;
            _logger = logger;
        }

        // Live read so the dialog's "don't ask again" checkbox takes effect right away.
        public bool IsEnabled => _environment.Configuration.LedSourceSetupCheckEnabled;

        public async Task CheckAfterSwitchAsync(Guid adapterId, LedSourceMode mode)
        {
            // Auto mode has no target owner to check, and a disabled check skips the
            // troubleshooter entirely.
            if (mode == LedSourceMode.Auto || !IsEnabled)
            {
                return;
            }

            try
            {
                // ForceSimHub targets SimHub, and every other non-Auto mode targets SimOs.
                var target = mode == LedSourceMode.ForceSimHub ? LedOwner.SimHub : LedOwner.SimOs;
                var findings = await _troubleshooter.RunAsync(adapterId, target, null, CancellationToken.None);
                // Only findings flagged IsProblem count. If none are flagged, the user sees
                // nothing.
                var problems = findings.Count(finding => finding.IsProblem);
                if (problems == 0)
                {
                    return;
                }

                var dontAsk = new CheckBox { Content = TroubleshooterStrings.Popup_DontAsk };
                var content = new StackPanel();
                // Exactly one problem uses the singular message. Any other count is formatted into
                // the plural text, for example "3".
                content.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = problems == 1
                        ? TroubleshooterStrings.Popup_MessageOne
                        : string.Format(CultureInfo.CurrentCulture, TroubleshooterStrings.Popup_MessageFormat, problems),
                    TextWrapping = TextWrapping.Wrap
                });
                // An empty Border 12 units high serves as vertical spacing between the message and
                // the checkbox.
                content.Children.Add(new System.Windows.Controls.Border { Height = 12 });
                content.Children.Add(dontAsk);

                var dialog = new ContentDialog
                {
                    Title = string.Format(CultureInfo.CurrentCulture, TroubleshooterStrings.Popup_TitleFormat,
                        SetupCheckBase.AppName(target)),
                    Content = content,
                    PrimaryButtonText = TroubleshooterStrings.Popup_Fix,
                    PrimaryButtonAppearance = ControlAppearance.Primary,
                    CloseButtonText = TroubleshooterStrings.Popup_NotNow,
                    DefaultButton = ContentDialogButton.Primary
                };

                var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);

                // The checkbox is read after the dialog closes, whichever button was used, so
                // "don't ask" also takes effect when the user picks Not now.
                if (dontAsk.IsChecked == true)
                {
                    _environment.Configuration.LedSourceSetupCheckEnabled = false;
                }
                if (result == ContentDialogResult.Primary)
                {
                    // The existing findings are handed to the page together with the adapter and
                    // target.
                    _navigationService.Navigate(typeof(TroubleshooterPage),
                        new TroubleshooterRequest(adapterId, target, findings));
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("LED source setup check failed: {0}", ex.Message);
            }
        }
    }
}

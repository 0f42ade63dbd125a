/*
 * Builds a WPF UI content dialog around a RestorePickerView bound to the given
 * RestorePickerViewModel, then shows it through the dialog service. Pressing the primary button
 * runs the selected restore while the dialog stays open. Once the view model reports results, the
 * dialog drops the restore action and offers only Close.
 */
using Wpf.Ui;
using Wpf.Ui.Controls;

using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.Views.Controls.Restore;

namespace SimOs.Services.Backup;

/// <summary>
/// Shows the dialog of the restore.
/// </summary>
[ServiceRegistration(Lifetime.Transient, false, null, null, ServiceType = typeof(IRestorePickerPrompt))]
public sealed class RestorePickerPrompt : IRestorePickerPrompt
{
    private readonly IContentDialogService _contentDialogService;
    /// <summary>
    /// Optional; when null, restore failures are not logged.
    /// </summary>
    private readonly ILoggerAdapter<RestorePickerPrompt>? _logger;

    public RestorePickerPrompt(
        IContentDialogService contentDialogService,
        ILoggerAdapter<RestorePickerPrompt>? logger = null)
    {
        _contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task ShowAsync(RestorePickerViewModel picker, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(picker);

        ContentDialog dialog = Build(picker);
        await _contentDialogService.ShowAsync(dialog, cancellationToken);
    }

    /// <summary>
    /// Builds the dialog.
    /// </summary>
    internal ContentDialog Build(RestorePickerViewModel picker, ContentDialogHost? host = null)
    {
        // A supplied host makes the dialog use that host; otherwise the parameterless constructor
        // is used.
        ContentDialog dialog = host is null ? new ContentDialog() : new ContentDialog(host);
        dialog.Title = SharingStrings.Restore_Title;
        dialog.Content = new RestorePickerView { DataContext = picker };
        dialog.PrimaryButtonText = SharingStrings.Restore_Action;
        dialog.CloseButtonText = CommonStrings.Cancel;
        // Close is the default button, so the default action cancels rather than starts a restore.
        dialog.DefaultButton = ContentDialogButton.Close;

        // When HasResults becomes true, the restore button text is cleared and Cancel is
        // relabelled Close.
        picker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RestorePickerViewModel.HasResults) && picker.HasResults)
            {
                dialog.PrimaryButtonText = string.Empty;
                dialog.CloseButtonText = CommonStrings.Close;
            }
        };

        dialog.Closing += async (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            // A primary click never closes the dialog, even when nothing can be restored, so the
            // results or message stay visible.
            args.Cancel = true;
            if (!picker.CanRestore)
            {
                return;
            }

            // The deferral holds the closing until the restore finishes, and it is completed in
            // finally even when the restore throws.
            ContentDialogClosingDeferral deferral = args.GetDeferral();
            try
            {
                await picker.RestoreSelectedAsync(CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                // Only the exception type name is logged, and the user sees a generic failure
                // message.
                _logger?.LogWarning("The restore failed ({0})", ex.GetType().Name);
                picker.Message = SettingsStrings.Account_ActionFailed;
            }
            finally
            {
                deferral.Complete();
            }
        };

        return dialog;
    }
}

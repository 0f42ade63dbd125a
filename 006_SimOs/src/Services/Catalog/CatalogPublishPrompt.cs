using SimOs.Core.Led.Thumbnails;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Services.Account;
using SimOs.ViewModels;
using SimOs.Views.Controls.Catalog;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services.Catalog;

/// <summary>
/// Publish to Library: draws the thumbnail, shows the publish dialog and runs the
/// upload behind its primary button.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ICatalogPublishPrompt))]
public sealed class CatalogPublishPrompt : ICatalogPublishPrompt
{
    private readonly IContentDialogService _contentDialogService;
    private readonly ICatalogApiClient _client;
    private readonly IAccountSession _session;
    private readonly CatalogPublishedItems _published;
    private readonly LedThumbnailRenderer _renderer;
    private readonly ILoggerAdapter<CatalogPublishPrompt>? _logger;

    public CatalogPublishPrompt(
        IContentDialogService contentDialogService, ICatalogApiClient client,
        IAccountSession session, CatalogPublishedItems published, LedThumbnailRenderer renderer,
        ILoggerAdapter<CatalogPublishPrompt>? logger = null)
    {
        _contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _published = published ?? throw new ArgumentNullException(nameof(published));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _logger = logger;
    }

    public async Task ShowAsync(CatalogPublishContent content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);

        var thumbnail = await RenderThumbnailAsync(content);
        var publish = new CatalogPublishViewModel(content, thumbnail, _client, _session, _published, null, _logger);

        // Linked so closing the dialog can stop the account requests without cancelling the
        // caller's token.
        using var open = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var dialog = Build(publish, open.Token);
        // Started before the dialog is shown, so the account loads while the dialog is visible; it
        // is awaited in the finally block so its faults are not lost.
        var accounts = publish.InitializeAsync(open.Token);
        try
        {
            await _contentDialogService.ShowAsync(dialog, cancellationToken);
        }
        finally
        {
            // Whatever closed the dialog, the account's requests do not outlive it.
            await open.CancelAsync();
            try
            {
                // Cancellation is the expected outcome once the dialog has closed; any other fault
                // still propagates.
                await accounts;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// The dialog, with the publish behind its buttons; internal so a test can drive it.
    /// </summary>
    internal static ContentDialog Build(CatalogPublishViewModel publish, CancellationToken cancellationToken,
        ContentDialogHost? host = null)
    {
        ArgumentNullException.ThrowIfNull(publish);

        // A host can be passed in so a test can show the dialog without the application's window.
        var dialog = host is null ? new ContentDialog() : new ContentDialog(host);
        dialog.Title = SharingStrings.Publish_Dialog_Title;
        dialog.Content = new CatalogPublishView { DataContext = publish };
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.SetBinding(ContentDialog.PrimaryButtonTextProperty,
            new Binding(nameof(CatalogPublishViewModel.PrimaryText)) { Source = publish });
        dialog.SetBinding(ContentDialog.IsPrimaryButtonEnabledProperty,
            new Binding(nameof(CatalogPublishViewModel.CanPrimary)) { Source = publish });
        dialog.SetBinding(ContentDialog.CloseButtonTextProperty,
            new Binding(nameof(CatalogPublishViewModel.CloseText)) { Source = publish });

        // A primary press keeps the dialog open and runs the publish behind it.
        dialog.Closing += async (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            // Cancelling the close keeps the dialog open for the publish; the view model then
            // decides what the buttons show.
            args.Cancel = true;
            // The deferral holds the close decision until the publish finishes; completing it in
            // finally keeps a failed publish from leaving the dialog stuck.
            var deferral = args.GetDeferral();
            try
            {
                await publish.PrimaryAsync(cancellationToken);
            }
            finally
            {
                deferral.Complete();
            }
        };
        return dialog;
    }

    private async Task<byte[]?> RenderThumbnailAsync(CatalogPublishContent content)
    {
        try
        {
            // Drawn off the UI thread so the dialog is not delayed by rendering.
            return await Task.Run(() => content.RenderThumbnail(_renderer));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // A thumbnail that cannot be drawn is left out; the item publishes without one.
            _logger?.LogWarning("The catalog thumbnail could not be drawn: {0}", ex.Message);
            return null;
        }
    }
}

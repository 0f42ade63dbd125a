/*
 * Presents yes/no, save/discard/cancel and remember-my-choice questions as Fluent content dialogs
 * and reduces each dialog result to a simple answer. Every public question builds its
 * ContentDialog inside RunOnDispatcherAsync, so the dialog is created and shown on the UI thread.
 * Every show goes through ShowDialogAsync, which turns a host refusal into
 * ContentDialogResult.None. Because None equals neither Primary nor Secondary, a refused dialog
 * reads as a decline or a cancel rather than an error.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;
#pragma warning disable IDISP004 // ContentDialogHost is a WPF visual owned by Fluent's content host

namespace SimOs.Services;

/// <summary>
/// Default <see cref="IConfirmationDialogService"/> backed by Fluent's
/// <see cref="ContentDialogHost"/>, hosted by the main window.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IConfirmationDialogService))]
public sealed class ConfirmationDialogService : IConfirmationDialogService
{
    /// <summary>
    /// Every dialog is shown through this service, whether it is the injected application-wide one
    /// or one bound to another host by ForDialogHost.
    /// </summary>
    private readonly IContentDialogService _contentDialogService;
    /// <summary>
    /// Optional: when null, refused dialogs are still answered with None, but nothing is logged.
    /// </summary>
    private readonly ILoggerAdapter<ConfirmationDialogService>? _logger;

    /// <summary>
    /// Creates the service with the dialog service the main window's dialog host surfaces.
    /// </summary>
    public ConfirmationDialogService(
        IContentDialogService contentDialogService,
        ILoggerAdapter<ConfirmationDialogService>? logger = null)
    {
        _contentDialogService = contentDialogService;
        _logger = logger;
    }

    /// <summary>
    /// Builds a service that presents its dialogs through <paramref name="dialogHost"/> rather than the
    /// application's own dialog host - for a secondary window that hosts dialogs of its own.
    /// </summary>
    public static IConfirmationDialogService ForDialogHost(ContentDialogHost dialogHost)
    {
        // A fresh dialog service is created per call and bound only to the given host, so its
        // dialogs never appear on the main window. The result is built without a logger, so its
        // refusals go unlogged.
        var service = new ContentDialogService();
        service.SetDialogHost(dialogHost);
        return new ConfirmationDialogService(service);
    }

    /// <inheritdoc/>
    public Task<bool> ConfirmAsync(
        string title,
        string message,
        string? affirmativeText = null,
        string? cancelText = null)
    {
        // Null button texts fall back to the shared Continue and Cancel strings, and the
        // affirmative button is the default.
        return ShowAsync(
            title,
            message,
            affirmativeText ?? CommonStrings.Continue,
            cancelText ?? CommonStrings.Cancel,
            ControlAppearance.Primary,
            ContentDialogButton.Primary);
    }

    /// <inheritdoc/>
    public Task<bool> ConfirmDestructiveAsync(
        string title,
        string message,
        string? affirmativeText = null,
        string? cancelText = null)
    {
        // The affirmative button is styled as Danger and the close button is the default, so the
        // safe answer is the preselected one.
        return ShowAsync(
            title,
            message,
            affirmativeText ?? CommonStrings.Delete,
            cancelText ?? CommonStrings.Cancel,
            ControlAppearance.Danger,
            ContentDialogButton.Close);
    }

    /// <inheritdoc/>
    public Task<SaveChangesChoice> ConfirmSaveChangesAsync(string title, string message, string discardText, string? saveText = null, string? cancelText = null)
    {
        return RunOnDispatcherAsync(
            async () =>
            {
                // Three outcomes: the primary button saves, the secondary button discards using
                // the caller's text, and the close button cancels.
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    PrimaryButtonText = saveText ?? CommonStrings.Save,
                    PrimaryButtonAppearance = ControlAppearance.Primary,
                    SecondaryButtonText = discardText,
                    CloseButtonText = cancelText ?? CommonStrings.Cancel,
                    DefaultButton = ContentDialogButton.Primary,
                };

                var result = await ShowDialogAsync(dialog);
                // Anything other than Primary or Secondary maps to Cancel rather than Discard.
                // That includes the close button and a refused show.
                return result switch
                {
                    ContentDialogResult.Primary => SaveChangesChoice.Save,
                    ContentDialogResult.Secondary => SaveChangesChoice.Discard,
                    _ => SaveChangesChoice.Cancel,
                };
            });
    }

    /// <inheritdoc/>
    public Task<RememberedConfirmation> ConfirmRememberAsync(string title, string message, string affirmativeText, string cancelText, string rememberText)
    {
        return RunOnDispatcherAsync(
            async () =>
            {
                // The checkbox is kept in a local so its state can still be read after the dialog
                // closes. Its top margin separates it from the message text.
                var remember = new System.Windows.Controls.CheckBox { Content = rememberText, Margin = new Thickness(0, 12, 0, 0) };
                var content = new System.Windows.Controls.StackPanel();
                content.Children.Add(new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
                content.Children.Add(remember);
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = content,
                    PrimaryButtonText = affirmativeText,
                    PrimaryButtonAppearance = ControlAppearance.Primary,
                    CloseButtonText = cancelText,
                    DefaultButton = ContentDialogButton.Primary,
                };

                // The close button answers None, as does a refused dialog, whose box was never ticked.
                var result = await ShowDialogAsync(dialog);
                // The two flags are independent: a ticked box with the close button yields (false,
                // true).
                return new RememberedConfirmation(result == ContentDialogResult.Primary, remember.IsChecked == true);
            });
    }

    private Task<bool> ShowAsync(
        string title,
        string message,
        string affirmativeText,
        string cancelText,
        ControlAppearance affirmativeAppearance,
        ContentDialogButton defaultButton)
    {
        // This is the shared body of ConfirmAsync and ConfirmDestructiveAsync, and only a Primary
        // result counts as yes.
        return RunOnDispatcherAsync(
            async () =>
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    PrimaryButtonText = affirmativeText,
                    PrimaryButtonAppearance = affirmativeAppearance,
                    CloseButtonText = cancelText,
                    DefaultButton = defaultButton,
                };

                return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
            });
    }

    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        try
        {
            // No cancellation token is passed, so the call waits until the user answers or the
            // host refuses.
            return await _contentDialogService.ShowAsync(dialog, default);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException is read as the host declining a further dialog, which
            // is the state ContentDialogHostRejectionScope sets up. Other exceptions still
            // propagate to the caller.
            _logger?.LogWarning(
                "Dialog request refused because the host already presents a dialog under a Reject admission policy");
            // None matches neither Primary nor Secondary, so every caller treats the refusal as a
            // no or a cancel.
            return ContentDialogResult.None;
        }
    }

    private static async Task<TResult> RunOnDispatcherAsync<TResult>(Func<Task<TResult>> operation)
    {
        // With no current Application there is no dispatcher, and the operation runs inline on the
        // caller's thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When the caller is already on the UI thread, the operation runs directly instead of
        // being queued behind other dispatcher work.
        if (dispatcher is null || dispatcher.CheckAccess())
            return await operation();

        // InvokeAsync returns a DispatcherOperation whose Task wraps the operation's own Task.
        // Unwrap exposes the inner result and its exceptions to the awaiting caller.
        return await dispatcher.InvokeAsync(operation).Task.Unwrap();
    }
}

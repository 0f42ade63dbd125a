using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Core.Logging;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services.Library;
using Wpf.Ui.Controls;

namespace SimOs.Services.Sharing;

/// <summary>
/// Holds shared files offered from outside the app — a double-click on a
/// file association, a Jump List pick, a second-launch forward — until the
/// app's shell can actually open them.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IImportCandidateQueue))]
public sealed class ImportCandidateQueue : IImportCandidateQueue
{
    private readonly Func<ILibraryImportHost> _host;
    private readonly IMainWindowActivator _activator;
    private readonly ILoggerAdapter<ImportCandidateQueue> _logger;
    private readonly Func<Func<Task>, Task<bool>> _runOnUiThread;
    private readonly SafeModeImportNotice? _safeModeNotice;
    private readonly Action<string>? _showRefusal;
    private readonly Func<bool> _isDashboardSharingOn;
    private readonly Lock _gate = new();
    private readonly List<string?> _pending = [];
    private bool _shellReady;
    private bool _draining;

    /// <summary>The container's constructor: the host is resolved when the first batch opens, batches run on
    /// the dispatcher, and refusals show in the snackbar.</summary>
    public ImportCandidateQueue(
        IServiceProvider services,
        IMainWindowActivator activator,
        ILoggerAdapter<ImportCandidateQueue> logger,
        SafeModeImportNotice safeModeNotice,
        IThreadContextAwareSnackbarService snackbar,
        OnlineFeatures features)
        : this(
            () => services.GetRequiredService<ILibraryImportHost>(),
            activator,
            logger,
            RunOnUiThreadAsync,
            safeModeNotice,
            message => snackbar.Show(SharingStrings.Library_Dialog_ImportFiles_Title, message, ControlAppearance.Caution, null!, TimeSpan.FromSeconds(6)),
            () => features.IsSharingOn)
    {
    }

    /// <summary>False when the dispatcher is gone or shutting down, so nothing ran.</summary>
    private static async Task<bool> RunOnUiThreadAsync(Func<Task> work)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return false;
        await dispatcher.InvokeAsync(work).Task.Unwrap();
        return true;
    }

    internal ImportCandidateQueue(
        Func<ILibraryImportHost> host,
        IMainWindowActivator activator,
        ILoggerAdapter<ImportCandidateQueue> logger,
        Func<Func<Task>, Task<bool>> runOnUiThread,
        SafeModeImportNotice? safeModeNotice = null,
        Action<string>? showRefusal = null,
        Func<bool>? isDashboardSharingOn = null)
    {
        _host = host;
        _activator = activator;
        _logger = logger;
        _runOnUiThread = runOnUiThread;
        _safeModeNotice = safeModeNotice;
        _showRefusal = showRefusal;
        // With no flag supplied, dashboard sharing counts as off and every dashboard path is
        // refused.
        _isDashboardSharingOn = isDashboardSharingOn ?? (() => false);
    }

    public void Enqueue(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        EnqueueEntry(path);
    }

    public void ReportRefusedPath()
    {
        // null is the broker's slot for an argument it refused — a path SimOs
        // never saw, which must still reach Open to be reported.
        EnqueueEntry(null);
    }

    public void MarkShellReady()
    {
        lock (_gate)
        {
            _shellReady = true;
            // Marking ready drains whatever arrived before the shell existed; TryBeginDrain
            // returns false if nothing is pending or a drain already runs.
            if (!TryBeginDrain())
            {
                return;
            }
        }

        _ = DrainAsync();
    }

    // Runs the work on the live application's dispatcher; false when there is
    // none or it is already shutting down.
    private static async Task<bool> RunOnApplicationDispatcherAsync(Func<Task> work)
    {
        var application = Application.Current;
        if (application is null || application.Dispatcher.HasShutdownStarted)
        {
            return false;
        }

        await application.Dispatcher.InvokeAsync(work).Task.Unwrap();
        return true;
    }

    private static void ShowRefusal(IServiceProvider services, string message)
    {
        // Some shells do not register this snackbar, and a missing toast must not
        // turn away a share that was otherwise fine.
        services.GetService<IThreadContextAwareSnackbarService>()?.Show(
            SharingStrings.Dialog_OpenSharedFile_Title,
            message,
            ControlAppearance.Danger,
            null,
            TimeSpan.FromSeconds(8));
    }

    private void EnqueueEntry(string? path)
    {
        lock (_gate)
        {
            // Entries added before MarkShellReady stay pending; nothing is opened until the shell
            // is ready.
            _pending.Add(path);
            if (!TryBeginDrain())
            {
                return;
            }
        }

        // The drain runs unawaited so the caller of Enqueue never blocks on opening files.
        _ = DrainAsync();
    }

    private bool TryBeginDrain()
    {
        // Only one drain may run: _draining is set here under the lock and cleared only under the
        // same lock when the queue is found empty or abandoned.
        if (!_shellReady || _draining || _pending.Count == 0)
        {
            return false;
        }

        _draining = true;
        return true;
    }

    // Dashboards are refused unless dashboard sharing is on, and the flag is
    // read fresh on every call.
    //
    // A null path is an entry whose path the broker refused: those came in from
    // outside too, so they never get an exemption from the dashboard rule.
    private bool Refuses(string? path) =>
        path is null || (!_isDashboardSharingOn() && DashboardShare.IsDashboardPath(path));

    private async Task DrainAsync()
    {
        // Loop until the queue stays empty rather than returning after one batch:
        // payloads that landed while the last batch was being opened are opened by
        // this same drain, since _draining keeps a concurrent Enqueue from
        // spawning a second one.
        string?[] batch;
        while (true)
        {
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _draining = false;
                    return;
                }

                batch = [.. _pending];
                _pending.Clear();
            }

            try
            {
                // A true result means the batch ran on the dispatcher, so the loop goes back for
                // anything queued meanwhile.
                if (await _runOnUiThread(() =>
                {
                    Open(batch);
                    return Task.CompletedTask;
                }))
                {
                    continue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Opening shared files offered from outside the app failed: {Message}", ex.Message);
                // A failing batch is logged and dropped, not retried, so one bad file cannot wedge
                // the queue.
                continue;
            }

            // Reached only when the dispatcher is gone or shutting down; the current batch and
            // everything still queued are counted as abandoned.
            break;
        }

        int abandoned;
        lock (_gate)
        {
            // For example, a three-file batch refused at shutdown with two more queued reports
            // five dropped files.
            abandoned = _pending.Count + batch.Length;
            _pending.Clear();
            _draining = false;
        }

        _logger.LogInformation("{Count} shared files offered from outside the app were dropped because the app is shutting down", abandoned);
    }

    private void Open(string?[] batch)
    {
        // Foregrounding is deliberately unconditional: the user asked to open
        // something in the app.
        _activator.ActivateMainWindow();

        // A mixed batch shows the refusal even when other files in it still open.
        if (batch.Any(Refuses))
        {
            _logger.LogInformation("A shared file offered from outside the app was refused");

            // A null entry in the batch picks the refused-path message over the dashboard message
            // when both kinds are present.
            _showRefusal?.Invoke(batch.Any(path => path is null)
                ? SharingStrings.Refusal_OpenedPathNotAllowed
                : SharingStrings.Refusal_DashboardsNotSupported);
        }

        // OfType drops nulls; refused paths never reach the library host.
        var library = batch.Where(path => !Refuses(path)).OfType<string>().ToArray();
        if (library.Length == 0)
        {
            return;
        }

        // Safe mode is checked after the refusal notice, so refused entries are still reported
        // even when nothing opens.
        if (_safeModeNotice?.Refuses() ?? false)
        {
            _logger.LogInformation("Safe mode: {Count} shared files offered from outside the app were not opened", library.Length);
            return;
        }

        _host().Open(library, null);
    }
}

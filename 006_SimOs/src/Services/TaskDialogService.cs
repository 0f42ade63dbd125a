/*
 * Runs lists of installer steps on a worker thread and shows their progress either in a modal
 * content dialog or in one shared info bar whose observable properties the UI binds to. RunAsync
 * holds a one-slot semaphore, so only one operation runs at a time. It starts ExecuteStepsAsync
 * through Task.Run and switches between dialog and info bar until the shared TaskExecutionState
 * reports completion; a retry rebuilds the operation from the failed steps only. ExecuteStepsAsync
 * writes every state change through the WPF dispatcher, and the dialog and info-bar handlers react
 * to PropertyChanged. An increasing notice sequence records which writer owns the info bar, so
 * background updates never overwrite a newer notice.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Core.TaskDialog;
using SimOs.Models;
using SimOs.Resources.Strings;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services;

/// <summary>
/// Service for running task operations with visual progress dialogs.
/// </summary>
public partial class TaskDialogService : ObservableObject, ITaskDialogService, IComponentUpdateService, IDisposable
{
    private readonly IContentDialogService _contentDialogService;
    private readonly ILoggerAdapter<TaskDialogService> _logger;
    private readonly InstallationStepRegistry _registry;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Capacity one. RunAsync tries it with a zero timeout, so a second concurrent call returns
    /// false at once instead of queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _executionLock = new(1, 1);
    /// <summary>
    /// Created per RunAsync call and linked to the caller's token, so both the caller and
    /// CancelBackground can cancel the steps. RunAsync's finally disposes it and sets it back to
    /// null.
    /// </summary>
    private CancellationTokenSource? _backgroundCts;
    private bool _disposed;

    /// <summary>
    /// State of the pass now in progress, or null between runs. ExpandToForeground forwards its
    /// request here, and RunAsync clears it once each pass has finished executing.
    /// </summary>
    private TaskExecutionState? _activeState;
    /// <summary>
    /// The one PropertyChanged handler the background info bar has attached. It is kept so it can
    /// be removed before a replacement is attached, or when the run returns to the dialog.
    /// </summary>
    private PropertyChangedEventHandler? _backgroundStateHandler;
    /// <summary>
    /// Incremented with Interlocked each time a writer takes over the info bar. For example,
    /// background progress claims 5 and a later ShowInfoBar claims 6; the background handlers then
    /// see 6 != 5 and leave the bar alone.
    /// </summary>
    private long _noticeSequence;
    /// <summary>
    /// Sequence number of whichever writer last took the info bar.
    /// </summary>
    private long _activeNoticeOwner;
    /// <summary>
    /// Sequence number claimed by background progress or its completion notice. Comparing it with
    /// _activeNoticeOwner tells whether the bar still shows this run.
    /// </summary>
    private long _backgroundNoticeOwner;

    /// <summary>
    /// The toolkit generates public properties from these fields, such as IsInfoBarOpen. They back
    /// the single global info bar shared by ShowInfoBar, background progress and completion
    /// notices.
    /// </summary>
    [ObservableProperty] private bool isInfoBarOpen;
    [ObservableProperty] private string infoBarTitle = string.Empty;
    [ObservableProperty] private string infoBarMessage = string.Empty;
    [ObservableProperty] private InfoBarSeverity infoBarSeverity;
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private bool isInfoBarClosable = true;
    /// <summary>
    /// Starts as the cancel action text. Background progress replaces it with the show-details text
    /// and a null command, and the completion notice clears both.
    /// </summary>
    [ObservableProperty] private string infoBarActionButtonText = InstallerStrings.TaskDialog_CancelAction;
    [ObservableProperty] private System.Windows.Input.ICommand? infoBarActionCommand;

    /// <summary>
    /// Uses the system clock for the completion notice's auto-dismiss delay.
    /// </summary>
    public TaskDialogService(
        InstallationStepRegistry registry,
        IContentDialogService contentDialogService,
        ILoggerAdapter<TaskDialogService> logger,
        System.IServiceProvider serviceProvider)
        : this(registry, contentDialogService, logger, serviceProvider, TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes an injected TimeProvider so the three-second success auto-dismiss in
    /// HandleBackgroundCompletionAsync can run on a controlled clock.
    /// </summary>
    public TaskDialogService(
        InstallationStepRegistry registry,
        IContentDialogService contentDialogService,
        ILoggerAdapter<TaskDialogService> logger,
        System.IServiceProvider serviceProvider,
        TimeProvider timeProvider)
    {
        _registry = registry;
        _contentDialogService = contentDialogService;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Cancels the running operation's linked token, and does nothing when no run holds one. The
    /// running step receives the token, and ExecuteStepsAsync checks it before and after each step.
    /// </summary>
    public void CancelBackground()
    {
        _backgroundCts?.Cancel();
    }

    /// <summary>
    /// Completes the active state's expand request. RunAsync's background branch is waiting on
    /// WaitForExpandAsync and then reopens the dialog. Does nothing when no pass is active.
    /// </summary>
    public void ExpandToForeground()
    {
        _activeState?.RequestExpand();
    }

    /// <summary>
    /// Shows a notice with no action button, closable unless isClosable is false.
    /// </summary>
    public void ShowInfoBar(string title, string message, InfoBarSeverity severity, bool isClosable = true)
    {
        ShowInfoBarCore(title, message, severity, null, null, isClosable);
    }

    public void ShowInfoBar(
        string title,
        string message,
        InfoBarSeverity severity,
        string? actionText,
        System.Windows.Input.ICommand? actionCommand,
        bool isClosable = true)
    {
        ShowInfoBarCore(title, message, severity, actionText, actionCommand, isClosable);
    }

    /// <summary>
    /// Both public overloads end here, so every external notice claims a new owner number the same
    /// way.
    /// </summary>
    private void ShowInfoBarCore(
        string title,
        string message,
        InfoBarSeverity severity,
        string? actionText,
        System.Windows.Input.ICommand? actionCommand,
        bool isClosable)
    {
        // Application.Current can be null when there is no WPF application; the update then runs
        // directly on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyInfoBar();
            return;
        }

        // Invoke is synchronous, so the bar already shows the notice when the call returns, even
        // from a worker thread.
        dispatcher.Invoke(ApplyInfoBar);
        return;

        // Claims a fresh owner number first, so background progress handlers and pending
        // auto-dismisses that belong to older owners leave this notice untouched. IsInfoBarOpen is
        // set last, after all content has been assigned.
        void ApplyInfoBar()
        {
            _activeNoticeOwner = Interlocked.Increment(ref _noticeSequence);
            InfoBarActionButtonText = actionText;
            InfoBarActionCommand = actionCommand;
            IsInfoBarClosable = isClosable;
            InfoBarSeverity = severity;
            InfoBarTitle = title;
            InfoBarMessage = message;
            IsInfoBarOpen = true;
        }
    }

    /// <summary>
    /// Executes a task operation with progress display.
    /// </summary>
    /// <param name="operation">The task operation to execute.</param>
    /// <param name="initialMode">The initial display mode.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if all steps completed successfully; false if execution was denied, cancelled, or any step failed.</returns>
    public async Task<bool> RunAsync(
        TaskOperation operation,
        TaskDisplayMode initialMode = TaskDisplayMode.Foreground,
        CancellationToken ct = default)
    {
        bool acquired;
        try
        {
            // A zero timeout returns true if the slot is free and false if another run holds it. A
            // token that is already cancelled throws, and that is reported as a cancelled request.
            acquired = await _executionLock.WaitAsync(0, ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Task operation was cancelled");
            return false;
        }
        // A refused call returns before the try block, so its finally never releases a lock it
        // does not hold.
        if (!acquired)
        {
            _logger.LogWarning("TaskDialogService is already running, skipping request");
            return false;
        }

        // Assigned only after taking the lock, because only the lock holder reads or replaces this
        // field.
        _backgroundCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var token = _backgroundCts.Token;
        // Optional service. When it is registered, update checking is suspended for the run, and
        // it is resumed in finally only if the suspend call completed.
        var suspendUpdateCheck = _serviceProvider.GetService(typeof(UpdateCheckService)) as UpdateCheckService;
        var didSuspendUpdateCheck = false;
        // Stores a non-cancellation failure so the finally block, including the awaited resume,
        // runs before the exception is thrown again.
        object? fatalRunException = null;

        try
        {
            if (suspendUpdateCheck is not null)
            {
                await suspendUpdateCheck.SuspendForInstallationAsync();
                didSuspendUpdateCheck = true;
            }

            IsRunning = true;

            // An empty operation returns true with no UI. The finally block still resets IsRunning
            // and releases the lock.
            if (operation.Steps.Count == 0)
            {
                _logger.LogInformation("No steps to execute");
                return true;
            }

            var currentOperation = operation;
            var displayMode = initialMode;
            bool lastRunSucceeded = true;

            // Retry loop: when retry is requested, rebuild operation with only failed steps
            while (true)
            {
                // A fresh state for each pass, so on a retry pass the step indices and result
                // positions match the smaller retry step list.
                var state = new TaskExecutionState
                {
                    TotalSteps = currentOperation.Steps.Count
                };

                _activeState = state;

                // The prompt service is optional. When it is present, it is attached to this
                // pass's state, and the returned attachment is disposed in the inner finally.
                var promptService =
                    _serviceProvider.GetService(typeof(ITaskDialogPromptService)) as ITaskDialogPromptService;
                var promptAttachment = promptService?.Attach(state);

                // The steps run on a thread-pool thread through Task.Run while this method drives
                // the UI. The two sides meet only through the state object and the dispatcher.
                try
                {
                    // Start steps execution in background
                    var executionTask = Task.Run(() => ExecuteStepsAsync(currentOperation, state, token));

                    // Only the last foreground dialog changes this value. A run that finishes
                    // while in background mode keeps Completed or the earlier Minimized, so it
                    // never triggers a retry.
                    DialogCloseReason closeReason = DialogCloseReason.Completed;
                    var dialogClosed = false;

                    // Alternates between dialog and info bar until execution completes or a
                    // foreground dialog is closed for good.
                    while (!state.IsComplete && !dialogClosed)
                    {
                        switch (displayMode)
                        {
                            case TaskDisplayMode.Foreground:
                            {
                                // Returns when the dialog closes, which can happen before or after
                                // the steps finish.
                                closeReason =
                                    await ShowForegroundDialogAsync(currentOperation, state, token);

                                // User clicked minimize (secondary button) on an allow-background task
                                if (!state.IsComplete && closeReason == DialogCloseReason.Minimized &&
                                    currentOperation.AllowBackground)
                                {
                                    // Switching to background shows the bar here. The continue
                                    // re-enters the loop, whose Background case calls
                                    // ShowBackgroundInfoBar again; that call removes the first
                                    // handler before attaching its own, so handlers do not stack.
                                    displayMode = TaskDisplayMode.Background;
                                    ShowBackgroundInfoBar(currentOperation, state, token);
                                    continue;
                                }

                                // User explicitly closed the foreground dialog before the operation finished.
                                if (!state.IsComplete && currentOperation.CancelOnDialogClose)
                                {
                                    // Closing before completion cancels the steps only when the
                                    // operation opts in. Otherwise the steps keep running and are
                                    // awaited below.
                                    _backgroundCts?.Cancel();
                                }

                                // Any other close ends the display loop. An unfinished run then
                                // completes with no progress UI, because the await below waits
                                // quietly.
                                dialogClosed = true;
                                break;
                            }

                            case TaskDisplayMode.Background:
                            {
                                ShowBackgroundInfoBar(currentOperation, state, token);

                                // The expand task completes when ExpandToForeground is called.
                                // WhenAny wakes on whichever of it and the execution finishes
                                // first.
                                var expandTask = state.WaitForExpandAsync();
                                await Task.WhenAny(executionTask, expandTask);

                                // Completion wins even if an expand was requested at the same
                                // moment, and the loop condition then ends the loop.
                                if (state.IsComplete)
                                {
                                    break;
                                }

                                // The bar is hidden only if background progress still owns it. The
                                // expand request is reset so the next background stretch waits for
                                // a new request.
                                HideBackgroundInfoBar(state);
                                state.ResetExpandRequest();
                                displayMode = TaskDisplayMode.Foreground;

                                break;
                            }
                        }
                    }

                    // Releases the prompt attachment early when the dialog was closed before
                    // completion. The inner finally disposes it again on every path.
                    if (!state.IsComplete)
                        promptAttachment?.Dispose();

                    // Wait for execution to complete
                    await executionTask;

                    // Record whether the current run succeeded
                    bool currentRunSucceeded = !state.HasErrors && !state.IsCanceled;
                    // Warnings count as success. For example, with three steps where one throws an
                    // ITaskStepWarning, HasWarnings is true and HasErrors false, so the pass
                    // succeeds.
                    lastRunSucceeded = currentRunSucceeded;

                    // Cleared before the completion notice so a late ExpandToForeground no longer
                    // reaches a finished state.
                    _activeState = null;

                    // Show completion feedback in info bar
                    if (displayMode == TaskDisplayMode.Background)
                    {
                        // Only a run that ended in background mode posts a notice, because the
                        // dialog shows its own outcome. For a notice that auto-dismisses, this
                        // awaits the three-second delay, and the lock is released only after it.
                        await HandleBackgroundCompletionAsync(currentOperation, state, token);
                    }



                    // Check if retry was requested
                    if (closeReason == DialogCloseReason.RetryFailed && !token.IsCancellationRequested)
                    {
                        // Retries only when Retry was pressed and the run was not cancelled. If
                        // the rebuilt list is empty, this pass's result is returned.
                        var retryOperation = BuildRetryOperation(currentOperation, state);
                        if (retryOperation.Steps.Count > 0)
                        {
                            // Retry only the failed steps
                            currentOperation = retryOperation;
                            // Retries always reopen in the foreground dialog with a fresh state.
                            displayMode = TaskDisplayMode.Foreground;
                            continue;
                        }
                    }

                    return currentRunSucceeded;
                }
                finally
                {
                    // Ensure prompt attachment is disposed even on error paths
                    promptAttachment?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException that escapes the body, for example from the
            // update-check suspend, ends the run with false.
            _logger.LogInformation("Task operation was cancelled");
            return false;
        }
        catch (Exception ex)
        {
            // Kept instead of rethrown here so the finally block below finishes its cleanup first.
            fatalRunException = ex;
        }
        finally
        {
            // A non-null state here means an exception left the loop before the state was cleared,
            // so its background handler is removed.
            if (_activeState is not null)
            {
                UnsubscribeBackgroundHandler(_activeState);
            }

            // Resets IsRunning, disposes the token source and releases the lock, then resumes
            // update checking last, after the lock is free.
            IsRunning = false;
            _backgroundCts?.Dispose();
            _backgroundCts = null;
            _activeState = null;
            _executionLock.Release();

            if (didSuspendUpdateCheck)
            {
                await suspendUpdateCheck!.ResumeAfterInstallationAsync();
            }
        }

        if (fatalRunException is not null)
        {
            // ExceptionDispatchInfo throws the stored exception again with its original stack
            // trace, after all cleanup has run.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)fatalRunException).Throw();
        }

        return false;
    }

    /// <summary>
    /// Matches by title: every step whose Title equals a failed result's title is retried. Steps
    /// that never ran get no result and are dropped. For example, with steps A, B, C and
    /// StopOnError, if B fails the results are A (success) and B (failure), so the retry holds only
    /// B and C is not rerun.
    /// </summary>
    internal static TaskOperation BuildRetryOperation(TaskOperation operation, TaskExecutionState state)
    {
        var failedTitles = new HashSet<string>(state.StepResults
            .Where(result => !result.Success)
            .Select(result => result.Title));

        var retrySteps = operation.Steps
            .Where(step => failedTitles.Contains(step.Title))
            .ToList();

        // Every operation setting is copied; only the step list changes.
        return new TaskOperation
        {
            Title = operation.Title,
            WelcomeMessage = operation.WelcomeMessage,
            SuccessTitle = operation.SuccessTitle,
            SuccessMessage = operation.SuccessMessage,
            ErrorTitle = operation.ErrorTitle,
            ErrorMessage = operation.ErrorMessage,
            AllowBackground = operation.AllowBackground,
            StopOnError = operation.StopOnError,
            CancelOnDialogClose = operation.CancelOnDialogClose,
            IsInfoBarDismissable = operation.IsInfoBarDismissable,
            Steps = retrySteps
        };
    }


    /// <summary>
    /// Executes a task operation with progress display, blocking until completion.
    /// </summary>
    public async Task<bool> RunBlockingAsync(
        InstallerComponentFlags components,
        bool forceAll = false,
        bool allowBackground = true,
        bool showSelection = false,
        string? selectionMessage = null,
        string? title = null,
        string? successTitle = null,
        string? successMessage = null,
        CancellationToken ct = default)
    {
        // The offered set and the preselection are the same flags here, so every offered component
        // starts checked.
        return await RunBlockingCoreAsync(
            components: components,
            preselected: components,
            forceAll,
            allowBackground,
            showSelection,
            selectionMessage,
            title,
            successTitle,
            successMessage,
            ct);
    }

    /// <summary>
    /// Shows the component selection dialog with a caller-supplied offered set and pre-selection state,
    /// then runs the selected steps with foreground progress.
    /// </summary>
    public async Task<bool> RunWithSelectionAsync(
        InstallerComponentFlags offered,
        InstallerComponentFlags preselected,
        string? selectionMessage = null,
        string? title = null,
        string? successTitle = null,
        string? successMessage = null)
    {
        // Always shows the selection dialog, never allows background mode, and cannot be cancelled
        // by token.
        return await RunBlockingCoreAsync(
            offered,
            preselected,
            forceAll: false,
            allowBackground: false,
            showSelection: true,
            selectionMessage,
            title,
            successTitle,
            successMessage,
            CancellationToken.None);
    }

    private async Task<bool> RunBlockingCoreAsync(
        InstallerComponentFlags components,
        InstallerComponentFlags preselected,
        bool forceAll,
        bool allowBackground,
        bool showSelection,
        string? selectionMessage,
        string? title,
        string? successTitle,
        string? successMessage,
        CancellationToken ct)
    {
        var effectiveFlags = components;
        // Selection is offered only when showSelection is set and the registry has at least one
        // step for the flags; otherwise the flags are used as given.
        if (showSelection)
        {
            var availableSteps = _registry.GetStepsForFlags(components).ToList();
            if (availableSteps.Count > 0)
            {
                // The dialog is built on the UI thread. InvokeAsync yields a dispatcher operation
                // wrapping a Task, and Unwrap gives the inner selection result. A null result
                // means the user cancelled.
                var selectionResult = await Application.Current.Dispatcher.InvokeAsync(
                    () => ComponentSelectionDialog.ShowAsync(_contentDialogService, availableSteps, preselected,
                        "Install Components", "Install", selectionMessage)).Task.Unwrap();

                if (!selectionResult.HasValue)
                {
                    _logger.LogInformation("User cancelled component selection");
                    return false;
                }

                effectiveFlags = selectionResult.Value;
            }
        }

        // Suspends update checking around both building the steps and running them; RunAsync
        // suspends and resumes it again inside this window.
        var updateCheck = _serviceProvider.GetService(typeof(UpdateCheckService)) as UpdateCheckService;
        if (updateCheck is not null)
        {
            await updateCheck.SuspendForInstallationAsync();
        }

        try
        {
            var operation = await TaskOperationFactory.FromComponentFlagsAsync(
                _registry,
                effectiveFlags,
                forceAll,
                ct,
                true,
                allowBackground,
                showSelection,
                title,
                null,
                successTitle,
                successMessage);

            // When no component needs work, this returns true without showing anything.
            if (operation.Steps.Count == 0)
            {
                _logger.LogInformation("No component updates needed");
                return true;
            }

            // The process coordinator is resolved only when some step sets RequiresSimHubClosed.
            // Otherwise RunAsync is called directly.
            var simHub = operation.Steps.Any(step => step.RequiresSimHubClosed)
                ? _serviceProvider.GetService(typeof(ISimHubProcessCoordinator)) as ISimHubProcessCoordinator
                : null;

            if (simHub is null)
            {
                return await RunAsync(operation, TaskDisplayMode.Foreground, ct);
            }

            // BeginRunAsync and EndRunAsync bracket the run, and EndRunAsync runs even when
            // RunAsync throws.
            await simHub.BeginRunAsync();
            try
            {
                return await RunAsync(operation, TaskDisplayMode.Foreground, ct);
            }
            finally
            {
                await simHub.EndRunAsync();
            }
        }
        finally
        {
            if (updateCheck is not null)
            {
                await updateCheck.ResumeAfterInstallationAsync();
            }
        }
    }

    /// <summary>
    /// Executes all core component installers in the background with completion feedback via info bar.
    /// </summary>
    public async Task RunBackgroundAsync(InstallerComponentFlags components, bool forceAll = false, CancellationToken ct = default)
    {
        var updateCheck = _serviceProvider.GetService(typeof(UpdateCheckService)) as UpdateCheckService;
        if (updateCheck is not null)
        {
            await updateCheck.SuspendForInstallationAsync();
        }

        try
        {
            // An empty step list ends the call before any UI appears, and the finally block still
            // resumes update checking.
            var steps = await TaskOperationFactory.BuildStepsAsync(_registry, components, forceAll, ct, false);

            if (steps.Count == 0)
            {
                _logger.LogInformation("No component updates needed");
                return;
            }

            // IsInfoBarDismissable false keeps the progress bar non-closable while the steps run.
            // CancelOnDialogClose false means closing a dialog opened through Show Details does
            // not cancel the steps.
            var operation = new TaskOperation
            {
                Title = InstallerStrings.TaskDialog_BackgroundUpdateTitle,
                SuccessTitle = InstallerStrings.TaskDialog_BackgroundUpdateSuccessTitle,
                SuccessMessage = InstallerStrings.TaskDialog_BackgroundUpdateSuccessMessage,
                ErrorTitle = InstallerStrings.TaskDialog_BackgroundUpdateErrorTitle,
                ErrorMessage = InstallerStrings.TaskDialog_BackgroundUpdateErrorMessage,
                AllowBackground = true,
                CancelOnDialogClose = false,
                IsInfoBarDismissable = false,
                Steps = steps
            };

            // The result is discarded, so the outcome is visible only through the completion
            // notice. If another run holds the lock, RunAsync returns false at once and nothing is
            // shown.
            await RunAsync(operation, TaskDisplayMode.Background, ct);
        }
        finally
        {
            if (updateCheck is not null)
            {
                await updateCheck.ResumeAfterInstallationAsync();
            }
        }
    }

    /// <summary>
    /// Dispatcher-bound progress sink.
    ///
    /// Installer steps report progress from background threads, so the sink must not block:
    /// each report is posted to the dispatcher with BeginInvoke.
    /// </summary>
    private sealed class DispatcherProgress : IProgress<ProgressReport>
    {
        /// <summary>
        /// Runs on the dispatcher thread, so every write it makes to the state happens on the UI
        /// thread.
        /// </summary>
        private readonly Action<ProgressReport> _handler;

        public DispatcherProgress(Action<ProgressReport> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Application.Current must be non-null here, because Report reads its Dispatcher without a
        /// check.
        /// </summary>
        public void Report(ProgressReport value)
        {
            // Fire-and-forget post, never Invoke.
            Application.Current.Dispatcher.BeginInvoke(() => _handler(value));
        }
    }

    private async Task<DialogCloseReason> ShowForegroundDialogAsync(
        TaskOperation operation,
        TaskExecutionState state,
        CancellationToken ct)
    {
        // Written by the UI-thread lambda and read only after that lambda's task has completed.
        var closeReason = DialogCloseReason.Completed;

        // Switch to UI thread for dialog creation
        await await Application.Current.Dispatcher.InvokeAsync<Task>(async () =>
        {
            // FindResource throws if a key is missing from the application resources, so these
            // theme keys must exist.
            var textSecondaryBrush =
                (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorTertiaryBrush");
            var successBrush =
                (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "SystemFillColorSuccessBrush");
            var errorBrush =
                (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "SystemFillColorCriticalBrush");

            // Step rows panel: each step as a row with a status icon
            var stepRows =
                new List<(Grid Row, SymbolIcon Icon, ProgressRing Spinner, TextBlock Text)>();
            // One row per step, in order. Row i belongs to step i and to StepResults[i], because
            // ExecuteStepsAsync appends results in step order.
            var stepsPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

            foreach (var step in operation.Steps)
            {
                var rowGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                // A fixed 28-pixel column holds the status icon and the spinner, and the step
                // title fills the rest.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // The icon and the spinner share column 0, and the code keeps only one of them
                // visible at a time. The icon starts as an empty circle.
                var statusIcon = new SymbolIcon
                {
                    Symbol = SymbolRegular.Circle24,
                    FontSize = 18,
                    Foreground = textSecondaryBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(statusIcon, 0);
                rowGrid.Children.Add(statusIcon);

                // Collapsed until its step becomes current, then shown in place of the icon until
                // the step's result arrives.
                var spinnerRing = new ProgressRing
                {
                    IsIndeterminate = true,
                    Width = 18,
                    Height = 18,
                    Visibility = Visibility.Collapsed,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(spinnerRing, 0);
                rowGrid.Children.Add(spinnerRing);

                var stepText = new TextBlock
                {
                    Text = step.Title,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = textSecondaryBrush
                };
                Grid.SetColumn(stepText, 1);
                rowGrid.Children.Add(stepText);

                stepsPanel.Children.Add(rowGrid);
                stepRows.Add((rowGrid, statusIcon, spinnerRing, stepText));
            }

            // Progress bar for current step
            var stepProgressBar = new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Margin = new Thickness(0, 4, 0, 2)
            };

            // The left label shows the step's own progress text. The right one, set up by
            // CreateStatusLine, shows right-aligned wrapping detail.
            var stepLeftText = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorSecondaryBrush")
            };
            var stepRightText = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorSecondaryBrush")
            };

            var stepStatusLine = CreateStatusLine(stepLeftText, stepRightText, new Thickness(0, 2, 0, 8));

            // The prompt buttons answer the state's pending prompt with true or false. They sit in
            // grid columns 0 and 2 with an 8-pixel gap between them.
            var promptAffirmativeButton = new Wpf.Ui.Controls.Button
                { Appearance = ControlAppearance.Primary };
            promptAffirmativeButton.Click += (_, _) => state.AnswerPrompt(true);
            Grid.SetColumn(promptAffirmativeButton, 0);

            var promptDeclineButton = new Wpf.Ui.Controls.Button
                { Appearance = ControlAppearance.Secondary };
            promptDeclineButton.Click += (_, _) => state.AnswerPrompt(false);
            Grid.SetColumn(promptDeclineButton, 2);

            // Stays collapsed until the state holds a prompt; UpdatePromptVisual toggles it.
            var promptPanel = new Grid
            {
                Margin = new Thickness(0, 4, 0, 12),
                Visibility = Visibility.Collapsed
            };
            promptPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            promptPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            promptPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            promptPanel.Children.Add(promptAffirmativeButton);
            promptPanel.Children.Add(promptDeclineButton);

            // Overall progress bar
            var overallProgressBar = new System.Windows.Controls.ProgressBar
            {
                Value = 0,
                Maximum = operation.Steps.Count,
                Height = 4,
                Margin = new Thickness(0, 0, 0, 2)
            };

            var overallLeftText = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorSecondaryBrush")
            };
            var overallRightText = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorSecondaryBrush")
            };

            var overallStatusLine =
                CreateStatusLine(overallLeftText, overallRightText, new Thickness(0, 2, 0, 0));

            // The welcome text later gets the success, error or cancelled message from
            // SetupCompletion.
            var textSecondaryFallbackBrush =
                (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorSecondaryBrush");

            var welcomeText = new TextBlock
            {
                Text = operation.WelcomeMessage,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
                Foreground = textSecondaryFallbackBrush
            };

            // Shows step warnings and, at the end, the failure summary. It is never closable, so
            // it stays open until the state closes it.
            var dialogInfoBar = new InfoBar
            {
                IsOpen = false,
                IsClosable = false,
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The order in which children are added sets the dialog's top-to-bottom layout.
            var contentPanel = new StackPanel { MinWidth = 380 };
            contentPanel.Children.Add(welcomeText);
            contentPanel.Children.Add(dialogInfoBar);
            contentPanel.Children.Add(stepsPanel);
            contentPanel.Children.Add(stepProgressBar);
            contentPanel.Children.Add(stepStatusLine);
            contentPanel.Children.Add(promptPanel);
            contentPanel.Children.Add(overallProgressBar);
            contentPanel.Children.Add(overallStatusLine);

            var textPrimaryBrush =
                (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                    "TextFillColorPrimaryBrush");

            // Primary (Retry) stays disabled until SetupCompletion finds failures. Secondary
            // (continue in background) is enabled only for operations that allow background mode.
            var dialog = new ContentDialog
            {
                Title = operation.Title,
                Content = contentPanel,
                IsPrimaryButtonEnabled = false,
                IsSecondaryButtonEnabled = false
            };

            if (operation.AllowBackground)
            {
                dialog.SecondaryButtonText = InstallerStrings.TaskDialog_ContinueInBackgroundButton;
                dialog.IsSecondaryButtonEnabled = true;
            }

            // While a prompt is pending and the run is unfinished, continue in background is
            // disabled, so the dialog cannot be minimized with an unanswered prompt.
            void UpdatePromptVisual()
            {
                var prompt = state.Prompt;
                promptPanel.Visibility = prompt is null ? Visibility.Collapsed : Visibility.Visible;
                if (prompt is not null)
                {
                    promptAffirmativeButton.Content = prompt.AffirmativeText;
                    promptDeclineButton.Content = prompt.DeclineText;
                }

                // Disable background button while prompt is open
                if (operation.AllowBackground && !state.IsComplete)
                {
                    dialog.IsSecondaryButtonEnabled = prompt is null;
                }
            }

            // Fills both progress bars and picks one of three outcomes: cancelled, success
            // (warnings included) or error. Only the error branch with at least one failed result
            // enables Retry. Every outcome disables the background button and sets the close text.
            void SetupCompletion()
            {
                overallProgressBar.Value = operation.Steps.Count;
                stepProgressBar.IsIndeterminate = false;
                stepProgressBar.Value = 1;
                stepProgressBar.Maximum = 1;

                if (state.IsCanceled)
                {
                    dialog.Title = InstallerStrings.TaskDialog_CanceledTitle;
                    welcomeText.Text = InstallerStrings.TaskDialog_CanceledMessage;
                    stepLeftText.Text = InstallerStrings.TaskDialog_Canceled;
                    stepRightText.Text = string.Empty;
                    overallLeftText.Text = InstallerStrings.TaskDialog_Done;
                    overallRightText.Text = string.Empty;
                }
                else if (!state.HasErrors)
                {
                    dialog.Title = operation.SuccessTitle;
                    welcomeText.Text = operation.SuccessMessage;
                    stepLeftText.Text = InstallerStrings.TaskDialog_AllStepsSucceeded;
                    stepRightText.Text = string.Empty;
                    overallLeftText.Text = InstallerStrings.TaskDialog_Done;
                    overallRightText.Text = string.Empty;
                }
                else
                {
                    dialog.Title = operation.ErrorTitle;
                    welcomeText.Text = operation.ErrorMessage;
                    stepLeftText.Text = InstallerStrings.TaskDialog_SomeStepsFailed;
                    stepRightText.Text = string.Empty;
                    overallLeftText.Text = InstallerStrings.TaskDialog_Done;
                    overallRightText.Text = string.Empty;

                    // Show which steps failed in the error info bar
                    var failedSteps = state.StepResults.Where(r => !r.Success).ToList();
                    // Each failure is written in the bullet format, with the unknown-error text
                    // when its message is null. The lines are joined with newlines and placed in
                    // the summary format.
                    if (failedSteps.Count > 0)
                    {
                        var failures = string.Join("\n",
                            failedSteps.Select(f =>
                                string.Format(InstallerStrings.TaskDialog_FailedStepBulletFormat, f.Title,
                                    f.Message ?? InstallerStrings.TaskDialog_UnknownError)));
                        // Written to the state as well as to the control, so the state and the
                        // dialog agree. A later dialog for this state would start from these
                        // values.
                        state.DialogInfoBarMessage = string.Format(
                            InstallerStrings.TaskDialog_FailedStepsSummaryFormat,
                            failures);
                        state.DialogInfoBarSeverity = InfoBarSeverity.Error;
                        state.DialogInfoBarTitle = string.Empty;
                        state.IsDialogInfoBarOpen = true;
                        dialogInfoBar.Message = state.DialogInfoBarMessage;
                        dialogInfoBar.Severity = state.DialogInfoBarSeverity;
                        dialogInfoBar.Title = state.DialogInfoBarTitle;
                        dialogInfoBar.IsOpen = state.IsDialogInfoBarOpen;

                        // Retry button
                        dialog.PrimaryButtonText = InstallerStrings.TaskDialog_RetryFailedButton;
                        dialog.IsPrimaryButtonEnabled = true;
                    }
                }

                dialog.CloseButtonText = CommonStrings.Close;
                dialog.IsSecondaryButtonEnabled = false;
            }

            // Initialize visual state from any steps that completed before the dialog was opened.
            var initialResultCount = state.StepResults.Count;
            // The dialog can open after some steps have run, for example when reopened from
            // background. For example, with 4 steps, 2 results and CurrentStepIndex 2, rows 0 and
            // 1 get their result icons, row 2 gets the spinner, and the counter shows step 3 of 4.
            for (var i = 0; i < initialResultCount && i < stepRows.Count; i++)
            {
                var success = state.StepResults[i].Success;
                stepRows[i].Spinner.Visibility = Visibility.Collapsed;
                stepRows[i].Icon.Visibility = Visibility.Visible;
                stepRows[i].Icon.Symbol = success ? SymbolRegular.Checkmark24 : SymbolRegular.Dismiss24;
                stepRows[i].Icon.Foreground = success ? successBrush : errorBrush;
            }

            var initialStep = state.CurrentStepIndex;
            // The current step is highlighted only if it has no result yet and its row exists.
            if (initialStep >= initialResultCount && initialStep < stepRows.Count)
            {
                stepRows[initialStep].Icon.Visibility = Visibility.Collapsed;
                stepRows[initialStep].Spinner.Visibility = Visibility.Visible;
                stepRows[initialStep].Text.Foreground = textPrimaryBrush;
                stepRows[initialStep].Text.FontWeight = FontWeights.SemiBold;
            }

            // An operation with a single step shows its plain title, without the step-of-total
            // format.
            dialog.Title = operation.Steps.Count > 1
                ? string.Format(
                    InstallerStrings.TaskDialog_TitleWithStepFormat,
                    operation.Title,
                    initialStep + 1,
                    operation.Steps.Count)
                : operation.Title;

            // The overall bar counts finished steps, so the value equals the number of results.
            overallProgressBar.Value = initialResultCount;
            overallLeftText.Text = string.Format(
                InstallerStrings.TaskDialog_StepCounterFormat,
                initialStep + 1,
                operation.Steps.Count);
            // Guards against an index past the last step by showing no description.
            overallRightText.Text = initialStep < operation.Steps.Count
                ? operation.Steps[initialStep].Description
                : string.Empty;

            // Step progress
            stepProgressBar.IsIndeterminate = state.StepIsIndeterminate;
            // Copies the current step's progress so a reopened dialog matches what the info bar
            // was showing.
            stepProgressBar.Value = state.StepProgressValue;
            stepProgressBar.Maximum = state.StepProgressMaximum;
            stepLeftText.Text = state.StepLeftText;
            stepRightText.Text = state.StepRightText;

            // Restores any warning already placed in the dialog info bar by an earlier step.
            dialogInfoBar.IsOpen = state.IsDialogInfoBarOpen;
            dialogInfoBar.Title = state.DialogInfoBarTitle;
            dialogInfoBar.Message = state.DialogInfoBarMessage;
            dialogInfoBar.Severity = state.DialogInfoBarSeverity;

            UpdatePromptVisual();

            // If the operation finished before we got here, show the final state immediately.
            if (state.IsComplete)
            {
                // If the steps finished before the dialog was built, the final outcome is shown at
                // once instead of progress.
                SetupCompletion();
            }

            // Maps each state property name to the control it drives. ExecuteStepsAsync raises
            // these changes inside Dispatcher.Invoke on the UI thread, where a nested Invoke runs
            // inline.
            void OnStateChanged(object? sender, PropertyChangedEventArgs e)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    switch (e.PropertyName)
                    {
                        case nameof(TaskExecutionState.CurrentStepIndex):
                        {
                            var currentIndex = state.CurrentStepIndex;
                            // Ignores an index with no matching row. The overall bar is set to the
                            // index, the number of steps before this one.
                            if (currentIndex < stepRows.Count)
                            {
                                stepRows[currentIndex].Icon.Visibility = Visibility.Collapsed;
                                stepRows[currentIndex].Spinner.Visibility = Visibility.Visible;
                                stepRows[currentIndex].Text.Foreground = textPrimaryBrush;
                                stepRows[currentIndex].Text.FontWeight = FontWeights.SemiBold;
                                dialog.Title = string.Format(
                                    InstallerStrings.TaskDialog_TitleWithStepFormat,
                                    operation.Title,
                                    currentIndex + 1,
                                    operation.Steps.Count);
                                overallProgressBar.Value = currentIndex;
                                overallLeftText.Text = string.Format(
                                    InstallerStrings.TaskDialog_StepCounterFormat,
                                    currentIndex + 1,
                                    operation.Steps.Count);
                                overallRightText.Text = operation.Steps[currentIndex].Description;
                            }
                        }
                            break;

                        case nameof(TaskExecutionState.StepResults):
                        {
                            // New result was added - update that step's icon
                            var resultIndex = state.StepResults.Count - 1;
                            if (resultIndex >= 0 && resultIndex < stepRows.Count)
                            {
                                var lastResult = state.StepResults[resultIndex];
                                stepRows[resultIndex].Spinner.Visibility = Visibility.Collapsed;
                                stepRows[resultIndex].Icon.Visibility = Visibility.Visible;
                                stepRows[resultIndex].Icon.Symbol = lastResult.Success
                                    ? SymbolRegular.Checkmark24
                                    : SymbolRegular.Dismiss24;
                                stepRows[resultIndex].Icon.Foreground = lastResult.Success
                                    ? successBrush
                                    : errorBrush;
                                stepRows[resultIndex].Text.FontWeight = FontWeights.Normal;
                            }

                            overallProgressBar.Value = state.StepResults.Count;
                        }
                            break;

                        case nameof(TaskExecutionState.IsDialogInfoBarOpen):
                            // The dialog info bar mirrors the state's four info-bar properties one
                            // at a time as each changes.
                            dialogInfoBar.IsOpen = state.IsDialogInfoBarOpen;
                            break;

                        case nameof(TaskExecutionState.DialogInfoBarTitle):
                            dialogInfoBar.Title = state.DialogInfoBarTitle;
                            break;

                        case nameof(TaskExecutionState.DialogInfoBarMessage):
                            dialogInfoBar.Message = state.DialogInfoBarMessage;
                            break;

                        case nameof(TaskExecutionState.DialogInfoBarSeverity):
                            dialogInfoBar.Severity = state.DialogInfoBarSeverity;
                            break;

                        case nameof(TaskExecutionState.StepIsIndeterminate):
                            // The step bar's mode, value and maximum are copied separately, so a
                            // progress report updates them one property at a time.
                            stepProgressBar.IsIndeterminate = state.StepIsIndeterminate;
                            break;

                        case nameof(TaskExecutionState.StepProgressValue):
                            stepProgressBar.Value = state.StepProgressValue;
                            break;

                        case nameof(TaskExecutionState.StepProgressMaximum):
                            stepProgressBar.Maximum = state.StepProgressMaximum;
                            break;

                        case nameof(TaskExecutionState.StepLeftText):
                            stepLeftText.Text = state.StepLeftText;
                            break;

                        case nameof(TaskExecutionState.StepRightText):
                            stepRightText.Text = state.StepRightText;
                            break;

                        case nameof(TaskExecutionState.Prompt):
                            // A new or cleared prompt redraws the prompt buttons and the
                            // background button's enabled state.
                            UpdatePromptVisual();
                            break;

                        case nameof(TaskExecutionState.IsComplete):
                            // Only the switch to complete triggers the final outcome; nothing here
                            // handles a reset to false.
                            if (state.IsComplete)
                            {
                                SetupCompletion();
                            }

                            break;
                    }
                });
            }

            // Subscribed after the snapshot above. All state writes go through the dispatcher, and
            // this code runs on it without yielding in between, so no change can fall between the
            // snapshot and the subscription.
            state.PropertyChanged += OnStateChanged;

            try
            {
                // Cancelling the token closes the dialog through an OperationCanceledException,
                // which is caught, leaving closeReason as Completed.
                var result = await _contentDialogService.ShowAsync(dialog, ct);

                // Check if primary button was clicked (Retry)
                if (result == ContentDialogResult.Primary && state.IsComplete && state.HasErrors)
                {
                    // Retry counts only when the run finished with errors; any other primary
                    // result keeps Completed.
                    closeReason = DialogCloseReason.RetryFailed;
                }
                // Check if secondary button was clicked while still running (Continue in Background)
                else if (result == ContentDialogResult.Secondary && !state.IsComplete)
                {
                    // A secondary result counts as Minimized only if the steps are still running;
                    // once they finish, the secondary button is disabled.
                    closeReason = DialogCloseReason.Minimized;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Detaching stops the closed dialog's controls from following later state changes,
                // for example while in background mode.
                state.PropertyChanged -= OnStateChanged;
            }
        });

        // The awaited lambda has already run, so this holds the value set after the dialog closed.
        return closeReason;
    }

    /// <summary>
    /// Three columns: the leading text at its natural width, a 12-pixel gap, and the trailing text
    /// right-aligned and wrapping in the remaining width. The leading text stays in column 0 by
    /// default.
    /// </summary>
    private static Grid CreateStatusLine(TextBlock leading, TextBlock trailing, Thickness margin)
    {
        var line = new Grid { Margin = margin };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        trailing.TextWrapping = TextWrapping.Wrap;
        trailing.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(trailing, 2);
        line.Children.Add(leading);
        line.Children.Add(trailing);
        return line;
    }

    private void ShowBackgroundInfoBar(
        TaskOperation operation,
        TaskExecutionState state,
        CancellationToken ct)
    {
        // Removes any handler from an earlier call, so switching back to background repeatedly
        // never stacks handlers.
        UnsubscribeBackgroundHandler(state);

        // All info-bar mutation runs on the UI thread and assigns ActionText/ActionCommand BEFORE IsOpen.
        Application.Current.Dispatcher.Invoke(ApplyBackgroundInfoBar);

        // Each update first checks ownership, so a notice shown through ShowInfoBar is not
        // overwritten by later step progress.
        _backgroundStateHandler = (_, e) =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_activeNoticeOwner != _backgroundNoticeOwner)
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    // A new step rewrites the title counter and replaces the message with the step
                    // title, dropping the previous step's detail.
                    case nameof(TaskExecutionState.CurrentStepIndex)
                        or nameof(TaskExecutionState.CurrentStepTitle):
                        InfoBarTitle = string.Format(
                            InstallerStrings.TaskDialog_BackgroundTitleFormat,
                            operation.Title,
                            state.CurrentStepIndex + 1,
                            operation.Steps.Count);
                        InfoBarMessage = state.CurrentStepTitle;
                        break;

                    // Only non-empty detail replaces the message; empty detail leaves the step
                    // title or the last detail shown.
                    case nameof(TaskExecutionState.StepRightText):
                        if (!string.IsNullOrEmpty(state.StepRightText))
                        {
                            InfoBarMessage = string.Format(
                                InstallerStrings.TaskDialog_StepProgressDetailFormat,
                                state.CurrentStepTitle,
                                state.StepRightText);
                        }

                        break;
                }
            });
        };

        // Attached after the initial content is applied, so the handler only ever updates a bar
        // that is already open.
        state.PropertyChanged += _backgroundStateHandler;
        return;

        // Claims a new owner number for both fields, marking the bar as background progress until
        // another writer takes it.
        void ApplyBackgroundInfoBar()
        {
            _backgroundNoticeOwner = Interlocked.Increment(ref _noticeSequence);
            _activeNoticeOwner = _backgroundNoticeOwner;
            IsInfoBarClosable = operation.IsInfoBarDismissable;
            InfoBarActionButtonText = InstallerStrings.TaskDialog_ShowDetailsAction;
            InfoBarActionCommand = null;
            InfoBarSeverity = InfoBarSeverity.Informational;

            // Show initial state
            var currentIndex = state.CurrentStepIndex;
            InfoBarTitle = string.Format(
                InstallerStrings.TaskDialog_BackgroundTitleFormat,
                operation.Title,
                currentIndex + 1,
                operation.Steps.Count);
            // Message priority: step title with detail, then the bare step title, then the
            // preparing text before any step has started.
            InfoBarMessage = !string.IsNullOrEmpty(state.StepRightText)
                ? string.Format(
                    InstallerStrings.TaskDialog_StepProgressDetailFormat,
                    state.CurrentStepTitle,
                    state.StepRightText)
                : !string.IsNullOrEmpty(state.CurrentStepTitle)
                    ? state.CurrentStepTitle
                    : InstallerStrings.TaskDialog_Preparing;
            IsInfoBarOpen = true;
        }
    }

    private void HideBackgroundInfoBar(TaskExecutionState state)
    {
        UnsubscribeBackgroundHandler(state);

        Application.Current.Dispatcher.Invoke(() =>
        {
            // The bar is closed only if background progress still owns it; a newer notice stays
            // open.
            if (_activeNoticeOwner == _backgroundNoticeOwner)
            {
                IsInfoBarOpen = false;
            }
        });
    }

    /// <summary>
    /// Safe to call repeatedly: once the field is null, further calls return at once.
    /// </summary>
    private void UnsubscribeBackgroundHandler(TaskExecutionState state)
    {
        if (_backgroundStateHandler is null)
        {
            return;
        }

        state.PropertyChanged -= _backgroundStateHandler;
        _backgroundStateHandler = null;
    }

    private async Task HandleBackgroundCompletionAsync(
        TaskOperation operation,
        TaskExecutionState state,
        CancellationToken ct)
    {
        // Both values are set inside the dispatcher call and decide, after it, whether this notice
        // may auto-dismiss and which owner number to check.
        var applied = false;
        long owner = 0;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A newer notice has replaced the progress bar, so no completion notice is shown and
            // no auto-dismiss is scheduled.
            if (_activeNoticeOwner != _backgroundNoticeOwner)
            {
                // A newer global notice has replaced this background operation.
                // Keep the newer notice intact; do not close or reinterpret it.
                return;
            }

            // A new owner number means a notice shown after this one prevents the delayed close
            // below.
            owner = Interlocked.Increment(ref _noticeSequence);
            _activeNoticeOwner = owner;
            _backgroundNoticeOwner = owner;
            applied = true;

            // Clear action button
            InfoBarActionButtonText = null;
            InfoBarActionCommand = null;

            IsInfoBarClosable = true;

            // Four outcomes are checked in order: cancelled, errors, warnings, success.
            // Cancellation wins even if steps also failed.
            if (state.IsCanceled)
            {
                InfoBarSeverity = InfoBarSeverity.Informational;
                InfoBarTitle = string.Format(InstallerStrings.TaskDialog_CanceledFormat, operation.Title);
                InfoBarMessage = InstallerStrings.TaskDialog_CanceledMessage;
                return;
            }

            if (state.HasErrors)
            {
                InfoBarSeverity = InfoBarSeverity.Warning;
                InfoBarTitle = string.Format(
                    InstallerStrings.TaskDialog_CompletedWithErrorsFormat,
                    operation.Title);
                // Failed steps are listed on one line, separated by semicolons, each with its
                // message or the unknown-error text.
                var failedSteps = state.StepResults.Where(s => !s.Success).ToList();
                InfoBarMessage = string.Join("; ",
                    failedSteps.Select(s =>
                        string.Format(InstallerStrings.TaskDialog_StepErrorFormat, s.Title,
                            s.Message ?? InstallerStrings.TaskDialog_UnknownError)));
                return;
            }

            // Warnings reuse the title and message of the last warning a step wrote to the dialog
            // info bar.
            if (state.HasWarnings)
            {
                InfoBarSeverity = InfoBarSeverity.Warning;
                InfoBarTitle = state.DialogInfoBarTitle;
                InfoBarMessage = state.DialogInfoBarMessage;
                return;
            }

            InfoBarSeverity = InfoBarSeverity.Success;
            InfoBarTitle = string.Format(InstallerStrings.TaskDialog_CompletedFormat, operation.Title);
            // The success message lists every step's title, separated by commas.
            var stepTitles = string.Join(", ", state.StepResults.Select(s => s.Title));
            InfoBarMessage = stepTitles;
        });

        // Auto-dismiss success message after delay; warnings stay until the user dismisses them.
        if (applied && !state.HasErrors && !state.HasWarnings)
        {
            // Only a notice without errors or warnings auto-dismisses, which includes the
            // cancelled notice. Warning and error notices stay until the user closes them.
            try
            {
                // Waits on the injected clock. Cancellation only ends the wait early, and the
                // close below still runs.
                await Task.Delay(TimeSpan.FromSeconds(3), _timeProvider, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            // The bar closes only if no other notice has claimed it during the delay.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_activeNoticeOwner == owner)
                {
                    IsInfoBarOpen = false;
                }
            });
        }
    }

    private async Task ExecuteStepsAsync(TaskOperation operation, TaskExecutionState state, CancellationToken ct)
    {
        // Set only by the catch below, then published to the state in finally.
        var canceled = false;

        try
        {
            // Stops at the first cancellation, and at the first failing step when StopOnError is
            // set.
            for (var i = 0; i < operation.Steps.Count; i++)
            {
                // Checked before each step, so a cancel between steps stops before the next one
                // starts.
                ct.ThrowIfCancellationRequested();

                var step = operation.Steps[i];

                // Invoke blocks the worker until the reset is applied on the UI thread, so the
                // step starts with its row already marked current.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    state.CurrentStepIndex = i;
                    state.CurrentStepTitle = step.Title;
                    state.StepIsIndeterminate = true;
                    state.StepProgressValue = 0;
                    state.StepProgressMaximum = 0;
                    state.StepLeftText = step.Title;
                    state.StepRightText = string.Empty;
                });

                // Progress always sets the mode, value and maximum, but only non-empty texts
                // replace the current labels.
                var progress = new DispatcherProgress(report =>
                {
                    state.StepIsIndeterminate = report.IsIndeterminate;
                    state.StepProgressValue = report.Current;
                    state.StepProgressMaximum = report.Total;
                    if (!string.IsNullOrEmpty(report.LeftText))
                    {
                        state.StepLeftText = report.LeftText;
                    }

                    if (!string.IsNullOrEmpty(report.RightText))
                    {
                        state.StepRightText = report.RightText;
                    }
                });

                // Gives the step the service provider and the state; the state is how it can raise
                // prompts.
                var stepContext = new TaskStepContext(_serviceProvider, state);

                try
                {
                    // The step receives the linked token and can end early by throwing.
                    await step.ExecuteAsync(stepContext, progress, ct);

                    // A new collection is assigned each time rather than changed in place.
                    // OnStateChanged reacts to the StepResults property name.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        state.StepResults = [.. state.StepResults, (step.Title, true, null)];
                    });
                }
                catch (Exception ex) when (ex is ITaskStepWarning warning)
                {
                    // A warning exception counts as a successful step. Its text goes to the dialog
                    // info bar, and a later warning replaces an earlier one.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        state.StepResults = [.. state.StepResults, (step.Title, true, null)];
                        state.DialogInfoBarTitle = warning.WarningTitle;
                        state.DialogInfoBarMessage = ex.Message;
                        state.DialogInfoBarSeverity = InfoBarSeverity.Warning;
                        state.IsDialogInfoBarOpen = true;
                        state.HasWarnings = true;
                    });
                }
                catch (Exception ex)
                {
                    // This also catches an OperationCanceledException thrown by the step. The
                    // cancellation check after it then marks the run cancelled, so the cancelled
                    // step is recorded as failed and the run as cancelled.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        state.StepResults = [.. state.StepResults, (step.Title, false, DescribeFailure(ex))];
                        state.HasErrors = true;
                    });
                }

                // Allow cancellation between steps
                ct.ThrowIfCancellationRequested();

                // HasErrors stays set once any step fails, so with StopOnError the loop ends right
                // after the first failure.
                if (operation.StopOnError && state.HasErrors)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as a state, not rethrown, so the execution task itself
            // completes normally.
            canceled = true;
        }
        finally
        {
            // Runs on every path. IsCanceled is written before IsComplete, so completion handlers
            // already see the final cancellation flag.
            Application.Current.Dispatcher.Invoke(() =>
            {
                state.IsCanceled = canceled;
                state.IsComplete = true;
            });
        }
    }

    /// <summary>
    /// Network failures get the fixed network-unreachable text instead of the library message. For
    /// example, an HttpRequestException gives that text, while an IOException keeps its own
    /// message. A TaskCanceledException counts only when its inner exception is a TimeoutException.
    /// </summary>
    private static string DescribeFailure(Exception exception)
    {
        // A step that could not reach a network-bound dependency should not surface raw library output
        // as the headline: the connecting entity is the missing network, so express the cause first.
        return exception is HttpRequestException or SocketException or TaskCanceledException { InnerException: TimeoutException }
            ? InstallerStrings.TaskDialog_NetworkUnreachableError
            : exception.Message;
    }

    /// <summary>
    /// Standard dispose pattern; after disposing, the finalizer is suppressed.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer passes false, so managed objects are not touched from the finalizer thread.
    /// </summary>
    ~TaskDialogService()
    {
        Dispose(false);
    }

    /// <summary>
    /// Calling it more than once has no effect.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // Disposes the execution lock and any token source still held; RunAsync normally
            // disposes the token source itself.
            _executionLock.Dispose();
            _backgroundCts?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// How the foreground dialog closed, as seen by RunAsync.
    /// </summary>
    private enum DialogCloseReason
    {
        /// <summary>
        /// Closed by the Close button, by cancellation, or by a primary or secondary result that
        /// does not qualify as retry or minimize.
        /// </summary>
        Completed,
        /// <summary>
        /// Continue in background was pressed while the steps were still running.
        /// </summary>
        Minimized,
        /// <summary>
        /// Retry was pressed after a run that finished with errors.
        /// </summary>
        RetryFailed
    }
}

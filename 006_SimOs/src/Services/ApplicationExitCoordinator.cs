using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using SimOs.Views.Windows;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SimOs.Services;

/// <summary>
/// The single owner of user-initiated application exit.
/// </summary>
/// <remarks>
/// One path handles every exit so that closing any window - the main window, the tray, or a detached
/// dashboard - weighs the registered exit participants rather than leaking through windows that are no
/// longer owned by the main window. A window anywhere in the application that must resist losing work
/// registers an <see cref="IExitParticipant"/>; the coordinator alone turns "close" into apply, discard or
/// cancel and stops the services only when the exit is not abandoned.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class ApplicationExitCoordinator
{
    /// <summary>
    /// Guards the participant list and the pending-exit slot; the same Lock is taken both by
    /// EnterScope and by the lock statement.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<IExitParticipant> _participants = [];
    private readonly ILoggerAdapter<ApplicationExitCoordinator> _logger;
    private readonly ExitReasonRecorder? _exitReasons;

    /// <summary>
    /// The single in-flight exit, shared so that every close request arriving while the user is still
    /// deciding observes the same outcome rather than weighing the question a second time - and, with it,
    /// racing a service stop already under way. Any request that did start a private exit could complete
    /// while the first was sent back to apply an edit buffer, so the exit would sever the device and then
    /// be cancelled with the buffer never written. Null until an exit starts and again once one is
    /// abandoned, so a later request weighs participants afresh.
    /// </summary>
    private Task<UserExitOutcome>? _pendingExit;

    /// <summary>Creates the coordinator that every window consults when the user asks to leave.</summary>
    public ApplicationExitCoordinator(
        ILoggerAdapter<ApplicationExitCoordinator> logger,
        ExitReasonRecorder? exitReasons = null)
    {
        _logger = logger;
        _exitReasons = exitReasons;
    }

    /// <summary>
    /// Enlists a participant so the eventual exit weighs its unsaved work.
    /// </summary>
    /// <param name="participant">The window weighing the exit on the user's behalf.</param>
    public void Register(IExitParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        using var scope = _gate.EnterScope();
        // Registering twice is a no-op, so each participant is asked at most once per exit.
        if (_participants.Contains(participant))
            return;

        _participants.Add(participant);
    }

    /// <summary>
    /// Withdraws a participant. A window that is closed without leaving the process - a bounded dialog, for
    /// instance - must withdraw, or it would be weighed forever after.
    /// </summary>
    /// <param name="participant">The window to withdraw.</param>
    public void Unregister(IExitParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        using var scope = _gate.EnterScope();
        // Removing a participant that was never registered does nothing.
        _participants.Remove(participant);
    }

    /// <summary>
    /// Enlists a window whose close is a questionable exit, withdrawing it again once it closes.
    /// </summary>
    /// <param name="window">The window about to be shown; a window that is not a participant is ignored.</param>
    /// <remarks>
    /// This is how a window reached by a path that does not weigh the exit itself becomes watched, since
    /// the coordinator is the only place that decides what the exit does.
    /// </remarks>
    public void Track(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        // A window that holds no unsaved work of its own is not tracked and gets no Closed
        // handler.
        if (window is not IExitParticipant participant)
            return;

        // The Contains check and the Add run under one gate hold, so two concurrent Track calls
        // add the window once.
        using (_gate.EnterScope())
        {
            if (_participants.Contains(participant))
                return;

            _participants.Add(participant);
        }

        // The handler is attached only on first enlistment, so a window tracked twice still
        // unregisters once on close.
        window.Closed += OnTrackedWindowClosed;
    }

    /// <summary>
    /// Carries out the user's request to close the main window, weighing unsaved work and stopping the
    /// services only when the exit is not abandoned.
    /// </summary>
    /// <param name="action">The configured close behavior, consulted before asking about the tray.</param>
    /// <param name="askCloseToTray">
    /// Asks the user whether a bare close should minimize to the tray; <see langword="null"/> declines, and
    /// is only consulted while the close behavior is still set to ask.
    /// </param>
    /// <param name="stopServices">Stops the application services once the exit is final.</param>
    /// <remarks>
    /// One exit is in flight at a time. A close request arriving while one is already under way - the user
    /// still deciding on an applied setting, or a stop already running - joins it rather than weighing the
    /// question afresh, since a second exit could complete while the first was sent back to apply an edit
    /// buffer and sever the device over work the user then cancelled.
    /// </remarks>
    public Task<UserExitOutcome> RunUserExitAsync(
        WindowCloseAction action,
        Func<Task<bool?>> askCloseToTray,
        Func<Task> stopServices)
    {
        ArgumentNullException.ThrowIfNull(askCloseToTray);
        ArgumentNullException.ThrowIfNull(stopServices);

        TaskCompletionSource<UserExitOutcome> completion;

        lock (_gate)
        {
            // Weighed under the gate rather than after it: two concurrent requests that each found nothing
            // in flight would otherwise each start an exit, racing the window stops.
            if (_pendingExit is { } inFlight)
            {
                return inFlight;
            }

            // Continuations run asynchronously, so a caller awaiting this task never resumes
            // inline inside SetResult while the exit is still finishing.
            completion = new TaskCompletionSource<UserExitOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The slot is set before the stages start, so any request that arrives during the tray
            // prompt or a participant dialog joins this task.
            _pendingExit = completion.Task;
        }

        // Fire-and-forget is safe here because CompleteExitAsync catches every exception and
        // routes it into the completion.
        _ = CompleteExitAsync(completion, action, askCloseToTray, stopServices);
        return completion.Task;
    }

    private async Task CompleteExitAsync(
        TaskCompletionSource<UserExitOutcome> completion,
        WindowCloseAction action,
        Func<Task<bool?>> askCloseToTray,
        Func<Task> stopServices)
    {
        UserExitOutcome outcome;

        try
        {
            outcome = await RunExitStagesAsync(action, askCloseToTray, stopServices);
        }
        catch (Exception ex)
        {
            // A failed exit frees the slot before faulting the task, so the next close can try
            // again instead of rejoining the fault.
            ReleasePendingExit();
            completion.SetException(ex);
            return;
        }

        // Only a completed exit holds the slot: once the services have stopped, a later request joins
        // this outcome rather than starting a second exit, while any other outcome releases the slot so
        // the next close weighs participants afresh.
        if (outcome is not UserExitOutcome.Exited)
        {
            ReleasePendingExit();
        }

        completion.SetResult(outcome);
    }

    private async Task<UserExitOutcome> RunExitStagesAsync(
        WindowCloseAction action,
        Func<Task<bool?>> askCloseToTray,
        Func<Task> stopServices)
    {
        // Hiding to the tray ends the exit before any participant is asked, so unsaved work is
        // neither confirmed nor lost.
        if (action == WindowCloseAction.HideToTray)
            return UserExitOutcome.HiddenToTray;

        if (action == WindowCloseAction.AskEachTime)
        {
            var choice = await askCloseToTray();
            // A null answer, such as a dismissed dialog, cancels the exit; true hides to the tray,
            // and false falls through to a real exit.
            if (choice is null)
                return UserExitOutcome.Cancelled;

            if (choice == true)
                return UserExitOutcome.HiddenToTray;
        }

        IExitParticipant[] participants;
        // A snapshot is taken so that participants registering or unregistering during the awaited
        // confirmations cannot change the list being enumerated.
        lock (_gate)
            participants = _participants.ToArray();

        foreach (var participant in participants)
        {
            if (!participant.HasUnsavedChanges)
                continue;

            // Participants are asked in registration order, and the first refusal stops the exit,
            // so later participants are never asked.
            if (!await participant.ConfirmExitAsync())
            {
                _logger.LogInformation("Exit abandoned - an open document still holds unsaved changes");
                return UserExitOutcome.Cancelled;
            }
        }

        // The reason is recorded before the stop, so it is already kept if stopServices throws or
        // never returns.
        _exitReasons?.Record(ExitReason.UserWindowClose, null);
        await stopServices();
        return UserExitOutcome.Exited;
    }

    private void ReleasePendingExit()
    {
        lock (_gate)
        {
            _pendingExit = null;
        }
    }

    /// <summary>
    /// Detaching before unregistering leaves no handler referencing the closed window.
    /// </summary>
    private void OnTrackedWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
            window.Closed -= OnTrackedWindowClosed;

        if (sender is IExitParticipant participant)
            Unregister(participant);
    }
}

/*
 * Holds observable state that a running task operation and its dialog share: step counters and
 * titles, per-step progress bar values and texts, step results, an info bar and the current
 * prompt. Two one-shot handshakes are built on TaskCompletionSource. PostPrompt hands a step a
 * task that ends when AnswerPrompt supplies a yes or no. WaitForExpandAsync gives a waiter a task
 * that ends when RequestExpand is called, and PostPrompt makes that call so the prompt can be
 * shown.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Wpf.Ui.Controls;

namespace SimOs.Core.TaskDialog;

public partial class TaskExecutionState : ObservableObject
{
    [ObservableProperty] private int _currentStepIndex;
    [ObservableProperty] private int _totalSteps;
    [ObservableProperty] private string _currentStepTitle = string.Empty;
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private bool _hasErrors;
    [ObservableProperty] private bool _hasWarnings;
    [ObservableProperty] private bool _isCanceled;
    [ObservableProperty] private List<(string Title, bool Success, string Message)> _stepResults = [];

    [ObservableProperty] private double _stepProgressValue;
    [ObservableProperty] private double _stepProgressMaximum;
    [ObservableProperty] private string _stepLeftText = string.Empty;
    [ObservableProperty] private string _stepRightText = string.Empty;
    [ObservableProperty] private bool _stepIsIndeterminate = true;

    [ObservableProperty]
    private string _dialogInfoBarTitle = string.Empty;

    [ObservableProperty]
    private string _dialogInfoBarMessage = string.Empty;

    [ObservableProperty]
    private InfoBarSeverity _dialogInfoBarSeverity = InfoBarSeverity.Informational;

    [ObservableProperty]
    private bool _isDialogInfoBarOpen;


    [ObservableProperty]
    private TaskDialogPrompt? _prompt;

    public Task<bool> PostPrompt(TaskDialogPrompt prompt)
    {
        // Any prompt still pending is answered false before it is replaced, so its awaiter is not
        // left waiting forever.
        AnswerPrompt(false);
        // Continuations run asynchronously, so the awaiting step does not resume inline inside
        // AnswerPrompt on the caller's thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _promptAnswer = tcs;
        StepRightText = prompt.Status;
        Prompt = prompt;
        RequestExpand();
        return tcs.Task;
    }

    public void AnswerPrompt(bool affirmative)
    {
        var tcs = _promptAnswer;
        if (tcs is null) return;

        // The field is cleared before the result is set, so a second AnswerPrompt call returns
        // early.
        _promptAnswer = null;
        Prompt = null;
        tcs.TrySetResult(affirmative);
    }

    public void RequestExpand()
    {
        // This has no effect until WaitForExpandAsync or ResetExpandRequest has created a source,
        // and TrySetResult makes repeated requests harmless.
        _expandRequested?.TrySetResult();
    }

    public Task WaitForExpandAsync()
    {
        // Each call replaces the source, so a request made before this call is not seen by the new
        // task.
        _expandRequested = new TaskCompletionSource();
        return _expandRequested.Task;
    }

    public void ResetExpandRequest()
    {
        _expandRequested = new TaskCompletionSource();
    }

    private TaskCompletionSource? _expandRequested;
    private TaskCompletionSource<bool>? _promptAnswer;
}

/*
 * Gives a running step the service provider and a way to show or hide the dialog's info bar on the
 * shared execution state.
 */
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace SimOs.Core.TaskDialog;

public class TaskStepContext(IServiceProvider serviceProvider, TaskExecutionState state)
{
    private TaskExecutionState _state = state;
    public IServiceProvider ServiceProvider { get; } = serviceProvider;

    public void PostDialogInfoBar(string title, string message, InfoBarSeverity severity)
    {
        // Invoke runs the updates on the UI thread and blocks until they are applied, since step
        // code may run elsewhere.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _state.DialogInfoBarTitle = title;
            _state.DialogInfoBarMessage = message;
            _state.DialogInfoBarSeverity = severity;
            _state.IsDialogInfoBarOpen = true;
        });
    }

    public void ClearDialogInfoBar()
    {
        // Only the open flag is reset; the title, message and severity stay as they were.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            _state.IsDialogInfoBarOpen = false);
    }
}

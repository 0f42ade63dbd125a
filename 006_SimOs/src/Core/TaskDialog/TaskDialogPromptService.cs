using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace SimOs.Core.TaskDialog;

/// <summary>
/// What a prompt needs to say, and what the two answers are called.
/// </summary>
/// <remarks>
/// Kept PropertyBag-shaped (well, a POCO record) so a caller further down the chain can hand one
/// over without pulling in any dialog types — nothing here names a button or a panel.
/// </remarks>
public sealed record TaskDialogPrompt(
    string Status,
    string AffirmativeText,
    string DeclineText);

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ITaskDialogPromptService))]
public sealed class TaskDialogPromptService : ITaskDialogPromptService
{
    /// <summary>
    /// Only one task window is attached at a time; a later Attach replaces the earlier one.
    /// </summary>
    private TaskExecutionState? _state;

    public IDisposable Attach(TaskExecutionState state)
    {
        Volatile.Write(ref _state, state);
        return new Attachment(this, state);
    }

    public async Task<bool?> TryPromptAsync(TaskDialogPrompt prompt)
    {
        TaskExecutionState? state = Volatile.Read(ref _state);

        // No window to ask, or nobody asked for one: the caller has to answer itself.
        if (state is null)
        {
            // Null tells the caller no window answered, as opposed to a declined prompt, which
            // gives false.
            return null;
        }

        // Dispatcher access is hopped onto here in the service rather than down in the state.
        bool affirmative = await OnDispatcher(() => state.PostPrompt(prompt)).ConfigureAwait(false);
        return affirmative;
    }

    private static T OnDispatcher<T>(Func<T> function)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Runs inline when already on the UI thread or when there is no application, avoiding a
        // self-Invoke deadlock.
        return dispatcher is not null && !dispatcher.CheckAccess()
            ? dispatcher.Invoke(function)
            : function();
    }

    private void Detach(TaskExecutionState state)
    {
        // Clears the slot only if it still holds this state, so disposing an older attachment does
        // not detach a newer window.
        Interlocked.CompareExchange(ref _state, null, state);
        OnDispatcher(() =>
        {
            // Without this a task workflow that outlives its dialog leaves its `TryPromptAsync`
            // await parked on a `TaskCompletionSource` nothing will ever complete.
            state.AnswerPrompt(false);
            return true;
        });
    }

    private sealed class Attachment : IDisposable
    {
        private readonly TaskDialogPromptService _owner;
        private readonly TaskExecutionState _state;
        private int _disposed;

        public Attachment(TaskDialogPromptService owner, TaskExecutionState state)
        {
            _owner = owner;
            _state = state;
        }

        public void Dispose()
        {
            // Makes Dispose idempotent, so double disposal answers and detaches only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Detach(_state);
            }
        }
    }
}

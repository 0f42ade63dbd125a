namespace SimOs.Core.TaskDialog;

public interface ITaskDialogPromptService
{
    /// <summary>
    ///     Starts handling <paramref name="state"/>'s prompts. Dispose the handle to stop.
    /// </summary>
    IDisposable Attach(TaskExecutionState state);

    /// <summary>
    /// The result is null when no choice was made, for example when the prompt could not be shown.
    /// </summary>
    Task<bool?> TryPromptAsync(TaskDialogPrompt prompt);
}

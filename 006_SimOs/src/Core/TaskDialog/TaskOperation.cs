/*
 * Describes a multi-step operation. TaskOperation holds the dialog texts, the behaviour flags and
 * an ordered list of TaskOperationStep delegates. TaskOperationFactory builds these lists from an
 * installation step registry. It takes the steps that match the component flags, checks whether
 * each one is needed, and wraps each needed step in a delegate that runs the registry step. When
 * asked, it also adds placeholder steps that only report that the item is already up to date.
 * FromComponentFlagsAsync then wraps the list in an operation and fills in default texts for any
 * that were not given.
 */
using System.Collections.Generic;
using SimOs.Core.Installer;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.Core.TaskDialog;

public class TaskOperationStep
{
    public required string Title { get; init; }
    public string Description { get; init; } = string.Empty;
    public bool RequiresSimHubClosed { get; init; }

    /// <summary>
    /// The delegate receives the step context, a progress sink and the cancellation token of the
    /// operation running it.
    /// </summary>
    public required Func<TaskStepContext, IProgress<ProgressReport>, CancellationToken, Task> ExecuteAsync
    {
        get;
        init;
    }
}

public class TaskOperation
{
    public required string Title { get; init; }
    /// <summary>
    /// The empty default applies only to direct construction; the factory passes a null welcome
    /// message through unchanged.
    /// </summary>
    public string? WelcomeMessage { get; init; } = string.Empty;
    public string SuccessTitle { get; init; } = InstallerStrings.TaskOperation_DefaultSuccessTitle;
    public string SuccessMessage { get; init; } = InstallerStrings.TaskDialog_DefaultSuccessMessage;
    public string ErrorTitle { get; init; } = InstallerStrings.TaskOperation_DefaultErrorTitle;
    public string ErrorMessage { get; init; } = InstallerStrings.TaskOperation_DefaultErrorMessage;
    public bool AllowBackground { get; init; }
    public bool CancelOnDialogClose { get; init; } = true;
    public bool IsInfoBarDismissable { get; init; } = true;
    public bool StopOnError { get; init; }
    public required IReadOnlyList<TaskOperationStep> Steps { get; init; }
}

public static class TaskOperationFactory
{
    public static async Task<List<TaskOperationStep>> BuildStepsAsync(
        InstallationStepRegistry registry,
        InstallerComponentFlags flags,
        bool forceAll,
        CancellationToken ct,
        bool includeSkipped = false)
    {
        // Steps are kept in the order the registry returns them for these flags.
        var candidateSteps = registry.GetStepsForFlags(flags);
        var steps = new List<TaskOperationStep>();

        foreach (var step in candidateSteps)
        {
            // With forceAll set, the needs check is skipped and every candidate is treated as
            // needed.
            var isNeeded = forceAll;
            if (!forceAll)
                try
                {
                    // Any exception from the check marks the step as needed, so it runs instead of
                    // being silently dropped.
                    isNeeded = await registry.IsStepNeededAsync(step, ct);
                }
                catch
                {
                    isNeeded = true;
                }

            if (isNeeded)
            {
                steps.Add(new TaskOperationStep
                {
                    Title = step.Title,
                    Description = step.Description,
                    RequiresSimHubClosed = step.RequiresSimHubClosed,
                    ExecuteAsync = async (_, progress, token) =>
                    {
                        // forceAll is passed to the step itself as well as controlling the needs
                        // check.
                        await registry.ExecuteStepAsync(step, progress, token, forceAll);
                    }
                });
            }
            else if (includeSkipped)
            {
                // Placeholder steps do not copy RequiresSimHubClosed, so they keep the default of
                // false.
                steps.Add(new TaskOperationStep
                {
                    Title = step.Title,
                    Description = InstallerStrings.TaskDialog_SkippedStepDescription,
                    ExecuteAsync = (_, progress, _) =>
                    {
                        // The placeholder reports the already-up-to-date text and completes at
                        // once, without calling the registry.
                        progress.Report(new ProgressReport(0, 0,
                            InstallerStrings.TaskDialog_AlreadyUpToDate, "", false, true));
                        return Task.CompletedTask;
                    }
                });
            }
        }

        return steps;
    }

    // Helper to handle default error title generation
    private static string DefaultErrorTitle(string? title) => title != null
        ? string.Format(InstallerStrings.TaskDialog_CompletedWithErrorsFormat, title)
        : InstallerStrings.TaskDialog_DefaultErrorTitle;

    public static async Task<TaskOperation> FromComponentFlagsAsync(
        InstallationStepRegistry registry,
        InstallerComponentFlags flags,
        bool forceAll,
        CancellationToken ct,
        bool cancellable = true,
        bool allowBackground = true,
        bool includeSkipped = false,
        string? title = null,
        string? welcomeMessage = null,
        string? successTitle = null,
        string? successMessage = null,
        string? errorTitle = null,
        string? errorMessage = null)
    {
        // ct only governs the needs checks here; each step gets its own token later, when it
        // executes.
        var steps = await BuildStepsAsync(registry, flags, forceAll, ct, includeSkipped);

        // When no error title is given, a custom title is placed into the completed-with-errors
        // format; without a title, the generic default is used. The single cancellable flag sets
        // both CancelOnDialogClose and IsInfoBarDismissable. These fallbacks replace the property
        // initializers of TaskOperation.
        return new TaskOperation
        {
            Title = title ?? InstallerStrings.TaskDialog_DefaultTitle,
            WelcomeMessage = welcomeMessage,
            SuccessTitle = successTitle ?? InstallerStrings.TaskDialog_DefaultSuccessTitle,
            SuccessMessage = successMessage ?? InstallerStrings.TaskDialog_DefaultSuccessMessage,
            ErrorTitle = errorTitle ?? DefaultErrorTitle(title),
            ErrorMessage = errorMessage ?? InstallerStrings.TaskDialog_DefaultErrorMessage,
            AllowBackground = allowBackground,
            CancelOnDialogClose = cancellable,
            IsInfoBarDismissable = cancellable,
            Steps = steps
        };
    }
}

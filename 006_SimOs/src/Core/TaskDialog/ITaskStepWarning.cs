/*
 * Exposes the title shown for a task step's warning.
 */
namespace SimOs.Core.TaskDialog;

public interface ITaskStepWarning
{
    string WarningTitle { get; }
}

using System.Windows;

namespace SimOs.Services;

/// <summary>
/// Provides modal yes/no–style confirmations for actions that discard unsaved edits or destroy data.
/// </summary>
public interface IConfirmationDialogService
{
    /// <summary>
    /// Shows a single confirm/cancel dialog with custom copy. Returns true when the user accepts.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string? affirmativeText = null, string? cancelText = null);

    /// <summary>
    /// Shows a destructive-action confirmation, defaulting the dismiss button to "Cancel" so an accidental Enter press is safe.
    /// </summary>
    Task<bool> ConfirmDestructiveAsync(string title, string message, string? affirmativeText = null, string? cancelText = null);

    /// <summary>
    /// Shows the three-way save-changelist dialog used when the user navigates away from a page with unsaved edits.
    /// </summary>
    Task<SaveChangesChoice> ConfirmSaveChangesAsync(string title, string message, string discardText, string? saveText = null, string? cancelText = null);

    /// <summary>
    /// Shows a confirm/decline dialog with a "remember my answer" check box. Returns the answer and whether the box was ticked.
    /// </summary>
    Task<RememberedConfirmation> ConfirmRememberAsync(string title, string message, string affirmativeText, string cancelText, string rememberText);
}

/// <summary>
/// The answer to a confirmation that offers to remember it: whether the user accepted, and whether the choice is to be kept.
/// </summary>
public readonly record struct RememberedConfirmation(bool Confirmed, bool Remember);

/// <summary>
/// The user's choice when confirming the save-changelist discard prompt.
/// </summary>
public enum SaveChangesChoice
{
    /// <summary>
    /// Save stores the edits and then leaves. Discard leaves without saving. Cancel stays on the
    /// page with the edits kept.
    /// </summary>
    Save,
    Discard,
    Cancel
}

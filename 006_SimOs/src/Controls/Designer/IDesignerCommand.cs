using System.Windows.Input;

namespace SimOs.Controls.Designer;

/// <summary>
/// A named designer command that can be bound to a keyboard gesture.
/// </summary>
public interface IDesignerCommand
{
    /// <summary>Stable identifier of the command.</summary>
    string Id { get; }

    /// <summary>Display label of the command.</summary>
    string Label { get; }

    /// <summary>Category used for grouping the command.</summary>
    string Category { get; }

    /// <summary>Default keyboard gesture for the command.</summary>
    KeyGesture? DefaultGesture { get; }

    /// <summary>
    /// This is checked before Execute. Context-dependent availability, such as needing a selection,
    /// belongs here.
    /// </summary>
    bool CanExecute(DesignerCommandContext context);

    void Execute(DesignerCommandContext context);
}

using System.Windows;
using System.Windows.Input;

namespace SimOs.Controls.Designer;

/// <summary>
/// Registry of designer commands keyed by Id. Supports dispatching a
/// KeyGesture to the matching registered command under keyboard-only input.
/// </summary>
public sealed class DesignerCommandRegistry
{
    private readonly List<IDesignerCommand> _commands = new();

    /// <summary>
    /// Ids are unique, so registering again replaces the earlier command with the same id and moves
    /// it to the end of the list.
    /// </summary>
    public void Register(IDesignerCommand command)
    {
        _commands.RemoveAll(c => c.Id == command.Id);
        _commands.Add(command);
    }

    public IDesignerCommand? GetCommand(string id) => _commands.Find(c => c.Id == id);

    /// <summary>
    /// Matches the key and the exact modifier set, so Ctrl+Shift+K does not match Ctrl+K. If two
    /// commands share a gesture, the earlier-registered one wins.
    /// </summary>
    public IDesignerCommand? GetByGesture(KeyGesture gesture) =>
        _commands.Find(c => c.DefaultGesture is { } g
            && g.Key == gesture.Key
            && g.Modifiers == gesture.Modifiers);

    public IReadOnlyList<IDesignerCommand> GetAll() => _commands.AsReadOnly();

    public IReadOnlyList<IDesignerCommand> GetByCategory(string category) =>
        _commands.Where(c => c.Category == category).ToList().AsReadOnly();

    /// <summary>
    /// Dispatch a pressed key to the matching command. Returns true if a
    /// command was found and executed.
    /// </summary>
    public bool TryExecute(Key key, ModifierKeys modifiers, DesignerCommandContext context,
        bool isTextInputFocused = false)
    {
        // Returns early so shortcuts do not take keystrokes from a focused text box.
        if (isTextInputFocused) return false;

        var cmd = _commands.Find(c => c.DefaultGesture is { } g
            && g.Key == key
            && g.Modifiers == modifiers);

        // A matching command that cannot execute still returns false, and the search does not fall
        // through to another command with the same gesture.
        if (cmd is null || !cmd.CanExecute(context)) return false;

        cmd.Execute(context);
        return true;
    }
}

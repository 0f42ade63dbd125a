/*
 * Undoable actions on the dashboard's screen collection: adding a screen, removing it with its
 * position kept for Undo, and renaming it. Add and Remove work on the shared collection, while
 * Rename only swaps the screen's Name between the two strings captured at construction.
 */
using SimOs.Controls.Designer.Services;
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddScreenAction : IDesignerAction
{
    private readonly EditableDashboardScreen _screen;
    private readonly ObservableCollection<EditableDashboardScreen> _screens;

    public AddScreenAction(EditableDashboardScreen screen, ObservableCollection<EditableDashboardScreen> screens)
    {
        _screen = screen;
        _screens = screens;
    }

    public string Label => $"Add Screen \"{_screen.Name}\"";
    public void Do() => _screens.Add(_screen);
    /// <summary>
    /// Removes the first occurrence of this screen reference, wherever it sits by then.
    /// </summary>
    public void Undo() => _screens.Remove(_screen);
}

public sealed class RemoveScreenAction : IDesignerAction
{
    private readonly EditableDashboardScreen _screen;
    private readonly ObservableCollection<EditableDashboardScreen> _screens;
    private int _index;

    public RemoveScreenAction(EditableDashboardScreen screen, ObservableCollection<EditableDashboardScreen> screens)
    {
        _screen = screen;
        _screens = screens;
        _index = screens.IndexOf(screen);
    }

    public string Label => $"Remove Screen \"{_screen.Name}\"";

    public void Do()
    {
        // Re-reading the index on Do keeps Undo correct if screens were reordered since
        // construction, and -1 turns Undo into a no-op.
        _index = _screens.IndexOf(_screen);
        if (_index >= 0) _screens.RemoveAt(_index);
    }

    public void Undo()
    {
        if (_index >= 0) _screens.Insert(_index, _screen);
    }
}

public sealed class RenameScreenAction : IDesignerAction
{
    private readonly EditableDashboardScreen _screen;
    private readonly string _oldName;
    private readonly string _newName;

    public RenameScreenAction(EditableDashboardScreen screen, string oldName, string newName)
    {
        _screen = screen;
        _oldName = oldName;
        _newName = newName;
    }

    /// <summary>
    /// The label uses the names captured at construction, not the screen's current Name.
    /// </summary>
    public string Label => $"Rename Screen \"{_oldName}\" → \"{_newName}\"";
    public void Do() => _screen.Name = _newName;
    public void Undo() => _screen.Name = _oldName;
}

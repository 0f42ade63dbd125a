/*
 * Turns tool definitions, or single key and action pairs, into Ctrl+Shift keyboard shortcuts bound
 * on one UI element, and keeps a list of what was bound.
 */
namespace SimOs.Core.DevTools;

using System.Windows;
using System.Windows.Input;

public sealed class DevToolsShortcutRegistrar
{
    private readonly UIElement _target;
    /// <summary>
    /// Gains one entry per Register call and is never cleared, so it mirrors the bindings added to
    /// the target.
    /// </summary>
    private readonly List<DevToolsShortcutEntry> _entries = [];

    public DevToolsShortcutRegistrar(UIElement target)
    {
        _target = target;
    }

    /// <summary>Every shortcut registered through this registrar, in registration order.</summary>
    public IReadOnlyList<DevToolsShortcutEntry> Shortcuts => _entries;

    /// <summary>Opens each tool through <paramref name="launcher"/>, using its <see cref="DevTool.Key"/>.</summary>
    public void RegisterAll(IReadOnlyList<DevTool> tools, IDevToolLauncher launcher)
    {
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentNullException.ThrowIfNull(launcher);

        foreach (DevTool tool in tools)
        {
            DevToolId id = tool.Id;
            // The lambda captures this tool's id, so each shortcut opens its own tool.
            Register(tool.Key, tool.Label, () => launcher.OpenDevTool(id));
        }
    }

    public void Register(Key key, string label, Action execute)
    {
        // A fresh command per call gives each key its own binding on the target.
        RoutedCommand command = new();
        command.InputGestures.Add(new KeyGesture(key, ModifierKeys.Control | ModifierKeys.Shift));

        _target.CommandBindings.Add(new CommandBinding(command, (_, _) => execute()));
        _entries.Add(new DevToolsShortcutEntry(label, key));
    }
}

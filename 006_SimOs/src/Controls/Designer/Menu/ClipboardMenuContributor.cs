/*
 * Adds a Paste item bound to the designer's paste command. When the designer also exposes a
 * paste-at-position command, it adds a Paste at Cursor item that passes the right-click canvas
 * position as the parameter. Nothing is added when either DesignerCommands or its PasteCommand is
 * null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes Paste and Paste-at-cursor commands to the context menu.
/// </summary>
internal sealed class ClipboardMenuContributor : IContextMenuContributor
{
    private readonly VisualDesignerControl _designer;

    public ClipboardMenuContributor(VisualDesignerControl designer)
    {
        _designer = designer;
    }

    public int Order => 700;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        var commands = _designer.DesignerCommands;
        if (commands?.PasteCommand is null)
            return;

        items.Add(new MenuItem
        {
            Header = "_Paste",
            InputGestureText = "Ctrl+V",
            Command = commands.PasteCommand,
        });

        var pasteAtCommand = commands.PasteAtPositionCommand;
        if (pasteAtCommand is not null)
        {
            // The parameter is the point recorded when the menu was built, not the mouse position
            // at click time.
            items.Add(new MenuItem
            {
                Header = "Paste at C_ursor",
                Command = pasteAtCommand,
                CommandParameter = context.CanvasPosition,
            });
        }
    }
}

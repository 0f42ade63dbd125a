/*
 * Builds undo and redo button tooltips that name the entry at CurrentIndex, which Undo reverts, or
 * at CurrentIndex+1, which Redo reapplies.
 */
namespace SimOs.Controls.Designer.Services
{
    public static class DesignerHistoryTooltips
    {
        public static string BuildUndoTooltip(IDesignerHistoryService history)
        {
            if (!history.CanUndo) return "Undo (Ctrl+Z)";
            return $"Undo {history.EntryLabels[history.CurrentIndex]} (Ctrl+Z)";
        }

        public static string BuildRedoTooltip(IDesignerHistoryService history)
        {
            if (!history.CanRedo) return "Redo (Ctrl+Y)";
            return $"Redo {history.EntryLabels[history.CurrentIndex + 1]} (Ctrl+Y)";
        }
    }
}

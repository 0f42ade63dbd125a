/*
 * Supplies context-menu entries for the visual designer. Each contributor appends to a shared list
 * when its conditions hold and exposes an Order value. Vertex actions appear only when a vertex
 * was hit, the cursor picker lists registered items under the click, the selection block binds the
 * designer's own editing commands, and the view block offers zoom actions. State is read when the
 * menu is built, and clicks call back into the designer or the supplied delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu
{
    internal sealed class SelectAtCursorContributor : IContextMenuContributor
    {
        private readonly VisualDesignerControl _designer;
        public SelectAtCursorContributor(VisualDesignerControl designer) { _designer = designer; }
        public int Order => 100;

        /// <summary>
        /// CanvasPosition is scaled by the image's actual size, so it is a fraction of the canvas:
        /// (0.25, 0.5) on an 800×600 image gives the pixel point (200, 300). A non-positive width
        /// or height adds nothing.
        /// </summary>
        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            var canvasW = _designer.ImageActualWidth;
            var canvasH = _designer.ImageActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return;

            var canvasPx = new Point(
                context.CanvasPosition.X * canvasW,
                context.CanvasPosition.Y * canvasH);

            // Every registered item whose pixel bounds contain the point gets its own entry, so
            // overlapping items are all listed; if there are none, no submenu is added.
            var under = _designer.GetRegisteredItems()
                .Select(p => p.Item1)
                .Where(i => i.GetBounds(canvasW, canvasH).Contains(canvasPx))
                .ToList();

            if (under.Count == 0) return;

            var top = new MenuItem { Header = "Select at C_ursor" };
            foreach (var item in under)
            {
                var entry = new MenuItem { Header = item.DisplayName };
                // Only the Id is captured, and the click looks the item up again. If the item is
                // gone by then, the click does nothing; otherwise it replaces the selection with
                // that item.
                var capturedId = item.Id;
                entry.Click += (_, _) =>
                {
                    var target = _designer.GetRegisteredItems()
                        .Select(p => p.Item1)
                        .FirstOrDefault(i => i.Id == capturedId);
                    if (target is not null) _designer.Select(target, additive: false);
                };
                top.Items.Add(entry);
            }
            items.Add(top);
        }
    }

    internal sealed class SelectionMenuContributor : IContextMenuContributor
    {
        private readonly VisualDesignerControl _designer;
        public SelectionMenuContributor(VisualDesignerControl designer) { _designer = designer; }
        public int Order => 300;

        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            var cmds = _designer.DesignerCommands;
            // Nothing is added without a selection or an editor command set, and each entry
            // appears only when its command exists. The bound Command drives the item's enabled
            // state, while InputGestureText is only display text.
            if (context.SelectedItems.Count == 0 || cmds is null) return;

            if (cmds.CutCommand is not null)
                items.Add(new MenuItem { Header = "Cu_t", InputGestureText = "Ctrl+X", Command = cmds.CutCommand });
            if (cmds.CopyCommand is not null)
                items.Add(new MenuItem { Header = "_Copy", InputGestureText = "Ctrl+C", Command = cmds.CopyCommand });
            if (cmds.DuplicateCommand is not null)
                items.Add(new MenuItem { Header = "D_uplicate", InputGestureText = "Ctrl+D", Command = cmds.DuplicateCommand });
            if (cmds.DeleteCommand is not null)
                items.Add(new MenuItem { Header = "_Delete", InputGestureText = "Del", Command = cmds.DeleteCommand });
        }
    }

    internal sealed class VertexMenuContributor : IContextMenuContributor
    {
        private readonly Action<VertexDesignerItem> _onDelete;
        private readonly Action<VertexDesignerItem> _onInsertAfter;
        private readonly Func<VertexDesignerItem, bool> _canDelete;

        public VertexMenuContributor(
            Action<VertexDesignerItem> onDelete,
            Action<VertexDesignerItem> onInsertAfter,
            Func<VertexDesignerItem, bool> canDelete)
        {
            _onDelete = onDelete;
            _onInsertAfter = onInsertAfter;
            _canDelete = canDelete;
        }

        public int Order => 50;

        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            // Both entries appear only for a vertex hit. _canDelete is evaluated once here, so
            // Delete's enabled state reflects the moment the menu was built, while Insert is
            // always enabled.
            if (context.HitItem is not VertexDesignerItem vertex) return;

            var deleteItem = new MenuItem
            {
                Header = "Delete Vertex",
                IsEnabled = _canDelete(vertex),
            };
            deleteItem.Click += (_, _) => _onDelete(vertex);
            items.Add(deleteItem);

            var insertItem = new MenuItem { Header = "Insert Vertex After" };
            insertItem.Click += (_, _) => _onInsertAfter(vertex);
            items.Add(insertItem);
        }
    }

    internal sealed class ViewMenuContributor : IContextMenuContributor
    {
        private readonly VisualDesignerControl _designer;
        public ViewMenuContributor(VisualDesignerControl designer) { _designer = designer; }
        public int Order => 900;

        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            var zoomFit = new MenuItem { Header = "Zoom to _Fit", InputGestureText = "Ctrl+0" };
            zoomFit.Click += (_, _) => { _designer.ZoomToFit(); _designer.AnnounceZoom(); };
            items.Add(zoomFit);

            // Disabled with an empty selection. Each zoom click is followed by AnnounceZoom, as in
            // the View commands.
            var zoomSelection = new MenuItem { Header = "Zoom to _Selection", IsEnabled = context.SelectedItems.Count > 0 };
            zoomSelection.Click += (_, _) => { _designer.ZoomToSelection(); _designer.AnnounceZoom(); };
            items.Add(zoomSelection);

            var zoom100 = new MenuItem { Header = "Zoom _100%", InputGestureText = "Ctrl+1" };
            zoom100.Click += (_, _) => { _designer.SetZoom(1.0); _designer.AnnounceZoom(); };
            items.Add(zoom100);
        }
    }
}

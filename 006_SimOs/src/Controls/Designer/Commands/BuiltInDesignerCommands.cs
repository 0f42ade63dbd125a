/*
 * Builds the designer's fixed command table, in which each entry pairs a string id, a label, a
 * category and an optional default key gesture with behaviour from one of three private adapters.
 * Clipboard and selection editing forward to relay commands from the editor's command set. Lock
 * and unlock go through the undo history via ApplyLockState. View and guide commands call straight
 * into the designer control, and arrange commands delegate to the alignment and distribution menu
 * helpers. The control and editor commands are captured when CreateAll runs, so the returned
 * commands keep acting on those instances.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Actions;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer.Commands
{
    internal static class BuiltInDesignerCommands
    {
        /// <summary>
        /// When editorCommands is null, every RelayCommandAdapter gets a null inner command. The
        /// eight undo, redo, clipboard, delete and select-all entries then report CanExecute false
        /// and do nothing on Execute, while the other entries still work.
        /// </summary>
        public static IDesignerCommand[] CreateAll(VisualDesignerControl control, IDesignerCommands? editorCommands)
        {
            // Lock and Unlock are enabled whenever something is selected, even if every item
            // already has the target state; in that case ApplyLockState records nothing. Select
            // Next/Previous Guide need at least one guide, and a null GuideManager or Guides list
            // counts as zero. Guide moves step by 0.01 per press, negative for Up and Left and
            // positive for Down and Right. The two toggles and the legend build their gestures
            // through DesignerKeyGesture.Create, because WPF's KeyGesture constructor throws for a
            // character key with no modifier or Shift alone. The arrange entries have no default
            // gesture.
            return new IDesignerCommand[]
            {
                new RelayCommandAdapter("designer.undo", "Undo", "Clipboard", new KeyGesture(Key.Z, ModifierKeys.Control), editorCommands?.UndoCommand),
                new RelayCommandAdapter("designer.redo", "Redo", "Clipboard", new KeyGesture(Key.Y, ModifierKeys.Control), editorCommands?.RedoCommand),
                new RelayCommandAdapter("designer.cut", "Cut", "Clipboard", new KeyGesture(Key.X, ModifierKeys.Control), editorCommands?.CutCommand),
                new RelayCommandAdapter("designer.copy", "Copy", "Clipboard", new KeyGesture(Key.C, ModifierKeys.Control), editorCommands?.CopyCommand),
                new RelayCommandAdapter("designer.paste", "Paste", "Clipboard", new KeyGesture(Key.V, ModifierKeys.Control), editorCommands?.PasteCommand),
                new RelayCommandAdapter("designer.duplicate", "Duplicate", "Clipboard", new KeyGesture(Key.D, ModifierKeys.Control), editorCommands?.DuplicateCommand),
                new RelayCommandAdapter("designer.delete", "Delete", "Selection", new KeyGesture(Key.Delete), editorCommands?.DeleteCommand),
                new RelayCommandAdapter("designer.selectAll", "Select All", "Selection", new KeyGesture(Key.A, ModifierKeys.Control), editorCommands?.SelectAllCommand),
                new ActionCommand("designer.lock", "Lock", "Selection", new KeyGesture(Key.L, ModifierKeys.Control), ctx => ApplyLockState(ctx, true, "Lock"), ctx => ctx.SelectedItems.Count > 0),
                new ActionCommand("designer.unlock", "Unlock", "Selection", new KeyGesture(Key.L, ModifierKeys.Shift | ModifierKeys.Control), ctx => ApplyLockState(ctx, false, "Unlock"), ctx => ctx.SelectedItems.Count > 0),
                new ActionCommand("designer.zoomToFit", "Zoom to Fit", "View", new KeyGesture(Key.D0, ModifierKeys.Control), _ => { control.ZoomToFit(); control.AnnounceZoom(); }, null),
                new ActionCommand("designer.zoom100", "Zoom 100%", "View", new KeyGesture(Key.D1, ModifierKeys.Control), _ => { control.SetZoom(1.0); control.AnnounceZoom(); }, null),
                new ActionCommand("designer.zoom200", "Zoom 200%", "View", new KeyGesture(Key.D2, ModifierKeys.Control), _ => { control.SetZoom(2.0); control.AnnounceZoom(); }, null),
                new ActionCommand("designer.zoomToSelection", "Zoom to Selection", "View", new KeyGesture(Key.D3, ModifierKeys.Control), _ => { control.ZoomToSelection(); control.AnnounceZoom(); }, null),
                new ToggleCommand("designer.toggleGrid", "Toggle Grid", "View", DesignerKeyGesture.Create(Key.G, ModifierKeys.None, "G"), control, VisualDesignerControl.ShowGridProperty),
                new ToggleCommand("designer.toggleDimensions", "Toggle Dimensions", "View", DesignerKeyGesture.Create(Key.D, ModifierKeys.None, "D"), control, VisualDesignerControl.ShowDimensionsProperty),
                new ActionCommand("designer.guides.addHorizontal", "Add Horizontal Guide", "Guides", new KeyGesture(Key.H, ModifierKeys.Control | ModifierKeys.Alt), _ => control.AddGuide(Orientation.Horizontal, 0.5)),
                new ActionCommand("designer.guides.addVertical", "Add Vertical Guide", "Guides", new KeyGesture(Key.V, ModifierKeys.Control | ModifierKeys.Alt), _ => control.AddGuide(Orientation.Vertical, 0.5)),
                new ActionCommand("designer.guides.selectNext", "Select Next Guide", "Guides", new KeyGesture(Key.G, ModifierKeys.Control | ModifierKeys.Alt), _ => control.SelectNextGuide(false), _ => (control.GuideManager?.Guides?.Count ?? 0) > 0),
                new ActionCommand("designer.guides.selectPrevious", "Select Previous Guide", "Guides", new KeyGesture(Key.G, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt), _ => control.SelectNextGuide(true), _ => (control.GuideManager?.Guides?.Count ?? 0) > 0),
                new ActionCommand("designer.guides.moveUp", "Move Horizontal Guide Up", "Guides", new KeyGesture(Key.Up, ModifierKeys.Control | ModifierKeys.Alt), _ => control.MoveGuideBy(Orientation.Horizontal, -0.01), _ => control.CanMoveGuide(Orientation.Horizontal)),
                new ActionCommand("designer.guides.moveDown", "Move Horizontal Guide Down", "Guides", new KeyGesture(Key.Down, ModifierKeys.Control | ModifierKeys.Alt), _ => control.MoveGuideBy(Orientation.Horizontal, 0.01), _ => control.CanMoveGuide(Orientation.Horizontal)),
                new ActionCommand("designer.guides.moveLeft", "Move Vertical Guide Left", "Guides", new KeyGesture(Key.Left, ModifierKeys.Control | ModifierKeys.Alt), _ => control.MoveGuideBy(Orientation.Vertical, -0.01), _ => control.CanMoveGuide(Orientation.Vertical)),
                new ActionCommand("designer.guides.moveRight", "Move Vertical Guide Right", "Guides", new KeyGesture(Key.Right, ModifierKeys.Control | ModifierKeys.Alt), _ => control.MoveGuideBy(Orientation.Vertical, 0.01), _ => control.CanMoveGuide(Orientation.Vertical)),
                new ActionCommand("designer.guides.deleteActive", "Delete Active Guide", "Guides", new KeyGesture(Key.Back, ModifierKeys.Control | ModifierKeys.Alt), _ => control.RemoveActiveGuide(), _ => control.CanRemoveGuide()),
                new ActionCommand("designer.shortcutLegend", "Keyboard Shortcuts", "View", DesignerKeyGesture.Create(Key.Oem2, ModifierKeys.Shift, "?"), _ => control.ToggleShortcutLegend()),
                new ActionCommand("designer.align.left", "Align Left", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.Left), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.align.right", "Align Right", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.Right), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.align.centerHorizontal", "Align Center Horizontally", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.CenterH), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.align.top", "Align Top", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.Top), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.align.bottom", "Align Bottom", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.Bottom), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.align.centerVertical", "Align Center Vertically", "Arrange", null, ctx => Menu.AlignmentMenuContributor.Align(control, ctx.SelectedItems, Menu.AlignmentMenuContributor.AlignmentEdge.CenterV), ctx => Menu.AlignmentMenuContributor.CanAlign(ctx.SelectedItems)),
                new ActionCommand("designer.distribute.horizontal", "Distribute Horizontally", "Arrange", null, ctx => Menu.DistributionMenuContributor.Distribute(control, ctx.SelectedItems, isHorizontal: true), ctx => Menu.DistributionMenuContributor.CanDistribute(ctx.SelectedItems, isHorizontal: true)),
                new ActionCommand("designer.distribute.vertical", "Distribute Vertically", "Arrange", null, ctx => Menu.DistributionMenuContributor.Distribute(control, ctx.SelectedItems, isHorizontal: false), ctx => Menu.DistributionMenuContributor.CanDistribute(ctx.SelectedItems, isHorizontal: false)),
            };
        }

        /// <summary>
        /// Sets IsLocked to isLocked on each selected item whose value differs and records the
        /// changes in one history batch named by label. Example: with three items selected and one
        /// already locked, Lock builds two actions and records them in a single "Lock" batch. If
        /// all three are already locked, nothing is recorded and no batch is opened.
        /// </summary>
        private static void ApplyLockState(
            DesignerCommandContext context,
            bool isLocked,
            string label)
        {
            // Each action takes the item's current IsLocked as its old value and isLocked as its
            // new value, plus a setter closure bound to that item. ToList runs the filter once,
            // before any recording, so the list checked below is exactly the list recorded.
            var actions = context.SelectedItems
                .Where(item => item.IsLocked != isLocked)
                .Select(item => new PropertyChangeAction<bool>(
                    value => item.IsLocked = value,
                    item.IsLocked,
                    isLocked,
                    label))
                .ToList();

            // Returning here keeps an empty batch out of the history when no item needs changing.
            if (actions.Count == 0)
                return;

            var history = context.Services.History;
            // Every Record call happens between BeginBatch(label) and EndBatch, so all the actions
            // land in one batch under that label.
            history.BeginBatch(label);
            try
            {
                foreach (var action in actions)
                    history.Record(action);
            }
            finally
            {
                // EndBatch is in finally so the batch is closed even if Record throws partway
                // through the list.
                history.EndBatch();
            }
        }

        /// <summary>
        /// Adapts an IRelayCommand from the editor's command set to the designer command interface.
        /// The designer context is ignored, and the inner command is always queried and run with a
        /// null parameter.
        /// </summary>
        private sealed class RelayCommandAdapter : IDesignerCommand
        {
            /// <summary>
            /// Null when the editor supplied no such command, in which case the adapter stays
            /// disabled.
            /// </summary>
            private readonly IRelayCommand? relayCommand;
            public string Id { get; }
            public string Label { get; }
            public string Category { get; }
            public KeyGesture? DefaultGesture { get; }

            public RelayCommandAdapter(
                string id,
                string label,
                string category,
                KeyGesture gesture,
                IRelayCommand? relayCommand)
            {
                Id = id;
                Label = label;
                Category = category;
                DefaultGesture = gesture;
                this.relayCommand = relayCommand;
            }

            public bool CanExecute(DesignerCommandContext context)
                => relayCommand?.CanExecute(null) == true;

            /// <summary>
            /// Re-checks CanExecute before running, so calling Execute on a disabled or missing
            /// command does nothing instead of reaching the relay command.
            /// </summary>
            public void Execute(DesignerCommandContext context)
            {
                if (relayCommand?.CanExecute(null) == true)
                    relayCommand.Execute(null);
            }
        }

        /// <summary>
        /// Runs a delegate against the context. A null canExecute means always enabled, which the
        /// zoom, add-guide and shortcut-legend entries rely on.
        /// </summary>
        private sealed class ActionCommand : IDesignerCommand
        {
            private readonly Action<DesignerCommandContext> execute;
            private readonly Func<DesignerCommandContext, bool>? canExecute;
            public string Id { get; }
            public string Label { get; }
            public string Category { get; }
            public KeyGesture? DefaultGesture { get; }

            public ActionCommand(
                string id,
                string label,
                string category,
                KeyGesture? gesture,
                Action<DesignerCommandContext> execute,
                Func<DesignerCommandContext, bool>? canExecute = null)
            {
                Id = id;
                Label = label;
                Category = category;
                DefaultGesture = gesture;
                this.execute = execute;
                this.canExecute = canExecute;
            }

            public bool CanExecute(DesignerCommandContext context)
                => canExecute?.Invoke(context) ?? true;

            /// <summary>
            /// Unlike RelayCommandAdapter, Execute does not consult canExecute, so a caller that
            /// skips CanExecute runs the delegate regardless.
            /// </summary>
            public void Execute(DesignerCommandContext context)
                => execute(context);
        }

        /// <summary>
        /// Flips a boolean dependency property on a target object. It is always enabled and keeps
        /// no state of its own, reading the current value on each run.
        /// </summary>
        private sealed class ToggleCommand : IDesignerCommand
        {
            private readonly DependencyObject target;
            private readonly DependencyProperty property;
            public string Id { get; }
            public string Label { get; }
            public string Category { get; }
            public KeyGesture? DefaultGesture { get; }

            public ToggleCommand(
                string id,
                string label,
                string category,
                KeyGesture gesture,
                DependencyObject target,
                DependencyProperty property)
            {
                Id = id;
                Label = label;
                Category = category;
                DefaultGesture = gesture;
                this.target = target;
                this.property = property;
            }

            public bool CanExecute(DesignerCommandContext context) => true;

            public void Execute(DesignerCommandContext context)
            {
                // The property's value must be a bool for this unboxing cast. With ShowGrid true,
                // one Execute sets it false and the next sets it back to true.
                var current = (bool)target.GetValue(property);
                target.SetValue(property, !current);
            }
        }
    }
}

/*
 * Builds the Edit, View and Guides WPF menus for the dashboard designer. Edit items backed by
 * IDesignerCommands appear only for commands that are non-null. Other entries name a command id,
 * and DesignerRegistryCommandAdapter resolves that id through the surface's command registry each
 * time WPF queries or invokes it; without a surface, those entries are created disabled. View
 * toggles bind two-way to surface properties, the snap-mode submenu re-syncs its checks when it
 * opens, and guide nudge/delete items show a hint only while they are disabled.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using SimOs.Resources.Strings;

namespace SimOs.Controls.Designer;

/// <summary>Constructs Edit and View <see cref="MenuItem"/> structures for the dashboard editor.</summary>
public static class DesignerMenuBuilder
{
    /// <summary>
    /// The surface is optional: when it is null, the Lock, Unlock, Align and Distribute entries are
    /// still added but as disabled placeholders with no command.
    /// </summary>
    public static MenuItem BuildEditMenu(IDesignerCommands commands, VisualDesignerControl? surface = null)
    {
        var menu = new MenuItem { Header = "_Edit" };

        AddCommandItem(menu, "_Undo", "Ctrl+Z", commands.UndoCommand);
        AddCommandItem(menu, "_Redo", "Ctrl+Y", commands.RedoCommand);

        // Records how many items the Undo/Redo group produced (0, 1 or 2), so a separator can be
        // inserted at that position once it is known whether anything follows; with both commands
        // present this is 2.
        int separatorInsertIndex = ((System.Collections.ICollection)menu.Items).Count;
        AddCommandItem(menu, "Cu_t", "Ctrl+X", commands.CutCommand);
        AddCommandItem(menu, "_Copy", "Ctrl+C", commands.CopyCommand);
        AddCommandItem(menu, "_Paste", "Ctrl+V", commands.PasteCommand);
        AddCommandItem(menu, "D_uplicate", "Ctrl+D", commands.DuplicateCommand);
        AddCommandItem(menu, "_Delete", "Del", commands.DeleteCommand);

        // Counts the clipboard/edit items actually added; for example, if Undo, Redo, Cut and Copy
        // are non-null, this is 4 - 2 = 2.
        int editCount = ((System.Collections.ICollection)menu.Items).Count - separatorInsertIndex;
        // The separator after the undo group is inserted only when that group is non-empty and
        // something follows it, which avoids a leading or doubled separator.
        if (separatorInsertIndex > 0 && (editCount > 0 || commands.SelectAllCommand is not null))
        {
            menu.Items.Insert(separatorInsertIndex, new Separator());
        }

        // A second separator is added only when both the edit group and Select All are present, so
        // no separator sits between two empty groups.
        if (editCount > 0 && commands.SelectAllCommand is not null)
        {
            menu.Items.Add(new Separator());
        }

        // If SelectAllCommand is null, AddCommandItem adds nothing here, but the separator below
        // is still added unconditionally.
        AddCommandItem(menu, "Select _All", "Ctrl+A", commands.SelectAllCommand);
        menu.Items.Add(new Separator());
        // Lock and Unlock are resolved through the registry by id rather than through
        // IDesignerCommands, so they depend on the surface being supplied.
        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.lock", "_Lock", "Ctrl+L"));
        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.unlock", "U_nlock", "Ctrl+Shift+L"));

        menu.Items.Add(new Separator());

        // Alignment commands
        var alignMenu = new MenuItem { Header = "Ali_gn" };
        // Alignment and distribution entries pass an empty gesture, so no shortcut text is shown
        // beside them.
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.left", "Align _Left", string.Empty));
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.right", "Align _Right", string.Empty));
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.centerHorizontal", "Align Center _Horizontally", string.Empty));
        alignMenu.Items.Add(new Separator());
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.top", "Align _Top", string.Empty));
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.bottom", "Align _Bottom", string.Empty));
        alignMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.align.centerVertical", "Align Center _Vertically", string.Empty));
        menu.Items.Add(alignMenu);

        // Distribute commands
        var distributeMenu = new MenuItem { Header = "Dis_tribute" };
        distributeMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.distribute.horizontal", "Distribute _Horizontally", string.Empty));
        distributeMenu.Items.Add(BuildRegistryMenuItem(surface, "designer.distribute.vertical", "Distribute _Vertically", string.Empty));
        menu.Items.Add(distributeMenu);

        return menu;
    }

    /// <summary>
    /// Unlike BuildEditMenu, this method requires a surface, because every item binds to it or
    /// calls it.
    /// </summary>
    public static MenuItem BuildViewMenu(VisualDesignerControl surface)
    {
        var menu = new MenuItem { Header = "_View" };

        // Each toggle binds IsChecked two-way, so clicking writes the new value to the surface
        // property, and changes made elsewhere update the check mark.
        AddToggleItem(menu, "_Dimensions", "D", surface, nameof(VisualDesignerControl.ShowDimensions));
        AddToggleItem(menu, "_Rulers", null, surface, nameof(VisualDesignerControl.ShowRulers));
        AddToggleItem(menu, "_Guides", null, surface, nameof(VisualDesignerControl.ShowGuides));
        AddToggleItem(menu, "G_rid", "G", surface, nameof(VisualDesignerControl.ShowGrid));
        AddToggleItem(menu, "_Pixel Grid", null, surface, nameof(VisualDesignerControl.ShowPixelGrid));
        menu.Items.Add(new Separator());
        AddToggleItem(menu, "Canvas _Boundary", null, surface, nameof(VisualDesignerControl.ShowCanvasBoundary));
        AddToggleItem(menu, "Snap S_ound", null, surface, nameof(VisualDesignerControl.EnableSnapSound));
        menu.Items.Add(new Separator());

        // Snap Mode submenu — each item sets SnapModeProperty and is checked when it
        // matches the surface's current mode.
        var snapModeMenu = new MenuItem { Header = "Snap _Mode" };
        var snapItems = new System.Collections.Generic.List<(MenuItem Item, SnapMode Mode)>();
        // One item is created per SnapMode value; known values get friendly headers, and any other
        // value falls back to its enum name.
        foreach (SnapMode mode in Enum.GetValues<SnapMode>())
        {
            string header = mode switch
            {
                SnapMode.Snap => "_Snap to Positions",
                SnapMode.Guide => "Smart _Guides (preview only)",
                SnapMode.Free => "_Free (no snapping)",
                _ => mode.ToString()
            };

            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = surface.SnapMode == mode
            };
            SnapMode capturedMode = mode;
            // SetCurrentValue changes the effective value without replacing any binding or style
            // already set on SnapModeProperty.
            item.Click += (_, _) => surface.SetCurrentValue(VisualDesignerControl.SnapModeProperty, capturedMode);
            snapItems.Add((item, mode));
            snapModeMenu.Items.Add(item);
        }

        // Refresh checked state when the submenu opens to stay in sync with external changes.
        snapModeMenu.SubmenuOpened += (_, _) =>
        {
            // IsChecked is otherwise set only at creation, and a checkable item unchecks itself
            // when it is clicked while already checked, so re-syncing on open restores exactly one
            // check matching the surface's mode.
            foreach ((MenuItem item, SnapMode mode) in snapItems)
            {
                item.IsChecked = surface.SnapMode == mode;
            }
        };

        menu.Items.Add(snapModeMenu);
        menu.Items.Add(new Separator());

        var zoomFitItem = new MenuItem { Header = "Zoom to _Fit", InputGestureText = "Ctrl+0" };
        zoomFitItem.Click += (_, _) =>
        {
            // Each zoom action is followed by AnnounceZoom on the surface, so all three entries
            // report the new zoom the same way.
            surface.ZoomToFit();
            surface.AnnounceZoom();
        };
        menu.Items.Add(zoomFitItem);

        var zoom100Item = new MenuItem { Header = "Zoom _100%", InputGestureText = "Ctrl+1" };
        zoom100Item.Click += (_, _) =>
        {
            surface.SetZoom(1.0);
            surface.AnnounceZoom();
        };
        menu.Items.Add(zoom100Item);

        var zoomSelectionItem = new MenuItem { Header = "Zoom to _Selection", InputGestureText = "Ctrl+3" };
        zoomSelectionItem.Click += (_, _) =>
        {
            surface.ZoomToSelection();
            surface.AnnounceZoom();
        };
        menu.Items.Add(zoomSelectionItem);

        menu.Items.Add(new Separator());

        var legendItem = new MenuItem { Header = "_Keyboard Shortcuts" };
        legendItem.Click += (_, _) => surface.ToggleShortcutLegend();
        menu.Items.Add(legendItem);

        return menu;
    }

    /// <summary>Builds the discoverable top-level Guides menu and its keyboard gestures.</summary>
    public static MenuItem BuildGuidesMenu(VisualDesignerControl surface)
    {
        var menu = new MenuItem { Header = "_Guides" };

        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.guides.addHorizontal", "Add _Horizontal Guide", "Ctrl+Alt+H"));
        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.guides.addVertical", "Add _Vertical Guide", "Ctrl+Alt+V"));
        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.guides.selectNext", "_Select Next Guide", "Ctrl+Alt+G"));
        menu.Items.Add(BuildRegistryMenuItem(surface, "designer.guides.selectPrevious", "Select _Previous Guide", "Ctrl+Alt+Shift+G"));
        menu.Items.Add(new Separator());

        // Nudge/delete entries carry an ICommand so the WPF menu infra calls the
        // adapter's CanExecute live and IsEnabled tracks correctly.
        menu.Items.Add(WithNoGuideTargetHint(
            BuildRegistryMenuItem(surface, "designer.guides.moveUp", "Move Horizontal Guide _Up", "Ctrl+Alt+Up")));
        menu.Items.Add(WithNoGuideTargetHint(
            BuildRegistryMenuItem(surface, "designer.guides.moveDown", "Move Horizontal Guide _Down", "Ctrl+Alt+Down")));
        menu.Items.Add(WithNoGuideTargetHint(
            BuildRegistryMenuItem(surface, "designer.guides.moveLeft", "Move Vertical Guide _Left", "Ctrl+Alt+Left")));
        menu.Items.Add(WithNoGuideTargetHint(
            BuildRegistryMenuItem(surface, "designer.guides.moveRight", "Move Vertical Guide _Right", "Ctrl+Alt+Right")));
        menu.Items.Add(new Separator());
        menu.Items.Add(WithNoGuideTargetHint(
            BuildRegistryMenuItem(surface, "designer.guides.deleteActive", "_Delete Active Guide", "Ctrl+Alt+Backspace")));

        return menu;
    }

    /// <summary>
    /// Adds a shared "No guide selected" tooltip / HelpText hint that appears whenever the
    /// wrapped menu item is disabled (the active orientation+target has no guide).
    /// </summary>
    private static MenuItem WithNoGuideTargetHint(MenuItem item)
    {
        // One converter serves both bindings; each binding reads the item's own IsEnabled, so the
        // tooltip and the automation help text appear and clear together.
        var converter = new DisabledHintConverter(CommonStrings.Guides_NoTargetHint);
        BindingOperations.SetBinding(
            item,
            FrameworkElement.ToolTipProperty,
            new Binding(nameof(MenuItem.IsEnabled)) { Source = item, Converter = converter });
        // WPF does not show tooltips on disabled elements by default, and the hint is meant to be
        // seen only while the item is disabled.
        ToolTipService.SetShowOnDisabled(item, true);
        BindingOperations.SetBinding(
            item,
            AutomationProperties.HelpTextProperty,
            new Binding(nameof(MenuItem.IsEnabled)) { Source = item, Converter = converter });
        return item;
    }

    private sealed class DisabledHintConverter(string hint) : IValueConverter
    {
        // IValueConverter.Convert signature is fixed by WPF; the value is the IsEnabled flag (a bool).
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Returns null, meaning no tooltip or help text, when the item is enabled; any
            // non-bool value is treated as disabled and yields the hint.
            return value is bool enabled && enabled ? null : hint;
        }

        /// <summary>
        /// Both bindings are one-way from IsEnabled, so converting back is not supported.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// A null command adds no item at all, so the Edit menu lists only the commands the supplied
    /// IDesignerCommands provides.
    /// </summary>
    private static void AddCommandItem(MenuItem parent, string header, string gesture, CommunityToolkit.Mvvm.Input.IRelayCommand? command)
    {
        if (command is null)
        {
            return;
        }

        var menuItem = new MenuItem { Header = header, InputGestureText = gesture, Command = command };
        parent.Items.Add(menuItem);
    }

    private static void AddToggleItem(MenuItem parent, string header, string? gesture, VisualDesignerControl surface, string propertyName)
    {
        // A null gesture leaves InputGestureText unset, so those toggles show no shortcut text.
        var menuItem = new MenuItem { Header = header, InputGestureText = gesture, IsCheckable = true };
        menuItem.SetBinding(
            MenuItem.IsCheckedProperty,
            new Binding(propertyName) { Source = surface, Mode = BindingMode.TwoWay });
        parent.Items.Add(menuItem);
    }

    private static MenuItem BuildRegistryMenuItem(VisualDesignerControl? surface, string commandId, string header, string gesture)
    {
        // Without a surface there is no registry to resolve the id against, so a disabled item
        // with no command stands in for the entry.
        if (surface is null)
        {
            var disabled = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = false };
            return disabled;
        }

        var menuItem = new MenuItem
        {
            Header = header,
            InputGestureText = gesture,
            Command = new DesignerRegistryCommandAdapter(surface, commandId),
        };

        return menuItem;
    }

    internal sealed class DesignerRegistryCommandAdapter(VisualDesignerControl surface, string commandId) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested makes WPF re-query CanExecute on its
            // usual input and focus changes, which keeps IsEnabled current.
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // The command is looked up on every call, so the result follows the registry's current
            // contents; it is false when the id is unregistered or the surface has no Services.
            IDesignerCommand? command = surface.CommandRegistry.GetCommand(commandId);
            return command is not null && surface.Services is not null && command.CanExecute(BuildContext());
        }

        public void Execute(object? parameter)
        {
            // Execute repeats the lookup and the CanExecute check, because it can be reached
            // without a prior CanExecute call and the state may have changed in between.
            IDesignerCommand? command = surface.CommandRegistry.GetCommand(commandId);
            if (command is null || surface.Services is null)
            {
                return;
            }

            var context = BuildContext();
            if (!command.CanExecute(context))
            {
                return;
            }

            command.Execute(context);
        }

        private DesignerCommandContext BuildContext()
        {
            // The null-forgiving operator relies on both callers having confirmed that Services is
            // non-null before building the context; the third argument is always null here.
            return new DesignerCommandContext(surface.Services!, surface.SelectedItems, null);
        }
    }
}

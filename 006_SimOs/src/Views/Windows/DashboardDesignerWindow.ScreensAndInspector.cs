/*
 * Handles the designer window's screen tabs, its grid-track editors and its inspector lists of
 * conditional rules, rule bands and event triggers. Each handler takes its target from the
 * sender's DataContext or Tag, or from the inspector's selected component. It changes the editable
 * model objects held by the view model and then records one undo action. After that it refreshes
 * the canvas or preview. Grid edits are captured as before and after domain snapshots around a
 * mutation. Removing a screen needs the pod subscriptions, the designer layout and the tab
 * highlight rebuilt in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SimOs.Content;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Actions;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Localization;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using WpfControls = System.Windows.Controls;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : FluentWindow, IExitParticipant
{
    /// <summary>
    /// Replaces one entry of the selected pod's SecondaryBindings with the combo's new value. The
    /// old value is read from the combo's Tag, and nothing happens when it equals the new
    /// selection.
    /// </summary>
    private void OnSecondaryBindingChanged(object sender, SelectionChangedEventArgs e)
    {
        // Without a selected pod configuration there is no list to edit, so the event is ignored.
        if (ViewModel.SelectedPod?.Configuration == null || sender is not WpfControls.ComboBox combo)
            return;

        if (combo.SelectedValue is not string newBinding)
            return;

        // Tag is the current binding (captured in DataTemplate binding)
        if (combo.Tag is not string currentBinding || currentBinding == newBinding)
            return;

        // The lookup is by value, so if the same binding appears twice only the first occurrence
        // is replaced. A value not in the list gives -1, and then no undo entry is pushed.
        int idx = ViewModel.SelectedPod.Configuration.SecondaryBindings.IndexOf(currentBinding);
        if (idx >= 0)
        {
            // PushUndo runs before the assignment. The rule, band and trigger handlers below do it
            // the other way: they mutate first and record afterwards.
            ViewModel.PushUndo("Change secondary binding");
            ViewModel.SelectedPod.Configuration.SecondaryBindings[idx] = newBinding;
            ViewModel.SchedulePreviewCommit("Change secondary binding");
        }
    }

    // =====================================================================
    // Screen tab click — select which screen is active
    // =====================================================================

    private void OnScreenTabClick(object sender, RoutedEventArgs e)
    {
        // The tab's DataContext is the screen it stands for. Its position in Screens is the index
        // passed to SelectScreen.
        if (sender is FrameworkElement fe && fe.DataContext is EditableDashboardScreen screen)
        {
            // Without a layout the index is -1. Only a true result from SelectScreen refreshes the
            // tab styling.
            int idx = ViewModel.CurrentLayout?.Screens.IndexOf(screen) ?? -1;
            if (ViewModel.SelectScreen(idx))
            {
                UpdateScreenTabHighlight();
            }
        }
    }

    /// <summary>
    /// Keeps the last screen from being deleted by turning off the "Delete Screen" item when the
    /// layout has one screen or none. For example, Count 1 gives canDelete false, and Count 2
    /// enables the item.
    /// </summary>
    private void OnScreenContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfControls.ContextMenu menu)
        {
            return;
        }

        bool canDelete = (ViewModel.CurrentLayout?.Screens.Count ?? 0) > 1;
        foreach (object item in menu.Items)
        {
            // The item is found by its literal header text, so changing that header in the markup
            // would leave it always enabled.
            if (item is WpfControls.MenuItem menuItem && menuItem.Header is string header && header == "Delete Screen")
            {
                menuItem.IsEnabled = canDelete;
                break;
            }
        }
    }

    /// <summary>
    /// Removes the screen under the context menu and then resynchronises the designer.
    /// </summary>
    private void OnRemoveScreenClick(object sender, RoutedEventArgs e)
    {
        EditableDashboardScreen? screen = GetScreenFromMenuItemSender(sender);
        if (screen is null)
        {
            return;
        }

        ViewModel.RemoveScreenCommand.Execute(screen);
        // Pod subscriptions and the designer surface are rebuilt after the command, so they follow
        // the layout as it stands after removal. The highlight is updated last, once the tabs
        // reflect the new screen list.
        SubscribeToLayoutPods();
        ApplyLayoutToDesigner();
        UpdateScreenTabHighlight();
    }

    private void OnRenameScreenClick(object sender, RoutedEventArgs e)
    {
        // Rename is blocked while screen commands are disabled. Duplicate and remove do not check
        // this flag here.
        if (!ViewModel.AreScreenCommandsEnabled)
        {
            return;
        }

        EditableDashboardScreen? screen = GetScreenFromMenuItemSender(sender);
        if (screen is null)
        {
            return;
        }

        // A null result means the dialog was cancelled or the entered name was blank, and the
        // screen is left unchanged.
        string? confirmedName = ShowInlineRenameDialog(screen.Name);
        if (confirmedName is null)
        {
            return;
        }

        ViewModel.RenameScreen(screen, confirmedName);
        UpdateScreenTabHighlight();
    }

    private void OnDuplicateScreenClick(object sender, RoutedEventArgs e)
    {
        EditableDashboardScreen? screen = GetScreenFromMenuItemSender(sender);
        if (screen is null)
        {
            return;
        }

        ViewModel.DuplicateScreen(screen);
        UpdateScreenTabHighlight();
    }

    /// <summary>
    /// Finds the screen a context-menu item acts on. It uses the item's own DataContext first.
    /// Failing that, it uses the DataContext of the element the menu was opened on, because a
    /// ContextMenu lives outside the target's visual tree and may not inherit its DataContext.
    /// </summary>
    private static EditableDashboardScreen? GetScreenFromMenuItemSender(object sender)
    {
        if (sender is not WpfControls.MenuItem item)
        {
            return null;
        }

        if (item.DataContext is EditableDashboardScreen screenFromDataContext)
        {
            return screenFromDataContext;
        }

        if (item.Parent is WpfControls.ContextMenu contextMenu &&
            contextMenu.PlacementTarget is FrameworkElement placementTarget &&
            placementTarget.DataContext is EditableDashboardScreen screenFromPlacementTarget)
        {
            return screenFromPlacementTarget;
        }

        return null;
    }

    /// <summary>
    /// Shows a modal tool window owned by this window and returns the trimmed new name. It returns
    /// null if the user cancels, presses Escape or closes the window, or if the trimmed text is
    /// empty.
    /// </summary>
    private string? ShowInlineRenameDialog(string currentName, string dialogTitle = "Rename Screen")
    {
        // The whole current name is preselected, so typing replaces it rather than appending to
        // it.
        var textBox = new WpfControls.TextBox
        {
            Text = currentName,
            SelectionStart = 0,
            SelectionLength = currentName.Length,
            MinWidth = 280
        };

        var content = new ContentDialog();
        content.Title = dialogTitle;
        content.Content = textBox;
        content.PrimaryButtonText = "Rename";
        content.CloseButtonText = "Cancel";

        var host = new Window
        {
            Title = dialogTitle,
            Width = 360,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.ToolWindow,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new Label { Content = "New name:" },
                    textBox
                }
            }
        };

        // The closures below share this flag. Only Enter or the Rename button set it, so every
        // other way of closing counts as cancel.
        bool confirmed = false;
        textBox.KeyDown += (_, args) =>
        {
            if (args.Key is Key.Return or Key.Enter)
            {
                confirmed = true;
                host.Close();
            }
            else if (args.Key == Key.Escape)
            {
                host.Close();
            }
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var renameButton = new WpfControls.Button
        {
            Content = "Rename",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 4, 0),
            IsDefault = true
        };
        renameButton.Click += (_, _) =>
        {
            confirmed = true;
            host.Close();
        };

        // IsCancel makes Escape activate this button as well as the text box's own Escape
        // handling.
        var cancelButton = new WpfControls.Button
        {
            Content = "Cancel",
            Padding = new Thickness(12, 4, 12, 4),
            IsCancel = true
        };
        cancelButton.Click += (_, _) => host.Close();

        stack.Children.Add(renameButton);
        stack.Children.Add(cancelButton);

        ((StackPanel)host.Content).Children.Add(stack);

        // Focus is requested once the text box has loaded inside the shown window. Calling Focus
        // before ShowDialog would have no visual to focus.
        textBox.Loaded += (_, _) =>
        {
            textBox.Focus();
        };

        // ShowDialog blocks until one of the handlers closes the host, so the text read below is
        // final.
        host.ShowDialog();

        // Leading and trailing spaces are dropped. For example, "  Lap 2 " yields "Lap 2", while "
        // " yields an empty string and therefore null.
        string newName = textBox.Text.Trim();
        return confirmed && newName.Length > 0 ? newName : null;
    }

    /// <summary>
    /// Marks the active screen tab by styling each tab's button directly: SemiBold at full opacity
    /// when active, Normal at 0.6 opacity otherwise.
    /// </summary>
    private void UpdateScreenTabHighlight()
    {
        if (ViewModel.CurrentLayout is null)
        {
            return;
        }

        // Apply FontWeight + opacity directly on each tab's Wpf.Ui.Controls.Button.
        var itemsControl = FindDescendantByTag<ItemsControl>(Shell, "ScreenTabItemsControl");
        if (itemsControl is null)
        {
            return;
        }

        for (int i = 0; i < itemsControl.Items.Count; i++)
        {
            // Containers that have not been generated yet, or tabs without a button, are skipped
            // and keep their previous styling.
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter presenter)
            {
                continue;
            }
            if (FindDescendant<Wpf.Ui.Controls.Button>(presenter) is not Wpf.Ui.Controls.Button button)
            {
                continue;
            }

            // The item index is compared with ActiveScreenIndex, so this assumes the tab items are
            // in the same order as the screens.
            bool isActive = i == ViewModel.ActiveScreenIndex;
            button.FontWeight = isActive ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            button.Opacity = isActive ? 1.0 : 0.6;
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree. Each child is tested before its own subtree, and the
    /// first match in that order is returned. Null is returned when nothing in the subtree matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }
            var descendant = FindDescendant<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }
        return null;
    }

    /// <summary>
    /// Like <see cref="FindDescendant{T}"/> but also returns the content object itself
    /// when it's already the requested type.
    /// </summary>
    private static T? FindDescendantOrSelf<T>(object? content) where T : DependencyObject
    {
        if (content is T direct)
            return direct;
        if (content is not DependencyObject obj)
            return null;
        return FindDescendant<T>(obj);
    }

    /// <summary>
    /// Schedules the preview commit at once but defers the canvas rebuild. The layout refresh and
    /// frame-renderer sync run only when a layout exists, while grid lines and pod visuals are
    /// rebuilt in every case.
    /// </summary>
    private void OnGridPropertyValueChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.SchedulePreviewCommit("Edit grid");
        if (DesignerSurface is null)
        {
            return;
        }

        // Background priority lets pending higher-priority dispatcher work, such as bindings and
        // layout, finish first. The rebuild then sees the edited grid values.
        DesignerSurface.Dispatcher.InvokeAsync(() =>
        {
            if (ViewModel.CurrentLayout is not null)
            {
                ViewModel.RefreshCanvasLayout();
                SyncFrameRenderer();
            }

            RebuildGridLines();
            RebuildPodVisuals(null);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Turns one grid-track edit of the active grid into a single undoable action. It takes a
    /// domain snapshot before and after the mutation and passes both, with grid.ApplyFrom, to
    /// EditGridTracksAction.
    /// </summary>
    private void RecordActiveGridTrackEdit(string label, object sender, RoutedEventArgs e, Action<EditableGridDefinition> mutate)
    {
        EditableGridDefinition grid = ViewModel.ActiveGrid;
        DashboardGridDefinition before = grid.ToDomain();

        // The mutation runs with recording suppressed, so the change is recorded only here, as the
        // one snapshot-based action.
        using (grid.SuppressRecording())
        {
            mutate(grid);
        }

        DashboardGridDefinition after = grid.ToDomain();
        ViewModel.RecordExecutedAction(new EditGridTracksAction(label, grid.ApplyFrom, before, after));
        OnGridPropertyValueChanged(sender, e);
    }

    /// <summary>
    /// The same snapshot-and-record pattern for the component composition grid. It does nothing
    /// when no composition editor is open, and it refreshes through the component-grid handler
    /// instead of the layout one.
    /// </summary>
    private void RecordComponentGridTrackEdit(string label, object sender, RoutedEventArgs e, Action<EditableComponentGrid> mutate)
    {
        ICompositionEditor? composition = ViewModel.CompositionEditor;
        if (composition is null)
        {
            return;
        }

        EditableComponentGrid grid = composition.Grid;
        DashboardGridDefinition before = grid.ToDomain();

        using (grid.SuppressRecording())
        {
            mutate(grid);
        }

        DashboardGridDefinition after = grid.ToDomain();
        ViewModel.RecordExecutedAction(new EditGridTracksAction(label, grid.ApplyFrom, before, after));
        OnComponentGridPropertyChanged(sender, e);
    }

    /// <summary>
    /// Track value edits are not wrapped in a snapshot action here. They only trigger the refresh.
    /// </summary>
    private void OnGridTrackDefinitionChanged(object sender, RoutedEventArgs e)
    {
        OnGridPropertyValueChanged(sender, e);
    }

    /// <summary>
    /// Toggling switches column definitions on or off depending on their current state, and the
    /// toggle is recorded as one "Edit Grid" action.
    /// </summary>
    private void OnToggleColumnDefinitions(object sender, RoutedEventArgs e)
    {
        RecordActiveGridTrackEdit("Edit Grid", sender, e, static grid =>
        {
            if (grid.HasColumnDefinitions)
            {
                grid.DisableColumnDefinitions();
            }
            else
            {
                grid.EnableColumnDefinitions();
            }
        });
    }

    private void OnToggleRowDefinitions(object sender, RoutedEventArgs e)
    {
        RecordActiveGridTrackEdit("Edit Grid", sender, e, static grid =>
        {
            if (grid.HasRowDefinitions)
            {
                grid.DisableRowDefinitions();
            }
            else
            {
                grid.EnableRowDefinitions();
            }
        });
    }

    private void OnToggleComponentColumnDefinitions(object sender, RoutedEventArgs e)
    {
        RecordComponentGridTrackEdit("Edit Grid", sender, e, static grid =>
        {
            if (grid.HasColumnDefinitions)
            {
                grid.DisableColumnDefinitions();
            }
            else
            {
                grid.EnableColumnDefinitions();
            }
        });
    }

    private void OnToggleComponentRowDefinitions(object sender, RoutedEventArgs e)
    {
        RecordComponentGridTrackEdit("Edit Grid", sender, e, static grid =>
        {
            if (grid.HasRowDefinitions)
            {
                grid.DisableRowDefinitions();
            }
            else
            {
                grid.EnableRowDefinitions();
            }
        });
    }

    private void OnAddColumnTrack(object sender, RoutedEventArgs e)
    {
        RecordActiveGridTrackEdit("Add Column", sender, e, static grid => grid.AddColumnTrack());
    }

    /// <summary>
    /// The track index comes from the button's Tag, and a Tag that is not an int does nothing.
    /// Removal from the active grid also receives ActivePods, unlike the component-grid removals
    /// further down.
    /// </summary>
    private void OnRemoveColumnTrack(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            RecordActiveGridTrackEdit("Remove Column", sender, e, grid => grid.RemoveColumnTrack(index, ViewModel.ActivePods));
        }
    }

    private void OnAddRowTrack(object sender, RoutedEventArgs e)
    {
        RecordActiveGridTrackEdit("Add Row", sender, e, static grid => grid.AddRowTrack());
    }

    private void OnRemoveRowTrack(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            RecordActiveGridTrackEdit("Remove Row", sender, e, grid => grid.RemoveRowTrack(index, ViewModel.ActivePods));
        }
    }

    private void OnAddComponentColumnTrack(object sender, RoutedEventArgs e)
    {
        RecordComponentGridTrackEdit("Add Column", sender, e, static grid => grid.AddColumnTrack());
    }

    private void OnRemoveComponentColumnTrack(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            RecordComponentGridTrackEdit("Remove Column", sender, e, grid => grid.RemoveColumnTrack(index));
        }
    }

    private void OnAddComponentRowTrack(object sender, RoutedEventArgs e)
    {
        RecordComponentGridTrackEdit("Add Row", sender, e, static grid => grid.AddRowTrack());
    }

    private void OnRemoveComponentRowTrack(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is int index)
        {
            RecordComponentGridTrackEdit("Remove Row", sender, e, grid => grid.RemoveRowTrack(index));
        }
    }

    // ------------------------------------------------------------------
    // Conditional rule — add / remove handlers
    // ------------------------------------------------------------------

    private void OnAddRule(object sender, RoutedEventArgs e)
    {
        // Adds a rule with working defaults (Telemetry.Speed above 200 turns the background
        // "#FF0000"). The collection is changed before the action is recorded.
        ObservableCollection<EditableConditionalRule>? rules = ViewModel.SelectedComponentForInspector?.Rules;
        if (rules is null)
            return;

        var newRule = new EditableConditionalRule
        {
            Property = "Telemetry.Speed",
            Operator = ComparisonOp.GreaterThan,
            NumericThreshold = 200,
            TargetStyleProperty = "BackgroundColor",
            TargetValue = "#FF0000"
        };
        rules.Add(newRule);
        ViewModel.RecordExecutedAction(new AddRuleAction(newRule, rules));
        ViewModel.RefreshCanvas();
    }

    private void OnRemoveConditionalRule(object sender, RoutedEventArgs e)
    {
        // Only a card that carries a rule can be removed.
        if (sender is not ConditionalRuleCard { Rule: not null } card)
            return;

        ObservableCollection<EditableConditionalRule>? rules = ViewModel.SelectedComponentForInspector?.Rules;
        if (rules is null)
            return;

        // The position is captured before removal so the recorded action knows where the rule sat.
        int index = rules.IndexOf(card.Rule);
        rules.Remove(card.Rule);
        ViewModel.RecordExecutedAction(new RemoveRuleAction(card.Rule, rules, index));
        ViewModel.RefreshCanvas();
    }

    /// <summary>
    /// New bands start with one entry, "greater or equal 0 gives #FF0000", so the band applies to
    /// any non-negative value until it is edited.
    /// </summary>
    private void OnAddRuleBand(object sender, RoutedEventArgs e)
    {
        ObservableCollection<EditableConditionalRuleBand>? bands = ViewModel.SelectedComponentForInspector?.Bands;
        if (bands is null)
            return;

        var newBand = new EditableConditionalRuleBand
        {
            Property = "Telemetry.Speed",
            TargetStyleProperty = "BackgroundColor",
            Entries = new ObservableCollection<EditableConditionalRuleBandEntry>
            {
                new()
                {
                    Operator = ComparisonOp.GreaterOrEqual,
                    NumericThreshold = 0,
                    TargetValue = "#FF0000"
                }
            }
        };
        bands.Add(newBand);
        ViewModel.RecordExecutedAction(new AddRuleBandAction(newBand, bands));
        ViewModel.RefreshCanvas();
    }

    private void OnRemoveRuleBand(object sender, RoutedEventArgs e)
    {
        // The band to remove comes from the sender's Tag. A band not found in the selected
        // component's list is ignored without recording anything.
        if (sender is not FrameworkElement { Tag: EditableConditionalRuleBand band })
            return;

        ObservableCollection<EditableConditionalRuleBand>? bands = ViewModel.SelectedComponentForInspector?.Bands;
        if (bands is null)
            return;

        int index = bands.IndexOf(band);
        if (index < 0)
            return;

        bands.RemoveAt(index);
        ViewModel.RecordExecutedAction(new RemoveRuleBandAction(band, bands, index));
        ViewModel.RefreshCanvas();
    }

    private void OnAddRuleBandEntry(object sender, RoutedEventArgs e)
    {
        // The entry is added to whichever band the button's Tag holds. It is not checked against
        // the selected component.
        if (sender is not FrameworkElement { Tag: EditableConditionalRuleBand band })
            return;

        var newEntry = new EditableConditionalRuleBandEntry
        {
            Operator = ComparisonOp.GreaterOrEqual,
            NumericThreshold = 0,
            TargetValue = "#FF0000"
        };
        band.Entries.Add(newEntry);
        ViewModel.RecordExecutedAction(new AddRuleBandEntryAction(newEntry, band.Entries));
        ViewModel.RefreshCanvas();
    }

    private void OnRemoveRuleBandEntry(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: EditableConditionalRuleBandEntry entry })
            return;

        // Entries carry no link to their band, so the owning band is found by searching the
        // selected component's bands. The first band that contains the entry is used.
        EditableConditionalRuleBand? band = ViewModel.SelectedComponentForInspector?.Bands
            .FirstOrDefault(candidate => candidate.Entries.Contains(entry));
        if (band is null)
            return;

        int index = band.Entries.IndexOf(entry);
        if (index < 0)
            return;

        band.Entries.RemoveAt(index);
        ViewModel.RecordExecutedAction(new RemoveRuleBandEntryAction(entry, band.Entries, index));
        ViewModel.RefreshCanvas();
    }

    // ------------------------------------------------------------------
    // Event trigger — add / remove handlers
    // ------------------------------------------------------------------

    private void OnAddTrigger(object sender, RoutedEventArgs e)
    {
        // Adds a trigger with defaults: a PositionGained event plays one 500 ms flash with
        // ease-out.
        ObservableCollection<EditableEventTrigger>? triggers = ViewModel.SelectedComponentForInspector?.Triggers;
        if (triggers is null)
            return;

        var newTrigger = new EditableEventTrigger
        {
            EventName = "PositionGained",
            AnimationType = AnimationType.Flash,
            DurationMs = 500,
            Easing = EasingType.EaseOut,
            RepeatCount = 1
        };
        triggers.Add(newTrigger);
        ViewModel.RecordExecutedAction(new AddTriggerAction(newTrigger, triggers));
        ViewModel.RefreshCanvas();
    }

    private void OnDeleteTrigger(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: EditableEventTrigger trigger })
            return;

        ObservableCollection<EditableEventTrigger>? triggers = ViewModel.SelectedComponentForInspector?.Triggers;
        if (triggers is null)
            return;

        // The index is taken before Remove so the recorded action holds the trigger's original
        // position.
        int index = triggers.IndexOf(trigger);
        triggers.Remove(trigger);
        ViewModel.RecordExecutedAction(new RemoveTriggerAction(trigger, triggers, index));
        ViewModel.RefreshCanvas();
    }

    /// <summary>
    /// Adding an animation is the same as adding a trigger. Removal below takes the trigger from an
    /// AnimationCard rather than from a Tag.
    /// </summary>
    private void OnAddAnimation(object sender, RoutedEventArgs e) => OnAddTrigger(sender, e);
    private void OnRemoveAnimation(object sender, RoutedEventArgs e)
    {
        if (sender is not AnimationCard { Trigger: not null } card)
            return;

        ObservableCollection<EditableEventTrigger>? triggers = ViewModel.SelectedComponentForInspector?.Triggers;
        if (triggers is null)
            return;

        int index = triggers.IndexOf(card.Trigger);
        triggers.Remove(card.Trigger);
        ViewModel.RecordExecutedAction(new RemoveTriggerAction(card.Trigger, triggers, index));
        ViewModel.RefreshCanvas();
    }

    /// <summary>
    /// Plays a trigger's animation in the preview. It fires the trigger's event name at the pod
    /// layer renderer, together with a domain snapshot of the selected component. It needs both the
    /// component and the renderer, and otherwise it does nothing.
    /// </summary>
    private void OnPreviewAnimation(object sender, RoutedEventArgs e)
    {
        if (sender is not AnimationCard { Trigger: not null } card)
            return;

        EditableComponentDefinition? ownerComponent = ViewModel.SelectedComponentForInspector;
        SkiaPodLayerRenderer? podLayerRenderer = ViewModel.PreviewService?.SkiaRenderService?.Compositor.PodLayerRenderer;
        if (ownerComponent is null || podLayerRenderer is null)
            return;

        podLayerRenderer.TriggerPreviewEvent(card.Trigger.EventName, ownerComponent.ToDomain());
        // A frame is forced so the preview shows at once instead of waiting for the next scheduled
        // render.
        ViewModel.ForceRenderFrame();
    }

    // ------------------------------------------------------------------
    // Overlay widget — create preview
    // ------------------------------------------------------------------

    private void OnCreatePopupPreviewClick(object sender, RoutedEventArgs e)
    {
        // The boolean picks the popup form: false creates the popup preview, and the banner
        // handler below passes true.
        ViewModel.CreatePopupPreviewCommand.Execute(false);
    }

    private void OnCreateBannerPreviewClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CreatePopupPreviewCommand.Execute(true);
    }

    private void OnCreateSimpleValueOverlayClick(object sender, RoutedEventArgs e)
    {
        // Each overlay button passes its own OverlayPreviewKind to the same command.
        ViewModel.CreateOverlayPreviewCommand.Execute(OverlayPreviewKind.SimpleValue);
    }

    private void OnCreateBitePointOverlayClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CreateOverlayPreviewCommand.Execute(OverlayPreviewKind.BitePoint);
    }

    private void OnCreateClutchModeOverlayClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CreateOverlayPreviewCommand.Execute(OverlayPreviewKind.ClutchMode);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using SimOs.ViewModels.Led;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// The LED tab sidebar: Colors foldout (Solids / Gradients tabs), Groups foldout.
/// </summary>
public partial class LedSidebar : UserControl {
    /// <summary>
    /// The command the Configure button of the UltraLink base-colour hint runs.
    /// </summary>
    public static readonly DependencyProperty UltraLinkLightingCommandProperty =
        DependencyProperty.Register(nameof(UltraLinkLightingCommand), typeof(ICommand), typeof(LedSidebar));

    public ICommand? UltraLinkLightingCommand {
        get => (ICommand?)GetValue(UltraLinkLightingCommandProperty);
        set => SetValue(UltraLinkLightingCommandProperty, value);
    }

    private LedSidebarViewModel? ViewModel => DataContext as LedSidebarViewModel;

    public LedSidebar() {
        InitializeComponent();
    }

    /// <summary>
    /// The height the sidebar's scrollable content needs beyond the viewport at
    /// <paramref name="width"/>, so the sizing view can claim it as window growth
    /// before the content is measured (otherwise it briefly shows a scrollbar).
    /// </summary>
    internal double MeasureAdditionalHeightNeeded(double width) {
        // Horizontal margins of the container are removed so the panels are measured at the width
        // they will actually get; clamped at zero for very narrow widths.
        double panelWidth = Math.Max(0, width - ColorModeContainer.Margin.Left - ColorModeContainer.Margin.Right);
        // The current viewport height is what is already available without growing, so only the
        // excess is reported.
        double viewport = SidebarScrollViewer.ViewportHeight;

        // Measure both modes at the prospective width with the selection header
        // forced shown and both panels visible; the taller mode decides the
        // height of the color content.
        bool wasShowingHeader = SolidsPanel.ShowsSelectionHeader;
        // Snapshot current visibility so the forced-visible measure below can be undone exactly.
        System.Windows.Visibility solidsVisibility = SolidsPanel.Visibility;
        System.Windows.Visibility gradientsVisibility = GradientsPanel.Visibility;
        SolidsPanel.ShowsSelectionHeader = true;
        // SetCurrentValue keeps any binding or style on Visibility intact, which SetValue would
        // replace.
        SolidsPanel.SetCurrentValue(VisibilityProperty, System.Windows.Visibility.Visible);
        GradientsPanel.SetCurrentValue(VisibilityProperty, System.Windows.Visibility.Visible);
        // Infinite height makes DesiredSize the full natural content height rather than one
        // clipped to the viewport.
        SolidsPanel.Measure(new Size(panelWidth, double.PositiveInfinity));
        GradientsPanel.Measure(new Size(panelWidth, double.PositiveInfinity));
        double colorContentHeight = Math.Max(SolidsPanel.DesiredSize.Height, GradientsPanel.DesiredSize.Height);
        // Restore the exact pre-estimate presentation; this measure pass is a
        // pure layout side effect and must not change state.
        SolidsPanel.ShowsSelectionHeader = wasShowingHeader;
        SolidsPanel.SetCurrentValue(VisibilityProperty, solidsVisibility);
        GradientsPanel.SetCurrentValue(VisibilityProperty, gradientsVisibility);
        // The panels were measured in a temporary state, so the real layout must run again with
        // the restored values.
        InvalidateMeasure();

        double contentHeight = ColorModeContainer.Margin.Top + colorContentHeight + ColorModeContainer.Margin.Bottom;
        // Example: margins 8 and 8, colour content 600, viewport 500 gives 616 - 500 = 116;
        // content that fits yields 0.
        return Math.Max(0, contentHeight - viewport);
    }

    private void OnGroupPillClick(object sender, MouseButtonEventArgs e) {
        // Clicking a button inside the pill must not select the group.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null && source != sender; source = VisualTreeHelper.GetParent(source)) {
            // Walk from the hit element up to the pill; any button on the way owns the click.
            if (source is ButtonBase) {
                e.Handled = true;
                return;
            }
        }

        if (sender is not FrameworkElement { DataContext: LedGroupPill pill } || ViewModel is null) {
            return;
        }

        // Plain click selects just this group; Ctrl+click adds it to a multiselect,
        // Ctrl+click of a selected group removes it (an empty selection is allowed).
        bool multiselect = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        // Copy so the view model's collection is not changed in place before SetSelectedGroups.
        var selection = new List<string>(ViewModel.SelectedGroupNames);
        bool selected = selection.Contains(pill.GroupId);
        if (multiselect) {
            if (selected) {
                selection.Remove(pill.GroupId);
            } else {
                selection.Add(pill.GroupId);
            }

            ViewModel.SetSelectedGroups(selection);
        } else if (selected && selection.Count == 1) {
            // A plain click on the only selected group toggles it off, leaving nothing selected.
            ViewModel.SetSelectedGroups(Array.Empty<string>());
        } else {
            ViewModel.SetSelectedGroups([pill.GroupId]);
        }

        // Marked handled on every path past the guard so the click does not bubble further.
        e.Handled = true;
    }
}

/*
 * Shows a dialog with one checkbox per installation step and returns the component flags the user
 * leaves checked. Null means the dialog was cancelled. The steps are listed in ascending Order.
 * Components in RequiredFlags are checked and disabled, so they are always part of the result.
 */
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;
using SimOs.Core.Installer;

namespace SimOs.Core.TaskDialog;

public static class ComponentSelectionDialog
{
    /// <summary>
    /// Any step whose flag lies inside this mask is checked and locked. Its label gets a
    /// "(Required)" suffix, and its tooltip shows even though the box is disabled.
    /// </summary>
    internal static readonly InstallerComponentFlags RequiredFlags =
        InstallerComponentFlags.VoCoreDrivers |
        InstallerComponentFlags.Usbd480Drivers |
        InstallerComponentFlags.LoveCarDataProfiles |
        InstallerComponentFlags.AtsrPlugin;

    public static async Task<InstallerComponentFlags?> ShowAsync(
        IContentDialogService dialogService,
        IReadOnlyList<InstallationStep> availableSteps,
        InstallerComponentFlags preSelected,
        string title = "Install Components",
        string primaryButtonText = "Install",
        string? message = null)
    {
        var checkboxes = new List<(CheckBox Box, InstallerComponentFlags Flag)>();

        var panel = new StackPanel();

        if (!string.IsNullOrWhiteSpace(message))
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            });
        }

        foreach (InstallationStep step in availableSteps.OrderBy(s => s.Order))
        {
            // HasFlag with a zero flag returns true. A step whose Flag is None therefore counts as
            // both required and preselected.
            bool isRequired = RequiredFlags.HasFlag(step.Flag);
            bool isPreSelected = preSelected.HasFlag(step.Flag);

            string label = step.Title;
            if (isRequired)
            {
                label += " (Required)";
            }

            var checkbox = new CheckBox
            {
                Content = label,
                IsChecked = isRequired || isPreSelected,
                IsEnabled = !isRequired,
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            };

            if (!string.IsNullOrEmpty(step.Description))
            {
                checkbox.ToolTip = isRequired ? $"Required setup component. {step.Description}" : step.Description;
                // A disabled control shows no tooltip unless this is set. It is enabled only for
                // required boxes, because only those are disabled.
                ToolTipService.SetShowOnDisabled(checkbox, isRequired);
            }

            checkboxes.Add((checkbox, step.Flag));
            panel.Children.Add(checkbox);
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = "Cancel",
            DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary,
        };

        // CancellationToken.None means only the user can close the dialog; the caller cannot
        // cancel it.
        ContentDialogResult result = await dialogService.ShowAsync(dialog, CancellationToken.None);

        // Cancel, or any other close, gives null. An empty selection gives None, so callers can
        // tell the two cases apart.
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        InstallerComponentFlags selected = InstallerComponentFlags.None;
        foreach ((CheckBox box, InstallerComponentFlags flag) in checkboxes)
        {
            // IsChecked is a nullable bool. Comparing with true treats an unset box as unchecked.
            if (box.IsChecked == true)
            {
                selected |= flag;
            }
        }

        return selected;
    }
}

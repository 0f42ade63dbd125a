/*
 * Lets the user choose a SimHub device export and then which of its profiles to import.
 * PickExportFile shows a modal open-file dialog filtered to the export extension and returns the
 * chosen path. SelectProfilesAsync builds a checkbox list from the parsed candidates, shows it
 * through the content dialog service and returns only the ticked candidates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SimOs.Core.Led.Profiles.Importing;
using SimOs.Resources.Strings;
using Wpf.Ui;
using Wpf.Ui.Controls;
using ContentDialog = Wpf.Ui.Controls.ContentDialog;

namespace SimOs.Services;

/// <summary>
/// SimOS's implementation of <see cref="ISimHubLedProfileImportPrompts"/> - the WPF 'Open file'
/// dialog and a checkbox-list <see cref="ContentDialog"/> in which the user picks which of the
/// export's profiles to import.
/// </summary>
[ServiceRegistration(ServiceType = typeof(ISimHubLedProfileImportPrompts))]
public sealed class SimHubLedProfileImportPrompts : ISimHubLedProfileImportPrompts
{
    private const string ExportExtensionPattern = "*.shdevice";

    private readonly IContentDialogService _contentDialogService;

    public SimHubLedProfileImportPrompts(IContentDialogService contentDialogService)
    {
        _contentDialogService = contentDialogService;
    }

    public string? PickExportFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = $"{DeviceLedStrings.Dialog_SimHubExportFileFilter_Label} ({ExportExtensionPattern})|{ExportExtensionPattern}",
            Title = DeviceLedStrings.Dialog_ImportSimHub_Title,
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel, which yields null.
        return dialog.ShowDialog() == true
            ? dialog.FileName
            : null;
    }

    public async Task<IReadOnlyList<SimHubShdeviceImportCandidate>> SelectProfilesAsync(
        IReadOnlyList<SimHubShdeviceImportCandidate> candidates)
    {
        // Each checkbox is paired with its candidate, so the ticked state read after the dialog
        // closes maps straight back to the candidate, in input order.
        var choices = new List<(CheckBox CheckBox, SimHubShdeviceImportCandidate Candidate)>();
        var itemList = new StackPanel();

        foreach (var candidate in candidates)
        {
            // Companion-ready candidates start ticked; the others start unticked but can still be
            // chosen.
            var checkBox = new CheckBox
            {
                Content = Describe(candidate),
                IsChecked = candidate.IsCompanionReady,
                Margin = new Thickness(0, 2, 0, 2),
            };

            choices.Add((checkBox, candidate));
            itemList.Children.Add(checkBox);
        }

        var content = new StackPanel();

        content.Children.Add(new TextBlock
        {
            Text = DeviceLedStrings.Dialog_SimHubProfiles_Message,
            Margin = new Thickness(0, 0, 0, 8),
        });

        // The scroll viewer caps the list at 320 units high, so a long candidate list scrolls
        // instead of enlarging the dialog.
        content.Children.Add(new ScrollViewer
        {
            Content = itemList,
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        var dialog = new ContentDialog
        {
            Title = DeviceLedStrings.Dialog_SimHubProfiles_Title,
            Content = content,
            PrimaryButtonText = DeviceLedStrings.Dialog_SimHubProfiles_PrimaryButton,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };

        // Any result other than the primary button, such as Cancel or closing the dialog, returns
        // an empty list, so nothing is imported.
        if (await _contentDialogService.ShowAsync(dialog, CancellationToken.None) != ContentDialogResult.Primary)
            return [];

        // IsChecked is a nullable bool, so comparing with true leaves out both unchecked and
        // indeterminate boxes.
        return [.. choices
            .Where(choice => choice.CheckBox.IsChecked == true)
            .Select(choice => choice.Candidate)];
    }

    /// <summary>
    /// Builds the checkbox label from the name and the container count, formatted with the current
    /// culture; companion-ready candidates also get a tag inside the parentheses.
    /// </summary>
    private static string Describe(SimHubShdeviceImportCandidate candidate)
    {
        var containerCount = string.Format(
            CultureInfo.CurrentCulture,
            DeviceLedStrings.SimHubImport_ContainerCountFormat,
            candidate.ContainerCount);

        return candidate.IsCompanionReady
            ? $"{candidate.Name} ({containerCount}, {DeviceLedStrings.SimHubImport_CompanionReadyTag})"
            : $"{candidate.Name} ({containerCount})";
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SimOs.Content.Led.Sharing;
using SimOs.Resources.Strings;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services.Sharing;

/// <summary>
/// The file picker and the insert dialog for shared LED rule sets.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IRuleSetSharePrompts))]
public sealed class RuleSetSharePrompts(IContentDialogService? contentDialogService) : IRuleSetSharePrompts
{
    private const string FilterPattern = "*" + LedRuleSetShare.Extension;

    public string? PickRuleSetImportFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{SharingStrings.Dialog_LedRulesFileFilter_Label} ({FilterPattern})|{FilterPattern}",
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public async Task<Guid?> ConfirmInsertAsync(RuleSetInsertSummary summary)
    {
        var body = new StackPanel();
        body.Children.Add(SharePrompts.Line(summary.Name));
        if (!string.IsNullOrWhiteSpace(summary.Author))
        {
            body.Children.Add(SharePrompts.Line(summary.Author, FontWeights.Normal));
        }

        foreach (string line in summary.DetailLines)
        {
            body.Children.Add(SharePrompts.Line(line, FontWeights.Normal));
        }

        body.Children.Add(SharePrompts.Line(SharingStrings.Dialog_InsertLedRules_TargetLabel));
        var targets = new System.Windows.Controls.ComboBox
        {
            ItemsSource = summary.Targets,
            DisplayMemberPath = nameof(RuleSetInsertTarget.Name),
            SelectedItem = summary.Targets.FirstOrDefault(target => target.ProfileId == summary.DefaultTargetId)
                ?? summary.Targets.FirstOrDefault(),
        };
        AutomationProperties.SetName(targets, SharingStrings.Dialog_InsertLedRules_TargetLabel);
        body.Children.Add(targets);
        SharePrompts.AddWarningLines(body, summary.WarningLines);

        var dialog = new ContentDialog
        {
            Title = SharingStrings.Dialog_InsertLedRules_Title,
            Content = body,
            PrimaryButtonText = SharingStrings.Dialog_InsertLedRules_Primary,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await contentDialogService!.ShowAsync(dialog, CancellationToken.None).ConfigureAwait(true);
        return result == ContentDialogResult.Primary && targets.SelectedItem is RuleSetInsertTarget chosen
            ? chosen.ProfileId
            : null;
    }

    public async Task<RuleSetShareChoice?> ChooseRulesToShareAsync(RuleSetShareRequest request)
    {
        var body = new StackPanel();
        body.Children.Add(SharePrompts.Line(SharingStrings.Dialog_ShareLedRules_NameLabel));
        var name = new System.Windows.Controls.TextBox { Text = request.SuggestedName };
        AutomationProperties.SetName(name, SharingStrings.Dialog_ShareLedRules_NameLabel);
        body.Children.Add(name);
        body.Children.Add(SharePrompts.Line(SharingStrings.Dialog_ShareLedRules_RulesLabel));
        var boxes = new List<(System.Windows.Controls.CheckBox Box, string RuleId)>();
        foreach (var candidate in request.Candidates)
        {
            var box = new System.Windows.Controls.CheckBox
            {
                Content = string.IsNullOrEmpty(candidate.SectionName) ? candidate.RuleName : $"{candidate.SectionName}: {candidate.RuleName}",
                IsChecked = request.Preselected.Contains(candidate.RuleId),
            };
            boxes.Add((box, candidate.RuleId));
            body.Children.Add(box);
        }

        var dialog = new ContentDialog
        {
            Title = request.Labels?.Title ?? SharingStrings.Dialog_ShareLedRules_Title,
            Content = body,
            PrimaryButtonText = request.Labels?.PrimaryText ?? SharingStrings.Dialog_ShareLedRules_Primary,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await contentDialogService!.ShowAsync(dialog, CancellationToken.None).ConfigureAwait(true);
        if (result != ContentDialogResult.Primary)
            return null;

        var ruleIds = boxes.Where(entry => entry.Box.IsChecked == true).Select(entry => entry.RuleId).ToArray();
        return ruleIds.Length == 0 || string.IsNullOrWhiteSpace(name.Text)
            ? null
            : new RuleSetShareChoice(name.Text.Trim(), ruleIds);
    }
}

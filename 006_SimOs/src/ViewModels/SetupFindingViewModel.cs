/*
 * Wraps a SetupFinding and computes each displayed value from it on every get, turning a null
 * detail or fix label into an empty string and mapping the status to localized text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Troubleshooting;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>One row in the results list: a finding plus its presentation-derived properties.</summary>
public sealed class SetupFindingViewModel
{
    public SetupFindingViewModel(SetupFinding finding) => Finding = finding;

    public SetupFinding Finding { get; }

    public CheckStatus Status => Finding.Status;
    public string Title => Finding.Title;
    public string Detail => Finding.Detail ?? string.Empty;
    /// <summary>
    /// Reads Finding.Detail rather than Detail, so both null and empty count as no detail.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(Finding.Detail);

    /// <summary>A passing or skipped check never offers a one-click fix.</summary>
    public bool HasFix => Finding.Fix is not null
        && Finding.Status is not (CheckStatus.Pass or CheckStatus.Skipped);
    public string FixLabel => Finding.Fix?.Label ?? string.Empty;

    /// <summary>
    /// Any status without its own arm, Skipped included, falls to the skipped text.
    /// </summary>
    public string StatusText => Status switch
    {
        CheckStatus.Pass => TroubleshooterStrings.Status_Pass,
        CheckStatus.Warn => TroubleshooterStrings.Status_Warn,
        CheckStatus.Fail => TroubleshooterStrings.Status_Fail,
        CheckStatus.CantCheck => TroubleshooterStrings.Status_CantCheck,
        _ => TroubleshooterStrings.Status_Skipped,
    };
}

/*
 * Drives the wheel firmware updater page: each refresh surveys the updater for wheels and rebuilds
 * one row model per wheel, along with a summary and a count of outdated wheels. A single-wheel
 * update and an update of all wheels both set IsUpdating for their whole run, which turns off
 * every command, and clear the previous failures and result. During a batch the updater calls back
 * to start each wheel's row and to report each outcome. Row changes go through runOnUiThread, and
 * the awaits resume on the captured context, so rows and collections are only touched from the UI
 * side.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Expo;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// Backs the Expo wheel firmware updater page.
/// </summary>
public sealed partial class ExpoFirmwareViewModel : ObservableObject
{
    private readonly ExpoFirmwareUpdater updater;
    /// <summary>
    /// Runs work on the UI thread; without one from the caller, work runs inline on the calling
    /// thread.
    /// </summary>
    private readonly Action<Action> runOnUiThread;

    public ExpoFirmwareViewModel(ExpoFirmwareUpdater updater, Action<Action>? runOnUiThread = null)
    {
        this.updater = updater ?? throw new ArgumentNullException(nameof(updater));
        this.runOnUiThread = runOnUiThread ?? (static work => work());
        // Runs the first survey here so the page has rows and a summary before any command is
        // used.
        Refresh();
    }

    public ObservableCollection<ExpoFirmwareWheelViewModel> Wheels { get; } = [];

    public ObservableCollection<string> Failures { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(UpdateAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateOneCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool isUpdating;

    [ObservableProperty]
    private string summaryText = string.Empty;

    [ObservableProperty]
    private string resultText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateAllCommand))]
    private bool hasSeveralOutdated;

    [ObservableProperty]
    private bool hasWheels;

    /// <summary>
    /// The shared CanExecute gate; IsUpdating re-notifies all three commands, so they switch off
    /// together while an update runs.
    /// </summary>
    public bool IsIdle => !IsUpdating;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Refresh()
    {
        IReadOnlyList<ExpoFirmwareCandidate> found = updater.Survey();

        // Rows are rebuilt from scratch, so row state from earlier runs, such as failure text, is
        // dropped.
        Wheels.Clear();
        Failures.Clear();
        ResultText = string.Empty;

        int outdated = 0;
        foreach (ExpoFirmwareCandidate candidate in found)
        {
            Wheels.Add(new ExpoFirmwareWheelViewModel(candidate));
            if (candidate.NeedsUpdate)
                outdated++;
        }

        HasWheels = Wheels.Count > 0;
        HasSeveralOutdated = outdated > 1;
        SummaryText = DescribeSummary(Wheels.Count, outdated);

        // CanUpdateOne depends on each row's NeedsUpdate, which no attribute tracks, so the
        // command is told to re-query against the new rows.
        UpdateOneCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUpdateOne))]
    private async Task UpdateOneAsync(ExpoFirmwareWheelViewModel? row)
    {
        if (row == null)
            return;

        IsUpdating = true;
        Failures.Clear();
        ResultText = string.Empty;

        row.MarkUpdating();
        try
        {
            ExpoFirmwareOutcome outcome = await updater
                .UpdateAsync(row.Candidate, new RowProgress(row, runOnUiThread))
                .ConfigureAwait(true);

            Apply(row, outcome);
            ResultText = string.Format(CultureInfo.CurrentCulture,
                ExpoFirmwareStrings.Result_Summary_Format, outcome.Succeeded ? 1 : 0, 1);
        }
        finally
        {
            // Being in finally, the commands come back even when the updater throws; the exception
            // still propagates to the caller.
            IsUpdating = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAllAsync()
    {
        IsUpdating = true;
        Failures.Clear();
        ResultText = string.Empty;

        // Only rows that need an update are reset to queued; the rest keep their current display.
        foreach (ExpoFirmwareWheelViewModel row in Wheels)
            if (row.NeedsUpdate)
                row.MarkQueued();

        try
        {
            IReadOnlyList<ExpoFirmwareOutcome> outcomes = await updater.UpdateAllAsync(
                StartRowFor,
                outcome => runOnUiThread(() => Complete(outcome))).ConfigureAwait(true);

            int succeeded = 0;
            foreach (ExpoFirmwareOutcome outcome in outcomes)
                if (outcome.Succeeded)
                    succeeded++;

            ResultText = string.Format(CultureInfo.CurrentCulture,
                ExpoFirmwareStrings.Result_Summary_Format, succeeded, outcomes.Count);
        }
        finally
        {
            IsUpdating = false;
        }
    }

    private bool CanUpdateOne(ExpoFirmwareWheelViewModel? row) => IsIdle && row is { NeedsUpdate: true };

    private bool CanUpdateAll() => IsIdle && HasSeveralOutdated;

    /// <summary>
    /// Finds the row by serial or adapter id and marks it updating. The returned progress sink
    /// still works when no row matches: it simply drops the reports.
    /// </summary>
    private IProgress<ProgressReport> StartRowFor(ExpoFirmwareCandidate candidate)
    {
        ExpoFirmwareWheelViewModel? row = RowFor(candidate.Serial, candidate.AdapterId);
        if (row != null)
            runOnUiThread(row.MarkUpdating);
        return new RowProgress(row, runOnUiThread);
    }

    private void Complete(ExpoFirmwareOutcome outcome)
    {
        // Looks up the row by serial alone, because Guid.Empty switches off the adapter test in
        // RowFor.
        ExpoFirmwareWheelViewModel? row = RowFor(outcome.Serial, Guid.Empty);
        if (row != null)
            Apply(row, outcome);
    }

    private void Apply(ExpoFirmwareWheelViewModel row, ExpoFirmwareOutcome outcome)
    {
        row.Complete(outcome);

        // A success adds a line only when it carries a warning, while a failure always adds one,
        // using its failure text.
        string? findings = outcome.Succeeded ? outcome.Warning : outcome.Failure;
        if (!outcome.Succeeded || !string.IsNullOrEmpty(findings))
            Failures.Add(string.Format(CultureInfo.CurrentCulture,
                ExpoFirmwareStrings.Result_Failed_Format, row.Model, findings));
    }

    /// <summary>
    /// The first row matching either test wins, with both tests checked per row in order. An empty
    /// serial or Guid.Empty turns off that test, and a serial match ignores case.
    /// </summary>
    private ExpoFirmwareWheelViewModel? RowFor(string? serial, Guid adapterId)
    {
        foreach (ExpoFirmwareWheelViewModel row in Wheels)
        {
            if (!string.IsNullOrEmpty(serial) && string.Equals(row.Serial, serial, StringComparison.OrdinalIgnoreCase))
                return row;
            if (adapterId != Guid.Empty && row.Candidate.AdapterId == adapterId)
                return row;
        }

        return null;
    }

    private static string DescribeSummary(int wheels, int outdated)
    {
        if (wheels == 0)
            return ExpoFirmwareStrings.Summary_NoWheels;
        if (outdated == 0)
            return ExpoFirmwareStrings.Summary_UpToDate;
        if (outdated == 1)
            return ExpoFirmwareStrings.Summary_One;

        // For example, 3 outdated wheels gives the Many format filled with 3.
        return string.Format(CultureInfo.CurrentCulture, ExpoFirmwareStrings.Summary_Many_Format, outdated);
    }

    /// <summary>
    /// Marshals per-step progress back onto the UI thread so the view model stays free of
    /// dispatcher references.
    /// </summary>
    private sealed class RowProgress(ExpoFirmwareWheelViewModel? row, Action<Action> runOnUiThread)
        : IProgress<ProgressReport>
    {
        public void Report(ProgressReport value)
        {
            if (row != null)
                runOnUiThread(() => row.Report(value));
        }
    }
}

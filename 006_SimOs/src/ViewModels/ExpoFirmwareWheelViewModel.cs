/*
 * Holds one wheel's row on the updater page, with texts derived from the surveyed candidate when
 * the row is built. An update moves the row through MarkQueued or MarkUpdating, then any number of
 * Report calls, then Complete. Complete settles the success, failure and NeedsUpdate flags, which
 * the page uses to decide whether the row can be updated again.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Expo;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// One row of the Expo firmware updater: which wheel this is, which firmware it is running, and
/// the state of an update in flight.
/// </summary>
public sealed partial class ExpoFirmwareWheelViewModel : ObservableObject
{
    public ExpoFirmwareWheelViewModel(ExpoFirmwareCandidate candidate)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));

        VersionText = DescribeVersion(candidate);
        StateText = DescribeState(candidate.State);
        NeedsUpdate = candidate.NeedsUpdate;
    }

    public ExpoFirmwareCandidate Candidate { get; }

    public string Model => Candidate.Model;

    public string Serial => Candidate.Serial;

    [ObservableProperty]
    private string versionText;

    [ObservableProperty]
    private string stateText;

    [ObservableProperty]
    private bool needsUpdate;

    [ObservableProperty]
    private bool isUpdating;

    [ObservableProperty]
    private double progress;

    /// <summary>
    /// Starts out true, so the bar shows as busy until a report arrives with a positive total.
    /// </summary>
    [ObservableProperty]
    private bool isIndeterminate = true;

    [ObservableProperty]
    private string progressText = string.Empty;

    [ObservableProperty]
    private string failureText = string.Empty;

    [ObservableProperty]
    private bool failed;

    [ObservableProperty]
    private bool succeeded;

    /// <summary>
    /// Clears any result from a previous run but leaves IsUpdating alone, since the row is waiting
    /// rather than running.
    /// </summary>
    public void MarkQueued()
    {
        Failed = false;
        Succeeded = false;
        FailureText = string.Empty;
        Progress = 0;
        IsIndeterminate = true;
        ProgressText = string.Empty;
        StateText = ExpoFirmwareStrings.State_Queued;
    }

    public void MarkUpdating()
    {
        IsUpdating = true;
        Failed = false;
        Succeeded = false;
        FailureText = string.Empty;
        StateText = ExpoFirmwareStrings.State_Outdated;
    }

    /// <summary>
    /// Relays one step's progress onto this row.
    /// </summary>
    public void Report(ProgressReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // A Total of zero or less forces the indeterminate state and a Progress of 0, which avoids
        // dividing by zero.
        IsIndeterminate = report.IsIndeterminate || report.Total <= 0;
        // The clamp keeps the bar within 0 to 100 even if Current runs past Total.
        Progress = report.Total > 0
            ? Math.Clamp(report.Current / report.Total * 100d, 0d, 100d)
            : 0;
        // Shows RightText when it has content and otherwise falls back to LeftText.
        ProgressText = string.IsNullOrEmpty(report.RightText) ? report.LeftText : report.RightText;
    }

    /// <summary>
    /// Settles the row once its final outcome is known.
    /// </summary>
    public void Complete(ExpoFirmwareOutcome outcome)
    {
        IsUpdating = false;
        Succeeded = outcome.Succeeded;
        Failed = !outcome.Succeeded;
        FailureText = outcome.Failure;
        // A failed wheel keeps NeedsUpdate set, so the single-update command stays available for a
        // retry.
        NeedsUpdate = !outcome.Succeeded;
        ProgressText = string.Empty;
        IsIndeterminate = false;
        Progress = outcome.Succeeded ? 100 : 0;

        // A success that carries a warning shows the reconnect state instead of the plain updated
        // state.
        StateText = !outcome.Succeeded
            ? ExpoFirmwareStrings.State_Failed
            : string.IsNullOrEmpty(outcome.Warning)
                ? ExpoFirmwareStrings.State_Updated
                : ExpoFirmwareStrings.State_ReconnectWheel;
    }

    /// <summary>
    /// Only an outdated wheel shows both its current and its required version; any state other than
    /// the two known ones shows the unknown text.
    /// </summary>
    private static string DescribeVersion(ExpoFirmwareCandidate candidate) =>
        candidate.State switch
        {
            ExpoFirmwareState.UpToDate =>
                string.Format(CultureInfo.CurrentCulture,
                    ExpoFirmwareStrings.Version_Format, candidate.Current),
            ExpoFirmwareState.Outdated =>
                string.Format(CultureInfo.CurrentCulture,
                    ExpoFirmwareStrings.Version_Outdated_Format, candidate.Current, candidate.Required),
            _ => ExpoFirmwareStrings.Version_Unknown,
        };

    private static string DescribeState(ExpoFirmwareState state) =>
        state switch
        {
            ExpoFirmwareState.UpToDate => ExpoFirmwareStrings.State_UpToDate,
            ExpoFirmwareState.Outdated => ExpoFirmwareStrings.State_Outdated,
            _ => ExpoFirmwareStrings.State_Unknown,
        };
}

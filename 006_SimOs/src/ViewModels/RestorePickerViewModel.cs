using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using SimOs.Services.Backup;

namespace SimOs.ViewModels;

/// <summary>
/// Backs the Restore from a backup page: the picker of what a restore may put back, and the
/// running of the chosen subset against the restore service.
/// </summary>
public sealed partial class RestorePickerViewModel : ObservableObject
{
    private readonly IRestoreService _restore;

    /// <summary>Creates the picker over the loaded list of restorable documents.</summary>
    public RestorePickerViewModel(IRestoreService restore, IEnumerable<BackupDocument> documents)
    {
        _restore = restore ?? throw new ArgumentNullException(nameof(restore));
        ArgumentNullException.ThrowIfNull(documents);
        // Sorted by kind, then by name ignoring case in the current culture, so the list order
        // does not depend on the order the documents arrive in.
        Items = new ObservableCollection<RestorePickerItem>(
            documents
                .OrderBy(document => document.Kind)
                .ThenBy(document => document.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(document => new RestorePickerItem(document)));

        foreach (var item in Items)
        {
            // Each item's selection feeds CanRestore, so a change must raise it for the start
            // action to enable or disable.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RestorePickerItem.IsSelected))
                {
                    OnPropertyChanged(nameof(CanRestore));
                }
            };
        }
    }

    /// <summary>The documents that may be restored, one item each.</summary>
    public ObservableCollection<RestorePickerItem> Items { get; }

    /// <summary>True when the bundle holds no restorable document.</summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>True when a restore may start: none is running, none has run, and at least one item is chosen.</summary>
    public bool CanRestore
    {
        get => !IsRestoring && !HasResults && Items.Any(item => item.IsSelected);
    }

    /// <summary>True while the page may still take a choice.</summary>
    public bool CanPick
    {
        get => !IsRestoring && !HasResults;
    }

    /// <summary>True while a restore is running, so the page can show a spinner and lock its choices.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    [NotifyPropertyChangedFor(nameof(CanPick))]
    public partial bool IsRestoring { get; set; }

    /// <summary>True once a restore has run, so the page can show the result and step past the picker.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    [NotifyPropertyChangedFor(nameof(CanPick))]
    public partial bool HasResults { get; set; }

    /// <summary>A notice line shown on the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string Message { get; set; } = string.Empty;

    /// <summary>True while <see cref="Message"/> carries a line.</summary>
    public bool HasMessage => Message.Length > 0;

    /// <summary>Restores the selected documents and reports, per document, what was done with it.</summary>
    public async Task RestoreSelectedAsync(CancellationToken cancellationToken)
    {
        // Start is refused while a run is going, after any run has finished, or when nothing is
        // chosen.
        if (!CanRestore)
        {
            return;
        }

        // Turning this on first makes CanRestore false, so a second call while this one awaits
        // returns at the guard above.
        IsRestoring = true;
        try
        {
            var picked = Items.Where(item => item.IsSelected).ToArray();

            // Everything but settings goes to the service in one batch, before any settings
            // preview is opened.
            var runItems = picked
                .Where(item => item.Document.Kind != BackupDocumentKind.Settings)
                .ToArray();
            if (runItems.Length > 0)
            {
                await RestoreItemsAsync(runItems, cancellationToken);
            }

            // Settings go through a preview of their own, one at a time.
            foreach (var item in picked.Where(item => item.Document.Kind == BackupDocumentKind.Settings))
            {
                await RestoreSettingsAsync(item, cancellationToken);
            }
        }
        finally
        {
            // Set even when a run throws or is cancelled, so the picker locks and start stays
            // disabled; items not reached keep whatever result they had.
            HasResults = true;
            IsRestoring = false;
        }
    }

    // A setting's internal name in a form a non-technical person reads: sentence case, no camel-case.
    private static string HumanizeSetting(string name)
    {
        // Inserts a space only where a lowercase letter meets an uppercase one, so
        // "AutoSaveInterval" becomes "Auto Save Interval"; digits and runs of capitals get no
        // break.
        var words = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        // Keeps the first character as it stands and lowercases the rest, giving "Auto save
        // interval"; an empty name stays empty rather than failing on the slice.
        return words.Length == 0 ? words : words[..1] + words[1..].ToLower(CultureInfo.CurrentCulture);
    }

    private static void SetResult(RestorePickerItem item, string text, bool isProblem)
    {
        item.Result = text;
        item.ResultIsProblem = isProblem;
    }

    // Documents other than settings go back through the restore service in one run; a signed-out
    // or safe-mode run marks every item alike.
    private async Task RestoreItemsAsync(RestorePickerItem[] items, CancellationToken cancellationToken)
    {
        var summary = await _restore.RestoreAsync([.. items.Select(item => item.Document)], cancellationToken);

        // A signed-out or safe-mode run gives no per-document outcomes worth reading, so every
        // item gets the same problem line.
        if (summary.Status is RestoreRunStatus.SignedOut or RestoreRunStatus.SafeMode)
        {
            // Safe mode is checked first; anything else reaching here is signed-out.
            var whole = summary.Status == RestoreRunStatus.SafeMode
                ? SharingStrings.Restore_SafeMode
                : SharingStrings.Restore_SignedOut;
            foreach (var item in items)
            {
                SetResult(item, whole, isProblem: true);
            }

            return;
        }

        foreach (var item in items)
        {
            // Outcomes are matched by document id, not by position; the first match wins if an id
            // repeats.
            var outcome = summary.Items.FirstOrDefault(
                candidate => candidate.Document.DocumentId == item.Document.DocumentId);
            // A document the summary does not mention is reported as a plain failure instead of
            // being left without a result.
            if (outcome is null)
            {
                SetResult(item, string.Format(
                    CultureInfo.CurrentCulture,
                    SharingStrings.Restore_Status_FailedFormat,
                    BackupMessages.Describe(BackupError.Failed)), isProblem: true);
                continue;
            }

            // The service's own message takes precedence; failing that, its error code is
            // described, and a missing code counts as a general failure.
            var detail = outcome.Message ?? BackupMessages.Describe(outcome.Error ?? BackupError.Failed);
            switch (outcome.Status)
            {
                case RestoreItemStatus.Restored:
                    SetResult(item, SharingStrings.Restore_Status_Restored, isProblem: false);
                    break;
                case RestoreItemStatus.RestoredAsCopy:
                    SetResult(item, SharingStrings.Restore_Status_RestoredAsCopy, isProblem: false);
                    break;
                case RestoreItemStatus.Skipped:
                    SetResult(item, SharingStrings.Restore_Status_Skipped, isProblem: false);
                    break;
                case RestoreItemStatus.Refused:
                    SetResult(item, string.Format(
                        CultureInfo.CurrentCulture,
                        SharingStrings.Restore_Status_RefusedFormat,
                        detail), isProblem: true);
                    break;
                // Any status not listed above, including future ones, is shown as a failure with
                // the detail.
                default:
                    SetResult(item, string.Format(
                        CultureInfo.CurrentCulture,
                        SharingStrings.Restore_Status_FailedFormat,
                        detail), isProblem: true);
                    break;
            }
        }
    }

    // Settings open a preview first; a ready preview is applied, and the result lists the
    // settings that changed.
    private async Task RestoreSettingsAsync(RestorePickerItem item, CancellationToken cancellationToken)
    {
        var preview = await _restore.PreviewSettingsAsync(item.Document, cancellationToken);
        switch (preview.Status)
        {
            case SettingsRestoreStatus.Ready:
                // A ready preview can still fail to apply; only a successful apply lists the
                // changed settings.
                if (_restore.ApplySettings(preview))
                {
                    SetResult(item, string.Format(
                        CultureInfo.CurrentCulture,
                        SharingStrings.Restore_Settings_AppliedFormat,
                        string.Join(", ", preview.Changes.Select(HumanizeSetting))), isProblem: false);
                    break;
                }

                SetResult(item, DescribeSettingsFailure(preview), isProblem: true);
                break;
            case SettingsRestoreStatus.Unchanged:
                SetResult(item, SharingStrings.Restore_Settings_Unchanged, isProblem: false);
                break;
            case SettingsRestoreStatus.Refused:
                SetResult(item, SharingStrings.Restore_Settings_Refused, isProblem: true);
                break;
            case SettingsRestoreStatus.SafeMode:
                SetResult(item, SharingStrings.Restore_SafeMode, isProblem: true);
                break;
            default:
                SetResult(item, DescribeSettingsFailure(preview), isProblem: true);
                break;
        }
    }

    /// <summary>
    /// Uses the preview's error code when it has one, otherwise a generic settings-failure line.
    /// </summary>
    private static string DescribeSettingsFailure(SettingsRestorePreview preview)
    {
        return preview.Error is { } error
            ? string.Format(
                CultureInfo.CurrentCulture,
                SharingStrings.Restore_Status_FailedFormat,
                BackupMessages.Describe(error))
            : SharingStrings.Restore_Settings_Failed;
    }
}

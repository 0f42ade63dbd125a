/*
 * Holds the unresolved LED assignments of one rule and lets the user remap each one to a
 * destination LED or drop it. Load replaces the list and remembers the target map and rule id.
 * LoadFromOwner first builds a result from the matching rule editor's authoring state. Remap and
 * Remove ask the shared workspace to change the rule and, when it succeeds, take the entry off the
 * list. Every change to Entries is followed by RaiseCollectionState so that the derived count
 * properties refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Resources.Strings;
using SR = SimOs.Resources.Strings.LedWorkspaceStrings;

namespace SimOs.ViewModels.Led;

public sealed partial class LedMapReviewViewModel : ObservableObject
{
    private readonly LedRulesWorkspaceViewModel _workspace;
    private string _ruleId;
    /// <summary>
    /// Set by the last Load for later use by Remap. Clear and the no-state path of LoadFromOwner
    /// leave it and RuleId as they were.
    /// </summary>
    private LedMap? _targetMap;
    private string _statusMessage;

    public ObservableCollection<LedMapReviewEntryViewModel> Entries { get; } = [];

    public LedMapReviewViewModel(LedRulesWorkspaceViewModel workspace)
    {
        _workspace = workspace
            ?? throw new ArgumentNullException(nameof(workspace));
    }

    public string RuleId
    {
        get => _ruleId;
        set => SetProperty(ref _ruleId, value);
    }

    /// <summary>
    /// Computed from Entries, so bindings see a new value only when RaiseCollectionState fires.
    /// </summary>
    public bool HasEntries => Entries.Count > 0;

    public string CountMessage => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        SR.MapReview_Count_Format,
        Entries.Count);

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public void Load(
        LedMapReconciliationResult result,
        LedMap targetMap,
        string ruleId)
    {
        ArgumentNullException.ThrowIfNull(result);
        RuleId = ruleId;
        _targetMap = targetMap;
        // Replaces the list rather than merging into it; each entry builds its own destination
        // choices from targetMap.
        Entries.Clear();
        foreach (var entry in result.UnresolvedEntries)
            Entries.Add(new LedMapReviewEntryViewModel(entry, targetMap));
        RaiseCollectionState();
        StatusMessage = null;
    }

    public void LoadFromOwner(
        LedMap targetMap,
        string ruleId)
    {
        // Takes the first editor whose rule id equals ruleId exactly. With no match, or no
        // authoring state, the list is emptied and the status message is left as it was.
        var owner = _workspace.RuleEditors.FirstOrDefault(
            editor => editor.RuleId == ruleId);
        var state = owner?.AuthoringState;
        if (state is null)
        {
            Entries.Clear();
            RaiseCollectionState();
            return;
        }

        var result = new LedMapReconciliationResult
        {
            State = state,
            Status = state.NeedsAssignmentReview
                ? LedMapReconciliationStatus.NeedsReview
                : LedMapReconciliationStatus.Reconciled
        };
        Load(result, targetMap, ruleId);
    }

    public void Clear()
    {
        Entries.Clear();
        RaiseCollectionState();
        StatusMessage = null;
    }

    public bool Remap(LedMapReviewEntryViewModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Returns false without setting a status message when painting is unavailable, no rule is
        // loaded, no map was loaded, or no destination was picked.
        if (!LedRulePaintingAvailability.IsAvailable
            || string.IsNullOrWhiteSpace(RuleId)
            || _targetMap is not { } targetMap
            || string.IsNullOrWhiteSpace(entry.TargetLedId))
        {
            return false;
        }

        try
        {
            if (!_workspace.RemapOwnerAssignment(
                RuleId,
                entry.EntryId,
                entry.TargetLedId,
                targetMap))
                return false;
            Entries.Remove(entry);
            RaiseCollectionState();
            StatusMessage = null;
            return true;
        }
        catch (ArgumentException)
        {
            // Argument exceptions, null-argument ones included, and the invalid-operation case
            // below keep the entry listed and show the invalid-destination message, so another
            // destination can be picked.
            StatusMessage = SR.MapReview_InvalidDestination_Message;
            return false;
        }
        catch (InvalidOperationException)
        {
            StatusMessage = SR.MapReview_InvalidDestination_Message;
            return false;
        }
        catch (KeyNotFoundException)
        {
            // A missing key drops the entry from the list and clears the message, but the method
            // still returns false.
            Entries.Remove(entry);
            RaiseCollectionState();
            StatusMessage = null;
            return false;
        }
    }

    public bool Remove(LedMapReviewEntryViewModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Short-circuits, so the workspace is asked only when painting is available and a rule id
        // is set. If the workspace refuses, the entry stays listed.
        if (!LedRulePaintingAvailability.IsAvailable
            || string.IsNullOrWhiteSpace(RuleId)
            || !_workspace.RemoveOwnerUnresolvedAssignment(RuleId, entry.EntryId))
            return false;
        Entries.Remove(entry);
        RaiseCollectionState();
        StatusMessage = null;
        return true;
    }

    /// <summary>
    /// The toolkit generates RemapEntryCommand from this method. A null parameter is ignored, and
    /// the bool result is discarded.
    /// </summary>
    [RelayCommand]
    private void RemapEntry(LedMapReviewEntryViewModel entry)
    {
        if (entry is not null)
            Remap(entry);
    }

    [RelayCommand]
    private void RemoveEntry(LedMapReviewEntryViewModel entry)
    {
        if (entry is not null)
            Remove(entry);
    }

    /// <summary>
    /// HasEntries and CountMessage have no backing fields, so they must be announced by hand after
    /// each change to Entries.
    /// </summary>
    private void RaiseCollectionState()
    {
        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(CountMessage));
    }
}

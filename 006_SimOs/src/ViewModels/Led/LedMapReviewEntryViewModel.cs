/*
 * Turns one unresolved LED assignment into display text and a list of destination LEDs the user
 * can pick. The constructor builds the localized source and reason strings once from the entry. It
 * also scans the target map for every LED that resolves and offers each as a choice. The chosen
 * destination is held in TargetLedId, which starts empty and raises change notification when set,
 * while the entry data stays read-only.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Resources.Strings;
using SR = SimOs.Resources.Strings.LedWorkspaceStrings;

namespace SimOs.ViewModels.Led;

public sealed class LedMapReviewEntryViewModel : ObservableObject
{
    /// <summary>
    /// Empty until the user picks a choice; while it is empty or whitespace, the review's Remap
    /// refuses this entry.
    /// </summary>
    private string _targetLedId = string.Empty;

    public LedMapReviewEntryViewModel(
        LedUnresolvedAssignment entry,
        LedMap targetMap)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        TargetChoices = BuildTargetChoices(targetMap);
        string cluster = entry.SourceClusterName ?? SR.MapReview_Unknown_Label;
        string group = entry.SourceGroupName ?? SR.MapReview_Unknown_Label;
        // Offsets are zero-based but shown one-based, so offset 0 reads as LED 1. A missing offset
        // falls back to the unknown label, as a missing cluster or group name does.
        string ordinal = entry.SourceGroupOffset is int offset
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, SR.MapReview_LedOrdinal_Format, offset + 1)
            : SR.MapReview_Unknown_Label;
        SourceContext = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            SR.MapReview_Source_Format,
            cluster,
            group,
            ordinal);
        ReasonText = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            SR.MapReview_Reason_Format,
            LocalizeReason(entry.Reason));
    }

    public LedUnresolvedAssignment Entry { get; }
    public ObservableCollection<LedMapReviewTargetChoice> TargetChoices { get; }
    public string EntryId => Entry.Id;
    public string SourceContext { get; }
    public string ReasonText { get; }

    public string TargetLedId
    {
        get => _targetLedId;
        set => SetProperty(ref _targetLedId, value);
    }

    private static ObservableCollection<LedMapReviewTargetChoice> BuildTargetChoices(
        LedMap map)
    {
        var choices = new ObservableCollection<LedMapReviewTargetChoice>();
        // Ordinal comparison, so ids that differ only in case count as separate LEDs.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (LedCluster cluster in map.Clusters)
        foreach (LedGroup group in cluster.Groups)
        for (int offset = 0; offset < group.LedIds.Length; offset++)
        {
            string ledId = group.LedIds[offset];
            // Null ids are skipped. An id already seen in any earlier cluster or group is kept
            // only at its first position, so each LED is offered once.
            if (ledId is null || !seenIds.Add(ledId))
                continue;
            var identity = LedMapIdentityResolver.Resolve(
                map,
                map.Id,
                ledId);
            // Ids that the resolver cannot resolve against this map's own id are left out of the
            // list.
            if (identity.Status != LedIdentityResolutionStatus.Resolved)
                continue;
            // The label uses the LED's one-based position within its group, so the third id of a
            // group shows as ordinal 3.
            string ordinal = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SR.MapReview_LedOrdinal_Format,
                offset + 1);
            choices.Add(new LedMapReviewTargetChoice(
                ledId,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    SR.MapReview_TargetChoice_Format,
                    group.Name,
                    ordinal)));
        }

        return choices;
    }

    private static string LocalizeReason(string reason)
    {
        // Matches the reason text exactly and case-sensitively. The two ambiguity reasons share
        // one message, and any text not listed gets the generic review message.
        switch (reason)
        {
            case "The original map context is unavailable for this identity.":
                return SR.MapReview_MissingContext_Reason;
            case "The destination identity is not present in the selected map.":
                return SR.MapReview_MissingDestination_Reason;
            case "The destination identity is ambiguous.":
            case "The destination hardware address is ambiguous.":
                return SR.MapReview_AmbiguousDestination_Reason;
            case "Multiple source entries resolve to the same destination identity.":
                return SR.MapReview_DuplicateDestination_Reason;
            default:
                return SR.MapReview_ReviewReason_Message;
        }
    }
}

/*
 * Keeps bounded undo and redo stacks of LED profile snapshots, each stored as a deep copy so later
 * edits to the live profile leave history unchanged. The caller pushes a snapshot before an edit.
 * Undo and Redo move the caller's current profile onto the opposite stack and return a fresh copy
 * of the stored profile with its editor context. A new push clears redo, and pushes trim undo to
 * the newest fifty entries.
 */
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Serialization;
using System.Collections.Generic;
using System.Text.Json;

namespace SimOs.Core.Led;

/// <summary>
/// Optional metadata captured with an edit and returned when that edit is restored.
/// </summary>
public sealed record ProfileUndoEditorContext(
    string OwnerRuleId,
    string PresentationId,
    string PhaseId,
    bool AllPhases);

[SimOs.ServiceRegistration(SimOs.Lifetime.Singleton)]
public sealed class ProfileUndoService
{
    private const int MaxDepth = 50;
    private sealed record ProfileUndoEntry(
        LedProfile Profile,
        ProfileUndoEditorContext? Context);
    private readonly LinkedList<ProfileUndoEntry> _undo =
        new();
    private readonly LinkedList<ProfileUndoEntry> _redo =
        new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void PushSnapshot(LedProfile profile, ProfileUndoEditorContext? context = null)
    {
        _undo.AddLast(new ProfileUndoEntry(
            CloneProfile(profile),
            context));
        // Trimming from the front drops the oldest snapshot, so the 51st push removes the first
        // one stored.
        while (_undo.Count > MaxDepth)
            _undo.RemoveFirst();

        // A new edit starts a fresh branch, so states that could have been redone no longer follow
        // it.
        _redo.Clear();
    }

    public bool Undo(LedProfile currentProfile, out LedProfile? restored)
        => Undo(currentProfile, currentContext: null, out restored, out _);

    public bool Undo(
        LedProfile currentProfile,
        ProfileUndoEditorContext? currentContext,
        out LedProfile? restored,
        out ProfileUndoEditorContext? restoredContext)
    {
        if (_undo.Count == 0)
        {
            restored = null;
            restoredContext = null;
            return false;
        }

        var entry = _undo.Last!.Value;
        // A copy is handed back, so the caller owns it outright.
        restored = CloneProfile(entry.Profile);
        restoredContext = entry.Context;
        _undo.RemoveLast();
        // Saving the state being left lets a matching Redo return to it.
        _redo.AddLast(new ProfileUndoEntry(
            CloneProfile(currentProfile),
            currentContext));
        return true;
    }

    public bool Redo(LedProfile currentProfile, out LedProfile? restored)
        => Redo(currentProfile, currentContext: null, out restored, out _);

    public bool Redo(
        LedProfile currentProfile,
        ProfileUndoEditorContext? currentContext,
        out LedProfile? restored,
        out ProfileUndoEditorContext? restoredContext)
    {
        if (_redo.Count == 0)
        {
            restored = null;
            restoredContext = null;
            return false;
        }

        var entry = _redo.Last!.Value;
        restored = CloneProfile(entry.Profile);
        restoredContext = entry.Context;
        _redo.RemoveLast();
        // Unlike PushSnapshot, this push neither clears redo nor trims undo.
        _undo.AddLast(new ProfileUndoEntry(
            CloneProfile(currentProfile),
            currentContext));
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>
    /// Serialising and reading back with the shared profile options builds an independent object
    /// graph. Anything those options leave out is not carried into the copy.
    /// </summary>
    private static LedProfile CloneProfile(LedProfile profile)
    {
        var json = JsonSerializer.Serialize(profile, LedProfileSerializerOptions.Default);
        return JsonSerializer.Deserialize<LedProfile>(json, LedProfileSerializerOptions.Default)!;
    }
}

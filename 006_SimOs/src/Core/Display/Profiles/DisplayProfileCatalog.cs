/*
 * Keeps a DeviceSettings object's list of named display profiles in step with its device-level
 * display fields. It seeds a default profile, creates, renames, deletes, activates and saves
 * profiles, and mirrors dashboard and idle-screen choices onto them. Create, Activate and
 * SaveActive copy a snapshot onto the device fields through WriteTo, so afterwards those fields
 * show the active profile. EnsureDefault has to run first, because the other mutators throw while
 * the list is null. DisplaySettingsDraft holds one editable snapshot with bounded undo and redo,
 * and merges consecutive edits under the same key into one undo step.
 */
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Display.Profiles;

/// <summary>
/// Mutations over <see cref="DeviceSettings"/> owned by the named-profile feature.
/// Each operation is pure aside from the supplied settings object; callers persist
/// and lock around the whole snapshot and mutation sequence.
/// </summary>
public static class DisplayProfileCatalog
{
    /// <summary>
    /// If the list is empty, seeds one default profile from the current device fields. It then
    /// picks the active profile: the one matching ActiveDisplayProfileId, else the first marked
    /// default, else the first entry, and stores that id back. For example, with a stale id and
    /// profiles [A, B(default)], B becomes active. Device fields are not rewritten here.
    /// </summary>
    public static DisplayProfile EnsureDefault(
        DeviceSettings settings,
        string wheelName,
        string defaultNameFormat = "Default ({0})")
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.DisplayProfiles ??= new List<DisplayProfile>();
        if (settings.DisplayProfiles.Count == 0)
        {
            settings.DisplayProfiles.Add(new DisplayProfile(
                Guid.CreateVersion7(),
                string.Format(System.Globalization.CultureInfo.CurrentCulture, defaultNameFormat, wheelName),
                true,
                DisplaySettingsSnapshot.FromSettings(settings)));
        }

        var active = settings.DisplayProfiles.FirstOrDefault(p => p.Id == settings.ActiveDisplayProfileId)
            ?? settings.DisplayProfiles.FirstOrDefault(p => p.IsDefault)
            ?? settings.DisplayProfiles[0];
        settings.ActiveDisplayProfileId = active.Id;
        return active;
    }

    /// <summary>
    /// Checks the name against every profile (exceptId is null), adds a non-default profile under
    /// the trimmed name, makes it active and writes its snapshot onto the device fields.
    /// </summary>
    public static DisplayProfile Create(DeviceSettings settings, string name, DisplaySettingsSnapshot snapshot)
    {
        RequireValid(settings, name, null);
        var profile = new DisplayProfile(Guid.CreateVersion7(), name.Trim(), false, snapshot);
        Profiles(settings).Add(profile);
        settings.ActiveDisplayProfileId = profile.Id;
        snapshot.WriteTo(settings);
        return profile;
    }

    /// <summary>
    /// The default profile is refused before the name check. Passing id as exceptId lets a profile
    /// keep its own name or change only its case, for example "Race" to "race".
    /// </summary>
    public static void Rename(DeviceSettings settings, Guid id, string name)
    {
        var profile = RequireEditable(settings, id);
        RequireValid(settings, name, id);
        Replace(settings, profile with { Name = name.Trim() });
    }

    /// <summary>
    /// Returns the profile that is active after removal. If the removed profile was active, the
    /// first default profile, or else the first remaining one, is activated and its snapshot
    /// applied.
    /// </summary>
    public static DisplayProfile Delete(DeviceSettings settings, Guid id)
    {
        var profile = RequireEditable(settings, id);
        Profiles(settings).Remove(profile);
        if (settings.ActiveDisplayProfileId == id)
        {
            var fallback = Profiles(settings).FirstOrDefault(p => p.IsDefault) ?? Profiles(settings)[0];
            Activate(settings, fallback.Id);
            return fallback;
        }

        return Profiles(settings).First(p => p.Id == settings.ActiveDisplayProfileId);
    }

    public static void Activate(DeviceSettings settings, Guid id)
    {
        // Find throws for an unknown id before anything is changed.
        var profile = Find(settings, id);
        settings.ActiveDisplayProfileId = id;
        profile.Settings.WriteTo(settings);
    }

    /// <summary>
    /// Replaces the active profile's stored snapshot and then applies the same snapshot to the
    /// device fields, so the profile and the device agree.
    /// </summary>
    public static void SaveActive(DeviceSettings settings, DisplaySettingsSnapshot snapshot)
    {
        var active = Find(settings, settings.ActiveDisplayProfileId ?? Guid.Empty);
        Replace(settings, active with { Settings = snapshot });
        snapshot.WriteTo(settings);
    }

    /// <summary>
    /// Sets the active dashboard layout on device settings and mirrors it onto
    /// the active profile. Per-profile DashboardLayoutId and
    /// SelectedDashboardLayoutId must stay equal; a missed mirror would resurrect
    /// the mismatch on the next profile switch (snapshot application).
    /// </summary>
    public static void SetActiveDashboardLayout(DeviceSettings settings, string? layoutKey)
    {
        ArgumentNullException.ThrowIfNull(settings);
        string? layoutId = null;
        string? colorwayId = null;
        // A null key clears both the layout and the colorway.
        if (layoutKey is not null)
        {
            (layoutId, colorwayId) = SimOs.Core.Dashboard.Models.DashboardColorways.SplitKey(layoutKey);
        }

        settings.SelectedDashboardLayoutId = layoutId;
        settings.SelectedDashboardColorwayId = colorwayId;
        // With no profile list or no matching active profile, only the device fields change.
        var profile = settings.DisplayProfiles?.FirstOrDefault(p => p.Id == settings.ActiveDisplayProfileId);
        if (profile is not null)
        {
            Replace(settings, profile with
            {
                Settings = profile.Settings with { DashboardLayoutId = layoutId, DashboardColorwayId = colorwayId },
            });
        }
    }

    /// <summary>
    /// The active display target's dashboard selection as a composite layout/
    /// colorway key, or null when no dashboard layout is selected.
    /// </summary>
    public static string? ActiveDashboardLayoutKey(DeviceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.SelectedDashboardLayoutId is null
            ? null
            : SimOs.Core.Dashboard.Models.DashboardColorways.ComposeKey(
                settings.SelectedDashboardLayoutId, settings.SelectedDashboardColorwayId);
    }

    /// <summary>
    /// True if the device-level selection or any profile snapshot points at this custom idle
    /// screen.
    /// </summary>
    public static bool NamesIdleScreen(DeviceSettings settings, Guid screenId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // IdleScreen is nullable here; null is read as the enum's default value.
        if (settings.IdleScreen.GetValueOrDefault() == IdleScreenChoice.Custom
            && settings.CustomIdleScreenId == screenId)
        {
            return true;
        }

        // The comparison with true turns a null profile list into false.
        return settings.DisplayProfiles?.Any(p => NamesIdleScreen(p.Settings, screenId)) == true;
    }

    /// <summary>
    /// The device-level selection and each profile that points at the removed screen fall back to
    /// the built-in idle screen.
    /// </summary>
    public static void ReplaceRemovedIdleScreen(DeviceSettings settings, Guid removedScreenId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.IdleScreen.GetValueOrDefault() == IdleScreenChoice.Custom
            && settings.CustomIdleScreenId == removedScreenId)
        {
            IdleScreenSelection.BuiltIn.WriteTo(settings);
        }

        var profiles = settings.DisplayProfiles?
            .Where(p => NamesIdleScreen(p.Settings, removedScreenId))
            .ToList() ?? [];
        foreach (var profile in profiles)
        {
            Replace(settings, profile with
            {
                Settings = profile.Settings.WithIdle(IdleScreenSelection.BuiltIn),
            });
        }
    }

    /// <summary>
    /// Trims the name and returns Empty for null or whitespace. It returns Duplicate when another
    /// profile's name matches ignoring case. For example, with "Night" present, "  night " is
    /// Duplicate unless exceptId is that profile's id.
    /// </summary>
    public static DisplayProfileNameError Validate(DeviceSettings settings, string? name, Guid? exceptId)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return DisplayProfileNameError.Empty;
        }

        var duplicate = Profiles(settings).Any(p => p.Id != exceptId
            && string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        return duplicate ? DisplayProfileNameError.Duplicate : DisplayProfileNameError.None;
    }

    /// <summary>
    /// Appends numbers starting at 2 and never returns baseName itself. For example, with "Night 2"
    /// taken, "Night" gives "Night 3".
    /// </summary>
    public static string NextName(DeviceSettings settings, string baseName)
    {
        for (var number = 2; ; number++)
        {
            var candidate = $"{baseName} {number}";
            if (Validate(settings, candidate, null) == DisplayProfileNameError.None)
            {
                return candidate;
            }
        }
    }

    private static bool NamesIdleScreen(DisplaySettingsSnapshot snapshot, Guid screenId) =>
        snapshot.IdleScreen == IdleScreenChoice.Custom && snapshot.CustomIdleScreenId == screenId;

    private static List<DisplayProfile> Profiles(DeviceSettings settings) =>
        settings.DisplayProfiles ?? throw new InvalidOperationException("Display profiles are not seeded.");

    private static DisplayProfile Find(DeviceSettings settings, Guid id) =>
        Profiles(settings).FirstOrDefault(p => p.Id == id)
        ?? throw new InvalidOperationException($"No display profile {id}.");

    /// <summary>
    /// Default profiles are shielded from Rename and Delete.
    /// </summary>
    private static DisplayProfile RequireEditable(DeviceSettings settings, Guid id)
    {
        var profile = Find(settings, id);
        return profile.IsDefault
            ? throw new InvalidOperationException("The default display profile cannot be renamed or deleted.")
            : profile;
    }

    private static void RequireValid(DeviceSettings settings, string name, Guid? exceptId)
    {
        var error = Validate(settings, name, exceptId);
        if (error != DisplayProfileNameError.None)
        {
            throw new InvalidOperationException($"Invalid display profile name: {error}.");
        }
    }

    /// <summary>
    /// Swaps the record in place by id, which keeps list order. The id must already be in the list.
    /// </summary>
    private static void Replace(DeviceSettings settings, DisplayProfile profile)
    {
        var profiles = Profiles(settings);
        profiles[profiles.FindIndex(p => p.Id == profile.Id)] = profile;
    }
}

/// <summary>
/// Bounded, per display target tri-state draft for the display settings pages.
/// Coalesces a run of edits under one key into a single undo step so a slider
/// drag is one entry, not one per notch; any other key commits immediately.
/// </summary>
public sealed class DisplaySettingsDraft
{
    /// <summary>
    /// Once more than this many undo entries exist, Push drops the oldest.
    /// </summary>
    public const int MaxDepth = 50;

    /// <summary>
    /// A linked list rather than a stack, so Push can discard the oldest entry from the front.
    /// </summary>
    private readonly LinkedList<DisplaySettingsSnapshot> _undo = new();
    private readonly Stack<DisplaySettingsSnapshot> _redo = new();
    /// <summary>
    /// Key of the edit run in progress. Null means the next Edit starts a new undo step.
    /// </summary>
    private string? _lastKey;

    public DisplaySettingsDraft(DisplaySettingsSnapshot saved)
    {
        Saved = saved;
        Current = saved;
    }

    public DisplaySettingsSnapshot Saved { get; private set; }
    public DisplaySettingsSnapshot Current { get; private set; }
    public bool IsDirty => Current != Saved;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public event EventHandler? Changed;

    /// <summary>
    /// Only the first edit of a run under one key records an undo entry. For example, "Brightness"
    /// edits 100→120→140 push only 100, so Undo returns to 100; a following "Fps" edit then pushes
    /// 140. Edits that equal Current are ignored and do not break the run.
    /// </summary>
    public void Edit(string key, DisplaySettingsSnapshot next)
    {
        if (next == Current)
        {
            return;
        }

        if (key != _lastKey)
        {
            Push(Current);
            _lastKey = key;
        }

        _redo.Clear();
        Current = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lets the next edit under the same key start its own undo step.
    /// </summary>
    public void EndCoalescing() => _lastKey = null;

    /// <summary>
    /// With nothing to undo, returns Current unchanged. Otherwise the present state goes onto the
    /// redo stack.
    /// </summary>
    public DisplaySettingsSnapshot Undo()
    {
        var node = _undo.Last;
        if (node is null)
        {
            return Current;
        }

        _undo.RemoveLast();
        _redo.Push(Current);
        return Move(node.Value);
    }

    public DisplaySettingsSnapshot Redo()
    {
        if (_redo.Count == 0)
        {
            return Current;
        }

        // Pushing Current can trim the oldest undo entry once the limit is reached.
        Push(Current);
        return Move(_redo.Pop());
    }

    /// <summary>
    /// Reverting can itself be undone, since Current is pushed before returning to Saved. It also
    /// clears redo.
    /// </summary>
    public DisplaySettingsSnapshot Revert()
    {
        if (!IsDirty)
        {
            return Current;
        }

        Push(Current);
        _redo.Clear();
        return Move(Saved);
    }

    /// <summary>
    /// History is kept. IsDirty now compares against the new saved state, and coalescing ends so
    /// the next edit becomes its own step.
    /// </summary>
    public void MarkSaved(DisplaySettingsSnapshot saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        Saved = saved;
        _lastKey = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Reset(DisplaySettingsSnapshot snapshot)
    {
        _undo.Clear();
        _redo.Clear();
        _lastKey = null;
        Saved = snapshot;
        Current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies a transform to every remembered draft state and notifies once.
    /// </summary>
    public void Rebase(Func<DisplaySettingsSnapshot, DisplaySettingsSnapshot> change)
    {
        // Transforms Saved, Current and every undo and redo entry.
        ArgumentNullException.ThrowIfNull(change);
        Saved = change(Saved);
        Current = change(Current);
        for (var node = _undo.First; node is not null; node = node.Next)
        {
            node.Value = change(node.Value);
        }

        // Stack.ToArray lists the top first, so pushing from the array's end restores the original
        // order.
        var redo = _redo.ToArray();
        _redo.Clear();
        for (var index = redo.Length - 1; index >= 0; index--)
        {
            _redo.Push(change(redo[index]));
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Push(DisplaySettingsSnapshot snapshot)
    {
        _undo.AddLast(snapshot);
        if (_undo.Count > MaxDepth)
        {
            _undo.RemoveFirst();
        }
    }

    /// <summary>
    /// Every history move ends coalescing and raises Changed once.
    /// </summary>
    private DisplaySettingsSnapshot Move(DisplaySettingsSnapshot snapshot)
    {
        _lastKey = null;
        Current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
        return Current;
    }
}

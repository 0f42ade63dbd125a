/*
 * Keeps one cached, immutable lighting snapshot per device, built from the UltraLink section of
 * the persisted device settings, plus an owner-tagged editor preview per device. Loads, the
 * persistence update event and both write methods feed Publish, which keeps a snapshot only when
 * its revision pair moves forward and then raises Changed through a queue. Writes run one at a
 * time inside the persistence update callback, and appearance saves merge only the slots the draft
 * changed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Led.Encoders;

/// <summary>
/// Authoritative immutable UltraLink preferences shared by the editor and device runtime.
/// </summary>
public sealed record UltraLinkLightingSnapshot(
    Guid DeviceId,
    bool Enabled,
    long EnabledRevision,
    long AppearanceRevision,
    ImmutableArray<UltraLinkModeAppearance> Appearances
)
{
    /// <summary>
    /// When no stored appearance matches both indices, a fresh entry is built from
    /// UltraLinkLightingDefaults; that fallback is not added to Appearances.
    /// </summary>
    public UltraLinkModeAppearance GetAppearance(int encoderIndex, int modePosition) =>
        Appearances.FirstOrDefault(appearance =>
            appearance.EncoderIndex == encoderIndex && appearance.ModePosition == modePosition)
        ?? new UltraLinkModeAppearance
        {
            EncoderIndex = encoderIndex,
            ModePosition = modePosition,
            Active = UltraLinkLightingDefaults.Active,
            Inactive = UltraLinkLightingDefaults.Inactive,
        };
}

/// <summary>
/// Single settings-backed source of truth for UltraLink appearances.
/// Every write is serialized and committed through the existing device-settings document.
/// </summary>
[SimOs.ServiceRegistration(SimOs.Lifetime.Singleton)]
public sealed class UltraLinkLightingPreferenceService : IDisposable
{
    private readonly IDevicePersistence _persistence;
    /// <summary>
    /// Admits one writer at a time, so the two write methods never run their persistence updates at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Holds the settings object being mutated in this async flow, so OnDeviceSettingsUpdated can
    /// skip the echo of this service's own write, which the write method publishes itself.
    /// </summary>
    private readonly AsyncLocal<DeviceSettings?> _localSettings = new();
    /// <summary>
    /// Guards _snapshots, _pendingNotifications, _previews and _notifying; every event is invoked
    /// after leaving it.
    /// </summary>
    private readonly Lock _snapshotLock = new();
    private readonly Dictionary<Guid, UltraLinkLightingSnapshot> _snapshots = new();
    private readonly Queue<UltraLinkLightingSnapshot> _pendingNotifications = new();
    /// <summary>
    /// Holds one preview per device, tagged with the object that set it so only that owner can
    /// clear it.
    /// </summary>
    private readonly Dictionary<Guid, (object Owner, UltraLinkLightingPreview Preview)> _previews = [];
    /// <summary>
    /// True while a call is draining _pendingNotifications; other Publish calls then only enqueue.
    /// </summary>
    private bool _notifying;

    public UltraLinkLightingPreferenceService(IDevicePersistence persistence)
    {
        _persistence = persistence;
        _persistence.DeviceSettingsUpdated += OnDeviceSettingsUpdated;
    }

    public event Action<UltraLinkLightingSnapshot>? Changed;
    public event Action<Guid>? PreviewChanged;

    public UltraLinkLightingPreview? GetPreview(Guid deviceId)
    {
        using var _ = _snapshotLock.EnterScope();
        return _previews.TryGetValue(deviceId, out var preview) ? preview.Preview : null;
    }

    public void SetPreview(object owner, UltraLinkLightingPreview preview)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(preview);
        var deviceId = preview.Lighting.DeviceId;
        using (_snapshotLock.EnterScope())
        {
            // A later SetPreview for the same device replaces both the preview and its owner.
            _previews[deviceId] = (owner, preview);
        }
        PreviewChanged?.Invoke(deviceId);
    }

    public void ClearPreview(object owner, Guid deviceId)
    {
        using (_snapshotLock.EnterScope())
        {
            // Owners are compared by reference, so a caller whose preview was replaced cannot
            // remove the newer one, and no event fires.
            if (!_previews.TryGetValue(deviceId, out var preview) || preview.Owner != owner)
            {
                return;
            }
            _previews.Remove(deviceId);
        }
        PreviewChanged?.Invoke(deviceId);
    }

    public UltraLinkLightingSnapshot GetCachedOrDefault(Guid deviceId)
    {
        using var _ = _snapshotLock.EnterScope();
        return _snapshots.GetValueOrDefault(deviceId) ?? DefaultSnapshot(deviceId);
    }

    public async Task<UltraLinkLightingSnapshot> LoadAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        var settings = await _persistence
            .LoadDeviceSettingsAsync(deviceId, cancellationToken)
            .ConfigureAwait(false);
        // Missing settings become the default snapshot; Publish returns the cached snapshot
        // instead when the loaded revisions are not newer.
        return Publish(ToSnapshot(
            deviceId,
            settings?.UltraLinkLighting));
    }

    public UltraLinkLightingSnapshot ObserveLoadedSettings(DeviceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Publish(ToSnapshot(settings.DeviceId, settings.UltraLinkLighting));
    }

    public async Task<UltraLinkLightingSnapshot> SetEnabledAsync(
        Guid deviceId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        DeviceSettings persisted;
        try
        {
            persisted = await _persistence.UpdateDeviceSettingsAsync(deviceId, settings =>
            {
                _localSettings.Value = settings;
                var lighting = settings.UltraLinkLighting
                    ?? new UltraLinkLightingSettings();
                // Only a real change bumps EnabledRevision; with the same value both revisions
                // stay equal, so Publish returns the cached snapshot and raises no event.
                if (lighting.Enabled != enabled)
                {
                    lighting.Enabled = enabled;
                    lighting.EnabledRevision++;
                }
                settings.UltraLinkLighting = lighting;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _localSettings.Value = null;
            _mutationGate.Release();
        }

        return Publish(ToSnapshot(
            deviceId,
            persisted.UltraLinkLighting));
    }

    public async Task<UltraLinkLightingSnapshot> SaveAppearancesAsync(
        Guid deviceId,
        UltraLinkLightingSnapshot baseline,
        IReadOnlyList<UltraLinkModeAppearance> draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(draft);
        if (baseline.DeviceId != deviceId)
        {
            throw new ArgumentException(
                "The appearance baseline belongs to another device.",
                nameof(baseline));
        }

        // Index rejects negative or duplicate slots in the baseline or draft before the gate is
        // taken.
        var originalSlots = Index(baseline.Appearances);
        var editedSlots = Index(draft);
        var changedKeys = new HashSet<(int, int)>(originalSlots.Keys);
        changedKeys.UnionWith(editedSlots.Keys);
        // Keeps only the slots added, removed or edited between baseline and draft, e.g. baseline
        // {(0,1) red} and draft {(0,1) blue, (2,0) green} give {(0,1),(2,0)}.
        changedKeys.RemoveWhere(key => EntriesEqual(
            originalSlots.GetValueOrDefault(key),
            editedSlots.GetValueOrDefault(key)));
        if (changedKeys.Count == 0)
        {
            // A draft identical to its baseline writes nothing and just reloads the current state.
            return await LoadAsync(deviceId, cancellationToken).ConfigureAwait(false);
        }

        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        DeviceSettings persisted;
        try
        {
            persisted = await _persistence.UpdateDeviceSettingsAsync(deviceId, settings =>
            {
                _localSettings.Value = settings;
                var lighting = settings.UltraLinkLighting
                    ?? new UltraLinkLightingSettings();
                var persisted = Index(lighting.Appearances ?? []);
                // Each changed slot must still hold what the baseline held, otherwise another
                // writer edited it and the callback throws before changing anything; in the
                // example, (0,1) must still be red and (2,0) absent.
                foreach (var key in changedKeys)
                {
                    if (!EntriesEqual(
                        persisted.GetValueOrDefault(key),
                        originalSlots.GetValueOrDefault(key)))
                    {
                        throw new UltraLinkAppearanceConflictException(key.Item1, key.Item2);
                    }
                }

                // Slots the draft did not touch keep their stored values, so edits to other slots
                // survive the merge.
                foreach (var key in changedKeys)
                {
                    var slot = (EncoderIndex: key.Item1, ModePosition: key.Item2);
                    if (editedSlots.TryGetValue(key, out var appearance))
                    {
                        persisted[slot] = Clone(appearance);
                    }
                    else
                    {
                        persisted.Remove(slot);
                    }
                }

                // Entries are stored in encoder, then mode order, and AppearanceRevision rises
                // once per save however many slots changed.
                lighting.Appearances = persisted.Values
                    .OrderBy(appearance => appearance.EncoderIndex)
                    .ThenBy(appearance => appearance.ModePosition)
                    .ToList();
                lighting.AppearanceRevision++;
                settings.UltraLinkLighting = lighting;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _localSettings.Value = null;
            _mutationGate.Release();
        }

        return Publish(ToSnapshot(
            deviceId,
            persisted.UltraLinkLighting));
    }

    public void Dispose()
    {
        _persistence.DeviceSettingsUpdated -= OnDeviceSettingsUpdated;
        _mutationGate.Dispose();
    }

    /// <summary>
    /// Enabled, with both revisions 0 and no appearances, so stored settings with any positive
    /// revision replace it in the cache.
    /// </summary>
    private static UltraLinkLightingSnapshot DefaultSnapshot(Guid deviceId) => new(
        deviceId,
        Enabled: true,
        EnabledRevision: 0,
        AppearanceRevision: 0,
        ImmutableArray<UltraLinkModeAppearance>.Empty);

    private static UltraLinkLightingSnapshot ToSnapshot(
        Guid deviceId,
        UltraLinkLightingSettings? settings)
    {
        if (settings is null)
        {
            return DefaultSnapshot(deviceId);
        }

        // Null Appearances read as empty, and entries are cloned so the snapshot does not hold the
        // settings document's entry objects.
        var appearances = (settings.Appearances ?? [])
            .Select(Clone)
            .ToArray()
            .ToImmutableArray();
        return new UltraLinkLightingSnapshot(
            deviceId,
            settings.Enabled,
            settings.EnabledRevision,
            settings.AppearanceRevision,
            appearances);
    }

    /// <summary>
    /// Null segments stay null; others are replaced by their CopyPayload results.
    /// </summary>
    private static UltraLinkModeAppearance Clone(UltraLinkModeAppearance appearance) => appearance with
    {
        Active = appearance.Active?.CopyPayload(),
        Inactive = appearance.Inactive?.CopyPayload(),
    };

    private static Dictionary<(int EncoderIndex, int ModePosition), UltraLinkModeAppearance> Index(
        IEnumerable<UltraLinkModeAppearance> appearances)
    {
        var result = new Dictionary<(int, int), UltraLinkModeAppearance>();
        foreach (var appearance in appearances)
        {
            if (appearance.EncoderIndex < 0 || appearance.ModePosition < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(appearances),
                    "Physical slots cannot be negative.");
            }
            // TryAdd fails on the second entry for a slot, so a duplicate raises an error instead
            // of one entry being kept silently.
            if (!result.TryAdd(
                (appearance.EncoderIndex, appearance.ModePosition),
                Clone(appearance)))
            {
                throw new ArgumentException(
                    "An UltraLink appearance slot occurs more than once.",
                    nameof(appearances));
            }
        }
        return result;
    }

    private static bool EntriesEqual(
        UltraLinkModeAppearance? first,
        UltraLinkModeAppearance? second)
    {
        // Two missing entries count as equal, and a missing entry against a present one is a
        // change; slot indices are not compared because callers pair entries by key.
        return first is null
            ? second is null
            : second is not null &&
                SegmentsEqual(first.Active, second.Active) &&
                SegmentsEqual(first.Inactive, second.Inactive);
    }

    private static bool SegmentsEqual(
        UltraLinkSegmentAppearance? first,
        UltraLinkSegmentAppearance? second)
    {
        if (first is null || second is null)
        {
            return first is null && second is null;
        }
        if (first.Transparent != second.Transparent)
        {
            return false;
        }
        // Effects are compared as parsed JSON trees, so whitespace in the raw text is not a
        // change, while a null effect against a present one is.
        return first.Effect is { } firstEffect &&
            second.Effect is { } secondEffect
            ? JsonNode.DeepEquals(
                JsonNode.Parse(firstEffect.GetRawText()),
                JsonNode.Parse(secondEffect.GetRawText()))
            : first.Effect is null && second.Effect is null;
    }

    private void OnDeviceSettingsUpdated(DeviceSettings settings)
    {
        // Settings changed elsewhere are published here, but this service's own write is skipped.
        if (!ReferenceEquals(settings, _localSettings.Value))
        {
            Publish(ToSnapshot(settings.DeviceId, settings.UltraLinkLighting));
        }
    }

    private UltraLinkLightingSnapshot Publish(UltraLinkLightingSnapshot candidate)
    {
        var startNotification = false;
        using (_snapshotLock.EnterScope())
        {
            if (_snapshots.TryGetValue(candidate.DeviceId, out var current))
            {
                // Revisions only move forward: the candidate is dropped if either revision is
                // lower or both are equal, e.g. cached (2,5) accepts (3,5) but drops (3,4) and
                // (2,5).
                if (candidate.EnabledRevision < current.EnabledRevision ||
                    candidate.AppearanceRevision < current.AppearanceRevision ||
                    (candidate.EnabledRevision == current.EnabledRevision &&
                     candidate.AppearanceRevision == current.AppearanceRevision))
                {
                    return current;
                }
            }

            _snapshots[candidate.DeviceId] = candidate;
            _pendingNotifications.Enqueue(candidate);
            // A Publish from a Changed handler or another thread during dispatch only enqueues,
            // and the running loop delivers it in order.
            if (!_notifying)
            {
                _notifying = true;
                startNotification = true;
            }
        }

        if (startNotification)
        {
            DispatchNotifications();
        }
        return candidate;
    }

    private void DispatchNotifications()
    {
        Exception? firstError = null;
        while (true)
        {
            UltraLinkLightingSnapshot snapshot;
            using (_snapshotLock.EnterScope())
            {
                if (_pendingNotifications.Count == 0)
                {
                    _notifying = false;
                    break;
                }
                snapshot = _pendingNotifications.Dequeue();
            }

            // A failing handler does not stop later deliveries; the first error is rethrown with
            // its stack trace once the queue is empty, after the snapshot is already cached.
            try
            {
                Changed?.Invoke(snapshot);
            }
            catch (Exception ex)
            {
                firstError ??= ex;
            }
        }

        if (firstError is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();
        }
    }
}

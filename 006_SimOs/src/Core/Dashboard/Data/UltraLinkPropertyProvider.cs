/*
 * Publishes UltraLink encoder-mode and configuration-mode state into a PropertyBag on each update.
 * SetDevice takes the state source from an adapter that implements IUltraLinkStateSource,
 * snapshots mode names and value links from the settings, and resets the tracker. SetModeNames and
 * SetModeValueLinks replace those lists later. Update always publishes config mode first. It then
 * takes a fresh mode change from the tracker or re-derives the remembered encoder's mode. Finally
 * it publishes the mode and its linked value, or clears every mode slot when no mode is known.
 */
using SimOs.Models.Enums;
using SimOs.Shared.Devices;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Dashboard.Data;

public sealed class UltraLinkPropertyProvider : IPropertyProvider
{
    /// <summary>
    /// Kept because a mode's linked property path is looked up by name on every update.
    /// </summary>
    private readonly PropertyRegistry _registry;
    private readonly int _encoderSlot;
    private readonly int _modeIndexSlot;
    private readonly int _modeCountSlot;
    private readonly int _modeNameSlot;
    private readonly int _modeValueSlot;
    private readonly int _hasModeValueSlot;
    private readonly int _configModeSlot;
    private readonly int _configEditPendingSlot;
    private readonly int _stagedClutchModeSlot;
    private readonly int _stagedBitePointSlot;
    private readonly int _modeValueSourceSlot;
    private IUltraLinkStateSource? _source;
    private IReadOnlyList<IReadOnlyList<string>>? _modeNames;
    private IReadOnlyList<IReadOnlyList<string>>? _modeValueLinks;
    /// <summary>
    /// Meaningful only while _hasState is true; it holds the last mode the tracker reported,
    /// refreshed from the device each update.
    /// </summary>
    private UltraLinkModeState _state;
    private bool _hasState;
    private readonly UltraLinkModeTracker _tracker = new();

    private UltraLinkPropertyProvider(PropertyRegistry registry)
    {
        _registry = registry;
        _encoderSlot = registry.GetSlot("UltraLink.Encoder");
        _modeIndexSlot = registry.GetSlot("UltraLink.ModeIndex");
        _modeCountSlot = registry.GetSlot("UltraLink.ModeCount");
        _modeNameSlot = registry.GetSlot("UltraLink.ModeName");
        _modeValueSlot = registry.GetSlot("UltraLink.ModeValue");
        _hasModeValueSlot = registry.GetSlot("UltraLink.HasModeValue");
        _configModeSlot = registry.GetSlot("UltraLink.ConfigMode");
        _configEditPendingSlot = registry.GetSlot("UltraLink.ConfigEditPending");
        _stagedClutchModeSlot = registry.GetSlot("UltraLink.StagedClutchMode");
        _stagedBitePointSlot = registry.GetSlot("UltraLink.StagedBitePoint");
        _modeValueSourceSlot = registry.GetSlot("UltraLink.ModeValueSource");
    }

    public void SetDevice(IUsbDeviceAdapter? adapter, DeviceSettings? settings = null)
    {
        // Any other adapter leaves the source null, so every update sees a null status and
        // inactive config mode.
        _source = adapter as IUltraLinkStateSource;
        // ToArray copies the outer lists, so later changes to the settings' outer lists do not
        // reach this provider.
        _modeNames = settings == null
            ? null
            : settings.UltraLinkModeNames.Select(names => (IReadOnlyList<string>)names).ToArray();
        _modeValueLinks = settings == null
            ? null
            : settings.UltraLinkModeValueLinks.Select(links => (IReadOnlyList<string>)links).ToArray();
        // Forgets the previous device's mode so its encoder is not published for the new device.
        _tracker.Reset();
        _hasState = false;
    }

    /// <summary>
    /// Does not reset the mode; the next update re-resolves the remembered mode's name from this
    /// list.
    /// </summary>
    public void SetModeNames(IReadOnlyList<IReadOnlyList<string>>? modeNames)
    {
        _modeNames = modeNames;
    }

    public void SetModeValueLinks(IReadOnlyList<IReadOnlyList<string>>? modeValueLinks)
    {
        _modeValueLinks = modeValueLinks;
    }

    public void Update(PropertyBag bag)
    {
        var status = _source?.UltralinkStatus;
        // Published before the mode logic so config mode stays current even when the method
        // returns early with no mode.
        PublishConfigMode(bag, status?.ConfigMode ?? UltralinkConfigModeStatus.Inactive);
        // A change from the tracker wins; otherwise the remembered encoder is re-read so index,
        // count and name follow the device.
        if (_tracker.TryTakeChange(status, _modeNames, out var state))
        {
            _state = state;
            _hasState = true;
        }
        else if (_hasState)
        {
            // Re-derive the remembered mode from its encoder: an absent encoder or an undecodable index leaves no mode.
            var encoders = status?.Encoders;
            // Example: a remembered encoder 2 with only encoders 0 and 1 reported drops the state.
            if (encoders == null
                || _state.EncoderIndex >= encoders.Count
                || !UltraLinkModeTracker.TryGetModeIndex(encoders[_state.EncoderIndex], out var modeIndex))
            {
                _hasState = false;
            }
            else
            {
                var encoder = encoders[_state.EncoderIndex];
                // Only index, count and name are refreshed; EncoderIndex stays the remembered one.
                _state = _state with
                {
                    ModeIndex = modeIndex,
                    ModeCount = encoder.ModeCount,
                    ModeName = UltraLinkModeTracker.ResolveModeName(_modeNames, _state.EncoderIndex, modeIndex)
                };
            }
        }

        if (!_hasState)
        {
            ClearMode(bag);
            return;
        }

        if (_encoderSlot >= 0)
        {
            bag.SetNumeric(_encoderSlot, _state.EncoderIndex);
        }

        if (_modeIndexSlot >= 0)
        {
            bag.SetNumeric(_modeIndexSlot, _state.ModeIndex);
        }

        if (_modeCountSlot >= 0)
        {
            bag.SetNumeric(_modeCountSlot, _state.ModeCount);
        }

        if (_modeNameSlot >= 0)
        {
            bag.SetString(_modeNameSlot, _state.ModeName);
        }

        PublishModeValue(bag);
    }

    public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions()
        => DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.UltraLink);

    public static UltraLinkPropertyProvider Create(PropertyRegistry registry)
    {
        return new UltraLinkPropertyProvider(registry);
    }

    // Resolves the selected mode's linked value and publishes it. Recomputed every
    // update so repointing a mode, or the resolved value moving, is immediate.
    private void PublishModeValue(PropertyBag bag)
    {
        var choice = UltraLinkModeValueLink.ChoiceAt(_modeValueLinks, _state.EncoderIndex, _state.ModeIndex);
        var resolved = UltraLinkModeValueLink.TryResolve(_state.ModeName, choice, out var path);
        // A link that resolves to a path the registry does not know gives slot -1, which is
        // handled the same as nothing linked.
        var slot = resolved ? _registry.GetSlot(path!) : -1;

        if (_modeValueSourceSlot >= 0)
        {
            // The source path is published only when its slot exists, so a bad link reads as null.
            bag.SetString(_modeValueSourceSlot, slot >= 0 ? path : null);
        }

        if (_hasModeValueSlot >= 0)
        {
            bag.SetNumeric(_hasModeValueSlot, slot >= 0 ? 1 : 0);
        }

        // Always publish a number so a binding to this value is valid even with nothing linked.
        if (_modeValueSlot >= 0)
        {
            // Copies the linked property's number from the same bag, as it stands when this
            // provider runs.
            bag.SetNumeric(_modeValueSlot, slot >= 0 ? bag.GetNumeric(slot) : 0.0);
        }
    }

    private void PublishConfigMode(PropertyBag bag, UltralinkConfigModeStatus configMode)
    {
        if (_configModeSlot >= 0)
        {
            bag.SetNumeric(_configModeSlot, configMode.IsActive ? 1 : 0);
        }

        if (_configEditPendingSlot >= 0)
        {
            bag.SetNumeric(_configEditPendingSlot, configMode.IsEditPending ? 1 : 0);
        }

        if (_stagedClutchModeSlot >= 0)
        {
            // Staged values are shown only while config mode is active, otherwise null and 0. The
            // raw staged clutch value is cast to ClutchMode and published by member name.
            bag.SetString(_stagedClutchModeSlot, configMode.IsActive
                ? ((ClutchMode)configMode.StagedClutchMode).ToString()
                : null);
        }

        if (_stagedBitePointSlot >= 0)
        {
            bag.SetNumeric(_stagedBitePointSlot, configMode.IsActive ? configMode.StagedBitePoint : 0.0);
        }
    }

    /// <summary>
    /// Uses -1 for encoder and mode index so a valid index 0 is not implied, and 0 for count and
    /// value. Config-mode slots keep what PublishConfigMode set.
    /// </summary>
    private void ClearMode(PropertyBag bag)
    {
        if (_encoderSlot >= 0)
        {
            bag.SetNumeric(_encoderSlot, -1);
        }

        if (_modeIndexSlot >= 0)
        {
            bag.SetNumeric(_modeIndexSlot, -1);
        }

        if (_modeCountSlot >= 0)
        {
            bag.SetNumeric(_modeCountSlot, 0);
        }

        if (_modeNameSlot >= 0)
        {
            bag.SetString(_modeNameSlot, null);
        }

        if (_hasModeValueSlot >= 0)
        {
            bag.SetNumeric(_hasModeValueSlot, 0);
        }

        if (_modeValueSlot >= 0)
        {
            bag.SetNumeric(_modeValueSlot, 0.0);
        }

        if (_modeValueSourceSlot >= 0)
        {
            bag.SetString(_modeValueSourceSlot, null);
        }
    }
}

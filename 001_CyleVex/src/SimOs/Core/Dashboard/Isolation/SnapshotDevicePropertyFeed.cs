using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Slot side. Reads one snapshot per frame shared by all three device feeds. A provider holds two member
/// lists and re-resolves when the name array it was built from changes, so the common case is an indexed
/// read per feed per frame with no string work; a new array carrying the same names keeps the resolved slots.
///
/// UltraLink.HasModeValue and UltraLink.ModeValue are derived here from the encoder value and the mode value
/// source the host publishes.
/// </summary>
public sealed class SnapshotDevicePropertyFeed : IDashboardPropertyFeed
{
    /// <summary>
    /// False while only a placeholder is held; providers created then wait for the first real host
    /// snapshot before binding.
    /// </summary>
    private bool _holdsHostSnapshot;

    public void Apply(DeviceSnapshot snapshot)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _holdsHostSnapshot = true;
    }

    public IPropertyProvider CreateProvider(
        DashboardPropertyFeedKind kind,
        PropertyRegistry registry,
        bool applyCurrentContext)
    {
        ArgumentNullException.ThrowIfNull(registry);

        IPropertyProvider absent = AbsentDevicePropertyFeed.Instance.CreateProvider(kind, registry, false);

        // A provider that applies the current context binds at once. Otherwise it waits until the host's
        // version moves past the one it was built against; while only a placeholder is held, it first waits
        // for a host snapshot to arrive.
        SnapshotDevicePropertyFeed.ProviderGate gate = applyCurrentContext
            ? SnapshotDevicePropertyFeed.ProviderGate.Open
            : _holdsHostSnapshot
                ? SnapshotDevicePropertyFeed.ProviderGate.WaitAbove
                : SnapshotDevicePropertyFeed.ProviderGate.AwaitHostSnapshot;
        // The version held right now is the floor a WaitAbove provider must exceed; under
        // AwaitHostSnapshot it is replaced once a host snapshot arrives.
        return new SnapshotDevicePropertyFeed.SnapshotProvider(this, kind, registry, absent, gate, VersionFor(_snapshot, kind));
    }

    internal void ApplyPlaceholder(DeviceSnapshot snapshot)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _holdsHostSnapshot = false;
    }

    private static int VersionFor(DeviceSnapshot snapshot, DashboardPropertyFeedKind kind)
    {
        // Controller reads the joystick counter; Device and UltraLink both read the device
        // counter.
        return kind == DashboardPropertyFeedKind.Controller ? snapshot.JoystickVersion : snapshot.DeviceVersion;
    }

    private DeviceSnapshot _snapshot = new();

    private enum ProviderGate : int
    {
        Open = 0,
        WaitAbove = 1,
        AwaitHostSnapshot = 2
    }

    private sealed class SnapshotProvider : IPropertyProvider
    {
        public SnapshotProvider(
            SnapshotDevicePropertyFeed feed,
            DashboardPropertyFeedKind kind,
            PropertyRegistry registry,
            IPropertyProvider absent,
            SnapshotDevicePropertyFeed.ProviderGate gate,
            int waitAboveVersion)
        {
            _feed = feed;
            _kind = kind;
            _registry = registry;
            _absent = absent;
            _gate = gate;
            _waitAboveVersion = waitAboveVersion;
            _prefix = kind switch
            {
                DashboardPropertyFeedKind.Controller => "Controller.",
                DashboardPropertyFeedKind.Device => "Device.",
                DashboardPropertyFeedKind.UltraLink => "UltraLink.",
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            };

            // -1 means the registry has no such slot, and then that derived value is skipped.
            _modeValueSlot = kind == DashboardPropertyFeedKind.UltraLink ? registry.GetSlot("UltraLink.ModeValue") : -1;
            _hasModeValueSlot = kind == DashboardPropertyFeedKind.UltraLink ? registry.GetSlot("UltraLink.HasModeValue") : -1;
        }

        public void Update(PropertyBag bag)
        {
            DeviceSnapshot snapshot = _feed._snapshot;

            if (_gate == SnapshotDevicePropertyFeed.ProviderGate.AwaitHostSnapshot)
            {
                if (!_feed._holdsHostSnapshot)
                {
                    _absent.Update(bag);
                    return;
                }

                // The wait starts from the first host version seen, not from the placeholder's, so
                // a new provider still waits for a later host change.
                _waitAboveVersion = SnapshotDevicePropertyFeed.VersionFor(snapshot, _kind);
                _gate = SnapshotDevicePropertyFeed.ProviderGate.WaitAbove;
            }

            // Until the host's version moves strictly past the one this provider started from, it
            // publishes what an unwired device would.
            if (_gate == SnapshotDevicePropertyFeed.ProviderGate.WaitAbove)
            {
                int version = SnapshotDevicePropertyFeed.VersionFor(snapshot, _kind);

                if (version <= _waitAboveVersion)
                {
                    _absent.Update(bag);
                    return;
                }

                _gate = SnapshotDevicePropertyFeed.ProviderGate.Open;
            }

            // Reference comparison is the cheap per-frame check; Resolve then compares contents so
            // an equal new array keeps its slots.
            if (snapshot.NumericNames != (object?)_numericNames)
            {
                _numericSlots = Resolve(snapshot.NumericNames, ref _numericNames, _numericSlots);
                _encoderIndex = Array.IndexOf(snapshot.NumericNames, "UltraLink.Encoder");
            }

            if (snapshot.StringNames != (object?)_stringNames)
            {
                _stringSlots = Resolve(snapshot.StringNames, ref _stringNames, _stringSlots);
                _modeValueSourceIndex = Array.IndexOf(snapshot.StringNames, "UltraLink.ModeValueSource");
            }

            // The shorter of slots and values bounds the loop, so a name and value array pair of
            // unequal length cannot index past either one.
            int valueCount = Math.Min(_numericSlots.Length, snapshot.NumericValues.Length);

            for (int i = 0; i < valueCount; i++)
            {
                if (_numericSlots[i] >= 0)
                {
                    bag.SetNumeric(_numericSlots[i], snapshot.NumericValues[i]);
                }
            }

            int stringCount = Math.Min(_stringSlots.Length, snapshot.StringValues.Length);

            for (int i = 0; i < stringCount; i++)
            {
                if (_stringSlots[i] >= 0)
                {
                    bag.SetString(_stringSlots[i], snapshot.StringValues[i]);
                }
            }

            if (_kind == DashboardPropertyFeedKind.UltraLink)
            {
                PublishModeValue(bag, snapshot);
            }
        }

        /// <summary>
        /// Publishes <c>UltraLink.HasModeValue</c> and <c>UltraLink.ModeValue</c> from the property named by
        /// the mode value source, once the encoder reads non-negative.
        /// </summary>
        private void PublishModeValue(PropertyBag bag, DeviceSnapshot snapshot)
        {
            // A negative encoder value or a missing encoder leaves both derived properties
            // untouched this frame rather than zeroing them.
            if (!(_encoderIndex >= 0 && _encoderIndex < snapshot.NumericValues.Length && snapshot.NumericValues[_encoderIndex] >= 0d))
            {
                return;
            }

            string? source = _modeValueSourceIndex >= 0 && _modeValueSourceIndex < snapshot.StringValues.Length
                ? snapshot.StringValues[_modeValueSourceIndex]
                : null;

            // An unknown or empty source name gives HasModeValue 0 and ModeValue 0.
            int sourceSlot = string.IsNullOrEmpty(source) ? -1 : _registry.GetSlot(source);

            if (_hasModeValueSlot >= 0)
            {
                bag.SetNumeric(_hasModeValueSlot, sourceSlot >= 0 ? 1d : 0d);
            }

            if (_modeValueSlot >= 0)
            {
                // Reads the source from the bag after this frame's values were written, so a
                // source within this feed gives this frame's value; one set by another feed
                // reflects whatever that feed has written so far.
                bag.SetNumeric(_modeValueSlot, sourceSlot >= 0 ? bag.GetNumeric(sourceSlot) : 0d);
            }
        }

        private int[] Resolve(string[] names, ref string[]? resolvedNames, int[] resolvedSlots)
        {
            if (resolvedNames != null && names.AsSpan().SequenceEqual(resolvedNames.AsSpan()))
            {
                // Adopting the new array lets the next frame's reference check succeed without
                // comparing again.
                resolvedNames = names;
                return resolvedSlots;
            }

            int[] slots = new int[names.Length];

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];

                // The snapshot carries all three device feeds; this provider binds only the names under its
                // own prefix.
                slots[i] = name != null && name.StartsWith(_prefix, StringComparison.Ordinal)
                    ? _registry.GetSlot(name)
                    : -1;
            }

            resolvedNames = names;
            return slots;
        }

        private readonly SnapshotDevicePropertyFeed _feed;
        private readonly DashboardPropertyFeedKind _kind;
        private readonly PropertyRegistry _registry;
        private readonly IPropertyProvider _absent;
        private readonly string _prefix;
        private readonly int _modeValueSlot;
        private readonly int _hasModeValueSlot;
        private SnapshotDevicePropertyFeed.ProviderGate _gate;
        private int _waitAboveVersion;
        private string[]? _numericNames;
        private string[]? _stringNames;
        private int[] _numericSlots = [];
        private int[] _stringSlots = [];
        private int _encoderIndex = -1;
        private int _modeValueSourceIndex = -1;
    }
}

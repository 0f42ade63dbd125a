using System.Collections.Frozen;
using System.Runtime.CompilerServices;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Property lookup by name, with O(1) array access to metadata via slot IDs.
/// </summary>
public sealed class PropertyRegistry
{
    /// <summary>Canonical namespace prefix for all telemetry properties.</summary>
    public const string TelemetryNamespacePrefix = "Telemetry.";

    /// <summary>
    /// Frozen after Build, so the name to slot mapping never changes and providers can keep slot
    /// IDs for as long as the registry lives.
    /// </summary>
    private readonly FrozenDictionary<string, int> _nameToSlot;
    private readonly PropertyMetadata[] _metadata;

    private PropertyRegistry(FrozenDictionary<string, int> nameToSlot, PropertyMetadata[] metadata)
    {
        _nameToSlot = nameToSlot;
        _metadata = metadata;
    }

    /// <summary>
    /// Total number of registered property slots.
    /// </summary>
    public int SlotCount => _metadata.Length;

    /// <summary>
    /// All registered property metadata (for discovery/UI).
    /// </summary>
    public ReadOnlySpan<PropertyMetadata> AllProperties => _metadata;

    /// <summary>
    /// Gets the slot ID for a property name. Returns -1 if not found.
    /// </summary>
    public int GetSlot(string propertyName) =>
        _nameToSlot.TryGetValue(propertyName, out var slot) ? slot : -1;

    /// <summary>
    /// Resolves a telemetry property name to its slot, auto-prefixing
    /// dot-less names with <see cref="TelemetryNamespacePrefix"/> when the
    /// bare name is not found directly. This accepts user-typed raw names
    /// (e.g. "DieselParticulateFilter") without requiring the full prefixed path.
    /// </summary>
    public int ResolveSlot(string propertyName)
    {
        var slot = GetSlot(propertyName);
        // Names that already contain a dot are never prefixed, so "Popup.X" is not retried as
        // "Telemetry.Popup.X".
        if (slot < 0 && !propertyName.Contains('.', StringComparison.Ordinal))
            slot = GetSlot(TelemetryNamespacePrefix + propertyName);
        return slot;
    }

    /// <summary>
    /// Tries to get the slot ID for a property name.
    /// </summary>
    public bool TryGetSlot(string propertyName, out int slot) =>
        _nameToSlot.TryGetValue(propertyName, out slot);

    /// <summary>
    /// Gets metadata for a slot.
    /// </summary>
    public PropertyMetadata GetMetadata(int slot) => _metadata[slot];

    /// <summary>
    /// Gets metadata for a property by name. Returns null if not found.
    /// </summary>
    public PropertyMetadata? GetMetadata(string propertyName)
    {
        // Read through the dictionary instead of calling GetSlot, so an unknown name gives null
        // instead of indexing with -1.
        return _nameToSlot.TryGetValue(propertyName, out var slot) ? _metadata[slot] : null;
    }

    /// <summary>
    /// Creates a new PropertyBag sized for this registry.
    /// </summary>
    public PropertyBag CreateBag() => new(SlotCount);

    /// <summary>
    /// Builds a registry from a list of property metadata.
    /// </summary>
    public static PropertyRegistry Build(IReadOnlyList<PropertyMetadata> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);

        // Names are case-sensitive because the comparer is ordinal.
        var nameToSlot = new Dictionary<string, int>(properties.Count, StringComparer.Ordinal);
        var metadata = new PropertyMetadata[properties.Count];

        for (var i = 0; i < properties.Count; i++)
        {
            var prop = properties[i];
            // SlotIndex is overwritten with the list position, so any value set by the caller is
            // ignored.
            metadata[i] = prop with { SlotIndex = i };
            // With duplicate names the later entry wins the lookup, while the earlier one still
            // keeps its own slot in the metadata array.
            nameToSlot[prop.Name] = i;
        }

        return new PropertyRegistry(nameToSlot.ToFrozenDictionary(StringComparer.Ordinal), metadata);
    }
}

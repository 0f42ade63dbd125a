using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>Result of a dashboard import operation.</summary>
public sealed record DashboardImportResult(bool Success, string? Error = null, DashboardPackageManifest? Manifest = null);

/// <summary>Summary of what changed during a diff between two dashboard trees.</summary>
public sealed class ImportDiff
{
    /// <summary>Whether the dashboard layout or configuration changed.</summary>
    public bool DashboardChanged { get; init; }

    /// <summary>Pod identifiers that were added.</summary>
    public List<string> AddedPods { get; init; } = new();

    /// <summary>Pod identifiers that were removed.</summary>
    public List<string> RemovedPods { get; init; } = new();

    /// <summary>Pod identifiers that were modified.</summary>
    public List<string> ModifiedPods { get; init; } = new();
}

/// <summary>Immutable snapshot of a fully loaded dashboard (layout + pods + popups + overlays).</summary>
public sealed class DashboardLoadSnapshot
{
    /// <summary>Loaded layout.</summary>
    public required DashboardLayout Layout { get; init; }

    /// <summary>Loaded pods keyed by pod identifier.</summary>
    public required IReadOnlyDictionary<string, PodPlacement> Pods { get; init; }

    /// <summary>Loaded popups.</summary>
    public IReadOnlyList<PopupDefinition> Popups { get; init; } = Array.Empty<PopupDefinition>();

    /// <summary>Loaded overlays.</summary>
    public IReadOnlyList<OverlayDefinition> Overlays { get; init; } = Array.Empty<OverlayDefinition>();

    /// <summary>Has no effect on this immutable snapshot; use <see cref="WithMergedContent"/> to obtain a merged copy.</summary>
    public void MergeWith(DashboardLoadSnapshot? other)
    {
    }

    /// <summary>Returns a new snapshot with union pods/popups/overlays from <paramref name="additional"/>.</summary>
    public DashboardLoadSnapshot WithMergedContent(DashboardLoadSnapshot? additional)
    {
        // Returns this same instance, not a copy, when there is nothing to add, so callers cannot
        // count on getting a new object.
        if (additional is null || additional.Pods.Count == 0 && additional.Popups.Count == 0 && additional.Overlays.Count == 0)
            return this;

        // Copies the current pods first, so on a duplicate key the existing pod is kept and the
        // incoming one is dropped.
        var pods = new Dictionary<string, PodPlacement>(Pods);
        foreach (var kvp in additional.Pods)
        {
            if (!pods.ContainsKey(kvp.Key))
                pods[kvp.Key] = kvp.Value;
        }

        // Popups are merged by InternalId with ordinal comparison, so IDs that differ only in case
        // stay separate entries.
        var popupMap = new Dictionary<string, PopupDefinition>(StringComparer.Ordinal);
        // A later popup here with the same InternalId replaces an earlier one, so this snapshot is
        // itself deduplicated, last one kept.
        foreach (var popup in Popups)
            popupMap[popup.InternalId] = popup;
        foreach (var popup in additional.Popups)
        {
            // As with pods, an incoming popup is added only when its InternalId is not yet
            // present, so this snapshot always wins.
            if (!popupMap.ContainsKey(popup.InternalId))
                popupMap[popup.InternalId] = popup;
        }

        // Overlays follow the same rules as popups: ordinal keys, last duplicate kept within this
        // snapshot, this snapshot wins across both.
        var overlayMap = new Dictionary<string, OverlayDefinition>(StringComparer.Ordinal);
        foreach (var overlay in Overlays)
            overlayMap[overlay.InternalId] = overlay;
        foreach (var overlay in additional.Overlays)
        {
            if (!overlayMap.ContainsKey(overlay.InternalId))
                overlayMap[overlay.InternalId] = overlay;
        }

        // The layout always comes from this snapshot; the layout in additional is ignored.
        return new DashboardLoadSnapshot
        {
            Layout = Layout,
            Pods = pods,
            Popups = popupMap.Values.ToList(),
            Overlays = overlayMap.Values.ToList()
        };
    }
}

/// <summary>Reusable pod template envelope that can be shared independently of a dashboard.</summary>
public sealed class PodTemplateEnvelope
{
    /// <summary>Envelope format version.</summary>
    public string EnvelopeVersion { get; set; } = "simos-pod-template-1";

    /// <summary>Unique envelope identifier.</summary>
    public string EnvelopeId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>ISO 8601 creation timestamp.</summary>
    public string CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("o");

    /// <summary>Human-readable template title (e.g. pod name).</summary>
    public string Title { get; set; } = "Pod";

    /// <summary>Optional description.</summary>
    public string? Description { get; set; }

    /// <summary>The pod placement payload.</summary>
    public required JsonPodPlacement Pod { get; set; }

    /// <summary>Optional JSON pack payloads keyed by document id (e.g. "sdk.values.json").</summary>
    public Dictionary<string, JsonObject>? JsonDocuments { get; set; }
}

/*
 * Holds the dashboard preferences that are serialized to JSON: a schema version, the selected
 * layout id, and a cycle state index for each pod, keyed by pod id.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Persistence;

public sealed class DashboardUserSettings
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 2;

    [JsonPropertyName("selectedLayoutId")]
    public string? SelectedLayoutId { get; set; }

    [JsonPropertyName("podCycleStates")]
    public Dictionary<string, int> PodCycleStates { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike the constructor, which leaves SelectedLayoutId null, this preselects the built-in
    /// layout.
    /// </summary>
    public static DashboardUserSettings CreateDefault()
    {
        return new DashboardUserSettings
        {
            SelectedLayoutId = "builtin-simos-dash",
            PodCycleStates = new Dictionary<string, int>(StringComparer.Ordinal),
            Version = 2,
        };
    }
}

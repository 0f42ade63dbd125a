using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content;

/// <summary>
/// Source-generated System.Text.Json context for all content serialization types.
/// Provides Native AOT-compatible serialization by eliminating reflection-based
/// serialization and enabling the trimmer to see exactly which types need code.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext
{
}

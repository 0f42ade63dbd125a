using System.Text.Json.Serialization;

namespace SimOs.Content;

/// <summary>
/// JSON serializer context for source generation.
/// This enables AOT compilation and improves performance.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(Core.Dashboard.Serialization.JsonDashboardLayout))]
[JsonSerializable(typeof(Core.Dashboard.Serialization.JsonPodPlacement))]
[JsonSerializable(typeof(Core.Dashboard.Serialization.JsonPopupDefinition))]
[JsonSerializable(typeof(Core.Dashboard.Serialization.JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Sharing.SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext
{
}

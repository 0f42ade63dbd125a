namespace SimOs.Content;

#pragma warning disable CA1050 // Declare types in namespaces
using System.Text.Json.Serialization;

using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Serialization;

[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class ContentJsonContext : JsonSerializerContext
{
}
#pragma warning restore CA1050

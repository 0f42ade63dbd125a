using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

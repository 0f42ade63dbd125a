using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content;

[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

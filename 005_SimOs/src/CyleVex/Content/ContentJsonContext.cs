using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content;

/// <summary>
/// Source-generated JSON context for dashboard layout and share package loading and serialization.
/// Uses Metadata mode (not Serialize) because deserialization is required.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using CyleVex.Core.Dashboard.Serialization;
using CyleVex.Content.Sharing;

namespace CyleVex.Content;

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

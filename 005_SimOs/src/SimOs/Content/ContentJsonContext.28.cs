using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SimOs.Content.Sharing;

namespace SimOs.Content;

// --- JSON SOURCE GENERATOR CONTEXT ---

[JsonSerializable(typeof(SimOs.Core.Dashboard.Serialization.JsonDashboardLayout))]
[JsonSerializable(typeof(SimOs.Core.Dashboard.Serialization.JsonPodPlacement))]
[JsonSerializable(typeof(SimOs.Core.Dashboard.Serialization.JsonPopupDefinition))]
[JsonSerializable(typeof(SimOs.Core.Dashboard.Serialization.JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>
/// Source-generated JSON serialization context for Content-layer serialization types.
/// Uses Metadata generation mode.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

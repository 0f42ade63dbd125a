using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>
/// Source-generated STJ context for content-layer share envelope and related component types.
/// Provides cached JsonTypeInfo<T> to eliminate per-call reflection during import/export.
/// </summary>
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

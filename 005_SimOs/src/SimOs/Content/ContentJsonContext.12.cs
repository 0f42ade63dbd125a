using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>
/// Source-generated JSON serializer context for <see cref="ContentLoader"/>.
/// Uses metadata mode so AOT / single-file publish does not rely on runtime reflection.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
internal sealed partial class ContentJsonContext : JsonSerializerContext
{
}

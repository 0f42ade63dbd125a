namespace SimOs.Content
{
    using SimOs.Core.Dashboard.Serialization;
    using SimOs.Content.Sharing;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(JsonDashboardLayout))]
    [JsonSerializable(typeof(JsonPodPlacement))]
    [JsonSerializable(typeof(JsonPopupDefinition))]
    [JsonSerializable(typeof(JsonOverlayDefinition))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(SharePackageLicense))]
    internal sealed partial class ContentJsonContext : JsonSerializerContext;
}

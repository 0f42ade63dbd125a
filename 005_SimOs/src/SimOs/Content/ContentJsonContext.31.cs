#nullable enable

#pragma warning disable CS8618
#pragma warning disable CS0612
#pragma warning disable CS0618
#pragma warning disable CS8632

using System.Text.Json.Serialization;

namespace SimOs.Content
{
    /// <summary>
    /// Source-generated JSON metadata context for content serialization.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonDashboardLayout))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonPodPlacement))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonPopupDefinition))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonOverlayDefinition))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::SimOs.Content.Sharing.SharePackageLicense))]
    internal sealed partial class ContentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

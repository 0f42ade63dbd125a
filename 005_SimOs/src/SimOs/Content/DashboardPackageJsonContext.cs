using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>AOT-safe JSON serialization context for all dashboard package models.
/// Uses source generation instead of reflection-based JSON serialization.</summary>
[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class ContentJsonContext : JsonSerializerContext
{
    internal static JsonTypeInfo<T> TypeInfo<T>(JsonSerializerOptions options)
    {
        return (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
    }

    internal static JsonSerializerOptions Resolving(JsonSerializerOptions options)
    {
        options.TypeInfoResolver = Default;
        options.MakeReadOnly();
        return options;
    }
}

/// <summary>Serializes a dashboard package payload to JSON using the source-generated context.</summary>
internal static class ContentJsonSerializer
{
    /// <summary>Serializes a dashboard layout to JSON bytes.</summary>
    internal static byte[] SerializeLayout(JsonDashboardLayout layout)
    {
        // Uses the generated metadata for the layout type, so serialization runs without
        // reflection over the model; a type missing from the attributes above has no property on
        // Default and will not compile here.
        return JsonSerializer.SerializeToUtf8Bytes(layout, ContentJsonContext.Default.JsonDashboardLayout);
    }

    /// <summary>Serializes a pod placement to JSON bytes.</summary>
    internal static byte[] SerializePod(JsonPodPlacement pod)
    {
        // Pods are serialized one at a time, so each pod becomes its own JSON document rather than
        // an entry in a collection.
        return JsonSerializer.SerializeToUtf8Bytes(pod, ContentJsonContext.Default.JsonPodPlacement);
    }

    /// <summary>Serializes a popup definition to JSON bytes.</summary>
    internal static byte[] SerializePopup(JsonPopupDefinition popup)
    {
        return JsonSerializer.SerializeToUtf8Bytes(popup, ContentJsonContext.Default.JsonPopupDefinition);
    }

    /// <summary>Serializes an overlay definition to JSON bytes.</summary>
    internal static byte[] SerializeOverlay(JsonOverlayDefinition overlay)
    {
        return JsonSerializer.SerializeToUtf8Bytes(overlay, ContentJsonContext.Default.JsonOverlayDefinition);
    }

    /// <summary>Serializes a share package license to JSON bytes.</summary>
    internal static byte[] SerializeSharePackageLicense(SharePackageLicense license)
    {
        // The license goes through the same context, so SharePackageLicense must stay listed in
        // the JsonSerializable attributes for this property to exist.
        return JsonSerializer.SerializeToUtf8Bytes(license, ContentJsonContext.Default.SharePackageLicense);
    }

    /// <summary>Serializes a string dictionary to JSON bytes.</summary>
    internal static byte[] SerializeDictionary(Dictionary<string, string> dict)
    {
        // The dictionary uses Dictionary<string, string> metadata; any other dictionary shape
        // would need its own attribute.
        return JsonSerializer.SerializeToUtf8Bytes(dict, ContentJsonContext.Default.DictionaryStringString);
    }
}

using System.Text.Json.Serialization;
using SimOs.Core.Display;

namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Named <see cref="JsonSerializerContext"/> for Native AOT compatibility.
/// </summary>
[JsonSerializable(typeof(UsbTreeSnapshot))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class UsbTreeSnapshotJsonContext : JsonSerializerContext
{
}

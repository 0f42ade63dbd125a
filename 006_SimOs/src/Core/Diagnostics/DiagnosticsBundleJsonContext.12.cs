using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Diagnostics.Models;

namespace SimOs.Core.Diagnostics;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SystemInfoReport))]
[JsonSerializable(typeof(DriverConflictReport))]
[JsonSerializable(typeof(ComponentStatusReport))]
[JsonSerializable(typeof(WindowCaptureManifest))]
[JsonSerializable(typeof(LiveDeviceReport))]
internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
{
}

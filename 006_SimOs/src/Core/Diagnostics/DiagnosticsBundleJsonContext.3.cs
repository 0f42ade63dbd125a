using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Diagnostics;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.SystemInfoReport))]
[JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.DriverConflictReport))]
[JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.ComponentStatusReport))]
[JsonSerializable(typeof(WindowCaptureManifest))]
[JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.LiveDeviceReport))]
internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
{
}

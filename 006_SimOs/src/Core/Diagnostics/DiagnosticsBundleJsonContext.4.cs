namespace SimOs.Core.Diagnostics;

[System.Text.Json.Serialization.JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.SystemInfoReport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.DriverConflictReport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.ComponentStatusReport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimOs.Core.Diagnostics.WindowCaptureManifest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimOs.Core.Diagnostics.Models.LiveDeviceReport))]
[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal partial class DiagnosticsBundleJsonContext : System.Text.Json.Serialization.JsonSerializerContext;

using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Win32;
using SimOs.Core.Diagnostics.Models;
using SimOs.Shared.Devices;

namespace SimOs.Core.Diagnostics;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SystemInfoReport))]
[JsonSerializable(typeof(DriverConflictReport))]
[JsonSerializable(typeof(ComponentStatusReport))]
[JsonSerializable(typeof(WindowCaptureManifest))]
[JsonSerializable(typeof(LiveDeviceReport))]
internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
{
}

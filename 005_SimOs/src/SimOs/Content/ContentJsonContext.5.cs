#pragma warning disable CS8669 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.
#nullable enable annotations

using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content;

// ── Package JSON contracts ────────────────────────────────────────────────────────────

// Source-generated JsonSerializerContext for AOT-safe serialization.
// Package-layer JSON types (SharePackageLicense) live under SimOs.Content.Sharing.

[JsonSerializable(typeof(JsonDashboardLayout))]
[JsonSerializable(typeof(JsonPodPlacement))]
[JsonSerializable(typeof(JsonPopupDefinition))]
[JsonSerializable(typeof(JsonOverlayDefinition))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(SharePackageLicense))] // package layer
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
internal sealed partial class ContentJsonContext : JsonSerializerContext;

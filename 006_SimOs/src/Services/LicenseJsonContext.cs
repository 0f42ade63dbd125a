using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SimOs.Models;

namespace SimOs.Services
{
    /// <summary>
    /// Source-generated JSON metadata for the open-source license list. Callers pass
    /// <c>LicenseJsonContext.Default.ListOpenSourceLicense</c> to the explicit-options overloads of
    /// <c>System.Text.Json.JsonSerializer</c> so the trimmable build never needs the reflection
    /// serializer for these types.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(List<OpenSourceLicense>))]
    internal partial class LicenseJsonContext : JsonSerializerContext
    {
    }
}

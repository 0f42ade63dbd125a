using System.IO;
using System.Text.Json;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>ACC's own broadcasting settings (Config/broadcasting.json under the ACC documents folder).</summary>
internal sealed record AccBroadcastingSettings(int Port, string ConnectionPassword, string CommandPassword)
{
    /// <returns>Null when the file is missing, unreadable or has broadcasting off; the problem says which.</returns>
    public static AccBroadcastingSettings? Read(string documentsFolder, out string? problem)
    {
        var path = Path.Combine(documentsFolder, "Assetto Corsa Competizione", "Config", "broadcasting.json");
        try
        {
            // ACC writes the file as UTF-16 with a byte order mark, which ReadAllText detects.
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            var port = root.TryGetProperty("updListenerPort", out var value) && value.TryGetInt32(out var number) ? number : 0;
            if (port is <= 0 or > ushort.MaxValue)
            {
                problem = $"ACC broadcasting is off (updListenerPort in {path}).";
                return null;
            }

            problem = null;
            return new AccBroadcastingSettings(port, Text(root, "connectionPassword"), Text(root, "commandPassword"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            problem = $"ACC broadcasting settings could not be read from {path}: {ex.Message}";
            return null;
        }
    }

    private static string Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}

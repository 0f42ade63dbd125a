using System.IO;
using System.Text.Json;
using Sentry;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// The user's consent to crash reports, and turning them off for the running session.
/// </summary>
public static class CrashReporting
{
    /// <summary>
    /// Reads CrashReportsEnabled from the configuration file before the configuration is loaded.
    /// A missing or unreadable file, or a missing key, counts as the default, which is on.
    /// </summary>
    public static bool IsEnabledInConfiguration(string configurationFilePath)
    {
        try
        {
            if (!File.Exists(configurationFilePath)) return true;

            using var document = JsonDocument.Parse(File.ReadAllText(configurationFilePath));
            return document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("CrashReportsEnabled", out var enabled)
                || enabled.ValueKind != JsonValueKind.False;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// Flushes and closes Sentry; nothing more is reported in this session.
    /// </summary>
    public static void Stop()
    {
        if (SentrySdk.IsEnabled) SentrySdk.Close();
    }
}

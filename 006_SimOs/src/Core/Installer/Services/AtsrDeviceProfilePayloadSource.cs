using System.Text.Json;
using SimOs.Core.Led.SimHub;
using SimOs.Core.Logging;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// A SimHub LED profile packaged for one device: the .ledsprofile file, the SimHub profile id it
/// carries, and the games whose profile pointers should name it (none: pointers are left alone).
/// </summary>
public sealed record AtsrDeviceProfilePayload(
    Guid DeviceGuid,
    string ProfileFilePath,
    Guid ProfileId,
    IReadOnlyCollection<string> TargetGameKeys);

/// <summary>
/// Finds the newest profile packaged for a device under
/// %LOCALAPPDATA%\IXTADOR simOS\SimHub\DeviceProfiles\&lt;device guid&gt;\*.ledsprofile.
/// </summary>
public sealed class AtsrDeviceProfilePayloadSource : IAtsrDeviceProfilePayloadSource
{
    private readonly string _root;
    private readonly ILoggerAdapter? _logger;

    public AtsrDeviceProfilePayloadSource(ILoggerAdapter<AtsrDeviceProfilePayloadSource>? logger = null)
        : this(DefaultRoot(), logger)
    {
    }

    internal AtsrDeviceProfilePayloadSource(string root, ILoggerAdapter? logger)
    {
        _root = root;
        _logger = logger;
    }

    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXTADOR simOS",
        "SimHub",
        "DeviceProfiles");

    public AtsrDeviceProfilePayload? TryGetLatestPayload(Guid deviceGuid)
    {
        string folder = Path.Combine(_root, deviceGuid.ToString("D"));
        try
        {
            if (!Directory.Exists(folder))
                return null;

            foreach (FileInfo file in new DirectoryInfo(folder)
                .EnumerateFiles("*" + SimHubLedProfile.FileExtension)
                .OrderByDescending(file => file.LastWriteTimeUtc))
            {
                try
                {
                    SimHubLedProfile profile = SimHubLedProfile.Parse(File.ReadAllText(file.FullName));
                    return new AtsrDeviceProfilePayload(deviceGuid, file.FullName, profile.ProfileId, Array.Empty<string>());
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
                {
                    _logger?.LogWarning("The packaged SimHub profile {0} could not be read: {1}", file.Name, ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("The packaged SimHub profiles for {0} could not be listed: {1}", deviceGuid, ex.Message);
        }

        return null;
    }
}

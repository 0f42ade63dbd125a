using System.IO.Compression;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Puts SimHub's own logs in the diagnostics bundle when the user's answer allows it.
/// </summary>
public interface ISimHubLogExport
{
    Task<SimHubLogsStatus> DecideAsync(CancellationToken cancellationToken);
    Task<SimHubLogsReport> CollectAsync(ZipArchive archive, DateTimeOffset utcNow, CancellationToken cancellationToken);
}

public enum SimHubLogsStatus
{
    Included,
    Declined,
    NotInstalled,
    Unavailable,
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SimOs.Core.WheelCheck;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Decides whether the diagnostics bundle carries SimHub's own logs and puts them in when the answer is yes.
/// </summary>
/// <remarks>
/// The installation comes from SimHub's own registry entry alone; when the entry is absent the export says SimHub is not installed.
/// </remarks>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ISimHubLogExport))]
public sealed class SimHubLogExport : ISimHubLogExport
{
    /// <summary>
    /// Read under HKEY_CURRENT_USER, so only this user's SimHub install is found.
    /// </summary>
    private const string SimHubRegistryPath = @"SOFTWARE\SimHub";
    private const string SimHubInstallDirectoryValue = "InstallDirectory";
    private const string LogsFolderName = "Logs";

    private readonly IWheelCheckSimHub _simHub;
    private readonly IConfirmationDialogService _dialogs;
    private readonly Func<AppConfiguration> _configuration;
    private readonly Func<string?> _installDirectory;
    private readonly Func<string, IReadOnlyList<DiagnosticFileEntry>> _listLogs;

    public SimHubLogExport(IWheelCheckSimHub simHub, IConfirmationDialogService dialogs, ApplicationCore appCore)
        : this(simHub, dialogs, () => appCore.AppConfiguration, ReadInstallDirectory, ListLogFiles)
    {
    }

    /// <summary>Seams for tests: the configuration, the registry read and the directory listing.</summary>
    internal SimHubLogExport(IWheelCheckSimHub simHub, IConfirmationDialogService dialogs, Func<AppConfiguration> configuration, Func<string?> installDirectory, Func<string, IReadOnlyList<DiagnosticFileEntry>> listLogs)
    {
        _simHub = simHub;
        _dialogs = dialogs;
        _configuration = configuration;
        _installDirectory = installDirectory;
        _listLogs = listLogs;
    }

    /// <summary>
    /// Resolves whether SimHub's logs travel with the bundle, asking only when the preference is still open.
    /// </summary>
    /// <remarks>
    /// The two settled preferences answer without asking, so the question and its "remember" checkbox are seen until the user chooses
    /// to remember an answer.
    /// </remarks>
    public async Task<SimHubLogsStatus> DecideAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string? installDirectory = _installDirectory();
        // The directory must exist before the user is asked. Otherwise the prompt would offer logs
        // that cannot be collected.
        if (string.IsNullOrEmpty(installDirectory) || !Directory.Exists(installDirectory))
        {
            return SimHubLogsStatus.NotInstalled;
        }

        AppConfiguration? configuration = _configuration();
        // A missing configuration is treated as Ask. A "remember" answer then has nowhere to be
        // stored, so the question comes back next time.
        SimHubLogsPreference preference = configuration?.SimHubLogsInBundle ?? SimHubLogsPreference.Ask;
        switch (preference)
        {
            case SimHubLogsPreference.Always:
                return SimHubLogsStatus.Included;
            case SimHubLogsPreference.Never:
                return SimHubLogsStatus.Declined;
            default:
                // Handles Ask and any value outside the two settled ones.
                RememberedConfirmation answer = await _dialogs.ConfirmRememberAsync(
                    DiagnosticsStrings.SimHubLogs_Prompt_Title,
                    DiagnosticsStrings.SimHubLogs_Prompt_Message,
                    DiagnosticsStrings.SimHubLogs_Prompt_Include,
                    DiagnosticsStrings.SimHubLogs_Prompt_Skip,
                    DiagnosticsStrings.SimHubLogs_Prompt_Remember);

                if (answer.Remember && configuration is not null)
                {
                    // Only a ticked "remember" settles the preference. An unticked answer applies
                    // to this export alone.
                    configuration.SimHubLogsInBundle = answer.Confirmed ? SimHubLogsPreference.Always : SimHubLogsPreference.Never;
                }

                return answer.Confirmed ? SimHubLogsStatus.Included : SimHubLogsStatus.Declined;
        }
    }

    /// <summary>
    /// Puts SimHub's logs in the bundle, closing and reopening SimHub around the copy when it was running.
    /// </summary>
    /// <remarks>
    /// When no log could be copied the status is unavailable. Listing errors stop here rather than failing the export.
    /// </remarks>
    public async Task<SimHubLogsReport> CollectAsync(ZipArchive archive, DateTimeOffset utcNow, CancellationToken cancellationToken)
    {
        DiagnosticSelection empty = new(Array.Empty<DiagnosticFileEntry>(), Array.Empty<DiagnosticFileEntry>());
        string? installDirectory = _installDirectory();
        // Only an empty registry value stops here. An install or Logs folder that is missing on
        // disk lists nothing and ends as Unavailable.
        if (string.IsNullOrEmpty(installDirectory))
        {
            return new SimHubLogsReport(SimHubLogsStatus.NotInstalled, empty, Array.Empty<string>(), false);
        }

        // SimHub holds its current log file open, so it is closed around the copy when it was running. A close that fails is
        // reported as a copy made while running.
        bool wasRunning = _simHub.IsRunning();
        bool closed = false;
        try
        {
            if (wasRunning)
            {
                // closed is true only when the close succeeded. That alone decides whether the
                // finally block restarts SimHub.
                closed = _simHub.Close();
            }

            string logsDirectory = Path.Combine(installDirectory, LogsFolderName);
            DiagnosticSelection selection = DiagnosticRetentionPolicy.SelectSimHubLogsForBundle(_listLogs(logsDirectory), utcNow);
            List<DiagnosticFileEntry> copied = new();
            foreach (DiagnosticFileEntry log in selection.Included)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Entries go under "simhub/" by file name alone. The listing is flat, and the two
                // extensions keep names distinct.
                if (await DiagnosticsService.AddFileToArchiveAsync(archive, log.Path, "simhub/" + Path.GetFileName(log.Path), cancellationToken))
                {
                    copied.Add(log);
                }
            }

            // Unavailable also covers a selection that included nothing.
            SimHubLogsStatus status = copied.Count > 0 ? SimHubLogsStatus.Included : SimHubLogsStatus.Unavailable;
            // Files that were selected but not copied move into Omitted. The report's Included
            // list then matches exactly what is in the archive.
            List<DiagnosticFileEntry> unreadable = selection.Included.Except(copied).ToList();
            return new SimHubLogsReport(
                Status: status,
                Logs: new DiagnosticSelection(copied, selection.Omitted.Concat(unreadable).ToArray()),
                Unreadable: new List<string>(unreadable.Select(log => Path.GetFileName(log.Path))),
                CopiedWhileRunning: wasRunning && !closed);
        }
        finally
        {
            // Runs on cancellation and exceptions too. It restarts SimHub only when this call
            // closed it, never one the user had not running.
            if (closed)
            {
                _simHub.Restart();
            }
        }
    }

    private static string? ReadInstallDirectory()
    {
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, SimHubRegistryPath, SimHubInstallDirectoryValue, null) as string;
    }

    /// <summary>
    /// The log files directly in SimHub's <c>Logs</c> folder - a flat listing over both extensions SimHub writes, no descent.
    /// </summary>
    private static IReadOnlyList<DiagnosticFileEntry> ListLogFiles(string logsDirectory)
    {
        if (!Directory.Exists(logsDirectory))
        {
            return Array.Empty<DiagnosticFileEntry>();
        }

        try
        {
            List<DiagnosticFileEntry> logs = new();
            // The Exists check drops files deleted between enumeration and the FileInfo read.
            logs.AddRange(new[] { "*.txt", "*.log" }
                .SelectMany(pattern => Directory.EnumerateFiles(logsDirectory, pattern, SearchOption.TopDirectoryOnly))
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists)
                .Select(info => new DiagnosticFileEntry(info.FullName, info.LastWriteTimeUtc, info.Length)));
            return logs;
        }
        catch (IOException)
        {
            return Array.Empty<DiagnosticFileEntry>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<DiagnosticFileEntry>();
        }
    }
}

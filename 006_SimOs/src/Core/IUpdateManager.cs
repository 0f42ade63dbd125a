/*
 * Describes an update workflow and defines a pre-release kind enum. Callers check for an update,
 * supply a progress reporter, and then start or abort it. Version, release type and dialog state
 * are read through properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SimOs.Models;

namespace SimOs.Core;

public interface IUpdateManager
{
    string DialogTitle { get; }
    bool IsUpdateAvailable { get; }
    bool IsUpdating { get; }
    bool CanAbort { get; }
    bool DisplayDfuHelp { get; }
    Dictionary<string, string> UpdateInfo { get; }
    Version CurrentVersion { get; }
    Version NewVersion { get; }
    string NewReleaseType { get; }
    string CurrentReleaseType { get; }

    /// <summary>
    /// The defaults select the stable release type and an automatic check trigger when callers pass
    /// only an identifier or nothing.
    /// </summary>
    Task<bool> HasUpdateAvailableAsync(string identifier = "0", SimOs.Models.Enums.ReleaseType releaseType = SimOs.Models.Enums.ReleaseType.Stable, SimOs.Models.Enums.UpdateCheckTrigger trigger = SimOs.Models.Enums.UpdateCheckTrigger.Automatic);

    void SetProgress(IProgress<ProgressReport> progress);

    Task StartUpdateAsync();
    void AbortUpdate();
}

public enum PreReleaseKind
{
    None,
    Alpha,
    Beta,
    ReleaseCandidate,
    Dev,
    Partner,
}

/*
 * Declares import prompts: picking an export file, which may return null, and asynchronously
 * selecting candidates from a list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimOs.Core.Led.Profiles.Importing;

public interface ISimHubLedProfileImportPrompts
{
    string? PickExportFile();
    Task<IReadOnlyList<SimHubShdeviceImportCandidate>> SelectProfilesAsync(
        IReadOnlyList<SimHubShdeviceImportCandidate> candidates);
}

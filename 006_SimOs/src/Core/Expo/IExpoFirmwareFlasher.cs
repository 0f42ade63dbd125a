/*
 * Contract that lists firmware candidates and flashes one, reporting progress.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Models;

namespace SimOs.Core.Expo;

public interface IExpoFirmwareFlasher
{
    IReadOnlyList<ExpoFirmwareCandidate> Survey();

    Task FlashAsync(ExpoFirmwareCandidate candidate, IProgress<ProgressReport> progress);
}

/*
 * Lists how firmware is chosen for flashing: download latest, manual flash or version repository.
 */
namespace SimOs.Models.Enums;

public enum DfuFlashMode
{
    DownloadLatest,
    ManualFlash,
    VersionRepository
}

/*
 * Declares an async lookup of all firmware versions for one device OS type.
 */
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Network;

public interface IFirmwareVersionCatalog
{
    Task<IReadOnlyList<FirmwareVersionInfo>> GetAllFirmwareVersionsAsync(DeviceOsType deviceOsType);
}

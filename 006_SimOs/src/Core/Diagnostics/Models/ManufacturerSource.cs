/*
 * Names where a manufacturer name came from: Windows, UsbIds, or None.
 */
namespace SimOs.Core.Diagnostics.Models;

public enum ManufacturerSource
{
    Windows,
    UsbIds,
    None,
}

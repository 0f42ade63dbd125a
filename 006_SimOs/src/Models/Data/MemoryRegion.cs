using System.Runtime.InteropServices;
using SimOs.Models.Data.Commands.Constants;
using SimOs.Models.Enums;

namespace SimOs.Models.Data;

/// <summary>
/// Memory region descriptor from bootloader query
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MemoryRegion
{
    /// <summary>
    /// Region type (flash, EEPROM, config)
    /// </summary>
    public MemoryRegionType Type;
    
    /// <summary>
    /// Start address of region
    /// </summary>
    public uint Address;
    
    /// <summary>
    /// Size of region in bytes
    /// </summary>
    public uint Size;
}

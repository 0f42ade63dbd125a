using System.Runtime.InteropServices;
using SimOs.Models.Enums;

namespace SimOs.Models.Data.Commands.Bootloader.Results;

/// <summary>
/// Result structure for query device command
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size= 65)]
public struct QueryResults
{
    /// <summary>
    /// Windows reserved byte
    /// </summary>
    public byte WindowsReserved;
    
    /// <summary>
    /// Command byte
    /// </summary>
    public byte Command;
    
    /// <summary>
    /// Bytes per packet supported
    /// </summary>
    public byte BytesPerPacket;
    
    /// <summary>
    /// Device family type
    /// </summary>
    public DeviceFamilyType DeviceFamily;
    
    /// <summary>
    /// Memory regions
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public MemoryRegion[] MemoryRegions;
}

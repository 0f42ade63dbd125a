namespace SimOs.Models.Enums;

/// <summary>
/// Memory region types for the mains firmware bootloader.
/// </summary>
public enum MemoryRegionType : byte
{
    /// <summary>
    /// End-of-stream marker. Always the last record in every bundle file.
    /// </summary>
    End = 0xFF,

    /// <summary>
    /// Program flash. Executable code.
    /// </summary>
    ProgramMem = 0x1,

    /// <summary>
    /// EEPROM data. Initial configuration or user data.
    /// </summary>
    Eedata = 0x2,

    /// <summary>
    /// Configuration words. Processor configuration registers.
    /// </summary>
    Config = 0x3
}

namespace SimOs.Models.Enums;

/// <summary>
/// Device family types for different microcontroller architectures
/// </summary>
public enum DeviceFamilyType : byte
{
    /// <summary>
    /// PIC18 family (Legacy firmware)
    /// </summary>
    Pic18 = 0x01,
    
    /// <summary>
    /// PIC24 family (Unified Controller Gen 2 firmware)
    /// </summary>
    Pic24 = 0x02,
    
    /// <summary>
    /// PIC32 family (SimOs firmware)
    /// </summary>
    Pic32 = 0x03
}

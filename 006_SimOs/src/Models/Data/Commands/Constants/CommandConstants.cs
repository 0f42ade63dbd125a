namespace SimOs.Models.Data.Commands.Constants;

/// <summary>
/// Named constants for command byte values and protocol constants
/// </summary>
public static class CommandConstants
{
    // Protocol size constants
    public const int CommandPacketSize = 65;        // Standard command packet size
    /// <summary>
    /// This is two bytes less than CommandPacketSize: one byte is the Windows reserved byte and one
    /// is the command byte, so 65 - 2 = 63.
    /// </summary>
    public const int CommandPacketBodySize = 63;    // Maximum data payload in command packet
    public const int WindowsReserved = 0;            // Reserved byte for Windows HID
    /// <summary>
    /// The LED command header takes 4 bytes, so one packet carries 63 - 4 = 59 bytes of colour
    /// data, which is more than MaxColors * 3 = 60 would need minus one byte; check this before
    /// raising MaxColors.
    /// </summary>
    public const int LedCommandHeaderSize = 4;       // Size of LED command header
    public const int MaxColors = 20;                 // Maximum number of RGB colors

    /// <summary>
    /// These report ids identify which HID report a packet belongs to; SimOsIn and SimHubIn
    /// separate the traffic from the two sources.
    /// </summary>
    public const int SimOsInId = 2;                        // Input HID Report id
    public const int SimOsOutId = 3;                       // Output HID Report id
    public const int SimHubIn = 0x04;
    public const int SimOsIn = 0x05;
    public const uint Success = 0x00;
    /// <summary>
    /// This is compared against native handle results and is not the usual INVALID_HANDLE_VALUE of
    /// all ones.
    /// </summary>
    public const uint InvalidHandleValue = 0xFFFFFFFE;
    
    // Bootloader constants
    public static class BootLoader
    {
        /// <summary>
        /// A program packet is 65 bytes: the reserved byte, the command byte, a 4-byte address and
        /// a 1-byte count, leaving 58 bytes of data.
        /// </summary>
        public const int ProgramPacketDataSize = 58;     // Size of data field in ProgramDevice command
        /// <summary>
        /// The reset vector of a PIC24 image is moved to this program address, so flashing code has
        /// to take the offset into account.
        /// </summary>
        public const int Pic24ResetRemapOffset = 0x1400; // Reset vector remap at program memory 0x1400
        /// <summary>
        /// This must match the SizeConst of 6 on QueryResults.MemoryRegions, or the bootloader
        /// reply will not unmarshal correctly.
        /// </summary>
        public const int MaxDataRegions = 6;             // Maximum data regions supported
    }
}

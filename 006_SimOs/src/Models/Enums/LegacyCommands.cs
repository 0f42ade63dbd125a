/*
 * Byte command codes for the legacy wheel protocol, kept as plain constants so a caller can put
 * them straight into a report without a cast. Most get and set operations sit on neighbouring
 * codes. The nested BootLoader class holds a separate set of codes whose values never overlap the
 * outer ones.
 */
namespace SimOs.Models.Enums;

/// <summary>
/// Legacy wheel command codes
/// </summary>
public static class LegacyCommands
{
    // Special commands
    public const byte Debug = 0xDB; // 219

    // Power limit management
    public const byte GetPowerLimit = 0x62; // 98
    /// <summary>
    /// Here Get comes first and Set takes the next code, but from SetClutchMode on the pairs below
    /// put Set first.
    /// </summary>
    public const byte SetPowerLimit = 0x63; // 99

    // UUID and firmware management
    public const byte GetUuid = 0x70; // 112
    /// <summary>
    /// There is no 0x71 in this table, so nothing sits between GetUuid and SetEnterDfuMode.
    /// </summary>
    public const byte SetEnterDfuMode = 0x72; // 114
    public const byte GetWheelVersion = 0x80; // 128
    public const byte GetFwVersion = 0x81; // 129

    // Clutch management
    public const byte GetClutchBitePoint = 0x82; // 130
    public const byte SetClutchBitePoint = 0x83; // 131
    public const byte SetClutchMode = 0x84; // 132
    public const byte GetClutchMode = 0x85; // 133
    public const byte SetClutch1Dz = 0x86; // 134
    public const byte GetClutch1Dz = 0x87; // 135
    public const byte SetClutch2Dz = 0x88; // 136
    public const byte GetClutch2Dz = 0x89; // 137

    // Auto calibration
    public const byte SetAutoCalibOn = 0x8A; // 138
    public const byte SetAutoCalibOff = 0x8B; // 139
    public const byte GetMasterClutch = 0x8C; // 140
    public const byte SetMasterClutch = 0x8D; // 141
    public const byte GetClutchMinMax = 0x8E; // 142
    public const byte GetAllDz = 0x8F; // 143
    public const byte GetAutoCalibrationInterval = 0x90; // 144
    /// <summary>
    /// The codes 0x91 and 0x92 are not assigned here, so the encoder pair does not follow straight
    /// on from 0x90.
    /// </summary>
    public const byte GetEncoderUpdateRate = 0x93; // 147
    public const byte SetEncoderUpdateRate = 0x94; // 148

    // Bite point OTF
    public const byte GetBitePointOTF = 0x95; // 149
    public const byte SetBitePointOTF = 0x96; // 150

    // I2C and device management
    public const byte GetI2CDevices = 0xF3; // 243

    // Device task management
    public const byte SetDeviceTaskState = 0xF6; // 246
    public const byte GetDeviceTaskState = 0xF7; // 247

    /// <summary>
    /// HID bootloader commands
    /// </summary>
    public static class BootLoader
    {
        /// <summary>
        /// Bootloader command values are kept apart from the outer codes, so neither set can be
        /// mistaken for the other.
        /// </summary>
        public const byte QueryDevice = 0x02;
        public const byte UnlockConfig = 0x03;
        public const byte EraseDevice = 0x04;
        public const byte ProgramDevice = 0x05;
        public const byte ProgramComplete = 0x06;
        public const byte GetData = 0x07;
        public const byte ResetDevice = 0x08;
        public const byte GetEncryptedFf = 0xFF;
    }
}

namespace SimOs.Models.Enums;

/// <summary>
/// Source module for log filtering
/// </summary>
public enum LogSource
{
    /// <summary>
    /// System:
    /// </summary>
    System = 1,   // bit 0

    /// <summary>
    /// Rtos:
    /// </summary>
    Rtos = 2,     // bit 1

    /// <summary>
    /// I2c:
    /// </summary>
    I2C = 4,      // bit 2

    /// <summary>
    /// Spi:
    /// </summary>
    Spi = 8,      // bit 3

    /// <summary>
    /// Canbus:
    /// </summary>
    Canbus = 16,  // bit 4

    /// <summary>
    /// Eeprom:
    /// </summary>
    Eeprom = 32,  // bit 5

    /// <summary>
    /// Io:
    /// </summary>
    Io = 64,      // bit 6

    /// <summary>
    /// Rgb:
    /// </summary>
    Rgb = 128,    // bit 7

    /// <summary>
    /// Usb:
    /// </summary>
    Usb = 256,    // bit 8

    /// <summary>
    /// Hid control:
    /// </summary>
    HidControl = 512, // bit 9

    /// <summary>
    /// Hid io:
    /// </summary>
    HidIo = 1024, // bit 10

    /// <summary>
    /// Cdc serial:
    /// </summary>
    CdcSerial = 2048, // bit 11

    /// <summary>
    /// Input:
    /// </summary>
    Input = 4096,     // bit 12

    /// <summary>
    /// Controller:
    /// </summary>
    Controller = 8192,

    /// <summary>
    /// Telemetry:
    /// </summary>
    Telemetry = 16384
}

using System;
using System.ComponentModel;

using SimOs.Models.Data.Hex;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Service for programming firmware to devices.
/// </summary>
public interface IDeviceProgrammer : INotifyPropertyChanged
{
    /// <summary>
    /// Gets or sets a value indicating whether the hex file must be preprocessed.
    /// </summary>
    bool ShouldPreprocessFile { get; set; }

    /// <summary>
    /// Gets or sets the firmware file location.
    /// </summary>
    string FirmwareLocation { get; set; }

    /// <summary>
    /// Raised when the programming progress changes.
    /// </summary>
    event Action<double, bool>? ProgressChanged;

    /// <summary>
    /// Queries the current device state, this should be used to decide if the device is alive.
    /// </summary>
    void Query();

    /// <summary>
    /// Resets the device.
    /// </summary>
    void Reset();

    /// <summary>
    /// Erases the device non-volatile memory.
    /// </summary>
    void Erase();

    /// <summary>
    /// Reads all device non-volatile memory.
    /// </summary>
    HexFile? Read();

    /// <summary>
    /// Validates that the specified file can be programmed successfully
    /// </summary>
    void Verify(HexFile hex);

    /// <summary>
    /// Programs a user application to the device.
    /// </summary>
    void Program(HexFile hex, bool programConfigs = false);
}

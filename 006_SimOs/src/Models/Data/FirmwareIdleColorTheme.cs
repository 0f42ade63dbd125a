/*
 * Numbers the firmware idle color themes as byte values from zero through nine.
 */
namespace SimOs.Models.Data;

public enum FirmwareIdleColorTheme : byte
{
    Suzuki = 0,
    Ascent = 1,
    Prime = 2,
    Tkx = 3,
    Phantom = 4,
    Kitt = 5,
    Miami = 6,
    Glacier = 7,
    Matrix = 8,
    SolarFlare = 9,
}

namespace SimOs.Models.Enums;

/// <summary>
/// WheelType enumeration values mapping to USB product IDs.
/// </summary>
public enum WheelType : byte
{
    /// <summary>
    /// FPE base:
    /// </summary>
    Fpe = 0,

    /// <summary>
    /// GXL base*, also other devices sold with the GXL base (GT Kart, GT Mini)
    /// </summary>
    Gxl = 1,

    /// <summary>
    /// GT V1 base:
    /// </summary>
    GtMax32 = 2,

    /// <summary>
    /// Hyper P1 revA base, also other devices sold with the Hyper P1 RevA base (Cube, PC-900)
    /// </summary>
    HyperP1 = 3,

    /// <summary>
    /// X29 original desktop section:
    /// </summary>
    X29 = 4,

    /// <summary>
    /// FPE v2 base:
    /// </summary>
    FpeV2 = 5,

    /// <summary>
    /// GXL V2 base* (includes GT Kart, GT Mini):
    /// </summary>
    GxlV2 = 6,

    /// <summary>
    /// Hyper SL companion base:
    /// </summary>
    HyperSl = 8,

    /// <summary>
    /// Hyper P1 revB base, also its sibling P1 PS4:
    /// </summary>
    HyperP1RevB = 9,

    /// <summary>
    /// FPE v1 base (GEN1) — GEN1 hardware with the v1 USBD480 display panel fitted.
    /// </summary>
    FpeV1Usbd480 = 11,

    /// <summary>
    /// FPE v1 base (GEN3) — FpeV1Usbd480's internal sibling, now sharing the FPE v2 firmware.
    /// </summary>
    FpeV1VoCore = 12,

    /// <summary>
    /// GXL v1 base (GFX1201-02):
    /// </summary>
    GxlV1 = 13,

    /// <summary>
    /// HE1268/Interlock v1 bases* (DD30, DD20, DD15, GPX8) — bootloader recovery is the same either way.
    /// </summary>
    Interlock = 14,

    /// <summary>
    /// GT V2 base:
    /// </summary>
    GtMax32RevB = 15,

    /// <summary>
    /// Artemis v2 base:
    /// </summary>
    Artemis = 16,

    /// <summary>
    /// X29 v2 desktop section with fewer inputs:
    /// </summary>
    X29Plus = 17
}

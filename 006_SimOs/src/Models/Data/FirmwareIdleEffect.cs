/*
 * Numbers the firmware idle effects as bytes, with Off as zero and eight effects numbered one
 * through eight.
 */
namespace SimOs.Models.Data;

public enum FirmwareIdleEffect : byte
{
    Off = 0,
    AuroraFlow = 1,
    KnightRider = 2,
    RadarSweep = 3,
    LiquidRise = 4,
    Supernova = 5,
    Heartbeat = 6,
    TopDown = 7,
    Diagonal = 8
}

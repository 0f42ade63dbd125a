namespace SimOs.Models.Data.Commands.Ffb;

/// <summary>
/// Named constants for FFB command byte values and packet layouts.
/// </summary>
public static class FfbCommandConstants
{
    /// <summary>
    /// This byte has the same value as CommandConstants.SimOsIn; FFB commands travel on the same
    /// report as SimOs input.
    /// </summary>
    public const byte FfbReportId = 0x05;              // Input report ID for common FFB commands

    // FFB command codes
    public const byte SetTorqueCommand = 0xC0;         // CMD_FFB_SET_TORQUE
    /// <summary>
    /// The FFB command codes 0xC0 to 0xC3 overlap the settings commands and
    /// SetUltralinkCurrentMode, so they are told apart only by context.
    /// </summary>
    public const byte StopEffectsCommand = 0xC1;       // CMD_FFB_STOP_EFFECTS
    public const byte SetEffectParamsCommand = 0xC2;   // CMD_FFB_SET_EFFECT_PARAMS
    public const byte SetPeriodicCommand = 0xC3;       // CMD_FFB_SET_PERIODIC
    
    /// <summary>
    /// This must stay equal to CommandConstants.CommandPacketSize, because both describe the same
    /// 65-byte HID packet.
    /// </summary>
    public const int PacketSize = 65;                   // Standard command packet size
    
    // Signed torque value range for CMD_FFB_SET_TORQUE
    public const short MaxTorqueValue = 32767;
    /// <summary>
    /// Torque covers the full signed 16-bit range; a value of 0 means no torque.
    /// </summary>
    public const short MinTorqueValue = -32768;
    /// <summary>
    /// Effect parameters are a single unsigned byte, from 0 to 255.
    /// </summary>
    public const byte MaxEffectValue = 255;
}

/// <summary>
/// FFB effect capability flags.
/// </summary>
[Flags]
public enum FfbEffectMask : byte
{
    /// <summary>
    /// Flags can be combined with OR; for example ConstantForce | Spring gives 0x09.
    /// </summary>
    None = 0,
    ConstantForce = 0x01,
    Damping = 0x02,
    Friction = 0x04,
    Spring = 0x08,
    Periodic = 0x10
}

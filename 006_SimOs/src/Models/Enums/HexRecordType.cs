namespace SimOs.Models.Enums;

/// <summary>
/// These are flag bits, so a set of components is stored as their sum; for example SimHub | FpeDash
/// gives 12.
/// </summary>
[Flags]
public enum IxtadorComponentType
{
    None = 0,
    ArduinoDrivers = 1,
    Usbd480Drivers = 2,
    SimHub = 4,
    FpeDash = 8,
    BrabeTecProfile = 16,
    FpeAdditionalProperties = 32,
    IdentifierCorrection = 64
}

/// <summary>
/// Intel HEX file record types
/// </summary>
public enum HexRecordType : byte
{
    /// <summary>
    /// Data record
    /// </summary>
    Data = 0x00,
    
    /// <summary>
    /// End of file record
    /// </summary>
    Eof = 0x01,
    
    /// <summary>
    /// Extended segment address record
    /// </summary>
    ExtendedSegmentAddress = 0x02,
    
    /// <summary>
    /// Start segment address record
    /// </summary>
    StartSegmentAddress = 0x03,
    
    /// <summary>
    /// Extended linear address record
    /// </summary>
    ExtendedLinearAddress = 0x04,
    
    /// <summary>
    /// Start linear address record
    /// </summary>
    StartLinearAddress = 0x05
}

using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// First message from the host: protocol version, the host's culture and number format, and the
/// bundled font files (names and bytes paired index for index).
/// </summary>
[MessagePackObject]
public sealed record HelloMessage(
    [property: Key(0)] int ProtocolVersion,
    [property: Key(1)] string CultureName,
    [property: Key(2)] string UiCultureName,
    [property: Key(3)] string[] FontFileNames,
    [property: Key(4)] byte[][] FontFiles,
    [property: Key(5)] NumberFormatSnapshot NumberFormat) : ControlMessage;

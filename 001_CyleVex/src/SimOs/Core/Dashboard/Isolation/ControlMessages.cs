using MessagePack;
using SimOs.Display.Contracts;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>Handshake: protocol version, process id and whether the process runs in an AppContainer.</summary>
[MessagePackObject]
public sealed record ReadyMessage([property: Key(0)] int ProtocolVersion, [property: Key(1)] int ProcessId, [property: Key(2)] bool IsAppContainer, [property: Key(3)] bool IsLessPrivilegedAppContainer = false) : ControlMessage;

/// <summary>Opens a render slot: shared-memory mapping name, request and result event names, frame size and pixel format.</summary>
[MessagePackObject]
public sealed record OpenSlotMessage([property: Key(0)] int SlotId, [property: Key(1)] string MappingName, [property: Key(2)] string RequestEventName, [property: Key(3)] string ResultEventName,
    [property: Key(4)] int Width, [property: Key(5)] int Height, [property: Key(6)] SharedFramePixelFormat PixelFormat) : ControlMessage;

/// <summary>Closes a render slot.</summary>
[MessagePackObject]
public sealed record CloseSlotMessage([property: Key(0)] int SlotId) : ControlMessage;

/// <summary>Layout for one slot: layout version, layout JSON, images, and optional font files and admitted font families.</summary>
[MessagePackObject]
public sealed record SetLayoutMessage([property: Key(0)] int SlotId, [property: Key(1)] int LayoutVersion, [property: Key(2)] string LayoutJson,
    [property: Key(3)] BrokeredImage[] Images, [property: Key(4)] BrokeredFontFile[]? Fonts = null, [property: Key(5)] string[]? AdmittedFamilies = null) : ControlMessage;

/// <summary>One font file: its bytes and the faces it holds.</summary>
[MessagePackObject]
public sealed record BrokeredFontFile([property: Key(0)] byte[] Bytes, [property: Key(1)] BrokeredFontFace[] Faces);

/// <summary>Identity of one font face: family, weights, face weight, face index and variation axis tags and values.</summary>
[MessagePackObject]
public sealed record BrokeredFontFace([property: Key(0)] string Family, [property: Key(1)] int[] Weights, [property: Key(2)] int FaceWeight, [property: Key(3)] int FaceIndex, [property: Key(4)] uint[] AxisTags, [property: Key(5)] float[] AxisValues);

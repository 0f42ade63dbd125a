/*
 * Fixes the byte offsets of the shared frame memory header, the byte values meaning that no
 * command is pending, and the base names of the frame-ready and shutdown events, the header mutex
 * and the touch pipe.
 */
namespace SimOs.Display.Contracts;

/// <summary>
/// Byte offsets and well-known names of the shared frame memory header.
/// </summary>
public static class SharedFrameLayout
{
    /// <summary>
    /// Offsets 0 through 44 step by four, giving twelve 4-byte fields.
    /// </summary>
    public const int MagicOffset = 0;
    public const int VersionOffset = 4;
    public const int WidthOffset = 8;
    public const int HeightOffset = 12;
    public const int StrideOffset = 16;
    public const int PixelFormatOffset = 20;
    public const int TargetFpsOffset = 24;
    public const int BufferSizeOffset = 28;
    public const int ProducerStateOffset = 32;
    public const int ConsumerStateOffset = 36;
    public const int CurrentWriteIndexOffset = 40;
    public const int CurrentReadIndexOffset = 44;
    /// <summary>
    /// The frame sequence takes the 8 bytes from 48 up to 56.
    /// </summary>
    public const int FrameSequenceOffset = 48;
    public const int TimestampsOffset = 56;
    public const int BufferSequencesOffset = 80;
    /// <summary>
    /// From here on, the command fields are single bytes.
    /// </summary>
    public const int BrightnessCommandOffset = 104;
    public const int TouchCommandOffset = 105;
    public const int FpsCommandOffset = 106;
    public const int DirtyRegionCountOffset = 107;
    /// <summary>
    /// Dirty region entries of DirtyRegionEntrySize bytes run from 108 to 236, which leaves room
    /// for 16 entries.
    /// </summary>
    public const int DirtyRegionDataOffset = 108;
    public const int DirtyRegionEntrySize = 8;
    public const int IsMProDetectedOffset = 236;
    public const int DirtyRegionsFrameSequenceOffset = 237;
    /// <summary>
    /// Native width and height take 2 bytes each, at 245 and 247.
    /// </summary>
    public const int DetectedNativeWidthOffset = 245;
    public const int DetectedNativeHeightOffset = 247;
    public const int FirmwareVersionReportedOffset = 249;
    public const int FirmwareVersionMajorOffset = 250;
    public const int FirmwareVersionMinorOffset = 251;
    public const int PartialUpdatesStatusOffset = 252;
    public const int MjpegStatusOffset = 253;
    public const int Lz4StatusOffset = 254;
    public const int TenInchPanelOffset = 255;

    /// <summary>
    /// A command byte holding 255 means no command is pending.
    /// </summary>
    public const byte BrightnessNoCommand = 255;
    public const byte TouchNoCommand = 255;
    public const byte FpsNoCommand = 255;

    public const string FrameReadyEventBaseName = "LandeTor_DisplayHandler_FrameReady";
    public const string ShutdownEventBaseName = "LandeTor_DisplayHandler_Shutdown";
    public const string HeaderMutexBaseName = "LandeTor_DisplayHandler_Mutex";
    public const string TouchPipeBaseName = "LandeTor_DashboardTouch";
}

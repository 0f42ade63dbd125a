namespace SimOs.Display.Contracts;

/// <summary>
/// A changed rectangle of a frame, in pixels. Copied as-is into shared memory, so it stays an
/// 8-byte unmanaged struct (SharedFrameLayout.DirtyRegionEntrySize).
/// </summary>
public readonly record struct DirtyRegion(ushort X, ushort Y, ushort Width, ushort Height);

namespace SimOs.Core.Led;

/// <summary>
/// Optional global-index slice of a frame: <see cref="Start"/> and <see cref="Count"/> are in
/// the same index space as the full frame, not relative to the slice start.
/// </summary>
internal readonly record struct LedFrameWindow(int Start, int Count);

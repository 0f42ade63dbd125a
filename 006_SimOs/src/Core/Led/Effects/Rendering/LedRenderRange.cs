namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// One logical LED range inside a resolved target: its extent in the LED
/// map plus the walk direction. A reversed range reads logical
/// <c>End..Start</c> as the pattern's position 0..n-1.
/// </summary>
public readonly struct LedRenderRange
{
    /// <summary>
    /// Start and End are inclusive.
    /// </summary>
    public LedRenderRange(int start, int end, LedGroupDirection direction = LedGroupDirection.Forward)
    {
        Start = start;
        End = end;
        Direction = direction;
    }

    public int Start { get; }

    public int End { get; }

    public LedGroupDirection Direction { get; }

    public int Count => End - Start + 1;

    public bool IsReversed => Direction == LedGroupDirection.Reversed;

    /// <summary>
    /// For example, Start 4, End 7 reversed: offset 0 maps to 7, offset 3 to 4.
    /// </summary>
    public int IndexAt(int offset) => IsReversed ? End - offset : Start + offset;

    public void Deconstruct(out int start, out int end)
    {
        start = Start;
        end = End;
    }
}

using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led;

/// <summary>
/// Plans the minimal LED window updates for one logical frame.
/// </summary>
/// <remarks>
/// <see cref="MaxWindows"/> is <c>ceil(ledCount / 20)</c>. A full repaint is one window per
/// 20 LEDs, with the last window holding whatever remains.
///
/// Window i of a full repaint starts at i*20 and is min(20, ledCount - i*20) LEDs long.
/// </remarks>
internal static class LedFramePlanner
{
    /// <summary>The most LEDs one window carries.</summary>
    private const int WindowLength = 20;

    /// <summary>
    /// The most windows a plan can produce for <paramref name="ledCount"/> LEDs — one per
    /// <see cref="WindowLength"/> run. Scratch buffers must hold at least this many.
    /// </summary>
    public static int MaxWindows(int ledCount) =>
        ledCount <= 0 ? 0 : (ledCount + WindowLength - 1) / WindowLength;

    /// <summary>
    /// Plans the windows that bring <paramref name="previous"/> up to <paramref name="target"/>.
    /// Colours ride on every window, so a diff at all means carrying that window's full run.
    /// </summary>
    /// <remarks>
    /// A diff needing more windows than a full repaint costs falls back to the full repaint.
    /// Nothing has changed when the plan comes back empty.
    /// </remarks>
    /// <param name="previous">The frame currently on the device.</param>
    /// <param name="target">The frame about to be rendered.</param>
    /// <param name="windows">Caller-owned scratch; at most <see cref="MaxWindows"/> entries are used.</param>
    /// <returns>The number of entries of <paramref name="windows"/> written.</returns>
    public static int Plan(
        ReadOnlySpan<RgbColor> previous,
        ReadOnlySpan<RgbColor> target,
        Span<LedFrameWindow> windows)
    {
        // For 45 LEDs this is 3: windows of 20, 20 and 5 starting at 0, 20 and 40.
        int maxWindows = MaxWindows(target.Length);
        ArgumentOutOfRangeException.ThrowIfLessThan(windows.Length, maxWindows);

        // A length change leaves no per-LED baseline to diff against, so the whole strip is
        // repainted.
        if (previous.Length != target.Length)
        {
            return PlanFull(target.Length, windows);
        }

        // Windows may overlap no changed LED twice: each window skips past its full run, so a
        // change inside a window's run never starts a second window.
        int changed = PlanChanged(previous, target, windows);

        // An empty plan, or one no costlier than a full repaint, is used as it is.
        if (changed == 0 || changed <= maxWindows)
        {
            return changed;
        }

        // Only reached when the diff produced more windows than a full repaint, which the greedy
        // scan cannot do for equal lengths; kept as the cap on the plan's cost.
        return PlanFull(target.Length, windows);
    }

    /// <summary>
    /// Plans a command that is required to reach the device even when neither the colours nor
    /// the brightness have changed — for example an identical frame invalidated by a
    /// reconnection. This is a single window rather than a whole-frame repaint.
    /// </summary>
    public static int PlanCommit(int ledCount, Span<LedFrameWindow> windows)
    {
        if (ledCount <= 0)
        {
            return 0;
        }

        // One window at the start of the strip is enough to make the device accept a write; its
        // colours match what the device already holds.
        windows[0] = new LedFrameWindow(
            Start: 0,
            Count: Math.Min(WindowLength, ledCount));
        return 1;
    }

    /// <summary>Plans a repaint of the entire frame.</summary>
    public static int PlanFull(int ledCount, Span<LedFrameWindow> windows)
    {
        int count = 0;
        // Zero or negative counts write nothing and return 0.
        for (int start = 0; start < ledCount; start += WindowLength)
        {
            windows[count++] = new LedFrameWindow(
                Start: start,
                Count: Math.Min(WindowLength, ledCount - start));
        }

        return count;
    }

    /// <summary>
    /// Plans the windows needed to bring the device to <paramref name="target"/>: each changed
    /// LED not yet covered starts a window of up to <see cref="WindowLength"/> LEDs, which
    /// carries the colours of every LED it covers, changed or not.
    /// </summary>
    private static int PlanChanged(
        ReadOnlySpan<RgbColor> previous,
        ReadOnlySpan<RgbColor> target,
        Span<LedFrameWindow> windows)
    {
        int count = 0;
        int index = 0;
        while (index < target.Length)
        {
            // Unchanged LEDs outside any window are skipped one at a time.
            if (!Differs(previous[index], target[index]))
            {
                index++;
                continue;
            }

            // Near the end of the strip the window shrinks to what remains, e.g. a change at 43 of
            // 45 LEDs gives a 2-LED window.
            int length = Math.Min(WindowLength, target.Length - index);
            windows[count++] = new LedFrameWindow(Start: index, Count: length);
            index += length;
        }

        return count;
    }

    /// <summary>
    /// Only R, G and B are compared; any other field of RgbColor does not count as a change.
    /// </summary>
    private static bool Differs(RgbColor left, RgbColor right) =>
        left.R != right.R || left.G != right.G || left.B != right.B;
}

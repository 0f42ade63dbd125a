namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Computes where existing pods should slide when a new pod is dropped
/// on an overlapping position.
///
/// Algorithm (within-row greedy, MVP):
/// 1. Detect overlapping existing pods.
/// 2. Build a temporary occupation grid (existing pods + drop target slot).
/// 3. For each overlapping pod, try to slide it in a preferred direction:
///    - Determined by cursor position relative to split boundaries (left/right/top/bottom zone).
///    - Fallback order: slide right → slide left → slide down → slide up.
/// 4. If all overlapping pods can be placed without overlap, return positive feedback (Orange).
/// 5. If any pod cannot be placed, return negative feedback (Red/Blocked).
/// </summary>
public sealed class PodDisplacementCalculator
{
    /// <summary>
    /// Compute displacement for a potential drop operation.
    /// </summary>
    /// <param name="dropCol">Target column for the drop.</param>
    /// <param name="dropRow">Target row for the drop.</param>
    /// <param name="dropColSpan">Column span of the pod being dropped.</param>
    /// <param name="dropRowSpan">Row span of the pod being dropped.</param>
    /// <param name="existingPods">All pods currently in the grid (excluding the pod being dragged).</param>
    /// <param name="grid">The current grid definition.</param>
    /// <param name="normalizedDropPosition">
    /// Cursor position normalized to the drop target area:
    /// X in [0, 1] — left to right.
    /// Y in [0, 1] — top to bottom.
    /// Used to determine preferred displacement direction.
    /// </param>
    public DisplacementResult Compute(
        int dropCol,
        int dropRow,
        int dropColSpan,
        int dropRowSpan,
        IReadOnlyList<EditablePodPlacement> existingPods,
        EditableGridDefinition grid,
        System.Windows.Point normalizedDropPosition)
    {
        // ── Step 1: Find overlapping pods ────────────────────────────────────
        var overlappingPods = new List<EditablePodPlacement>();
        foreach (var pod in existingPods)
        {
            if (Overlaps(pod.Column, pod.Row, pod.ColumnSpan, pod.RowSpan,
                         dropCol, dropRow, dropColSpan, dropRowSpan))
            {
                overlappingPods.Add(pod);
            }
        }

        // With nothing overlapping, no pod moves and the drop is reported free.
        if (overlappingPods.Count == 0)
        {
            return new DisplacementResult([], true, DropFeedback.Free);
        }

        // ── Step 2: Build occupation grid (excluding overlapping pods) ────────
        int cols = grid.Columns;
        int rows = grid.Rows;
        // Cells hold the occupying pod id, or null when free; indexing is [column, row].
        var occupied = new string?[cols, rows];

        foreach (var pod in existingPods)
        {
            // Overlapping pods are left unmarked so their current cells count as free targets for
            // each other.
            if (overlappingPods.Contains(pod)) continue; // Will be moved
            MarkOccupied(occupied, pod.Column, pod.Row, pod.ColumnSpan, pod.RowSpan, pod.PodId);
        }

        // Mark the drop target slot itself as occupied
        MarkOccupied(occupied, dropCol, dropRow, dropColSpan, dropRowSpan, "__drop__");

        // ── Step 3: Determine preferred displacement direction ───────────────
        // Based on cursor position relative to split boundaries.
        var directions = GetPreferredDirections(normalizedDropPosition, dropCol, dropRow, cols, rows);

        var entries = new List<PodDisplacementEntry>();
        // Placements are recorded in a copy so each later overlapping pod sees the cells claimed
        // by earlier ones; the order of overlappingPods therefore decides who gets a contested
        // spot.
        var updatedOccupied = (string?[,])occupied.Clone();
        bool allPlaced = true;

        foreach (var pod in overlappingPods)
        {
            bool placed = false;

            foreach (var (slideCol, slideRow) in directions)
            {
                // With slideCol and slideRow each in -1..1, this base offset is a whole span; when
                // a direction is chosen it is replaced below.
                int newCol = pod.Column + slideCol * pod.ColumnSpan;
                int newRow = pod.Row + slideRow * pod.RowSpan;

                // Adjust for multi-unit pods: slide by span amount
                if (slideCol != 0)
                {
                    // Sliding right moves by the dropped pod's width and then clamps to the drop's
                    // right edge; e.g. pod at col 1, drop at col 2 span 3 gives max(1+3, 5) = 5.
                    // Sliding left moves by the pod's own width only, so the result can still
                    // overlap the drop slot and is then rejected by the free-area check.
                    newCol = pod.Column + (slideCol > 0 ? dropColSpan : -pod.ColumnSpan);
                    // When sliding right, pod must start at or after drop target's right edge
                    if (slideCol > 0) newCol = Math.Max(newCol, dropCol + dropColSpan);
                }

                if (slideRow != 0)
                {
                    newRow = pod.Row + (slideRow > 0 ? dropRowSpan : -pod.RowSpan);
                    if (slideRow > 0) newRow = Math.Max(newRow, dropRow + dropRowSpan);
                }

                // Check bounds
                if (newCol < 0 || newCol + pod.ColumnSpan > cols ||
                    newRow < 0 || newRow + pod.RowSpan > rows)
                    continue;

                // Check if new position is free
                if (!IsAreaFree(updatedOccupied, newCol, newRow, pod.ColumnSpan, pod.RowSpan))
                    continue;

                int displacementCol = newCol - pod.Column;
                int displacementRow = newRow - pod.Row;

                entries.Add(new PodDisplacementEntry(pod, displacementCol, displacementRow, DisplacementStatus.Displaceable));

                // Mark new position as occupied for subsequent calculations
                MarkOccupied(updatedOccupied, newCol, newRow, pod.ColumnSpan, pod.RowSpan, pod.PodId);

                placed = true;
                break;
            }

            if (!placed)
            {
                entries.Add(new PodDisplacementEntry(pod, 0, 0, DisplacementStatus.Blocked));
                allPlaced = false;
            }
        }

        // A partial result is never offered: if one pod has nowhere to go, every entry, including
        // ones that found space, is reported Blocked.
        if (!allPlaced)
        {
            // Mark all as blocked if any can't move
            entries = entries.Select(e => e with { Status = DisplacementStatus.Blocked }).ToList();
            return new DisplacementResult(entries, false, DropFeedback.Red);
        }

        return new DisplacementResult(entries, true, DropFeedback.Orange);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Determines the ordered list of preferred displacement directions based on
    /// where the cursor is within the drop area.
    /// </summary>
    private static List<(int col, int row)> GetPreferredDirections(
        System.Windows.Point normalizedPos,
        int dropCol, int dropRow,
        int gridCols, int gridRows)
    {
        // Zone thresholds: edges get a directional preference, center = any direction
        const double edgeThreshold = 0.4; // 40% from the near edge
        // Cursor X or Y between 0.4 and 0.6 sets no preference on that axis, so only the fixed
        // fallback order applies there.
        const double centerThreshold = 0.6; // 40% from the far edge

        bool isLeftZone = normalizedPos.X < edgeThreshold;
        bool isRightZone = normalizedPos.X > centerThreshold;
        bool isTopZone = normalizedPos.Y < edgeThreshold;
        bool isBottomZone = normalizedPos.Y > centerThreshold;

        var directions = new List<(int col, int row)>(4);

        // Primary direction: based on cursor zone
        if (isRightZone)
            directions.Add((1, 0));    // Slide right first
        else if (isLeftZone)
            directions.Add((-1, 0));   // Slide left first

        // Horizontal and vertical preferences are independent; a corner zone adds one of each,
        // horizontal first.
        if (isBottomZone)
            directions.Add((0, 1));    // Slide down first
        else if (isTopZone)
            directions.Add((0, -1));   // Slide up first

        // Ensure all 4 directions are available as fallbacks (in preferred order)
        if (!directions.Contains((1, 0)) && dropCol < gridCols - 1) directions.Add((1, 0));
        if (!directions.Contains((-1, 0)) && dropCol > 0) directions.Add((-1, 0));
        if (!directions.Contains((0, 1)) && dropRow < gridRows - 1) directions.Add((0, 1));
        if (!directions.Contains((0, -1)) && dropRow > 0) directions.Add((0, -1));

        // Final fallback: try all 4 directions regardless
        foreach (var dir in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            if (!directions.Contains(dir)) directions.Add(dir);

        return directions;
    }

    /// <summary>
    /// Returns true when two pods overlap in both dimensions.
    /// </summary>
    private static bool Overlaps(int aCol, int aRow, int aColSpan, int aRowSpan,
                                  int bCol, int bRow, int bColSpan, int bRowSpan)
    {
        // Half-open ranges: rectangles that only touch along an edge do not overlap.
        return aCol < bCol + bColSpan && aCol + aColSpan > bCol &&
               aRow < bRow + bRowSpan && aRow + aRowSpan > bRow;
    }

    /// <summary>
    /// Returns true when the specified rectangular area is completely free (no occupants).
    /// </summary>
    private static bool IsAreaFree(string?[,] grid, int col, int row, int colSpan, int rowSpan)
    {
        // No bounds checks here; callers must pass an area already known to lie inside the grid.
        for (int c = col; c < col + colSpan; c++)
            for (int r = row; r < row + rowSpan; r++)
                if (grid[c, r] != null) return false;
        return true;
    }

    /// <summary>Marks a rectangular area as occupied in the occupation grid.</summary>
    private static void MarkOccupied(string?[,] grid, int col, int row, int colSpan, int rowSpan, string id)
    {
        // Cells outside the grid are skipped silently, so a drop slot that sticks past the edge
        // marks only its in-grid part.
        int cols = grid.GetLength(0);
        int rows = grid.GetLength(1);
        for (int c = col; c < col + colSpan; c++)
            if (c >= 0 && c < cols)
                for (int r = row; r < row + rowSpan; r++)
                    if (r >= 0 && r < rows)
                        grid[c, r] = id;
    }
}

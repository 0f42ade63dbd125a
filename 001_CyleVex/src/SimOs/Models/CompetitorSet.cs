namespace SimOs.Models
{
    /// <summary>
    /// Immutable view over the renderer's current competitor list.
    /// The backing array is owned by the producer and may be longer than Count;
    /// use HasAny / iteration helpers rather than exposing the raw array.
    /// </summary>
    public readonly record struct CompetitorSet
    {
        private readonly CompetitorEntry[]? _entries;
        private readonly int _count;

        public CompetitorSet(CompetitorEntry[]? entries, int count)
        {
            _entries = entries;
            // A null array forces Count to 0 so no other member reads _entries; a count past the
            // array end is cut to its length, and a negative one becomes 0.
            _count = entries == null ? 0 : Math.Clamp(count, 0, entries.Length);
        }

        public int Count => _count;
        public bool HasAny => _count > 0;

        /// <summary>1 for single-class fields; adapters without class data leave this at 0.</summary>
        public int ClassCount { get; init; }
        public bool IsMultiClass => ClassCount > 1;

        // ---- Precomputed player standing (optional; 0 = unknown) ----
        public int PlayerPosition { get; init; }
        public int PlayerClassPosition { get; init; }
        public int PlayerClassEntryCount { get; init; }
        public int CarsAhead { get; init; }
        public int CarsBehind { get; init; }
        /// <summary>
        /// Cars ahead *in the player's class*; in multi-class racing
        /// cars in other classes are not counted.
        /// </summary>
        public int CarsAheadInClass { get; init; }
        public int CarsBehindInClass { get; init; }
        public string? BestLapHolderName { get; init; }
        public float BestLapTime { get; init; }
        public string? ClassBestLapHolderName { get; init; }
        public float ClassBestLapTime { get; init; }

        public CompetitorEntry this[int index] =>
            (uint)index < (uint)_count ? _entries![index] : throw new ArgumentOutOfRangeException(nameof(index));

        public bool TryGet(int index, out CompetitorEntry entry)
        {
            if ((uint)index < (uint)_count) { entry = _entries![index]; return true; }
            entry = default; return false;
        }

        public bool TryGetPlayer(out CompetitorEntry entry)
        {
            for (int i = 0; i < _count; i++)
                if (_entries![i].IsPlayer) { entry = _entries[i]; return true; }
            entry = default; return false;
        }

        /// <summary>rank-th closest car physically ahead (1-based), by relative distance.</summary>
        public bool TryGetAhead(int rank, out CompetitorEntry entry) => TryGetRelative(rank, ahead: true, out entry);
        public bool TryGetBehind(int rank, out CompetitorEntry entry) => TryGetRelative(rank, ahead: false, out entry);

        /// <summary>
        /// Copy this view's live array into a fresh one so the data outlives the
        /// producer's per-frame reuse of its backing buffer. Preserves every
        /// precomputed field; an empty view is returned as-is.
        /// </summary>
        public CompetitorSet ToOwned()
        {
            // An empty view keeps the producer's array reference, which is harmless because Count
            // is 0 and nothing reads it.
            if (_entries == null || _count == 0) return this;
            var copy = new CompetitorEntry[_count];
            System.Array.Copy(_entries, copy, _count);
            // Every init-only field must be listed here; one added to the struct but left out of
            // this initializer comes back as 0 or null in the copy.
            return new CompetitorSet(copy, _count)
            {
                ClassCount = ClassCount,
                PlayerPosition = PlayerPosition,
                PlayerClassPosition = PlayerClassPosition,
                PlayerClassEntryCount = PlayerClassEntryCount,
                CarsAhead = CarsAhead,
                CarsBehind = CarsBehind,
                CarsAheadInClass = CarsAheadInClass,
                CarsBehindInClass = CarsBehindInClass,
                BestLapHolderName = BestLapHolderName,
                BestLapTime = BestLapTime,
                ClassBestLapHolderName = ClassBestLapHolderName,
                ClassBestLapTime = ClassBestLapTime,
            };
        }

        /// <summary>
        /// Iterate without allocation.
        /// </summary>
        public Enumerator GetEnumerator() => new(this);

        /// <summary>
        /// Zero-allocation enumerator over CompetitorSet.
        /// </summary>
        public struct Enumerator
        {
            private readonly CompetitorSet _set;
            private int _index;
            public Enumerator(CompetitorSet set) { _set = set; _index = -1; Current = default; }
            public CompetitorEntry Current { get; private set; }
            public bool MoveNext()
            {
                // Bounded by Count, not the array length, so stale slots past Count in the
                // producer's buffer are never yielded.
                if (++_index >= _set.Count) return false;
                Current = _set[_index];
                return true;
            }
        }

        /// <summary>
        /// Each pass picks the smallest distance strictly greater than the last pick, so rank 3
        /// takes three passes. Cars at exactly the same distance as an earlier pick are skipped,
        /// and a car at distance 0 is never returned.
        /// </summary>
        private bool TryGetRelative(int rank, bool ahead, out CompetitorEntry entry)
        {
            entry = default;
            if (rank < 1 || _count == 0) return false;
            // Selection of the rank-th smallest forward distance; N is tiny so O(rank*N) is fine
            float prev = 0f;
            for (int r = 0; r < rank; r++)
            {
                float best = float.MaxValue;
                CompetitorEntry bestEntry = default;
                bool found = false;
                for (int i = 0; i < _count; i++)
                {
                    var c = _entries![i];
                    if (c.IsPlayer) continue;
                    // Negating lets one loop serve both directions: a car at -12 counts as 12 when
                    // looking behind, and as negative when looking ahead, where it is filtered
                    // out.
                    float d = ahead ? c.RelativeDistance : -c.RelativeDistance;
                    if (d <= prev || d >= best) continue;
                    best = d; bestEntry = c; found = true;
                }
                // Fewer than rank cars on that side means failure, not the farthest car found.
                if (!found) { entry = default; return false; }
                prev = best; entry = bestEntry;
            }
            return true;
        }
    }
}

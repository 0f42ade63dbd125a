/*
 * Takes consistent snapshots of a shared memory block that the game rewrites in place, using the
 * block's sequence number like a sequence lock. An odd value means a write is in progress, and a
 * changed value means a write happened during the copy. ReadSnapshot opens the source on demand,
 * so calling TryConnect first is optional. Only a snapshot that passes the consistency check and
 * carries the supported version is handed out.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Ams2
{
    internal sealed class Ams2SharedMemoryReader : IDisposable
    {
        public const string MapName = "$pcars2$";
        private const uint SupportedVersion = 14;
        private static readonly int SnapshotSize = Unsafe.SizeOf<Ams2SharedMemory>();
        /// <summary>
        /// Byte offset of SequenceNumber within the struct; the file mapping uses it to read that
        /// one word without copying the whole block.
        /// </summary>
        internal static readonly int SequenceNumberOffset = (int)Marshal.OffsetOf<Ams2SharedMemory>(nameof(Ams2SharedMemory.SequenceNumber));

        private readonly IAms2SharedMemorySource _source;
        private readonly byte[] _buffer;

        public Ams2SharedMemoryReader()
            : this(new Ams2SharedMemoryFileMapping(MapName, SnapshotSize))
        {
        }

        internal Ams2SharedMemoryReader(IAms2SharedMemorySource source)
        {
            _source = source;
            _buffer = new byte[SnapshotSize];
        }

        public bool IsConnected => _source.IsOpen;

        public bool TryConnect()
        {
            return _source.TryOpen();
        }

        public Ams2ReadOutcome ReadSnapshot(out Ams2SharedMemory snapshot)
        {
            snapshot = default;
            // Opens the source lazily; if it is still unavailable, the caller gets NoSnapshot.
            if (!_source.IsOpen && !_source.TryOpen())
            {
                return Ams2ReadOutcome.NoSnapshot;
            }

            uint sequenceBefore;
            uint sequenceAfter;
            try
            {
                sequenceBefore = _source.ReadSequenceNumber();
                // Example: 41 is odd, so the game is mid-write and the copy is skipped; 42 allows
                // the copy.
                if (sequenceBefore % 2 != 0)
                {
                    return Ams2ReadOutcome.NoSnapshot;
                }

                _source.CopySnapshot(_buffer);
                sequenceAfter = _source.ReadSequenceNumber();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or IOException)
            {
                // Disposing clears the source's handles, so IsOpen becomes false and the next call
                // tries to reopen.
                _source.Dispose();
                return Ams2ReadOutcome.NoSnapshot;
            }

            // Reinterprets the buffer's bytes as the struct; assigning to the local copies the
            // value, so later reads into _buffer do not change it.
            var candidate = MemoryMarshal.AsRef<Ams2SharedMemory>((ReadOnlySpan<byte>)_buffer);
            // A sequence in the copy or after it that differs from the one read first means the
            // game wrote during the copy, so the data may mix two frames.
            if (candidate.SequenceNumber != sequenceBefore || sequenceAfter != sequenceBefore)
            {
                // Example: 42 read before the copy and 44 after it means a full write finished
                // during the copy, so this frame is dropped.
                return Ams2ReadOutcome.NoSnapshot;
            }

            // The version is checked only after the consistency test, so a torn copy is never
            // reported as an unsupported version.
            if (candidate.Version != SupportedVersion)
            {
                return Ams2ReadOutcome.UnsupportedVersion;
            }

            snapshot = candidate;
            return Ams2ReadOutcome.Snapshot;
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }
}

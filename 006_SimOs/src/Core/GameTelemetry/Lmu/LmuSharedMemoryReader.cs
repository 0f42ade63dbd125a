/*
 * Reads a car-racing telemetry block from a named shared-memory map and parses it into the
 * player's telemetry, the player's scoring, the scoring header and a list of other competitors.
 * While holding a cross-process spin lock, the reader copies the whole block into a private
 * unmanaged buffer, and all parsing then reads from that copy by fixed byte offsets. Callers first
 * call TryConnect, then WaitFrame to block on the data event, then TryRead or TryReadFull, each of
 * which takes a fresh snapshot. The snapshot buffer, lock pointer, name cache and competitor list
 * are per-instance state reused on every call. A failed connect or Dispose releases these through
 * DisconnectPartial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace SimOs.Core.GameTelemetry.Lmu
{
    /// <summary>
    /// The class has no locking of its own around the shared snapshot buffer or the competitor
    /// list, so every read call on one instance writes the same state.
    /// </summary>
    internal sealed class LmuSharedMemoryReader : IDisposable
    {
        /// <summary>
        /// Limits how long TrySnapshot waits for the spin lock; after this time the read returns
        /// false instead of blocking.
        /// </summary>
        private const int ReadLockTimeoutMs = 50;

        /// <summary>
        /// The parameterless constructor supplies these four object names. The internal constructor
        /// lets other names be used.
        /// </summary>
        private readonly string _dataMapName;
        private readonly string _lockMapName;
        private readonly string _lockEventName;
        private readonly string _dataEventName;

        /// <summary>
        /// These stay null until TryConnect succeeds, and DisconnectPartial sets them back to null.
        /// </summary>
        private MemoryMappedFile? _dataMap;
        private MemoryMappedViewAccessor? _dataView;
        private MemoryMappedFile? _lockMap;
        private MemoryMappedViewAccessor? _lockView;
        private EventWaitHandle? _dataEvent;
        private EventWaitHandle? _lockEvent;
        private LmuSpinLock? _spinLock;
        /// <summary>
        /// This raw pointer is obtained with AcquirePointer, and _lockPtrAcquired records that
        /// ReleasePointer must balance it before the view is disposed.
        /// </summary>
        private unsafe byte* _lockPtr;
        private bool _lockPtrAcquired;
        /// <summary>
        /// This unmanaged buffer holds LmuLayout.LayoutSize bytes, and _snapshotAllocated guards
        /// FreeHGlobal so it is freed at most once.
        /// </summary>
        private IntPtr _snapshot;
        private bool _snapshotAllocated;
        private bool _disposed;

        // Byte offsets so the snapshot can be read directly without materializing
        // the LmuSharedMemoryObjectOut or its competitor array.
        private static readonly int TelemBlockOffset = (int)Marshal.OffsetOf<LmuSharedMemoryObjectOut>(nameof(LmuSharedMemoryObjectOut.telemetry));
        private static readonly int ScoringBlockOffset = (int)Marshal.OffsetOf<LmuSharedMemoryObjectOut>(nameof(LmuSharedMemoryObjectOut.scoring));
        /// <summary>
        /// This offset is the sum of two nested offsets: the generic block inside the object, plus
        /// the torque field inside that block.
        /// </summary>
        private static readonly int FfbTorqueOffset = (int)Marshal.OffsetOf<LmuSharedMemoryObjectOut>(nameof(LmuSharedMemoryObjectOut.generic))
            + (int)Marshal.OffsetOf<LmuGeneric>(nameof(LmuGeneric.FFBTorque));

        public LmuSharedMemoryReader()
            : this("LMU_Data", "LMU_SharedMemoryLockData", "LMU_SharedMemoryLockEvent", "LMU_Data_Event")
        {
        }

        /// <summary>
        /// The constructor only stores names; no OS object is opened until TryConnect.
        /// </summary>
        internal LmuSharedMemoryReader(string dataMapName, string lockMapName, string lockEventName, string dataEventName)
        {
            _dataMapName = dataMapName;
            _lockMapName = lockMapName;
            _lockEventName = lockEventName;
            _dataEventName = dataEventName;
        }

        /// <summary>
        /// This is null whenever the reader is not connected.
        /// </summary>
        internal LmuSpinLock? Lock => _spinLock;

        /// <summary>
        /// TryConnect is idempotent, because a non-null _spinLock means every earlier step
        /// succeeded. On a missing map or event, or on an access or IO error, it calls
        /// DisconnectPartial so that a later retry starts from nothing.
        /// </summary>
        public unsafe bool TryConnect()
        {
            if (_spinLock != null)
            {
                return true;
            }

            try
            {
                // The data map must already exist and is opened read-only. If it is absent, the
                // FileNotFoundException path below returns false.
                _dataMap = MemoryMappedFile.OpenExisting(_dataMapName, MemoryMappedFileRights.Read);
                // Passing offset 0 and size 0 maps the whole file.
                _dataView = _dataMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                _snapshot = Marshal.AllocHGlobal(LmuLayout.LayoutSize);
                _snapshotAllocated = true;

                // Unlike the data map, the 8-byte lock map is created by this side if no other
                // process has made it yet.
                _lockMap = MemoryMappedFile.CreateOrOpen(
                    _lockMapName, 8, MemoryMappedFileAccess.ReadWrite);
                _lockView = _lockMap.CreateViewAccessor(0, 8, MemoryMappedFileAccess.ReadWrite);

                // This creates or opens a named auto-reset event, discarding the flag that says
                // which one happened. The data event, by contrast, must already exist.
                _lockEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _lockEventName, out _);
                _dataEvent = EventWaitHandle.OpenExisting(_dataEventName);

                // The pointer is acquired once here and held for the life of the connection;
                // DisconnectPartial releases it.
                _lockView.SafeMemoryMappedViewHandle.AcquirePointer(ref _lockPtr);
                _lockPtrAcquired = true;
                // Offset the base pointer by the view offset so the lock word is
                // addressed at the start of the requested view.
                _spinLock = new LmuSpinLock((IntPtr)_lockPtr + (int)_lockView.PointerOffset, _lockEvent);
                // _spinLock is assigned last, so its non-null value marks a complete connection.
                return true;
            }
            catch (FileNotFoundException)
            {
                DisconnectPartial();
                return false;
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
            {
                DisconnectPartial();
                return false;
            }
        }

        /// <summary>
        /// WaitFrame returns true only when the data event is signalled. A timeout gives
        /// WaitTimeout, cancellation gives index 1, and when the reader is not connected it returns
        /// false immediately; all three cases return false.
        /// </summary>
        public bool WaitFrame(int timeoutMs, CancellationToken cancellationToken)
        {
            if (_dataEvent == null)
            {
                return false;
            }

            // If both handles are signalled at once, WaitAny reports the lowest index, so the data
            // event wins over cancellation.
            return WaitHandle.WaitAny(new[] { _dataEvent, cancellationToken.WaitHandle }, timeoutMs) == 0;
        }

        /// <summary>
        /// This view is the live shared memory, read without the spin lock; it is null when
        /// disconnected.
        /// </summary>
        internal MemoryMappedViewAccessor? GetDataView() => _dataView;

        // Byte offsets inside each vehicle-scoring slot, used to build the competitor
        // snapshot without marshalling whole slots.
        private static readonly int CompetitorIdOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mID));
        /// <summary>
        /// Each offset is relative to the start of one vehicle-scoring slot, and FillCompetitors
        /// adds it to the slot pointer.
        /// </summary>
        private static readonly int CompetitorDriverNameOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mDriverName));
        private static readonly int CompetitorTotalLapsOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mTotalLaps));
        private static readonly int CompetitorLapDistOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mLapDist));
        private static readonly int CompetitorBestLapTimeOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mBestLapTime));
        private static readonly int CompetitorLastLapTimeOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mLastLapTime));
        private static readonly int CompetitorPlaceOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mPlace));
        private static readonly int CompetitorVehicleClassOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mVehicleClass));
        private static readonly int CompetitorTimeBehindLeaderOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mTimeBehindLeader));
        private static readonly int CompetitorInPitsOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mInPits));
        private static readonly int CompetitorVehicleNameOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mVehicleName));
        private static readonly int CompetitorNumPitstopsOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mNumPitstops));
        private static readonly int CompetitorPosOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mPos));
        /// <summary>
        /// The Y and Z offsets add the LmuVec3 field offset to mPos, while the first coordinate is
        /// read at mPos itself.
        /// </summary>
        private static readonly int CompetitorPosYOffset =
            CompetitorPosOffset + (int)Marshal.OffsetOf<LmuVec3>(nameof(LmuVec3.y));
        private static readonly int CompetitorPosZOffset =
            CompetitorPosOffset + (int)Marshal.OffsetOf<LmuVec3>(nameof(LmuVec3.z));
        private static readonly int CompetitorSectorOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mSector));
        private static readonly int CompetitorCurSector1Offset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mCurSector1));
        private static readonly int CompetitorCurSector2Offset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mCurSector2));
        private static readonly int CompetitorLastSector2Offset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mLastSector2));
        private static readonly int CompetitorBestSector1Offset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mBestSector1));
        private static readonly int CompetitorBestSector2Offset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mBestSector2));
        private static readonly int CompetitorPitStateOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mPitState));
        private static readonly int CompetitorInGarageStallOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mInGarageStall));
        private static readonly int CompetitorFlagOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mFlag));
        private static readonly int CompetitorSteamIdOffset =
            (int)Marshal.OffsetOf<LmuVehicleScoringInfoV01>(nameof(LmuVehicleScoringInfoV01.mSteamID));

        /// <summary>
        /// These lengths set how many raw bytes FillCompetitors compares and decodes for each name
        /// field.
        /// </summary>
        private const int CompetitorNameLength = 32;
        private const int CompetitorModelNameLength = 64;

        /// <summary>
        /// The same list instance is handed to every TryReadFull caller, and it is cleared and
        /// refilled on each call.
        /// </summary>
        private readonly List<LmuCompetitor> _competitors = new();

        // Cached name strings keyed by the car id, re-decoded only when the
        // underlying bytes change.
        private readonly Dictionary<int, CompetitorNames> _nameCache = new();

        /// <summary>
        /// Each entry pairs the last raw bytes with their decoded string. The empty starting arrays
        /// never match a full-length span, so the first sight of a car always decodes.
        /// </summary>
        private sealed class CompetitorNames
        {
            public byte[] DriverBytes { get; set; } = Array.Empty<byte>();
            public string DriverName { get; set; } = string.Empty;
            public byte[] ClassBytes { get; set; } = Array.Empty<byte>();
            public string VehicleClass { get; set; } = string.Empty;
            public byte[] ModelBytes { get; set; } = Array.Empty<byte>();
            public string VehicleName { get; set; } = string.Empty;
        }

        // Reads the player's telemetry, player vehicle scoring, top-level scoring header, and the
        // competitor list into the caller's out-params. The competitor list is reused and
        // refilled on every call.
        internal unsafe bool TryReadFull(
            out LmuTelemInfoV01 telem,
            out LmuVehicleScoringInfoV01 player,
            out LmuScoringInfoV01 info,
            out IReadOnlyList<LmuCompetitor> competitors,
            out float ffbTorque)
        {
            telem = default;
            player = default;
            info = default;
            // The list is handed out before any check, so on failure the caller still gets it,
            // empty because of the Clear below.
            competitors = _competitors;
            ffbTorque = 0f;
            _competitors.Clear();
            if (!TrySnapshot() || !TryReadPlayer(_snapshot, out telem, out player, out info))
            {
                return false;
            }

            // The torque is read from the snapshot copy, not the live view, so it comes from the
            // same frame as the rest.
            ffbTorque = Unsafe.ReadUnaligned<float>((void*)(_snapshot + FfbTorqueOffset));
            // The player's id is passed so that the player's own slot is left out of the
            // competitor list.
            FillCompetitors(_snapshot, info.mNumVehicles, player.mID);
            return true;
        }

        // Extracts the player's telemetry, the player's vehicle-scoring block, and the
        // top-level scoring header directly from a snapshot of the shared-memory view.
        internal static bool TryReadPlayer(
            IntPtr basePtr,
            out LmuTelemInfoV01 telem,
            out LmuVehicleScoringInfoV01 scoring,
            out LmuScoringInfoV01 info)
        {
            // Every out value starts at default, but a false return can still leave telem and info
            // filled if the player search finds nothing.
            telem = default;
            scoring = default;
            info = default;

            // Player id at block start + 1, telemetry-present flag at block start + 2.
            byte playerId = Marshal.ReadByte(basePtr + TelemBlockOffset + 1);
            byte haveTelemetry = Marshal.ReadByte(basePtr + TelemBlockOffset + 2);
            // The telemetry is rejected when its present-flag byte is 0 or when the id byte is at
            // or above 104. For example, flag 1 with id 3 reads telemetry at TelemetryArrayBase +
            // 3 × TelemetryStride.
            if (haveTelemetry == 0 || playerId >= 104)
            {
                return false;
            }

            // Telemetry is indexed by the id byte, but the scoring slot is found by searching for
            // mIsPlayer, so these two lookups do not depend on each other.
            telem = Marshal.PtrToStructure<LmuTelemInfoV01>(
                basePtr + LmuLayout.TelemetryArrayBase + playerId * LmuLayout.TelemetryStride);
            // The scoring header sits at the start of the scoring block.
            info = Marshal.PtrToStructure<LmuScoringInfoV01>(basePtr + ScoringBlockOffset);
            // The same bound of 104 caps the loop. A negative mNumVehicles gives a negative count,
            // which skips the loop and returns false.
            int count = Math.Min(info.mNumVehicles, 104);
            for (int i = 0; i < count; i++)
            {
                // Each slot is marshalled in full until the player's slot is found; this is why
                // FillCompetitors reads its fields by offset instead.
                var candidate = Marshal.PtrToStructure<LmuVehicleScoringInfoV01>(
                    basePtr + LmuLayout.ScoringVehArrayBase + i * LmuLayout.ScoringVehStride);
                if (candidate.mIsPlayer)
                {
                    scoring = candidate;
                    return true;
                }
            }

            return false;
        }

        private unsafe bool TrySnapshot()
        {
            // The method fails without touching the buffer unless the reader is connected and the
            // snapshot buffer exists.
            if (_dataView == null || _spinLock == null || !_snapshotAllocated)
            {
                return false;
            }

            byte* p = null;
            // The view pointer is acquired before taking the lock, and the outer finally releases
            // it even when the lock times out.
            _dataView.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            try
            {
                // If the lock cannot be taken within the timeout, the snapshot keeps the previous
                // frame's bytes and the method returns false.
                if (!_spinLock.Enter(ReadLockTimeoutMs))
                {
                    return false;
                }
                try
                {
                    // The source is the view base adjusted by PointerOffset. The lock is held only
                    // for this one copy of LayoutSize bytes, and all later parsing reads the
                    // private copy.
                    Buffer.MemoryCopy(
                        (void*)((IntPtr)p + (int)_dataView.PointerOffset),
                        (void*)_snapshot,
                        LmuLayout.LayoutSize,
                        LmuLayout.LayoutSize);
                    return true;
                }
                finally
                {
                    // Exit is reached only after a successful Enter, because a failed Enter
                    // returns before this try block.
                    _spinLock.Exit();
                }
            }
            finally
            {
                _dataView.SafeMemoryMappedViewHandle.ReleasePointer();
            }
        }

        /// <summary>
        /// This lighter read skips the competitors and torque, and it does not clear _competitors,
        /// so the list from the last TryReadFull stays as it was.
        /// </summary>
        internal bool TryRead(out LmuTelemInfoV01 telem, out LmuVehicleScoringInfoV01 scoring, out LmuScoringInfoV01 info)
        {
            telem = default;
            scoring = default;
            info = default;
            if (!TrySnapshot())
            {
                return false;
            }
            return TryReadPlayer(_snapshot, out telem, out scoring, out info);
        }

        private unsafe void FillCompetitors(IntPtr basePtr, int numVehicles, int playerId)
        {
            // Here the slot count is capped at 104 in the same way as in TryReadPlayer.
            int count = Math.Min(numVehicles, 104);
            for (int i = 0; i < count; i++)
            {
                var slotPtr = basePtr + LmuLayout.ScoringVehArrayBase + i * LmuLayout.ScoringVehStride;
                int id = Unsafe.ReadUnaligned<int>((void*)(slotPtr + CompetitorIdOffset));
                // This skips the player by comparing ids, whereas TryReadPlayer finds the player
                // by the mIsPlayer flag.
                if (id == playerId)
                {
                    continue;
                }

                // These spans point into the snapshot, which the next TrySnapshot overwrites;
                // ResolveNames copies the bytes before keeping them.
                var driverSpan = new ReadOnlySpan<byte>((void*)(slotPtr + CompetitorDriverNameOffset), CompetitorNameLength);
                var classSpan = new ReadOnlySpan<byte>((void*)(slotPtr + CompetitorVehicleClassOffset), CompetitorNameLength);
                var modelSpan = new ReadOnlySpan<byte>((void*)(slotPtr + CompetitorVehicleNameOffset), CompetitorModelNameLength);

                var (driverName, vehicleClass, vehicleName) = ResolveNames(id, driverSpan, classSpan, modelSpan);
                // The SteamID field is read from the slot and reduced to an int key below.
                ulong steamId = Unsafe.ReadUnaligned<ulong>((void*)(slotPtr + CompetitorSteamIdOffset));
                int stableId = ResolveStableId(id, steamId);
                // A new LmuCompetitor is built from each slot on every call. The argument order
                // must match the constructor's parameter order exactly.
                _competitors.Add(new LmuCompetitor(
                    id,
                    stableId,
                    Unsafe.ReadUnaligned<byte>((void*)(slotPtr + CompetitorPlaceOffset)),
                    Unsafe.ReadUnaligned<short>((void*)(slotPtr + CompetitorTotalLapsOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorLapDistOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorLastLapTimeOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorBestLapTimeOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorTimeBehindLeaderOffset)),
                    Unsafe.ReadUnaligned<byte>((void*)(slotPtr + CompetitorInPitsOffset)) != 0,
                    driverName,
                    vehicleClass,
                    vehicleName,
                    Unsafe.ReadUnaligned<short>((void*)(slotPtr + CompetitorNumPitstopsOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorPosOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorPosYOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorPosZOffset)),
                    Unsafe.ReadUnaligned<sbyte>((void*)(slotPtr + CompetitorSectorOffset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorCurSector1Offset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorCurSector2Offset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorLastSector2Offset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorBestSector1Offset)),
                    Unsafe.ReadUnaligned<double>((void*)(slotPtr + CompetitorBestSector2Offset)),
                    Unsafe.ReadUnaligned<byte>((void*)(slotPtr + CompetitorPitStateOffset)),
                    Unsafe.ReadUnaligned<byte>((void*)(slotPtr + CompetitorInGarageStallOffset)) != 0,
                    Unsafe.ReadUnaligned<byte>((void*)(slotPtr + CompetitorFlagOffset))));
            }
        }

        /// <summary>
        /// A zero SteamID falls back to the slot id. Otherwise only the low 32 bits are kept, so
        /// 0x1_8000_0000 becomes int.MinValue, and the result may be negative.
        /// </summary>
        private static int ResolveStableId(int slotId, ulong steamId)
        {
            if (steamId == 0)
            {
                return slotId;
            }
            // Steam IDs are 64-bit; cast down so the competitor pipeline can keep its int key.
            return unchecked((int)steamId);
        }

        private (string DriverName, string VehicleClass, string VehicleName) ResolveNames(
            int carId, ReadOnlySpan<byte> driverSpan, ReadOnlySpan<byte> classSpan, ReadOnlySpan<byte> modelSpan)
        {
            // An entry is created the first time a car id is seen. Entries are never removed, so
            // the cache holds every id seen during the reader's life.
            if (!_nameCache.TryGetValue(carId, out var cached))
            {
                cached = new CompetitorNames();
                _nameCache[carId] = cached;
            }

            // Compare the raw bytes first; only decode into a string when they change.
            if (!driverSpan.SequenceEqual(cached.DriverBytes))
            {
                // The bytes are copied with ToArray because the span points into the snapshot
                // buffer, which the next frame overwrites.
                cached.DriverBytes = driverSpan.ToArray();
                cached.DriverName = RacingTelemetryMath.GetString(driverSpan);
            }

            if (!classSpan.SequenceEqual(cached.ClassBytes))
            {
                cached.ClassBytes = classSpan.ToArray();
                cached.VehicleClass = RacingTelemetryMath.GetString(classSpan);
            }

            if (!modelSpan.SequenceEqual(cached.ModelBytes))
            {
                cached.ModelBytes = modelSpan.ToArray();
                cached.VehicleName = RacingTelemetryMath.GetString(modelSpan);
            }

            // When the bytes are unchanged, the cached strings are returned, so an unchanged name
            // is not decoded again.
            return (cached.DriverName, cached.VehicleClass, cached.VehicleName);
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisconnectPartial();
        }

        /// <summary>
        /// DisconnectPartial tolerates any partly finished TryConnect, because each release is
        /// guarded by a flag or a null check.
        /// </summary>
        private unsafe void DisconnectPartial()
        {
            // Clearing the lock first makes TryConnect and TrySnapshot treat the reader as
            // disconnected.
            _spinLock = null;
            if (_lockPtrAcquired)
            {
                // The lock pointer must be released before _lockView is disposed below.
                _lockView!.SafeMemoryMappedViewHandle.ReleasePointer();
                _lockPtrAcquired = false;
                _lockPtr = null;
            }
            if (_snapshotAllocated)
            {
                Marshal.FreeHGlobal(_snapshot);
                _snapshotAllocated = false;
                _snapshot = IntPtr.Zero;
            }
            // The null-conditional calls cover connects that failed after creating only some of
            // these objects.
            _dataView?.Dispose();
            _dataMap?.Dispose();
            _lockView?.Dispose();
            _lockMap?.Dispose();
            _dataEvent?.Dispose();
            _lockEvent?.Dispose();
            // The fields are set to null so that a later TryConnect opens everything afresh.
            _dataView = null;
            _dataMap = null;
            _lockView = null;
            _lockMap = null;
            _dataEvent = null;
            _lockEvent = null;
        }
    }
}

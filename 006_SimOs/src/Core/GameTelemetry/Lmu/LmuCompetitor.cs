using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using SimOs.Core.GameTelemetry.Lmu;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Lmu;

/// <summary>
/// Named byte offsets of the LMU shared-memory fields the plugin reads.
/// </summary>
internal static class LmuLayout
{
    /// <summary>
    /// Offset of the first telemetry element: the telemetry block's offset plus telemInfo's offset
    /// within that block.
    /// </summary>
    public static readonly int TelemetryArrayBase = (int)Marshal.OffsetOf<LmuSharedMemoryObjectOut>(nameof(LmuSharedMemoryObjectOut.telemetry))
                                                    + (int)Marshal.OffsetOf<LmuTelemetryData>(nameof(LmuTelemetryData.telemInfo));

    /// <summary>
    /// Marshalled size of one telemetry element.
    /// </summary>
    public static readonly int TelemetryStride = Marshal.SizeOf<LmuTelemInfoV01>();

    /// <summary>
    /// Offset of the first vehicle scoring element, built the same way from the scoring block.
    /// </summary>
    public static readonly int ScoringVehArrayBase = (int)Marshal.OffsetOf<LmuSharedMemoryObjectOut>(nameof(LmuSharedMemoryObjectOut.scoring))
                                                     + (int)Marshal.OffsetOf<LmuScoringData>(nameof(LmuScoringData.vehScoringInfo));

    public static readonly int ScoringVehStride = Marshal.SizeOf<LmuVehicleScoringInfoV01>();

    public static readonly int LayoutSize = Marshal.SizeOf<LmuSharedMemoryObjectOut>();

}

/// <summary>
/// Spin lock over the LMU shared-memory lock block: a waiting-reader count
/// at offset 0 and the lock state at offset 4, with an event that is
/// signalled on release while readers are waiting.
/// </summary>
internal sealed class LmuSpinLock
{
    private const int MaxSpins = 4000;

    private readonly unsafe byte* _p;
    private readonly EventWaitHandle _lockEvent;

    public unsafe LmuSpinLock(nint lockBase, EventWaitHandle lockEvent)
    {
        _p = (byte*)lockBase;
        _lockEvent = lockEvent;
    }

    /// <summary>
    /// Attempts to acquire the lock. Returns false if the lock is not acquired.
    /// </summary>
    public unsafe bool Enter(int timeoutMs)
    {
        ref var state = ref Unsafe.AsRef<int>(_p + 4);

        // Spin briefly first; only after 4000 failed attempts register as a waiter and block on
        // the event.
        for (var i = 0; i < MaxSpins; i++)
            if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
                return true;

        ref var waiting = ref Unsafe.AsRef<int>(_p);

        // Counting this reader as waiting before it blocks makes Exit signal the event.
        Interlocked.Increment(ref waiting);
        try
        {
            // The timeout starts once spinning is done, so the total wait can go beyond timeoutMs.
            var deadline = Environment.TickCount64 + timeoutMs;
            int remaining;
            do
            {
                if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
                    return true;

                remaining = (int)(deadline - Environment.TickCount64);
            } while (remaining > 0 && _lockEvent.WaitOne(remaining));
            return false;
        }
        finally
        {
            // The waiting count is decremented on every exit path, so it does not drift upward
            // across failed attempts.
            Interlocked.Decrement(ref waiting);
        }
    }

    /// <summary>
    /// Releases the lock
    /// </summary>
    public unsafe void Exit()
    {
        // Release the lock state before reading the waiter count, so a woken waiter finds the lock
        // free.
        Interlocked.Exchange(ref Unsafe.AsRef<int>(_p + 4), 0);
        if (Volatile.Read(ref Unsafe.AsRef<int>(_p)) > 0)
            _lockEvent.Set();
    }
}

/// <summary>
/// One competitor's standings, timing and position data for a single frame.
/// </summary>
internal readonly record struct LmuCompetitor(
    int Id,
    int StableId,
    int Place,
    int TotalLaps,
    double LapDist,
    double LastLapTime,
    double BestLapTime,
    double TimeBehindLeader,
    bool InPits,
    string DriverName,
    string VehicleClass,
    string VehicleName,
    int PitStopCount,
    double PositionX,
    double PositionY,
    double PositionZ,
    sbyte Sector,
    double CurSector1,
    double CurSector2,
    double LastSector2,
    double BestSector1,
    double BestSector2,
    byte PitState,
    bool InGarageStall,
    byte Flag);

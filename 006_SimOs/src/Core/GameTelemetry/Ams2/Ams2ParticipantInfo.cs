using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Ams2;

/// <summary>
/// One 100-byte participant entry of the game's block (name, world position and the fields below).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 100)]
internal struct Ams2ParticipantInfo
{
    [FieldOffset(0)] public byte IsActive;
    [FieldOffset(1)] public ByteArray64 Name;
    [FieldOffset(68)] public FloatArray3 WorldPosition;
    [FieldOffset(80)] public float CurrentLapDistance;
    [FieldOffset(84)] public uint RacePosition;
    [FieldOffset(88)] public uint LapsCompleted;
    [FieldOffset(92)] public uint CurrentLap;
    [FieldOffset(96)] public int CurrentSector;
}

[InlineArray(64)]
internal struct Ams2ParticipantInfoArray64
{
    private Ams2ParticipantInfo _element0;
}

/// <summary>Result of one <see cref="Ams2SharedMemoryReader.ReadSnapshot"/> call.</summary>
internal enum Ams2ReadOutcome
{
    NoSnapshot,
    UnsupportedVersion,
    Snapshot,
}

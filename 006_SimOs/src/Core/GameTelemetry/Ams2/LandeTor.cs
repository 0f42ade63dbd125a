/*
 * Describes a 20,700-byte block of game telemetry at fixed byte offsets, so a raw copy of that
 * memory can be viewed as one value without parsing field by field. Ams2SharedMemory holds
 * session, timing, car, tyre, weather and per-participant arrays. The InlineArray structs give its
 * fixed-length buffers an inline, contiguous layout, so each occupies exactly its element count
 * times its element size. IAms2SharedMemorySource is the contract for obtaining those bytes: it
 * reports whether it is open, tries to open, reads a sequence number, and copies a snapshot into a
 * byte array the caller supplies.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Ams2;

/// <summary>
/// Size pins the struct at 20700 bytes, which LaunchStage ends exactly at 20696 plus 4. Every field
/// sets its own offset, so reordering declarations changes nothing, but editing an offset or an
/// array length shifts which bytes each field reads.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 20700)]
internal struct Ams2SharedMemory
{
    [FieldOffset(0)] public uint Version;
    [FieldOffset(4)] public uint BuildVersionNumber;
    [FieldOffset(8)] public uint GameState;
    [FieldOffset(12)] public uint SessionState;
    [FieldOffset(16)] public uint RaceState;
    [FieldOffset(20)] public int ViewedParticipantIndex;
    [FieldOffset(24)] public int NumParticipants;
    /// <summary>
    /// The span from offset 28 to 6428 gives this array 6400 bytes, and the next field starts where
    /// it ends.
    /// </summary>
    [FieldOffset(28)] public Ams2ParticipantInfoArray64 ParticipantInfo;
    [FieldOffset(6428)] public float UnfilteredThrottle;
    [FieldOffset(6432)] public float UnfilteredBrake;
    [FieldOffset(6436)] public float UnfilteredSteering;
    [FieldOffset(6440)] public float UnfilteredClutch;
    /// <summary>
    /// Names are raw 64-byte buffers, not strings: 6444 plus 64 gives the next offset, 6508.
    /// </summary>
    [FieldOffset(6444)] public ByteArray64 CarName;
    [FieldOffset(6508)] public ByteArray64 CarClassName;
    [FieldOffset(6572)] public uint LapsInEvent;
    [FieldOffset(6576)] public ByteArray64 TrackLocation;
    [FieldOffset(6640)] public ByteArray64 TrackVariation;
    [FieldOffset(6704)] public float TrackLength;
    [FieldOffset(6708)] public int NumSectors;
    /// <summary>
    /// A single byte, followed by three unused bytes so that BestLapTime lands on the 4-aligned
    /// offset 6716; AntiLockActive and BoostActive are padded the same way.
    /// </summary>
    [FieldOffset(6712)] public byte LapInvalidated;
    [FieldOffset(6716)] public float BestLapTime;
    [FieldOffset(6720)] public float LastLapTime;
    [FieldOffset(6724)] public float CurrentTime;
    [FieldOffset(6728)] public float SplitTimeAhead;
    [FieldOffset(6732)] public float SplitTimeBehind;
    [FieldOffset(6736)] public float SplitTime;
    [FieldOffset(6740)] public float EventTimeRemaining;
    [FieldOffset(6744)] public float PersonalFastestLapTime;
    [FieldOffset(6748)] public float WorldFastestLapTime;
    [FieldOffset(6752)] public float CurrentSector1Time;
    [FieldOffset(6756)] public float CurrentSector2Time;
    [FieldOffset(6760)] public float CurrentSector3Time;
    [FieldOffset(6764)] public float FastestSector1Time;
    [FieldOffset(6768)] public float FastestSector2Time;
    [FieldOffset(6772)] public float FastestSector3Time;
    [FieldOffset(6776)] public float PersonalFastestSector1Time;
    [FieldOffset(6780)] public float PersonalFastestSector2Time;
    [FieldOffset(6784)] public float PersonalFastestSector3Time;
    [FieldOffset(6788)] public float WorldFastestSector1Time;
    [FieldOffset(6792)] public float WorldFastestSector2Time;
    [FieldOffset(6796)] public float WorldFastestSector3Time;
    [FieldOffset(6800)] public uint HighestFlagColour;
    [FieldOffset(6804)] public uint HighestFlagReason;
    [FieldOffset(6808)] public uint PitMode;
    [FieldOffset(6812)] public uint PitSchedule;
    [FieldOffset(6816)] public uint CarFlags;
    [FieldOffset(6820)] public float OilTempCelsius;
    [FieldOffset(6824)] public float OilPressureKPa;
    [FieldOffset(6828)] public float WaterTempCelsius;
    [FieldOffset(6832)] public float WaterPressureKPa;
    [FieldOffset(6836)] public float FuelPressureKPa;
    [FieldOffset(6840)] public float FuelLevel;
    [FieldOffset(6844)] public float FuelCapacity;
    [FieldOffset(6848)] public float Speed;
    [FieldOffset(6852)] public float Rpm;
    [FieldOffset(6856)] public float MaxRPM;
    [FieldOffset(6860)] public float Brake;
    [FieldOffset(6864)] public float Throttle;
    [FieldOffset(6868)] public float Clutch;
    [FieldOffset(6872)] public float Steering;
    [FieldOffset(6876)] public int Gear;
    [FieldOffset(6880)] public int NumGears;
    [FieldOffset(6884)] public float OdometerKM;
    [FieldOffset(6888)] public byte AntiLockActive;
    [FieldOffset(6892)] public int LastOpponentCollisionIndex;
    [FieldOffset(6896)] public float LastOpponentCollisionMagnitude;
    [FieldOffset(6900)] public byte BoostActive;
    [FieldOffset(6904)] public float BoostAmount;
    /// <summary>
    /// FloatArray3 is 12 bytes, so each of these vectors advances the offset by 12: 6908, 6920,
    /// 6932 and on.
    /// </summary>
    [FieldOffset(6908)] public FloatArray3 Orientation;
    [FieldOffset(6920)] public FloatArray3 LocalVelocity;
    [FieldOffset(6932)] public FloatArray3 WorldVelocity;
    [FieldOffset(6944)] public FloatArray3 AngularVelocity;
    [FieldOffset(6956)] public FloatArray3 LocalAcceleration;
    [FieldOffset(6968)] public FloatArray3 WorldAcceleration;
    [FieldOffset(6980)] public FloatArray3 ExtentsCentre;
    /// <summary>
    /// UintArray4 and FloatArray4 are 16 bytes each, four 4-byte elements, so each of these fields
    /// advances the offset by 16.
    /// </summary>
    [FieldOffset(6992)] public UintArray4 TyreFlags;
    [FieldOffset(7008)] public UintArray4 Terrain;
    [FieldOffset(7024)] public FloatArray4 TyreY;
    [FieldOffset(7040)] public FloatArray4 TyreRPS;
    [FieldOffset(7056)] public FloatArray4 TyreSlipSpeed;
    [FieldOffset(7072)] public FloatArray4 TyreTemp;
    [FieldOffset(7088)] public FloatArray4 TyreGrip;
    [FieldOffset(7104)] public FloatArray4 TyreHeightAboveGround;
    [FieldOffset(7120)] public FloatArray4 TyreLateralStiffness;
    [FieldOffset(7136)] public FloatArray4 TyreWear;
    [FieldOffset(7152)] public FloatArray4 BrakeDamage;
    [FieldOffset(7168)] public FloatArray4 SuspensionDamage;
    [FieldOffset(7184)] public FloatArray4 BrakeTempCelsius;
    [FieldOffset(7200)] public FloatArray4 TyreTreadTemp;
    [FieldOffset(7216)] public FloatArray4 TyreLayerTemp;
    [FieldOffset(7232)] public FloatArray4 TyreCarcassTemp;
    [FieldOffset(7248)] public FloatArray4 TyreRimTemp;
    [FieldOffset(7264)] public FloatArray4 TyreInternalAirTemp;
    [FieldOffset(7280)] public uint CrashState;
    [FieldOffset(7284)] public float AeroDamage;
    [FieldOffset(7288)] public float EngineDamage;
    [FieldOffset(7292)] public float AmbientTemperature;
    [FieldOffset(7296)] public float TrackTemperature;
    [FieldOffset(7300)] public float RainDensity;
    [FieldOffset(7304)] public float WindSpeed;
    [FieldOffset(7308)] public float WindDirectionX;
    [FieldOffset(7312)] public float WindDirectionY;
    [FieldOffset(7316)] public float CloudBrightness;
    [FieldOffset(7320)] public uint SequenceNumber;
    [FieldOffset(7324)] public FloatArray4 WheelLocalPositionY;
    [FieldOffset(7340)] public FloatArray4 SuspensionTravel;
    [FieldOffset(7356)] public FloatArray4 SuspensionVelocity;
    [FieldOffset(7372)] public FloatArray4 AirPressure;
    [FieldOffset(7388)] public float EngineSpeed;
    [FieldOffset(7392)] public float EngineTorque;
    [FieldOffset(7396)] public FloatArray2 Wings;
    [FieldOffset(7404)] public float HandBrake;
    /// <summary>
    /// Each FloatArray64 takes 64 × 4 = 256 bytes: 7408 + 256 = 7664, and so on until LastLapTimes
    /// ends at 9456.
    /// </summary>
    [FieldOffset(7408)] public FloatArray64 CurrentSector1Times;
    [FieldOffset(7664)] public FloatArray64 CurrentSector2Times;
    [FieldOffset(7920)] public FloatArray64 CurrentSector3Times;
    [FieldOffset(8176)] public FloatArray64 FastestSector1Times;
    [FieldOffset(8432)] public FloatArray64 FastestSector2Times;
    [FieldOffset(8688)] public FloatArray64 FastestSector3Times;
    [FieldOffset(8944)] public FloatArray64 FastestLapTimes;
    [FieldOffset(9200)] public FloatArray64 LastLapTimes;
    [FieldOffset(9456)] public ByteArray64 LapsInvalidated;
    [FieldOffset(9520)] public UintArray64 RaceStates;
    [FieldOffset(9776)] public UintArray64 PitModes;
    /// <summary>
    /// 64 three-float entries take 64 × 12 = 768 bytes, ending at 10800.
    /// </summary>
    [FieldOffset(10032)] public FloatArray3Array64 Orientations;
    [FieldOffset(10800)] public FloatArray64 Speeds;
    /// <summary>
    /// 64 names of 64 bytes each take 4096 bytes: 11056 + 4096 = 15152, and the class names that
    /// follow end at 19248.
    /// </summary>
    [FieldOffset(11056)] public ByteArray64Array64 CarNames;
    [FieldOffset(15152)] public ByteArray64Array64 CarClassNames;
    [FieldOffset(19248)] public int EnforcedPitStopLap;
    [FieldOffset(19252)] public ByteArray64 TranslatedTrackLocation;
    [FieldOffset(19316)] public ByteArray64 TranslatedTrackVariation;
    [FieldOffset(19380)] public float BrakeBias;
    [FieldOffset(19384)] public float TurboBoostPressure;
    /// <summary>
    /// Four 40-byte names take 160 bytes, ending at 19548.
    /// </summary>
    [FieldOffset(19388)] public ByteArray40Array4 TyreCompound;
    [FieldOffset(19548)] public UintArray64 PitSchedules;
    [FieldOffset(19804)] public UintArray64 HighestFlagColours;
    [FieldOffset(20060)] public UintArray64 HighestFlagReasons;
    [FieldOffset(20316)] public UintArray64 Nationalities;
    [FieldOffset(20572)] public float SnowDensity;
    [FieldOffset(20576)] public float SessionDuration;
    [FieldOffset(20580)] public int SessionAdditionalLaps;
    [FieldOffset(20584)] public FloatArray4 TyreTempLeft;
    [FieldOffset(20600)] public FloatArray4 TyreTempCenter;
    [FieldOffset(20616)] public FloatArray4 TyreTempRight;
    [FieldOffset(20632)] public uint DrsState;
    [FieldOffset(20636)] public FloatArray4 RideHeight;
    [FieldOffset(20652)] public uint JoyPad0;
    [FieldOffset(20656)] public uint DPad;
    [FieldOffset(20660)] public int AntiLockSetting;
    [FieldOffset(20664)] public int TractionControlSetting;
    [FieldOffset(20668)] public int ErsDeploymentMode;
    [FieldOffset(20672)] public byte ErsAutoModeEnabled;
    [FieldOffset(20676)] public float ClutchTemp;
    [FieldOffset(20680)] public float ClutchWear;
    /// <summary>
    /// Two adjacent flag bytes sit at 20684 and 20685; YellowFlagState skips to 20688 to stay
    /// 4-aligned.
    /// </summary>
    [FieldOffset(20684)] public byte ClutchOverheated;
    [FieldOffset(20685)] public byte ClutchSlipping;
    [FieldOffset(20688)] public int YellowFlagState;
    [FieldOffset(20692)] public byte SessionIsPrivate;
    [FieldOffset(20696)] public int LaunchStage;
}

/// <summary>
/// The runtime repeats the single private field 40 times contiguously, giving a 40-byte value with
/// no heap array. Elements are reached by indexing or span conversion, not through the field name.
/// </summary>
[InlineArray(40)]
internal struct ByteArray40
{
    private byte _element0;
}

[InlineArray(4)]
internal struct ByteArray40Array4
{
    /// <summary>
    /// Nested inline array: four ByteArray40 values back to back, 160 bytes.
    /// </summary>
    private ByteArray40 _element0;
}

[InlineArray(64)]
internal struct ByteArray64
{
    private byte _element0;
}

[InlineArray(64)]
internal struct ByteArray64Array64
{
    private ByteArray64 _element0;
}

[InlineArray(2)]
internal struct FloatArray2
{
    private float _element0;
}

[InlineArray(3)]
internal struct FloatArray3
{
    private float _element0;
}

/// <summary>
/// 64 FloatArray3 values of 12 bytes each, 768 bytes in all.
/// </summary>
[InlineArray(64)]
internal struct FloatArray3Array64
{
    private FloatArray3 _element0;
}

[InlineArray(4)]
internal struct FloatArray4
{
    private float _element0;
}

[InlineArray(64)]
internal struct FloatArray64
{
    private float _element0;
}

/// <summary>
/// Contract for a supplier of the telemetry block's bytes; it extends IDisposable, so an owner ends
/// its use with Dispose.
/// </summary>
internal interface IAms2SharedMemorySource : IDisposable
{
    bool IsOpen { get; }

    /// <summary>
    /// Reports success as a bool instead of throwing, so the caller checks the result and can retry
    /// on a later call.
    /// </summary>
    bool TryOpen();

    uint ReadSequenceNumber();

    /// <summary>
    /// Fills an array the caller owns rather than allocating one, so the same buffer can be passed
    /// to every copy.
    /// </summary>
    void CopySnapshot(byte[] destination);
}

[InlineArray(4)]
internal struct UintArray4
{
    private uint _element0;
}

[InlineArray(64)]
internal struct UintArray64
{
    private uint _element0;
}

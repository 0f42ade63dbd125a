// Stand-in for AssettoCorsaSharedMemory: the physics, graphics and static pages of the Assetto Corsa
// (Competizione) shared memory, laid out as the game writes them (4-byte packing, UTF-16 strings).
// The readers map the pages with Marshal.PtrToStructure; Graphics and StaticInfo end at the last
// field they read, as a page longer than the structure still reads.
using System.Runtime.InteropServices;

namespace AssettoCorsaSharedMemory;

public enum AC_STATUS
{
    AC_OFF = 0,
    AC_REPLAY = 1,
    AC_LIVE = 2,
    AC_PAUSE = 3,
}

public enum AC_SESSION_TYPE
{
    AC_UNKNOWN = -1,
    AC_PRACTICE = 0,
    AC_QUALIFY = 1,
    AC_RACE = 2,
    AC_HOTLAP = 3,
    AC_TIME_ATTACK = 4,
    AC_DRIFT = 5,
    AC_DRAG = 6,
}

public enum AC_FLAG_TYPE
{
    AC_BLUE_FLAG = 1,
    AC_YELLOW_FLAG = 2,
    AC_BLACK_FLAG = 3,
    AC_WHITE_FLAG = 4,
    AC_CHEQUERED_FLAG = 5,
    AC_GREEN_FLAG = 7,
    AC_ORANGE_FLAG = 8,
}

public enum ACC_TRACK_GRIP_STATUS
{
}

public enum ACC_RAIN_INTENSITY
{
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct Physics
{
    public int PacketId;
    public float Gas;
    public float Brake;
    public float Fuel;
    public int Gear;
    public int Rpms;
    public float SteerAngle;
    public float SpeedKmh;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;
    public float Drs;
    public float TC;
    public float Heading;
    public float Pitch;
    public float Roll;
    public float CgHeight;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
    public int NumberOfTyresOut;
    public int PitLimiterOn;
    public float Abs;
    public float KersCharge;
    public float KersInput;
    public int AutoShifterOn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] RideHeight;
    public float TurboBoost;
    public float Ballast;
    public float AirDensity;
    public float AirTemp;
    public float RoadTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVelocity;
    public float FinalFF;
    public float PerformanceMeter;
    public int EngineBrake;
    public int ErsRecoveryLevel;
    public int ErsPowerLevel;
    public int ErsHeatCharging;
    public int ErsIsCharging;
    public float KersCurrentKJ;
    public int DrsAvailable;
    public int DrsEnabled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
    public float Clutch;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;
    public int IsAIControlled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactPoint;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactNormal;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactHeading;
    public float BrakeBias;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;
    public int P2PActivations;
    public int P2PStatus;
    public int CurrentMaxRpm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fx;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fy;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipRatio;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipAngle;
    public int TcInAction;
    public int AbsInAction;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionDamage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTemp;
    public float WaterTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakePressure;
    public int FrontBrakeCompound;
    public int RearBrakeCompound;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] PadLife;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] DiscLife;
    public int IgnitionOn;
    public int StarterEngineOn;
    public int IsEngineRunning;
    public float KerbVibration;
    public float SlipVibrations;
    public float GBibrations;
    public float ABSVibrations;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct Graphics
{
    public int PacketId;
    public AC_STATUS Status;
    public AC_SESSION_TYPE Session;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string CurrentTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string LastTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string BestTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string Split;
    public int CompletedLaps;
    public int Position;
    public int ICurrentTime;
    public int ILastTime;
    public int IBestTime;
    public float SessionTimeLeft;
    public float DistanceTraveled;
    public int IsInPit;
    public int CurrentSectorIndex;
    public int LastSectorTime;
    public int NumberOfLaps;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TyreCompound;
    public float ReplayTimeMultiplier;
    public float NormalizedCarPosition;
    public int ActiveCars;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)] public float[] CarCoordinates;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public int[] CarID;
    public int PlayerCarID;
    public float PenaltyTime;
    public AC_FLAG_TYPE Flag;
    public int Penalty;
    public int IdealLineOn;
    public int IsInPitLane;
    public float SurfaceGrip;
    public int MandatoryPitDone;
    public float WindSpeed;
    public float WindDirection;
    public int IsSetupMenuVisible;
    public int MainDisplayIndex;
    public int SecondaryDisplayIndex;
    public int TC;
    public int TCCut;
    public int EngineMap;
    public int ABS;
    public float FuelXLap;
    public int RainLights;
    public int FlashingLights;
    public int LightsStage;
    public float ExhaustTemperature;
    public int WiperLV;
    public int DriverStintTotalTimeLeft;
    public int DriverStintTimeLeft;
    public int RainTyres;
    public int SessionIndex;
    public float UsedFuel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string DeltaLapTime;
    public int IDeltaLapTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EstimatedLapTime;
    public int IEstimatedLapTime;
    public int IsDeltaPositive;
    public int ISplit;
    public int IsValidLap;
    public float FuelEstimatedLaps;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackStatus;
    public int MissingMandatoryPits;
    public float Clock;
    public int DirectionLightsLeft;
    public int DirectionLightsRight;
    public int GlobalYellow;
    public int GlobalYellow1;
    public int GlobalYellow2;
    public int GlobalYellow3;
    public int GlobalWhite;
    public int GlobalGreen;
    public int GlobalChequered;
    public int GlobalRed;
    public int MfdTyreSet;
    public float MfdFuelToAdd;
    public float MfdTyrePressureLF;
    public float MfdTyrePressureRF;
    public float MfdTyrePressureLR;
    public float MfdTyrePressureRR;
    public ACC_TRACK_GRIP_STATUS TrackGripStatus;
    public ACC_RAIN_INTENSITY RainIntensity;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct StaticInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SMVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string ACVersion;
    public int NumberOfSessions;
    public int NumCars;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerSurname;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerNick;
    public int SectorCount;
    public float MaxTorque;
    public float MaxPower;
    public int MaxRpm;
    public float MaxFuel;
}

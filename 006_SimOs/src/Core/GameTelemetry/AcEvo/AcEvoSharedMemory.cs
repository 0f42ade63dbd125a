// The graphics and static pages below (AcEvoTyre, AcEvoGraphics, AcEvoStatic) are stand-ins: their
// layout is not in the repository, so the fields are placed from what the reader uses and need not
// match the game's pages. The physics page is the earlier titles' layout.
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.AcEvo;

/// <summary>
/// The game's physics page (acevo_pmf_physics), the physics layout of the earlier Assetto Corsa
/// titles.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct AcEvoPhysics
{
    public int packetId;
    public float gas;
    public float brake;
    public float fuel;
    public int gear;
    public int rpms;
    public float steerAngle;
    public float speedKmh;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] velocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] accG;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] wheelSlip;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] wheelLoad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] wheelsPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] wheelAngularSpeed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreWear;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreDirtyLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreCoreTemperature;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] camberRAD;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] suspensionTravel;
    public float drs;
    public float tc;
    public float heading;
    public float pitch;
    public float roll;
    public float cgHeight;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public float[] carDamage;
    public int numberOfTyresOut;
    public int pitLimiterOn;
    public float abs;
    public float kersCharge;
    public float kersInput;
    public int autoShifterOn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public float[] rideHeight;
    public float turboBoost;
    public float ballast;
    public float airDensity;
    public float airTemp;
    public float roadTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] localAngularVel;
    public float finalFF;
    public float performanceMeter;
    public int engineBrake;
    public int ersRecoveryLevel;
    public int ersPowerLevel;
    public int ersHeatCharging;
    public int ersIsCharging;
    public float kersCurrentKJ;
    public int drsAvailable;
    public int drsEnabled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] brakeTemp;
    public float clutch;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreTempI;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreTempM;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreTempO;
    public int isAIControlled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
    public float[] tyreContactPoint;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
    public float[] tyreContactNormal;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
    public float[] tyreContactHeading;
    public float brakeBias;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] localVelocity;
    public int p2pActivations;
    public int p2pStatus;
    public int currentMaxRpm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] mz;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] fx;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] fy;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] slipRatio;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] slipAngle;
    public int tcInAction;
    public int absInAction;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] suspensionDamage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] tyreTemp;
    public float waterTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] brakePressure;
    public int frontBrakeCompound;
    public int rearBrakeCompound;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] padLife;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] discLife;
    public int ignitionOn;
    public int starterEngineOn;
    public int isEngineRunning;
    public float kerbVibration;
    public float slipVibrations;
    public float gVibrations;
    public float absVibrations;
}

/// <summary>
/// One wheel of the graphics page.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct AcEvoTyre
{
    public float tyre_temperature_c;
    public float tyre_pressure;
    public float brake_temperature_c;

    [MarshalAs(UnmanagedType.I1)]
    public bool @lock;
}

/// <summary>
/// Stand-in for the game's graphics page (acevo_pmf_graphics), whose layout is not in the
/// repository; status 0 off, 1 replay, 2 live, 3 pause.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct AcEvoGraphics
{
    public int packetId;
    public int status;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] car_model;

    public int current_pos;
    public int total_drivers;
    public int total_lap_count;
    public float npos;
    public int current_lap_time_ms;
    public int last_laptime_ms;
    public int best_laptime_ms;
    public int predicted_lap_time_ms;
    public int delta_time_ms;
    public float gap_ahead;
    public float gap_behind;
    public float total_driving_time_s;

    public float steer_degrees;
    public float fuel_liter_current_quantity;
    public float max_fuel;
    public float fuel_liter_per_lap;
    public float laps_possible_with_fuel;
    public float oil_temperature_c;
    public float oil_pressure_bar;
    public float kers_charge_perc;

    public AcEvoTyre tyre_lf;
    public AcEvoTyre tyre_rf;
    public AcEvoTyre tyre_lr;
    public AcEvoTyre tyre_rr;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_in_pit_box;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_in_pit_lane;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_valid_lap;

    [MarshalAs(UnmanagedType.I1)]
    public bool tc_active;

    [MarshalAs(UnmanagedType.I1)]
    public bool abs_active;

    [MarshalAs(UnmanagedType.I1)]
    public bool esc_active;

    [MarshalAs(UnmanagedType.I1)]
    public bool launch_active;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_drs_available;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_ignition_on;

    [MarshalAs(UnmanagedType.I1)]
    public bool is_engine_running;

    [MarshalAs(UnmanagedType.I1)]
    public bool has_kers;
}

/// <summary>
/// Stand-in for the game's static page (acevo_pmf_static), whose layout is not in the repository.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct AcEvoStatic
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] track;

    public float track_length_m;
}

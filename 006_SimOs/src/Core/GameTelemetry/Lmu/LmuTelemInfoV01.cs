// The game-only fields after mElectricBoostMotorState (mLapInvalidated to mExpansion) are a
// stand-in: their layout is not in the repository, so they are placed within the 111 bytes of the
// earlier versions' expansion, keeping mWheel at its offset, and need not match the game's.
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

/// <summary>
/// The game's per-vehicle telemetry block (TelemInfoV01 of its internals plugin interface), 4-byte
/// packed like the other V01 structs; the fields after mElectricBoostMotorState are a stand-in
/// placed in the 111 bytes of the earlier versions' expansion, so mWheel keeps its offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuTelemInfoV01
{
    public int mID;
    public double mDeltaTime;
    public double mElapsedTime;
    public int mLapNumber;
    public double mLapStartET;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] mVehicleName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] mTrackName;

    public LmuVec3 mPos;
    public LmuVec3 mLocalVel;
    public LmuVec3 mLocalAccel;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public LmuVec3[] mOri;

    public LmuVec3 mLocalRot;
    public LmuVec3 mLocalRotAccel;

    public int mGear;
    public double mEngineRPM;
    public double mEngineWaterTemp;
    public double mEngineOilTemp;
    public double mClutchRPM;

    public double mUnfilteredThrottle;
    public double mUnfilteredBrake;
    public double mUnfilteredSteering;
    public double mUnfilteredClutch;

    public double mFilteredThrottle;
    public double mFilteredBrake;
    public double mFilteredSteering;
    public double mFilteredClutch;

    public double mSteeringShaftTorque;
    public double mFront3rdDeflection;
    public double mRear3rdDeflection;

    public double mFrontWingHeight;
    public double mFrontRideHeight;
    public double mRearRideHeight;
    public double mDrag;
    public double mFrontDownforce;
    public double mRearDownforce;

    public double mFuel;
    public double mEngineMaxRPM;
    public byte mScheduledStops;

    [MarshalAs(UnmanagedType.I1)]
    public bool mOverheating;

    [MarshalAs(UnmanagedType.I1)]
    public bool mDetached;

    [MarshalAs(UnmanagedType.I1)]
    public bool mHeadlights;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] mDentSeverity;

    public double mLastImpactET;
    public double mLastImpactMagnitude;
    public LmuVec3 mLastImpactPos;

    public double mEngineTorque;
    public int mCurrentSector;
    public byte mSpeedLimiter;
    public byte mMaxGears;
    public byte mFrontTireCompoundIndex;
    public byte mRearTireCompoundIndex;
    public double mFuelCapacity;
    public byte mFrontFlapActivated;
    public byte mRearFlapActivated;
    public byte mRearFlapLegalStatus;
    public byte mIgnitionStarter;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
    public byte[] mFrontTireCompoundName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
    public byte[] mRearTireCompoundName;

    public byte mSpeedLimiterAvailable;
    public byte mAntiStallActivated;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public byte[] mUnused;

    public float mVisualSteeringWheelRange;
    public double mRearBrakeBias;
    public double mTurboBoostPressure;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] mPhysicsToGraphicsOffset;

    public float mPhysicalSteeringWheelRange;

    public double mBatteryChargeFraction;
    public double mElectricBoostMotorTorque;
    public double mElectricBoostMotorRPM;
    public double mElectricBoostMotorTemperature;
    public double mElectricBoostWaterTemperature;
    public byte mElectricBoostMotorState;

    [MarshalAs(UnmanagedType.I1)]
    public bool mLapInvalidated;

    public byte mABS;
    public byte mABSMax;
    public byte mTC;
    public byte mTCMax;
    public byte mTCSlip;
    public byte mTCSlipMax;
    public byte mTCCut;
    public byte mTCCutMax;
    public byte mMotorMap;
    public byte mMotorMapMax;

    /// <summary>
    /// Battery state of charge, 0..1.
    /// </summary>
    public float mSoC;

    /// <summary>
    /// Virtual energy left, 0..1.
    /// </summary>
    public float mVirtualEnergy;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
    public byte[] mVehicleModel;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 62)]
    public byte[] mExpansion;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public LmuTelemWheelV01[] mWheel;
}

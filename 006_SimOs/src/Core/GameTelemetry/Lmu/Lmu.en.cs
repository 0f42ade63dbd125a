/*
 * Declares structs whose sequential field layout matches a block of native memory, so the interop
 * marshaler can copy it into managed values field by field. ByValArray attributes turn inline
 * fixed-size buffers into managed arrays of a set length. I1 makes each bool take one byte.
 * LmuVec3 is embedded by value in the scoring struct. LmuTelemetryData holds two header bytes, a
 * one-byte flag and 104 LmuTelemInfoV01 entries. Changing the order or size of any field shifts
 * every later offset.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using MessagePack;

namespace SimOs.Core.GameTelemetry.Lmu;

/// <summary>
/// With Pack = 4 no field is aligned past 4 bytes, so a double can start at an offset such as 180
/// instead of being padded to 184.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuTelemWheelV01
{
    public double mSuspensionDeflection;
    public double mRideHeight;
    public double mSuspForce;
    public double mBrakeTemp;
    public double mBrakePressure;
    public double mRotation;
    public double mLateralPatchVel;
    public double mLongitudinalPatchVel;
    public double mLateralGroundVel;
    public double mLongitudinalGroundVel;
    public double mCamber;
    public double mLateralForce;
    public double mLongitudinalForce;
    public double mTireLoad;
    public double mGripFract;
    public double mPressure;

    /// <summary>
    /// ByValArray stores exactly SizeConst elements inline, here 3 doubles or 24 bytes. Reading
    /// from native memory yields an array of that length, while a default struct value leaves the
    /// field null.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] mTemperature;

    public double mWear;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] mTerrainName;

    public byte mSurfaceType;

    /// <summary>
    /// I1 marshals the bool as one byte; without it, the default four-byte BOOL would push every
    /// later field three bytes further.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool mFlat;

    [MarshalAs(UnmanagedType.I1)]
    public bool mDetached;

    public byte mStaticUndeflectedRadius;
    /// <summary>
    /// Traced offset: 16 doubles (128) + mTemperature (24) + mWear (8) + mTerrainName (16) + four
    /// one-byte fields gives 180, where this double starts.
    /// </summary>
    public double mVerticalTireDeflection;
    public double mWheelYLocation;
    public double mToe;
    public double mTireCarcassTemperature;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] mTireInnerLayerTemperature;

    public float mOptimalTemp;
    public byte mCompoundIndex;
    public byte mCompoundType;

    /// <summary>
    /// The fields before this end at offset 242, and these 18 bytes bring the struct to 260 bytes,
    /// a multiple of 4, so there is no tail padding.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
    public byte[] mExpansion;
}

/// <summary>
/// Three consecutive doubles, 24 bytes with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuVec3
{
    public double x;
    public double y;
    public double z;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuVehicleScoringInfoV01
{
    public int mID;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] mDriverName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] mVehicleName;

    public short mTotalLaps;
    public sbyte mSector;
    public sbyte mFinishStatus;
    /// <summary>
    /// mID (4) + two name buffers (32 + 64) + mTotalLaps (2) + two sbytes end at offset 104, where
    /// this first double begins.
    /// </summary>
    public double mLapDist;
    public double mPathLateral;
    public double mTrackEdge;
    public double mBestSector1;
    public double mBestSector2;
    public double mBestLapTime;
    public double mLastSector1;
    public double mLastSector2;
    public double mLastLapTime;
    public double mCurSector1;
    public double mCurSector2;
    public short mNumPitstops;
    public short mNumPenalties;

    [MarshalAs(UnmanagedType.I1)]
    public bool mIsPlayer;

    public sbyte mControl;

    [MarshalAs(UnmanagedType.I1)]
    public bool mInPits;

    public byte mPlace;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] mVehicleClass;

    public double mTimeBehindNext;
    public int mLapsBehindNext;
    public double mTimeBehindLeader;
    public int mLapsBehindLeader;
    public double mLapStartET;
    public LmuVec3 mPos;
    public LmuVec3 mLocalVel;
    public LmuVec3 mLocalAccel;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public LmuVec3[] mOri;

    public LmuVec3 mLocalRot;
    public LmuVec3 mLocalRotAccel;
    public byte mHeadlights;
    public byte mPitState;
    public byte mServerScored;
    public byte mIndividualPhase;
    public int mQualification;
    public double mTimeIntoLap;
    public double mEstimatedLapTime;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
    public byte[] mPitGroup;

    public byte mFlag;

    [MarshalAs(UnmanagedType.I1)]
    public bool mUnderYellow;

    public byte mCountLapFlag;

    [MarshalAs(UnmanagedType.I1)]
    public bool mInGarageStall;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] mUpgradePack;

    public float mPitLapDist;
    public float mBestLapSector1;
    public float mBestLapSector2;
    public ulong mSteamID;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] mVehFilename;

    public short mAttackMode;
    public byte mFuelFraction;

    [MarshalAs(UnmanagedType.I1)]
    public bool mDRSState;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] mExpansion;
}

/// <summary>
/// Pack = 8, unlike the other structs; the three one-byte header fields sit at offsets 0 to 2, and
/// the array starts at its element type's alignment, capped at 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct LmuTelemetryData
{
    public byte activeVehicles;
    public byte playerVehicleIdx;

    [MarshalAs(UnmanagedType.I1)]
    public bool playerHasVehicle;

    /// <summary>
    /// Always marshaled as exactly 104 entries, whatever activeVehicles holds.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
    public LmuTelemInfoV01[] telemInfo;
}

/*
 * Marshaled scoring block made of a session-wide header, a stream size, 104 per-vehicle entries
 * and a 65536-byte stream. With ByValArray, Marshal copies each array inline at its exact length.
 * The nint and nuint fields take the process's pointer width, so every offset after them differs
 * between 32-bit and 64-bit processes.
 */
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct LmuScoringData
{
    public LmuScoringInfoV01 scoringInfo;
    public nuint scoringStreamSize;

    /// <summary>
    /// 104 entries, the same count as LmuSharedMemory.MaxVehicles, though written here as a
    /// literal.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
    public LmuVehicleScoringInfoV01[] vehScoringInfo;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65536)]
    public byte[] scoringStream;
}

/// <summary>
/// Pack = 4 caps alignment at 4, so after the 64-byte name and the int at offset 64, mCurrentET
/// sits at 68 instead of being padded to 72.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuScoringInfoV01
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] mTrackName;

    public int mSession;
    public double mCurrentET;
    public double mEndET;

    public int mMaxLaps;
    public double mLapDist;
    public nint mResultsStream;

    public int mNumVehicles;
    public byte mGamePhase;

    public sbyte mYellowFlagState;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public sbyte[] mSectorFlag;

    public byte mStartLight;
    public byte mNumRedLights;

    /// <summary>
    /// I1 marshals this bool as one byte instead of the default four-byte form; the other bools in
    /// this struct do the same.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool mInRealtime;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] mPlayerName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] mPlrFileName;

    public double mDarkCloud;
    public double mRaining;
    public double mAmbientTemp;
    public double mTrackTemp;
    public LmuVec3 mWind;
    public double mMinPathWetness;
    public double mMaxPathWetness;

    public byte mGameMode;

    [MarshalAs(UnmanagedType.I1)]
    public bool mIsPasswordProtected;

    public ushort mServerPort;
    public uint mServerPublicIP;
    public int mMaxPlayers;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] mServerName;

    public float mStartET;
    public double mAvgPathWetness;

    public float mSessionTimeRemaining;
    public float mTimeOfDay;

    [MarshalAs(UnmanagedType.I1)]
    public bool mIsFixedSetup;

    public byte mTrackGripLevel;
    public byte mCloudCoverage;
    public byte mTrackLimitsStepsPerPenalty;
    public byte mTrackLimitsStepsPerPoint;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 187)]
    public byte[] mExpansion;

    public nint mVehicle;
}

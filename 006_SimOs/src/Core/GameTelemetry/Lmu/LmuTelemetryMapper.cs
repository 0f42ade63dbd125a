/*
 * Copies one frame of racing data (the player's telemetry t, the player's scoring v and the
 * session header s) into a TelemetryData object, converting units and deriving values along the
 * way. Speed becomes km/h, rotations become degrees, accelerations are divided by 9.81, and sector
 * and lap times become TimeSpans. Many fields are written only when their source is positive or an
 * array is long enough, so those fields keep whatever value data already held. Flags, pit state
 * and sector numbers are chosen by comparing fixed codes in the source fields.
 */
using System;

namespace SimOs.Core.GameTelemetry.Lmu
{
    internal static class LmuTelemetryMapper
    {
        /// <summary>
        /// Map writes into data in place and returns nothing. The per-sector arrays at the end are
        /// built from fields set earlier in the same call.
        /// </summary>
        public static void Map(LmuTelemInfoV01 t, LmuVehicleScoringInfoV01 v, LmuScoringInfoV01 s, SimOs.Models.TelemetryData data)
        {
            data.SimId = "lmu";
            data.IsNull = false;

            // Speed is the magnitude of the local velocity vector. For example, (3, 0, 4) m/s
            // gives 5 m/s, which is 18 kph.
            var speedMs = Math.Sqrt(t.mLocalVel.x * t.mLocalVel.x + t.mLocalVel.y * t.mLocalVel.y + t.mLocalVel.z * t.mLocalVel.z);
            data.Speed = (float)(speedMs * 3.6);
            data.SpeedUnitOfMeasurement = "kph";

            data.Rpm = (float)t.mEngineRPM;
            data.MaxRpm = (float)t.mEngineMaxRPM;
            data.Gear = t.mGear;
            data.ThrottlePercentage = (float)t.mFilteredThrottle;
            data.BrakePercentage = (float)t.mFilteredBrake;
            data.ClutchPercentage = (float)t.mFilteredClutch;
            data.SteeringAngle = (float)t.mFilteredSteering;

            data.SessionTime = TimeSpan.FromSeconds(t.mElapsedTime);

            data.Position = (int)v.mPlace;
            data.TotalCars = s.mNumVehicles;
            // The current lap is one more than mTotalLaps, so 0 gives lap 1.
            data.CurrentLap = v.mTotalLaps + 1;
            data.TotalLaps = s.mMaxLaps;
            // A lap length of zero or less skips both writes. Otherwise the percentage is a
            // fraction, not a value out of 100: 2500 m of a 5000 m lap gives 0.5, and a 5.0 km
            // track.
            if (s.mLapDist > 0)
            {
                data.LapDistancePercent = (float)(v.mLapDist / s.mLapDist);
                data.TrackLengthKm = (float)(s.mLapDist / 1000.0);
            }
            if (v.mLastLapTime > 0)
            {
                data.LastLapTime = TimeSpan.FromSeconds(v.mLastLapTime);
            }
            if (v.mBestLapTime > 0)
            {
                data.BestLapTime = TimeSpan.FromSeconds(v.mBestLapTime);
            }

            // Prefer the elapsed time since the lap start; fall back to the sector splits.
            double inferredLapTime = t.mElapsedTime - t.mLapStartET;
            // For example, elapsed 125.0 s with lap start 100.0 s gives 25 s. When the lap start
            // is 0 or the difference is not positive, the cumulative sector-2 split is used, then
            // sector 1; if none applies, the old value stays.
            if (t.mLapStartET > 0 && inferredLapTime > 0)
            {
                data.CurrentLapTime = TimeSpan.FromSeconds(inferredLapTime);
            }
            else if (v.mCurSector1 > 0 && v.mCurSector2 > 0)
            {
                data.CurrentLapTime = TimeSpan.FromSeconds(v.mCurSector2);
            }
            else if (v.mCurSector1 > 0)
            {
                data.CurrentLapTime = TimeSpan.FromSeconds(v.mCurSector1);
            }
            if (v.mEstimatedLapTime > 0)
            {
                data.EstimatedLapTime = TimeSpan.FromSeconds(v.mEstimatedLapTime);
            }

            data.GapToLeader = (float)v.mTimeBehindLeader;

            data.FuelLevel = (float)t.mFuel;
            data.FuelCapacity = (float)t.mFuelCapacity;
            // The fuel capacity is rounded with no decimals after an "f", so 90.4 gives "f90".
            data.BopSpec = $"f{t.mFuelCapacity:0}";

            data.WaterTemp = (float)t.mEngineWaterTemp;
            data.OilTemp = (float)t.mEngineOilTemp;

            data.AirTemp = (float)s.mAmbientTemp;
            data.TrackTemp = (float)s.mTrackTemp;
            data.RainIntensity = (float)s.mRaining;
            data.CloudCover = (float)s.mDarkCloud;
            float wetLeft = (float)s.mMinPathWetness;
            float wetRight = (float)s.mMaxPathWetness;
            // Grip is 1 minus the mean of the two path wetness values, so 0.2 and 0.4 give 0.7.
            data.TrackGripLevel = 1f - ((wetLeft + wetRight) / 2f);

            // The wheel indices 0 to 3 are mapped to FL, FR, RL and RR. With fewer than four
            // wheels, every per-wheel field keeps its old value.
            if (t.mWheel != null && t.mWheel.Length >= 4)
            {
                // Only the middle entry of each wheel's temperature array is used, and it is
                // converted from Kelvin to Celsius.
                data.TireTempFrontLeft = RacingTelemetryMath.KelvinToCelsius(t.mWheel[0].mTemperature[1]);
                data.TireTempFrontRight = RacingTelemetryMath.KelvinToCelsius(t.mWheel[1].mTemperature[1]);
                data.TireTempRearLeft = RacingTelemetryMath.KelvinToCelsius(t.mWheel[2].mTemperature[1]);
                data.TireTempRearRight = RacingTelemetryMath.KelvinToCelsius(t.mWheel[3].mTemperature[1]);

                data.TireWearFrontLeft = RacingTelemetryMath.TireLifeFromWear(t.mWheel[0].mWear);
                data.TireWearFrontRight = RacingTelemetryMath.TireLifeFromWear(t.mWheel[1].mWear);
                data.TireWearRearLeft = RacingTelemetryMath.TireLifeFromWear(t.mWheel[2].mWear);
                data.TireWearRearRight = RacingTelemetryMath.TireLifeFromWear(t.mWheel[3].mWear);

                data.BrakeTempFrontLeft = (float)t.mWheel[0].mBrakeTemp;
                data.BrakeTempFrontRight = (float)t.mWheel[1].mBrakeTemp;
                data.BrakeTempRearLeft = (float)t.mWheel[2].mBrakeTemp;
                data.BrakeTempRearRight = (float)t.mWheel[3].mBrakeTemp;

                data.SuspensionTravelFrontLeft = (float)(t.mWheel[0].mSuspensionDeflection * 1000.0);
                data.SuspensionTravelFrontRight = (float)(t.mWheel[1].mSuspensionDeflection * 1000.0);
                data.SuspensionTravelRearLeft = (float)(t.mWheel[2].mSuspensionDeflection * 1000.0);
                data.SuspensionTravelRearRight = (float)(t.mWheel[3].mSuspensionDeflection * 1000.0);

                data.BrakePressureFrontLeft = (float)(t.mWheel[0].mBrakePressure * 100.0);
                data.BrakePressureFrontRight = (float)(t.mWheel[1].mBrakePressure * 100.0);
                data.BrakePressureRearLeft = (float)(t.mWheel[2].mBrakePressure * 100.0);
                data.BrakePressureRearRight = (float)(t.mWheel[3].mBrakePressure * 100.0);

                data.TirePressureFrontLeft = (float)(t.mWheel[0].mPressure * 0.14504);
                data.TirePressureFrontRight = (float)(t.mWheel[1].mPressure * 0.14504);
                data.TirePressureRearLeft = (float)(t.mWheel[2].mPressure * 0.14504);
                data.TirePressureRearRight = (float)(t.mWheel[3].mPressure * 0.14504);

                // Grip is 100 × (1 minus the mean grip fraction of the axle), so fractions 0.1 and
                // 0.3 give 80.
                data.FrontGrip = (float)((1.0 - ((t.mWheel[0].mGripFract + t.mWheel[1].mGripFract) / 2.0)) * 100.0);
                data.RearGrip = (float)((1.0 - ((t.mWheel[2].mGripFract + t.mWheel[3].mGripFract) / 2.0)) * 100.0);
                float slipFL = RacingTelemetryMath.CalculateSlipRatio(t.mWheel[0].mLongitudinalPatchVel, t.mWheel[0].mLongitudinalGroundVel);
                float slipFR = RacingTelemetryMath.CalculateSlipRatio(t.mWheel[1].mLongitudinalPatchVel, t.mWheel[1].mLongitudinalGroundVel);
                float slipRL = RacingTelemetryMath.CalculateSlipRatio(t.mWheel[2].mLongitudinalPatchVel, t.mWheel[2].mLongitudinalGroundVel);
                float slipRR = RacingTelemetryMath.CalculateSlipRatio(t.mWheel[3].mLongitudinalPatchVel, t.mWheel[3].mLongitudinalGroundVel);
                // One wheel past ±0.9 is enough to set either flag, and both can be true at once
                // on different wheels.
                data.IsWheelLocked = slipFL < -0.9f || slipFR < -0.9f || slipRL < -0.9f || slipRR < -0.9f;
                data.IsWheelSpinning = slipFL > 0.9f || slipFR > 0.9f || slipRL > 0.9f || slipRR > 0.9f;
            }

            if (t.mFrontTireCompoundName != null && t.mFrontTireCompoundName.Length > 0)
            {
                data.TireCompound = RacingTelemetryMath.GetString(t.mFrontTireCompoundName);
            }
            // Brake bias is stored as the front share, 1 minus the rear bias, so 0.44 rear gives
            // 0.56.
            data.BrakeBias = 1f - (float)t.mRearBrakeBias;

            byte phase = s.mGamePhase;
            sbyte ylow = s.mYellowFlagState;
            // Each flag is its own comparison against the phase code; yellow is also set by any
            // positive yellow-flag state.
            data.FlagGreen = phase == 5;
            data.FlagYellow = phase == 6 || ylow > 0;
            data.FlagBlue = v.mFlag == 6;
            data.FlagRed = phase == 7;
            data.FlagCheckered = phase == 8;

            // YellowFlagSector is set to the first sector, counted from 1, whose flag is positive.
            // When no sector qualifies, it is not reset.
            if (s.mSectorFlag != null && s.mSectorFlag.Length >= 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (s.mSectorFlag[k] > 0)
                    {
                        data.YellowFlagSector = k + 1;
                        break;
                    }
                }
            }

            data.InPitLane = v.mInPits;
            data.InPitBox = v.mPitState == 3;
            data.PitLimiterActive = t.mSpeedLimiter != 0;
            data.PitStopCount = (int)v.mNumPitstops;
            data.TractionControlLevel = (int)t.mTC;
            data.TractionControlLevel2 = (int)t.mTCSlip;
            data.TractionControlLevel3 = (int)t.mTCCut;
            data.AbsLevel = (int)t.mABS;
            data.EngineMap = (int)t.mMotorMap;
            // The ERS value prefers the battery fraction, then mSoC, and otherwise keeps the
            // previous value.
            data.ErsBatteryPercent = t.mBatteryChargeFraction > 0
                ? (float)t.mBatteryChargeFraction
                : (t.mSoC > 0f ? t.mSoC : data.ErsBatteryPercent);
            data.VirtualEnergyLevel = t.mVirtualEnergy;
            data.EnergyDeployState = (int)t.mElectricBoostMotorState;

            byte ignition = t.mIgnitionStarter;
            // An ignition value of 1 or 2 counts as on, and only 2 means the starter is engaged.
            // Running also needs more than 100 RPM.
            data.IgnitionOn = ignition >= 1;
            data.EngineRunning = data.IgnitionOn && t.mEngineRPM > 100d;
            data.StarterEngaged = ignition == 2;
            data.EngineWarning = t.mOverheating;
            data.HeadlightsOn = t.mHeadlights || v.mHeadlights != 0;

            // The model name fills both car-name fields, and the car path is composed from the
            // model and the class.
            string modelName = RacingTelemetryMath.GetString(t.mVehicleModel);
            string vehicleClass = RacingTelemetryMath.GetString(v.mVehicleClass);
            data.CarName = modelName;
            data.CarNameShort = modelName;
            data.CarPath = RacingTelemetryMath.ComposeCarId(modelName, vehicleClass);
            data.TrackId = RacingTelemetryMath.GetString(t.mTrackName);

            data.Penalties = (int)v.mNumPenalties;

            // The lateral and longitudinal values are negated before dividing by 9.81, but the
            // vertical value is not. The rotation rates are converted from radians to degrees.
            data.LateralAccel = (float)(-t.mLocalAccel.x / 9.81);
            data.LongitudinalAccel = (float)(-t.mLocalAccel.z / 9.81);
            data.VerticalAccel = (float)(t.mLocalAccel.y / 9.81);
            data.YawRate = (float)(t.mLocalRot.y * (180.0 / Math.PI));
            data.RollRate = (float)(t.mLocalRot.z * (180.0 / Math.PI));
            data.PitchRate = (float)(t.mLocalRot.x * (180.0 / Math.PI));
            data.CollisionForce = (float)t.mLastImpactMagnitude;

            // SectorCount only ever rises through Math.Max, so a value from an earlier frame is
            // never lowered here.
            if (v.mCurSector1 > 0)
            {
                data.SectorTime1 = TimeSpan.FromSeconds(v.mCurSector1);
                data.SectorCount = Math.Max(data.SectorCount, 1);
            }

            if (v.mCurSector2 > 0)
            {
                // mCurSector2 is cumulative, so sector 2 is the difference: 30.2 s and 65.0 s give
                // 34.8 s.
                data.SectorTime2 = TimeSpan.FromSeconds(v.mCurSector2 - v.mCurSector1);
                data.SectorCount = Math.Max(data.SectorCount, 2);
            }

            if (data.LastLapTime > TimeSpan.Zero && v.mLastSector2 > 0)
            {
                // Sector 3 is the rest of the last lap after that lap's cumulative sector-2 split,
                // e.g. a 98.5 s lap with 65.0 gives 33.5 s.
                data.SectorTime3 = data.LastLapTime - TimeSpan.FromSeconds(v.mLastSector2);
                data.SectorCount = Math.Max(data.SectorCount, 3);
            }

            if (v.mBestSector1 > 0)
            {
                data.BestSectorTime1 = TimeSpan.FromSeconds(v.mBestSector1);
            }
            if (v.mBestSector2 > 0)
            {
                // This uses the same difference as the current sector 2, applied to the best
                // cumulative splits.
                data.BestSectorTime2 = TimeSpan.FromSeconds(v.mBestSector2 - v.mBestSector1);
            }
            if (data.BestLapTime > TimeSpan.Zero && v.mBestSector2 > 0)
            {
                data.BestSectorTime3 = data.BestLapTime - TimeSpan.FromSeconds(v.mBestSector2);
            }
            // mSector 1 maps to 1, 2 maps to 2 and 0 maps to 3; any other value gives 0.
            data.CurrentSector = v.mSector == 1 ? 1 : v.mSector == 2 ? 2 : v.mSector == 0 ? 3 : 0;
            // Both arrays are rebuilt on every call and can include sector times kept from earlier
            // frames when their guards were skipped this time.
            data.SectorTimes = new[] { data.SectorTime1, data.SectorTime2, data.SectorTime3 };
            data.BestSectorTimes = new[] { data.BestSectorTime1, data.BestSectorTime2, data.BestSectorTime3 };
        }
    }
}

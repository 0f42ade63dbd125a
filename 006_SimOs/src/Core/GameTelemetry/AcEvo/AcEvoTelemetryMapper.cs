/*
 * Copies one frame of AC Evo physics, graphics and static shared-memory readings into a
 * TelemetryData record, converting units and combining flags as it goes. Many fields are written
 * only when their source is positive, nonzero or long enough. In those cases the record keeps
 * whatever value it held before, so callers that reuse one record see the last good value rather
 * than a reset.
 */
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.AcEvo;

/// <summary>
/// Fills the shared <see cref="TelemetryData"/> record from the AC Evo shared memory snapshots.
/// </summary>
internal static class AcEvoTelemetryMapper
{
    /// <summary>
    /// Overwrites the unconditional fields on every call. The guarded fields below are left
    /// untouched when their test fails, so nothing here clears stale values.
    /// </summary>
    public static void Map(
        in AcEvoPhysics p,
        in AcEvoGraphics g,
        in AcEvoStatic s,
        TelemetryData data)
    {
        data.SimId = "acevo";
        data.IsNull = false;

        data.Speed = p.speedKmh;
        data.SpeedUnitOfMeasurement = "kph";
        data.Rpm = p.rpms;
        // The maximum RPM is read as a wider type and narrowed to float.
        data.MaxRpm = (float)p.currentMaxRpm;

        // The shared memory reports neutral as 1; the dashboard uses 0 for neutral.
        data.Gear = p.gear - 1;
        // Pedal values are copied as they come, with no scaling.
        data.ThrottlePercentage = p.gas;
        data.BrakePercentage = p.brake;
        data.ClutchPercentage = p.clutch;
        data.SteeringAngle = g.steer_degrees;

        data.FuelLevel = g.fuel_liter_current_quantity;
        data.FuelCapacity = g.max_fuel;
        data.FuelPerLap = g.fuel_liter_per_lap;
        data.FuelLapsRemaining = g.laps_possible_with_fuel;
        // The BOP label is "f" plus the fuel capacity rounded to a whole number, so a capacity of
        // 65.4 gives "f65".
        data.BopSpec = $"f{g.max_fuel:0}";

        data.Position = g.current_pos;
        data.TotalCars = g.total_drivers;
        data.TotalLaps = g.total_lap_count;
        data.LapDistancePercent = g.npos;
        // Lap times are set only when positive, so a zero before the first lap leaves the earlier
        // time in place.
        if (g.current_lap_time_ms > 0)
        {
            data.CurrentLapTime = TimeSpan.FromMilliseconds(g.current_lap_time_ms);
        }

        if (g.last_laptime_ms > 0)
        {
            data.LastLapTime = TimeSpan.FromMilliseconds(g.last_laptime_ms);
        }

        if (g.best_laptime_ms > 0)
        {
            data.BestLapTime = TimeSpan.FromMilliseconds(g.best_laptime_ms);
        }

        if (g.predicted_lap_time_ms > 0)
        {
            data.EstimatedLapTime = TimeSpan.FromMilliseconds(g.predicted_lap_time_ms);
        }

        // The delta can be negative when ahead of the best lap, so only an exact zero is skipped.
        if (g.delta_time_ms != 0)
        {
            data.DeltaToBest = TimeSpan.FromMilliseconds(g.delta_time_ms);
        }

        // Gaps and driving time come in seconds and are always written, even at zero.
        data.GapAhead = TimeSpan.FromSeconds(g.gap_ahead);
        data.GapBehind = TimeSpan.FromSeconds(g.gap_behind);
        data.SessionTime = TimeSpan.FromSeconds(g.total_driving_time_s);

        data.WaterTemp = p.waterTemp;
        data.OilTemp = g.oil_temperature_c;
        data.OilPressure = g.oil_pressure_bar;
        data.AirTemp = p.airTemp;
        data.TrackTemp = p.roadTemp;

        // The temperatures, pressures and lock flags are read from the four graphics tyre structs.
        // They are written only when the physics core-temperature array has at least four entries.
        if (p.tyreCoreTemperature is { Length: >= 4 })
        {
            data.TireTempFrontLeft = g.tyre_lf.tyre_temperature_c;
            data.TireTempFrontRight = g.tyre_rf.tyre_temperature_c;
            data.TireTempRearLeft = g.tyre_lr.tyre_temperature_c;
            data.TireTempRearRight = g.tyre_rr.tyre_temperature_c;

            data.TirePressureFrontLeft = g.tyre_lf.tyre_pressure;
            data.TirePressureFrontRight = g.tyre_rf.tyre_pressure;
            data.TirePressureRearLeft = g.tyre_lr.tyre_pressure;
            data.TirePressureRearRight = g.tyre_rr.tyre_pressure;

            data.BrakeTempFrontLeft = g.tyre_lf.brake_temperature_c;
            data.BrakeTempFrontRight = g.tyre_rf.brake_temperature_c;
            data.BrakeTempRearLeft = g.tyre_lr.brake_temperature_c;
            data.BrakeTempRearRight = g.tyre_rr.brake_temperature_c;

            // A lock on any one of the four wheels flags the car as locked.
            data.IsWheelLocked = g.tyre_lf.@lock || g.tyre_rf.@lock || g.tyre_lr.@lock || g.tyre_rr.@lock;
        }

        if (p.tyreWear is { Length: >= 4 })
        {
            // The shared memory reports remaining life (1.0 = new); the dashboard wants wear (0.0 = new).
            data.TireWearFrontLeft = 1f - p.tyreWear[0];
            // For example, 0.85 remaining becomes 0.15 wear.
            data.TireWearFrontRight = 1f - p.tyreWear[1];
            data.TireWearRearLeft = 1f - p.tyreWear[2];
            data.TireWearRearRight = 1f - p.tyreWear[3];
        }

        if (p.slipRatio is { Length: >= 4 })
        {
            // Any one wheel with a slip ratio above 0.9 flags the car as spinning.
            data.IsWheelSpinning = p.slipRatio[0] > 0.9f || p.slipRatio[1] > 0.9f || p.slipRatio[2] > 0.9f || p.slipRatio[3] > 0.9f;
        }

        if (p.suspensionTravel is { Length: >= 4 })
        {
            // The sign is dropped and the value scaled by 1000, so -0.042 becomes 42.
            data.SuspensionTravelFrontLeft = MathF.Abs(p.suspensionTravel[0]) * 1000f;
            data.SuspensionTravelFrontRight = MathF.Abs(p.suspensionTravel[1]) * 1000f;
            data.SuspensionTravelRearLeft = MathF.Abs(p.suspensionTravel[2]) * 1000f;
            data.SuspensionTravelRearRight = MathF.Abs(p.suspensionTravel[3]) * 1000f;
        }

        data.BrakeBias = p.brakeBias;

        data.InPitBox = g.is_in_pit_box;
        data.InPitLane = g.is_in_pit_lane;
        // A lap counts as clean only when it is valid and the car is outside the pit lane.
        data.IsCleanLap = g.is_valid_lap && !g.is_in_pit_lane;
        data.PitLimiterActive = p.pitLimiterOn != 0;
        // Each of these flags is true if either the physics field or the graphics field reports
        // it.
        data.TractionControlActive = p.tcInAction != 0 || g.tc_active;
        data.AbsActive = p.absInAction != 0 || g.abs_active;
        data.DrsAvailable = p.drsAvailable != 0 || g.is_drs_available;
        // DRS also counts as active when the drs value is above one half, even if drsEnabled is
        // zero.
        data.DrsActive = p.drsEnabled != 0 || p.drs > 0.5f;

        data.EscActive = g.esc_active;
        data.LaunchControlActive = g.launch_active;
        data.AutoShifterEngaged = p.autoShifterOn != 0;

        data.IgnitionOn = p.ignitionOn != 0 || g.is_ignition_on;
        data.EngineRunning = p.isEngineRunning != 0 || g.is_engine_running;
        data.StarterEngaged = p.starterEngineOn != 0;

        if (g.has_kers)
        {
            // The graphics charge is preferred, and the physics kersCharge is used when it is zero
            // or below.
            data.ErsBatteryPercent = g.kers_charge_perc > 0 ? g.kers_charge_perc : p.kersCharge;
            // Charging gives 3, else any kersInput gives 2, else 1. Cars without KERS get 0.
            data.EnergyDeployState = p.ersIsCharging != 0 ? 3 : p.kersInput > 0 ? 2 : 1;
        }
        else
        {
            data.EnergyDeployState = 0;
        }

        if (p.accG is { Length: >= 3 })
        {
            // The accG indices map in order to lateral, vertical and longitudinal.
            data.LateralAccel = p.accG[0];
            data.VerticalAccel = p.accG[1];
            data.LongitudinalAccel = p.accG[2];
        }

        if (p.localAngularVel is { Length: >= 3 })
        {
            // 57.295776 is 180/π, so 0.1 rad/s becomes about 5.73 deg/s.
            data.PitchRate = p.localAngularVel[0] * 57.295776f;
            data.YawRate = p.localAngularVel[1] * 57.295776f;
            data.RollRate = p.localAngularVel[2] * 57.295776f;
        }

        data.RollAngle = p.roll * 57.295776f;
        data.PitchAngle = p.pitch * 57.295776f;

        if (g.car_model is { Length: > 0 })
        {
            // The one model string fills the name, the short name and the car id, which is
            // composed with no second part.
            string carModel = RacingTelemetryMath.GetString(g.car_model);
            data.CarName = carModel;
            data.CarNameShort = carModel;
            data.CarPath = RacingTelemetryMath.ComposeCarId(carModel, null);
        }

        if (s.track is { Length: > 0 })
        {
            data.TrackId = RacingTelemetryMath.GetString(s.track);
        }

        if (s.track_length_m > 0)
        {
            // For example, 5793 m becomes 5.793 km.
            data.TrackLengthKm = s.track_length_m / 1000f;
        }
    }
}

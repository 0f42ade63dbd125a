using SimOs.Core.GameTelemetry.IRacing;

namespace SimOs.Core.Display.Preview;

/// <summary>
/// Condenses one lap read from an iRacing telemetry file into a <see cref="PreviewLap"/>.
/// </summary>
public static partial class PreviewLapBuilder
{
    /// <summary>Output samples per second of a built preview lap.</summary>
    public const double DefaultSampleRate = 30.0;

    private const double Gravity = 9.81;
    private const double RadiansToDegrees = 180.0 / Math.PI;
    private const double KpaToPsi = 0.1450377;
    /// <summary>
    /// The length of the stretch at the end of the lap that is bent towards the first sample so the
    /// loop joins without a jump.
    /// </summary>
    private const double SeamBlendSeconds = 1.5;

    private const double MaxRoadWheelAngleRadians = 0.42;

    /// <summary>
    /// Distances from the centre of gravity to each axle and half the track width, used to
    /// derive each wheel's slip angle from yaw rate and velocity.
    /// </summary>
    private const double FrontAxleMeters = 1.30, RearAxleMeters = 1.51, HalfTrackMeters = 0.80;
    private const double MetersPerDegreeLatitude = 110_540.0, MetersPerDegreeLongitude = 111_320.0;

    /// <summary>
    /// Under braking, a wheel slower than <see cref="LockedWheelSpeedRatio"/> of vehicle speed
    /// reads as locked; under throttle, rear wheels faster than
    /// <see cref="SpinningWheelSpeedRatio"/> of vehicle speed read as spinning, and faster
    /// than <see cref="TractionControlSlipRatio"/> as traction control intervening.
    /// </summary>
    private const double LockedWheelSpeedRatio = 0.92, SpinningWheelSpeedRatio = 1.05, TractionControlSlipRatio = 1.03;

    /// <summary>
    /// A speed floor: below it, neutral is kept as recorded, and speed ratios are not read for
    /// slip.
    /// </summary>
    private const double MinimumSlipSpeed = 10.0;

    // Heating per unit of line pressure and speed, and the cooling rate, of the brake temperature model.
    private const double FrontBrakeHeating = 6.6, RearBrakeHeating = 5.2;
    private const double BrakeCooling = 0.066;
    /// <summary>
    /// With too few passes the first laps of the model would still show the temperature rising from
    /// air temperature.
    /// </summary>
    private const int BrakeWarmUpLaps = 8;

    private static readonly string[] Corners = { "LF", "RF", "LR", "RR" };

    /// <summary>
    /// Builds the preview from the longest complete lap driven off pit road, or from the
    /// given lap number.
    /// </summary>
    public static PreviewLap Build(string ibtPath, double sampleRate = DefaultSampleRate, int? lapNumber = null)
    {
        // A file that fails to open is reported the same way as one that opens but reports no file
        // object.
        if (!IRacingIbtFile.TryOpen(ibtPath, out IRacingIbtFile? file) || file is null)
        {
            throw new InvalidDataException($"Could not read the iRacing telemetry file at {ibtPath}.");
        }

        using (file)
        {
            // Every channel is checked up front, so later lookups by name cannot fail partway
            // through.
            foreach (string required in RequiredChannels)
            {
                if (!file.Variables.Contains(required))
                {
                    throw new InvalidDataException($"The telemetry file has no {required} channel.");
                }
            }

            Dictionary<string, double[]> rows = ReadRows(file);
            IRacingSessionNode session = IRacingSessionStringParser.Parse(ReadSessionString(ibtPath, file.Header));
            return BuildLap(rows, session, sampleRate, lapNumber);
        }
    }

    private static Dictionary<string, double[]> ReadRows(IRacingIbtFile file)
    {
        Dictionary<string, double[]> rows = RequiredChannels.ToDictionary(name => name, _ => new double[file.SampleCount], StringComparer.Ordinal);

        int row = 0;
        foreach (IRacingDataSample sample in file.ReadSamples())
        {
            foreach (string name in RequiredChannels)
            {
                // Booleans become 1 or 0, numbers are converted with the invariant culture, and
                // anything else reads as 0.
                rows[name][row] = sample.Telemetry[name] switch
                {
                    bool value => value ? 1 : 0,
                    IConvertible number => number.ToDouble(System.Globalization.CultureInfo.InvariantCulture),
                    _ => 0,
                };
            }

            row++;
        }

        // A truncated recording hands back fewer rows than the header declares.
        if (row != file.SampleCount)
        {
            foreach (string name in RequiredChannels)
            {
                rows[name] = rows[name][..row];
            }
        }

        return rows;
    }

    /// <summary>
    /// Reads the session info string directly: <see cref="IRacingSessionStringParser"/>
    /// works over text already in hand and knows nothing of the container format around it.
    /// </summary>
    private static string ReadSessionString(string ibtPath, IRacingTelemetryHeader header)
    {
        using FileStream stream = new(ibtPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] bytes = new byte[header.SessionInfoLength];
        stream.Position = header.SessionInfoOffset;
        stream.ReadExactly(bytes);
        // The session text ends at the first zero byte when one is present; padding after it is
        // dropped.
        int end = Array.IndexOf(bytes, (byte)0);
        return System.Text.Encoding.UTF8.GetString(bytes, 0, end >= 0 ? end : bytes.Length);
    }

    /// <summary>
    /// Chooses the complete lap driven off pit road.
    /// </summary>
    private static (int First, int Last) FindLap(Dictionary<string, double[]> rows, int? lapNumber)
    {
        double[] laps = rows["Lap"], onPitRoad = rows["OnPitRoad"];
        (int First, int Last)? best = null;

        int start = 0;
        // Looping one past the end lets the final run of equal lap numbers be closed like the
        // others.
        for (int i = 1; i <= laps.Length; i++)
        {
            if (i < laps.Length && laps[i] == laps[start])
            {
                continue;
            }

            int end = i - 1;
            // A lap counts as complete only when the lap number before it is one less and the one
            // after it is one more, so the laps cut at either end of the recording never qualify.
            bool complete = start > 0 && i < laps.Length && laps[start - 1] == laps[start] - 1 && laps[i] == laps[start] + 1;
            // A single sample on pit road disqualifies the whole lap.
            bool off = !onPitRoad[start..(end + 1)].Any(value => value != 0);
            bool wanted = !lapNumber.HasValue || laps[start] == lapNumber.Value;
            // The longest qualifying stretch, when more than one lap qualifies.
            if (complete && off && wanted && (best is null || end - start > best.Value.Last - best.Value.First))
            {
                best = (start, end);
            }

            start = i;
        }

        // The result is the first and last row of the lap, both inclusive.
        return best ?? throw new InvalidDataException("The telemetry file holds no complete lap off pit road.");
    }

    private static double Crossing(double[] time, double[] pct, int before)
    {
        // The lap distance rises towards 1 before the line and restarts near 0 after it. For
        // example, 0.98 then 0.02 gives distances of 0.02 and 0.02, so the crossing falls halfway
        // between the two times.
        double toStart = 1 - pct[before], toEnd = pct[before + 1];
        double fraction = toStart + toEnd > 0 ? toStart / (toStart + toEnd) : 0;
        return time[before] + fraction * (time[before + 1] - time[before]);
    }

    /// <summary>
    /// Brake-line pressure per unit of pedal travel, the median over the samples with the
    /// pedal pressed beyond a fifth of its travel.
    /// </summary>
    private static double FullPedalLinePressure(Dictionary<string, double[]> rows)
    {
        double[] brake = rows["Brake"], line = rows["LFbrakeLinePress"];
        var ratios = new List<double>();
        for (int i = 0; i < brake.Length; i++)
        {
            // Light presses are skipped because dividing by a small pedal value exaggerates the
            // ratio.
            if (brake[i] > 0.2)
            {
                ratios.Add(line[i] / brake[i]);
            }
        }
        ratios.Sort();
        // With no firm press anywhere in the lap, 100 is used in place of the median.
        return ratios.Count > 0 ? ratios[ratios.Count / 2] : 100.0;
    }

    /// <summary>
    /// Integrates brake temperature from line pressure and speed, cooling towards the air
    /// temperature faster at speed. The lap runs <see cref="BrakeWarmUpLaps"/> times so the
    /// temperatures settle where a steady run of such laps would carry them.
    /// </summary>
    private static double[] BrakeTemperatures(double[] pressurePercent, double[] speed, double airTemp, double heating, double step)
    {
        double[] temperature = new double[speed.Length];
        // The temperature carries over from one pass to the next, so each pass starts where the
        // previous one ended.
        double current = airTemp;
        for (int repeat = 0; repeat < BrakeWarmUpLaps; repeat++)
        {
            for (int i = 0; i < speed.Length; i++)
            {
                double heat = heating * (pressurePercent[i] / 100) * speed[i];
                // Cooling scales with the gap to air temperature; at a standstill a fifth of the
                // base rate still applies.
                double cooling = BrakeCooling * (current - airTemp) * (0.2 + speed[i] / 60);
                current += (heat - cooling) * step;
                temperature[i] = current;
            }
        }

        return temperature;
    }

    /// <summary>
    /// A recorded neutral while the car is moving is taken as a shift in progress and
    /// carries the last driven gear; neutral stands only when the car is nearly stationary.
    /// </summary>
    private static double[] HoldGearThroughShifts(double[] gears, double[] speed)
    {
        // A neutral before the first driven gear takes that first gear, or 0 if the car never
        // leaves neutral.
        double gear = gears.FirstOrDefault(gear => gear > 0);
        for (int i = 0; i < gears.Length; i++)
        {
            if (gears[i] > 0 || speed[i] < MinimumSlipSpeed)
            {
                gear = gears[i];
            }
            else
            {
                gears[i] = gear;
            }
        }

        return gears;
    }

    private static double RearWheelSpeed(Dictionary<string, double[]> rows, int i) =>
        (rows["LRspeed"][i] + rows["RRspeed"][i]) / 2;

    /// <summary>
    /// A row of 1 where <paramref name="predicate"/> holds and 0 elsewhere, so derived
    /// states resample like recorded channels.
    /// </summary>
    private static double[] DerivedRows(Dictionary<string, double[]> rows, Func<Dictionary<string, double[]>, int, bool> predicate)
    {
        double[] table = new double[rows["SessionTime"].Length];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = predicate(rows, i) ? 1 : 0;
        }

        return table;
    }

    private static Dictionary<string, string> SessionText(IRacingSessionNode session, int tireIndex)
    {
        // The player's car is found by its car index rather than its position in the driver list.
        IRacingSessionNode? driver = session.Child("DriverInfo");
        int playerIndex = driver?.Int32("DriverCarIdx", 0) ?? 0;
        // When no driver matches, the car fields fall back to empty strings.
        IRacingSessionNode? item = driver?.Child("Drivers")?.Items.FirstOrDefault(item => item.Int32("CarIdx", -1) == playerIndex);
        IRacingSessionNode? weekend = session.Child("WeekendInfo");
        var tires = driver?.Child("DriverTires")?.Items;
        // The tire entry matching the index is preferred, then the setup's tire type; a blank
        // result reads as Dry.
        string? compound = tires?.FirstOrDefault(item => item.Int32("TireIndex", -1) == tireIndex)?.String("TireCompoundType")
            ?? session.Child("CarSetup")?.Child("TiresAero")?.Child("TireType")?.String("TireType");
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CarName"] = item?.String("CarScreenName") ?? string.Empty,
            ["CarNameShort"] = item?.String("CarScreenNameShort") ?? string.Empty,
            ["CarPath"] = item?.String("CarPath") ?? string.Empty,
            ["TrackName"] = weekend?.String("TrackDisplayName") ?? weekend?.String("TrackName") ?? string.Empty,
            ["TireCompound"] = string.IsNullOrWhiteSpace(compound) ? "Dry" : compound!,
            ["SimBuild"] = weekend?.String("BuildVersion") ?? string.Empty,
        };
    }

    private static Dictionary<string, double> SessionValues(Dictionary<string, double[]> rows, IRacingSessionNode session, int first, double fuelAtStart)
    {
        double Row(string name) => rows[name][first];
        double Wear(string corner) => (Row(corner + "wearL") + Row(corner + "wearM") + Row(corner + "wearR")) / 3;

        IRacingSessionNode driver = session.Child("DriverInfo") ?? new();
        IRacingSessionNode weekend = session.Child("WeekendInfo") ?? new();
        return new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["TrackLengthKm"] = LeadingNumber(weekend.String("TrackLength")),
            ["PitSpeedLimit"] = LeadingNumber(weekend.String("TrackPitSpeedLimit")),
            ["FuelCapacity"] = driver.Double("DriverCarFuelMaxLtr", 0) * driver.Double("DriverCarMaxFuelPct", 1),
            ["FuelAtStart"] = fuelAtStart,
            ["ShiftLightBlinkRpm"] = driver.Double("DriverCarSLBlinkRPM", 0),
            ["ShiftLightShiftRpm"] = driver.Double("DriverCarSLShiftRPM", 0),
            ["IdleRpm"] = driver.Double("DriverCarIdleRPM", 0),
            ["RedlineRpm"] = driver.Double("DriverCarRedLine", 0),
            ["GearCount"] = driver.Double("DriverCarGearNumForward", 0),
            ["BrakeBias"] = Row("dcBrakeBias") / 100,
            ["AbsLevel"] = Row("dcABS"),
            ["TractionControlLevel"] = Row("dcTractionControl"),
            ["TractionControlToggle"] = Row("dcTractionControlToggle"),
            ["TrackTemp"] = Row("TrackTempCrew"),
            ["AirTemp"] = Row("AirTemp"),
            ["Humidity"] = Row("RelativeHumidity"),
            ["WindSpeed"] = Row("WindVel"),
            ["WindDirection"] = Row("WindDir") * RadiansToDegrees,
            ["Skies"] = Row("Skies"),
            ["TrackWetness"] = rows["TrackWetness"].Max(),
            ["TimeOfDay"] = Row("SessionTimeOfDay"),
            ["BestLapSeconds"] = Row("LapBestLapTime"),
            ["TireWearFrontLeft"] = Wear("LF"),
            ["TireWearFrontRight"] = Wear("RF"),
            ["TireWearRearLeft"] = Wear("LR"),
            ["TireWearRearRight"] = Wear("RR"),
        };
    }

    /// <summary>
    /// Takes the first word, so a value such as "5.89 km" reads as 5.89; anything that does not
    /// parse reads as 0.
    /// </summary>
    private static double LeadingNumber(string? text) =>
        double.TryParse(text?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value
            : 0;

    private static double At(this double[] samples, int index) => samples[index];

    /// <summary>
    /// Resamples recorded rows at a fixed step, keeping for each output sample the stored
    /// row before it and how far towards the next it falls.
    /// </summary>
    private sealed class Sampler
    {
        private readonly double[] _time;
        private readonly double _start;
        private readonly double _step;
        private readonly int[] _row;

        /// <summary>How far between two stored rows each output time falls.</summary>
        private readonly double[] _fraction;

        public Sampler(double[] time, double start, double step, int count)
        {
            _time = time;
            _start = start;
            _step = step;
            _row = new int[count];
            _fraction = new double[count];

            int row = 0;
            for (int i = 0; i < count; i++)
            {
                (_row[i], _fraction[i]) = Locate(start + i * step, ref row);
            }
        }

        public double[] Continuous(double[] values, double scale)
        {
            double[] output = new double[_row.Length];
            for (int i = 0; i < output.Length; i++)
            {
                int row = _row[i];
                // Reads the row after the located one; Locate never lets the row pass the
                // second-to-last, so that read stays in range.
                output[i] = (values[row] + (values[row + 1] - values[row]) * _fraction[i]) * scale;
            }

            return output;
        }

        /// <summary>
        /// Nearest stored row, for channels that step rather than vary smoothly, such as
        /// the gear.
        /// </summary>
        public double[] Nearest(double[] values)
        {
            double[] output = new double[_row.Length];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = values[_fraction[i] < 0.5 ? _row[i] : _row[i] + 1];
            }

            return output;
        }

        /// <summary>
        /// Lap distance, interpolated across its wrap — 0.99 to 0.01 is two hundredths of a
        /// lap, where plain interpolation reads as passing 0.50 the long way round.
        /// </summary>
        public double[] LapDistance(double[] pct)
        {
            double[] output = new double[_row.Length];
            for (int i = 0; i < output.Length; i++)
            {
                double before = pct[_row[i]], after = pct[_row[i] + 1];
                if (after < before - 0.5)
                {
                    after += 1;
                }
                double fraction = before + (after - before) * _fraction[i];
                // Taking the fractional part brings values pushed past 1 by the wrap back into the
                // 0 to 1 range.
                output[i] = fraction - Math.Floor(fraction);
            }

            return output;
        }

        public double ValueAt(double[] values, double time)
        {
            int row = 0;
            (row, double fraction) = Locate(time, ref row);
            return values[row] + (values[row + 1] - values[row]) * fraction;
        }

        public void BlendSeam(double[] samples, double[] values, double scale, double blendSamples)
        {
            int last = samples.Length;
            // The blend covers at most a quarter of the samples, so a short lap is not bent over
            // most of its length.
            int blend = (int)Math.Min(last / 4, Math.Round(blendSamples));
            // The gap between the recorded value one step past the last sample and the first
            // sample; adding it in ramps makes the end meet the start.
            double step = samples[0] - ValueAt(values, _start + last * _step) * scale;
            for (int i = last - blend; i < last; i++)
            {
                // The ramp reaches the full gap at the last sample. For example, with a blend of 4
                // it adds a quarter, a half, three quarters and then the whole gap.
                samples[i] += step * (i - (last - blend) + 1) / blend;
            }
        }

        private (int Row, double Fraction) Locate(double time, ref int row)
        {
            // Stops at the second-to-last row so that row + 1 is always a valid index.
            while (row < _time.Length - 2 && _time[row + 1] <= time)
            {
                row++;
            }

            double span = _time[row + 1] - _time[row];
            // Times outside the recording clamp to the nearest end, and rows with equal times give
            // a fraction of 0.
            double fraction = span > 0 ? Math.Clamp((time - _time[row]) / span, 0, 1) : 0;
            return (row, fraction);
        }
    }

    /// <summary>
    /// Every channel the conversion of a telemetry lap reads.
    /// </summary>
    private static readonly string[] RequiredChannels = BuildRequiredChannels();

    private static string[] BuildRequiredChannels()
    {
        List<string> channels = [
            "SessionTime", "Lap", "LapDistPct", "OnPitRoad", "Speed", "RPM", "Gear",
            "Throttle", "Brake", "Clutch", "SteeringWheelAngle", "SteeringWheelAngleMax",
            "LatAccel", "LongAccel", "VertAccel", "YawRate", "RollRate", "PitchRate",
            "Roll", "Pitch", "LapDeltaToBestLap", "LapBestLapTime", "FuelLevel", "WaterTemp", "OilTemp",
            "OilPress", "ManifoldPress", "Voltage", "BrakeABSactive", "VelocityX",
            "VelocityY", "Lat", "Lon", "Alt", "dcBrakeBias", "dcABS", "dcTractionControl",
            "dcTractionControlToggle", "TrackTempCrew", "AirTemp", "RelativeHumidity",
            "WindVel", "WindDir", "Skies", "TrackWetness", "SessionTimeOfDay",
            "PlayerTireCompound",
        ];
        channels.AddRange(Corners.SelectMany(c => new[] { c + "tempL", c + "tempM", c + "tempR",
            c + "pressure", c + "brakeLinePress", c + "shockDefl", c + "speed",
            c + "wearL", c + "wearM", c + "wearR" }));
        return channels.ToArray();
    }
}

/*
 * Holds part of an observable telemetry model: per-corner tire, brake, suspension and
 * brake-pressure readings, plus race flags and pit-lane state, each as a partial property. The
 * CommunityToolkit.Mvvm source generator supplies each property's storage and setter. That setter
 * raises PropertyChanging and PropertyChanged only when the new value differs from the stored one,
 * so bound views refresh per field that actually changed. Corner values keep the same FrontLeft,
 * FrontRight, RearLeft, RearRight order in every group.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models
{
    public sealed partial class TelemetryData : ObservableObject
    {
        #region Tires

        /// <summary>
        /// The generated setter compares with the default float equality, so writing an unchanged
        /// reading raises no event. Because float.Equals treats NaN as equal to NaN, a NaN written
        /// again over a NaN also stays silent.
        /// </summary>
        [ObservableProperty]
        public partial float TireSlipAngleFrontLeft { get; set; }

        [ObservableProperty]
        public partial float TireSlipAngleFrontRight { get; set; }

        [ObservableProperty]
        public partial float TireSlipAngleRearLeft { get; set; }

        [ObservableProperty]
        public partial float TireSlipAngleRearRight { get; set; }

        [ObservableProperty]
        public partial float TirePressureFrontLeft { get; set; }

        [ObservableProperty]
        public partial float TirePressureFrontRight { get; set; }

        [ObservableProperty]
        public partial float TirePressureRearLeft { get; set; }

        [ObservableProperty]
        public partial float TirePressureRearRight { get; set; }

        /// <summary>
        /// Grip is held per axle rather than per corner, so these two have no left or right
        /// counterparts.
        /// </summary>
        [ObservableProperty]
        public partial float FrontGrip { get; set; }

        [ObservableProperty]
        public partial float RearGrip { get; set; }

        [ObservableProperty]
        public partial float TireTempFrontLeft { get; set; }

        [ObservableProperty]
        public partial float TireTempFrontRight { get; set; }

        [ObservableProperty]
        public partial float TireTempRearLeft { get; set; }

        [ObservableProperty]
        public partial float TireTempRearRight { get; set; }

        [ObservableProperty]
        public partial float TireWearFrontLeft { get; set; }

        [ObservableProperty]
        public partial float TireWearFrontRight { get; set; }

        [ObservableProperty]
        public partial float TireWearRearLeft { get; set; }

        [ObservableProperty]
        public partial float TireWearRearRight { get; set; }

        /// <summary>
        /// TireMult is an int among float tire fields, so assigning a computed float to it needs an
        /// explicit conversion.
        /// </summary>
        [ObservableProperty]
        public partial int TireMult { get; set; }

        [ObservableProperty]
        public partial float TireLapsRemaining { get; set; }

        [ObservableProperty]
        public partial float TireLifeRemaining { get; set; }

        #endregion

        #region Brakes

        [ObservableProperty]
        public partial float BrakeTempFrontLeft { get; set; }

        [ObservableProperty]
        public partial float BrakeTempFrontRight { get; set; }

        [ObservableProperty]
        public partial float BrakeTempRearLeft { get; set; }

        [ObservableProperty]
        public partial float BrakeTempRearRight { get; set; }

        /// <summary>
        /// BrakeBias is a single value, unlike the four per-corner brake temperatures above it.
        /// </summary>
        [ObservableProperty]
        public partial float BrakeBias { get; set; }

        #endregion

        #region Suspension

        /// <summary>
        /// Travel is stored per corner in the same order as the tire and brake groups.
        /// </summary>
        [ObservableProperty]
        public partial float SuspensionTravelFrontLeft { get; set; }

        [ObservableProperty]
        public partial float SuspensionTravelFrontRight { get; set; }

        [ObservableProperty]
        public partial float SuspensionTravelRearLeft { get; set; }

        [ObservableProperty]
        public partial float SuspensionTravelRearRight { get; set; }

        #endregion

        #region Brake Pressure

        [ObservableProperty]
        public partial float BrakePressureFrontLeft { get; set; }

        [ObservableProperty]
        public partial float BrakePressureFrontRight { get; set; }

        [ObservableProperty]
        public partial float BrakePressureRearLeft { get; set; }

        [ObservableProperty]
        public partial float BrakePressureRearRight { get; set; }

        #endregion

        #region Flags

        /// <summary>
        /// Each flag is a separate bool with its own notification. A change from green to yellow
        /// therefore arrives as two PropertyChanged events, in the order the writer calls the
        /// setters, and a listener reading several flags between them can see both set or both
        /// cleared.
        /// </summary>
        [ObservableProperty]
        public partial bool FlagGreen { get; set; }

        [ObservableProperty]
        public partial bool FlagYellow { get; set; }

        [ObservableProperty]
        public partial bool FlagBlue { get; set; }

        [ObservableProperty]
        public partial bool FlagWhite { get; set; }

        [ObservableProperty]
        public partial bool FlagCheckered { get; set; }

        [ObservableProperty]
        public partial bool FlagBlack { get; set; }

        [ObservableProperty]
        public partial bool FlagDisqualification { get; set; }

        [ObservableProperty]
        public partial bool FlagFurled { get; set; }

        [ObservableProperty]
        public partial bool FlagDebris { get; set; }

        [ObservableProperty]
        public partial bool FlagRed { get; set; }

        [ObservableProperty]
        public partial bool FlagOrange { get; set; }

        /// <summary>
        /// YellowFlagSector is stored apart from FlagYellow, and neither setter touches the other.
        /// </summary>
        [ObservableProperty]
        public partial int YellowFlagSector { get; set; }

        #endregion

        #region Pit Lane

        /// <summary>
        /// PitLimiterActive, PitSpeedLimit and InPitLane are set independently, so any combination
        /// of them can be observed.
        /// </summary>
        [ObservableProperty]
        public partial bool PitLimiterActive { get; set; }

        [ObservableProperty]
        public partial float PitSpeedLimit { get; set; }

        [ObservableProperty]
        public partial bool InPitLane { get; set; }

        #endregion
    }
}

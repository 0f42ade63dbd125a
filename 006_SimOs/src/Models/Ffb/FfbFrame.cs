using System.Diagnostics;

namespace SimOs.Models.Ffb
{
    /// <summary>
    /// Immutable snapshot of force feedback state
    /// Contains all ForceFeedbackData plus metadata for fusion decisions
    /// </summary>
    public record FfbFrame
    {
        // Core force feedback (from ForceFeedbackData)
        public float OutputTorque { get; init; }
        /// <summary>
        /// Controller frames derive this as MeasuredTorque / 10, so a measured 4.5 gives 0.45.
        /// </summary>
        public float OutputTorquePercent { get; init; }
        
        // Source identification
        public FfbSource PrimarySource { get; init; }
        /// <summary>
        /// Game frames set 1.0 and controller frames 0.8; a frame built with new() and no
        /// initializer also gets 1.0, even with PrimarySource left at its default.
        /// </summary>
        public float Confidence { get; init; } = 1.0f;
        
        // Game force feedback effects (from VehicleData)
        public float Damping { get; init; } = 0f; // c (N·m·s/rad)
        public float Friction { get; init; } = 0f; // Cmz
        public float Spring { get; init; } = 0f; // Kx
        public float PeriodicAmplitude { get; init; } = 0f; // T*sin(2π*Kf*t)
        public float PeriodicFrequency { get; init; } = 0f; // Kf (Hz)
        
        // Source data references
        public ControllerFfbData? ControllerData { get; init; }
        /// <summary>
        /// Only one of GameData and ControllerData is set by the factories; the other stays null.
        /// </summary>
        public GameFfbData? GameData { get; init; }
        
        // Timing and metadata
        public long TimestampTicks { get; init; }
        /// <summary>
        /// Defaults to 0 when the factory argument is omitted, so frames made without a sequence
        /// share the same number.
        /// </summary>
        public uint SequenceNumber { get; init; }
        /// <summary>
        /// Only the factories and Empty set TimestampTicks; DeltaTime, the quality flags and
        /// LatencyMs stay 0 or false until a caller sets them with a with-expression.
        /// </summary>
        public float DeltaTime { get; init; }
        
        // Quality indicators
        public bool IsDropout { get; init; }
        public bool IsClipping { get; init; }
        public float LatencyMs { get; init; }

        /// <summary>
        /// New empty frame for testing and initialization
        /// </summary>
        public static FfbFrame Empty => new()
        {
            PrimarySource = FfbSource.None,
            TimestampTicks = Stopwatch.GetTimestamp()
        };

        /// <summary>
        /// Creates frame from game-derived FFB
        /// </summary>
        public static FfbFrame FromGame(GameFfbData gameData, uint sequenceNumber = 0) => new()
        {
            OutputTorque = gameData.SteeringTorque,
            OutputTorquePercent = gameData.SteeringTorquePercent,
            PrimarySource = FfbSource.Game,
            Confidence = 1.0f,
            GameData = gameData,
            TimestampTicks = Stopwatch.GetTimestamp(),
            SequenceNumber = sequenceNumber
        };

        /// <summary>
        /// Creates frame from controller-derived FFB
        /// </summary>
        public static FfbFrame FromController(ControllerFfbData controllerData, uint sequenceNumber = 0) => new()
        {
            OutputTorque = controllerData.MeasuredTorque,
            OutputTorquePercent = controllerData.MeasuredTorque / 10f, // Simple estimate
            PrimarySource = FfbSource.Controller,
            Confidence = 0.8f,
            ControllerData = controllerData,
            TimestampTicks = Stopwatch.GetTimestamp(),
            SequenceNumber = sequenceNumber
        };
    }
}
